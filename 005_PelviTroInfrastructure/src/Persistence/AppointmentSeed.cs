using PelviTro.Domain.Scheduling;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Dev/demo seed: today's schedule, so the today board opens busy. Providers and locations are left
/// empty for the scheduling seed to fill; that seed adds the rest of the week. Idempotent — does
/// nothing once any appointment exists.
/// </summary>
public static class AppointmentSeed
{
    public static void Seed(PelviTroDbContext db)
    {
        if (db.Appointments.Any()) return;

        var patients = db.Patients.OrderBy(p => p.Code).ToList();
        if (patients.Count == 0) return;

        var today = DateTime.UtcNow.Date;
        // (hour, minute, duration, status, reason)
        (int H, int M, int Dur, AppointmentStatus Status, string Why)[] plan =
        [
            (8, 30, 45, AppointmentStatus.Completed, "Kontroll · pastrim & lustrim"),
            (9, 30, 60, AppointmentStatus.InChair, "Mbushje kompozite · 36"),
            (11, 0, 30, AppointmentStatus.CheckedIn, "Konsultim"),
            (13, 0, 75, AppointmentStatus.Confirmed, "Trajtim kanali · 11"),
            (15, 0, 45, AppointmentStatus.Booked, "Kontroll i kurorës · 26"),
        ];

        // Wraps on the patient count, so with fewer patients some come twice.
        for (var i = 0; i < plan.Length; i++)
        {
            var (h, m, dur, status, why) = plan[i];
            db.Appointments.Add(new Appointment
            {
                PatientId = patients[i % patients.Count].Id,
                Start = new DateTimeOffset(today.AddHours(h).AddMinutes(m), TimeSpan.Zero),
                DurationMinutes = dur,
                Status = status,
                Reason = why,
            });
        }
        db.SaveChanges();
    }
}
