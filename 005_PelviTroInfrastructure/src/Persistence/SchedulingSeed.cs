using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Demo scheduling data: two dentist accounts, weekly appointments
/// assigned to them (so every roster column has work), and invoices
/// attributed to a provider (so the production report has something to show).
/// Each step no-ops once its data exists, so re-running is safe.
/// </summary>
public static class SchedulingSeed
{
    public static void Seed(PelviTroDbContext db, IPasswordHasher hasher)
    {
        // Dentists must exist before AssignProviders, AttributeInvoiceProviders and SeedWeek can
        // use them.
        EnsureDentists(db, hasher);
        AssignProviders(db);
        AttributeInvoiceProviders(db);
        // SeedWeek runs after AssignProviders yet sets its own providers; AssignLocations runs
        // last so the new week gets locations too.
        SeedWeek(db);
        AssignLocations(db);
    }

    /// <summary>Point the demo appointments/invoices/users at the tenant's locations.</summary>
    static void AssignLocations(PelviTroDbContext db)
    {
        // Sorting in memory makes the name order case-insensitive and stable, so locations[0] is
        // deterministic.
        var locations = db.Locations.ToList().OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase).ToList();
        if (locations.Count == 0) return;
        var changed = false;

        // Spread appointments + invoices round-robin across the locations so each
        // clinic's roster and financial view has work.
        var appts = db.Appointments.Where(a => a.LocationId == null)
            .AsEnumerable().OrderBy(a => a.Start).ToList();
        for (var i = 0; i < appts.Count; i++)
        {
            // Example: with 2 locations, appointments alternate between the first and second location
            // in start order.
            appts[i].LocationId = locations[i % locations.Count].Id;
            changed = true;
        }
        var inv = db.Invoices.Where(i0 => i0.LocationId == null)
            .AsEnumerable().OrderBy(i0 => i0.IssuedAt).ThenBy(i0 => i0.Number, StringComparer.Ordinal).ToList();
        for (var i = 0; i < inv.Count; i++)
        {
            inv[i].LocationId = locations[i % locations.Count].Id;
            changed = true;
        }

        // Home location for any staff without one.
        foreach (var u in db.Users.Where(u => u.HomeLocationId == null).AsEnumerable())
        {
            // All staff without a home location go to the first clinic by name.
            u.HomeLocationId = locations[0].Id;
            changed = true;
        }

        if (changed) db.SaveChanges();
    }

    /// <summary>Give the demo invoices that have no provider to the dentists.</summary>
    static void AttributeInvoiceProviders(PelviTroDbContext db)
    {
        var dentists = Dentists(db);
        if (dentists.Count == 0) return;

        // Round-robin the early invoices across the dentists so the production
        // report shows each of them.
        (string Suffix, int DentistIndex)[] plan = [("-0001", 0), ("-0002", 1), ("-0003", 2), ("-0004", 0)];
        var changed = false;
        // The dentist index wraps, so with two dentists "-0003" goes back to the first.
        foreach (var (suffix, idx) in plan)
        {
            var inv = db.Invoices
                .AsEnumerable()
                .FirstOrDefault(i => i.ProviderId is null && i.Number.EndsWith(suffix, StringComparison.Ordinal));
            if (inv is null) continue;
            // Invoices that already have a provider are left alone, so reruns change nothing.
            inv.ProviderId = dentists[idx % dentists.Count].Id;
            changed = true;
        }
        if (changed) db.SaveChanges();
    }

    /// <summary>Add the two demo dentist accounts (idempotent per username).</summary>
    static void EnsureDentists(PelviTroDbContext db, IPasswordHasher hasher)
    {
        (string Username, string DisplayName)[] plan =
        [
            ("drilon", "Dr. Drilon Hoxha"),
            ("besnik", "Dr. Besnik Shala"),
        ];
        // Case-insensitive, so an existing "Drilon" also blocks adding "drilon".
        var existing = db.Users.Select(u => u.Username)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var (username, displayName) in plan)
        {
            if (existing.Contains(username)) continue;
            db.Users.Add(new PelviTro.Domain.Identity.ClinicUser
            {
                Username = username,
                DisplayName = displayName,
                RoleKey = "dentist",
                PasswordHash = hasher.Hash("<demo-password>"),
                IsActive = true,
            });
        }
        db.SaveChanges();
    }

    static List<PelviTro.Domain.Identity.ClinicUser> Dentists(PelviTroDbContext db) =>
        db.Users.Where(u => u.RoleKey == "dentist" && u.IsActive)
            .OrderBy(u => u.Username).ToList();

    /// <summary>Round-robin every unassigned appointment across the dentists.</summary>
    static void AssignProviders(PelviTroDbContext db)
    {
        var dentists = Dentists(db);
        if (dentists.Count == 0) return;
        var appts = db.Appointments.Where(a => a.ProviderId == null)
            .AsEnumerable().OrderBy(a => a.Start).ToList();
        for (var i = 0; i < appts.Count; i++)
            appts[i].ProviderId = dentists[i % dentists.Count].Id;
        db.SaveChanges();
    }

    /// <summary>
    /// A Mon–Sat work week of demo appointments starting from this Monday,
    /// owned round-robin by the dentists; today's slots are left open.
    /// </summary>
    static void SeedWeek(PelviTroDbContext db)
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        // Returns once any appointment falls on a day other than today, so the week is seeded only
        // when there are no appointments or all of them are today's.
        if (db.Appointments.AsEnumerable().Any(a => DateOnly.FromDateTime(a.Start.UtcDateTime) != today)) return;

        var patients = db.Patients.OrderBy(p => p.Code).ToList();
        var dentists = Dentists(db);
        if (patients.Count == 0 || dentists.Count == 0) return;

        // Monday of this week.
        var dow = (int)today.DayOfWeek; // Sun = 0
        // Sunday counts as the end of the week, so its Monday is six days back.
        var monday = today.AddDays(dow == 0 ? -6 : 1 - dow);

        // (day offset Mon..Sat, hour, minute, duration, reason)
        (int Day, int H, int M, int Dur, string Why)[] plan =
        [
            (0, 8, 30, 45, "Kontroll · pastrim & lustrim"),
            (0, 11, 0, 60, "Përgatitje kurore · 16"),
            (1, 9, 15, 75, "Trajtim kanali · 46"),
            (1, 9, 45, 90, "Nxjerrje · 38"),
            (1, 13, 0, 45, "Mbushje kompozite · 24"),
            (2, 10, 0, 30, "Pacient i ri · konsultim"),
            (2, 15, 30, 60, "Vendosje kurore · 26"),
            (3, 8, 45, 45, "Pastrim & lustrim"),
            (3, 12, 15, 90, "Vendosje implanti · 36"),
            (4, 9, 30, 45, "Zbardhim"),
            (4, 14, 0, 60, "Përgatitje ure · 45-47"),
            (5, 10, 0, 45, "Kontroll"),
            (5, 12, 0, 45, "Mbushje kompozite · 24"),
        ];

        // On Sunday this is 0, so Monday's slots are skipped even though Sunday is not in the
        // plan.
        var todayRow = dow == 0 ? 0 : dow - 1; // index into Mon..Sat (0..5); Sunday maps to 0
        var pi = 0;
        foreach (var (day, h, m, dur, why) in plan)
        {
            // pi still advances, so the patient and dentist for each later slot stay the same
            // whichever day is skipped.
            if (day == todayRow) { pi++; continue; } // leave today's slots open for the demo
            db.Appointments.Add(new PelviTro.Domain.Scheduling.Appointment
            {
                PatientId = patients[pi % patients.Count].Id,
                ProviderId = dentists[pi % dentists.Count].Id,
                Start = At(monday.AddDays(day), h, m),
                DurationMinutes = dur,
                Status = PelviTro.Domain.Scheduling.AppointmentStatus.Completed,
                Reason = why,
            });
            pi++;
        }
        db.SaveChanges();
    }

    static DateTimeOffset At(DateOnly d, int h, int m) =>
        new(d.Year, d.Month, d.Day, h, m, 0, TimeSpan.Zero);
}
