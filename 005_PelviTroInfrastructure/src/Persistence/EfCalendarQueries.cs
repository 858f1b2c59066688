/*
 * Loads the appointments of the seven days from a given Monday, optionally limited to one
 * location, orders them by start and attaches patient names from a second query. It also lists
 * active users whose role key is "dentist", each with initials built from the display name.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Read-side queries behind the appointment calendar: the week's appointments (joined to
/// patient names) and the providers that can be booked with.
/// </summary>
public sealed class EfCalendarQueries : ICalendarQueries
{
    private readonly PelviTroDbContext _db;
    public EfCalendarQueries(PelviTroDbContext db) => _db = db;

    public async Task<IReadOnlyList<CalendarAppointment>> WeekAsync(DateOnly monday, Guid? locationId = null, CancellationToken ct = default)
    {
        // The week runs from Monday 00:00 UTC up to, but not including, the next Monday 00:00 UTC.
        var from = monday.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        var to = from.AddDays(7);

        // Every appointment is loaded, and the date and location filters run in memory.
        var all = await _db.Appointments.AsNoTracking().ToListAsync(ct);
        var appts = all
            .Where(a => a.Start.UtcDateTime >= from && a.Start.UtcDateTime < to)
            .Where(a => locationId is null || a.LocationId == locationId)
            .OrderBy(a => a.Start)
            .ToList();
        // An empty week returns early and skips the patient query.
        if (appts.Count == 0) return Array.Empty<CalendarAppointment>();

        var patientIds = appts.Select(a => a.PatientId).Distinct().ToList();
        var patients = await _db.Patients.AsNoTracking().Where(p => patientIds.Contains(p.Id)).ToListAsync(ct);
        var nameById = patients.ToDictionary(p => p.Id, p => p.FullName);

        return appts.Select(a => new CalendarAppointment(
            a.Id, a.PatientId,
            nameById.TryGetValue(a.PatientId, out var n) ? n : "—",
            a.ProviderId, a.Start, a.DurationMinutes, (int)a.Status, a.Reason)).ToList();
    }

    public async Task<IReadOnlyList<CalendarProvider>> ProvidersAsync(CancellationToken ct = default)
    {
        var users = await _db.Users.AsNoTracking()
            .Where(u => u.RoleKey == "dentist" && u.IsActive).OrderBy(u => u.DisplayName).ToListAsync(ct);
        return users.Select(d => new CalendarProvider(d.Id, d.DisplayName, Initials(d.DisplayName))).ToList();
    }

    private static string Initials(string name)
    {
        // "Dr. ab cd ef" becomes parts ab, cd, ef and gives "AE". A one-word name gives a letter
        // plus a space, which Trim removes.
        var parts = name.Replace("Dr. ", "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "";
        var a = parts[0][0]; var b = parts.Length > 1 ? parts[^1][0] : ' ';
        return $"{char.ToUpperInvariant(a)}{char.ToUpperInvariant(b)}".Trim();
    }
}
