/*
 * Stores and queries clinic appointments through the EF Core context, and computes conflicts and
 * free booking slots. Day-based queries load every appointment and filter in memory by the UTC
 * date of each start. Creating, status changes and rescheduling each save their change first, then
 * add an audit entry only when an audit writer was supplied. Conflict checks and free-slot search
 * use the same half-open overlap test.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Scheduling;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>Appointment repository backed by the EF Core <see cref="PelviTroDbContext"/>.</summary>
public sealed class EfAppointmentRepository : IAppointmentRepository
{
    /// <summary>
    /// Shared by all methods. Entities returned by FindAsync are tracked, so editing their
    /// properties and calling SaveChangesAsync persists the change.
    /// </summary>
    private readonly PelviTroDbContext _db;
    /// <summary>
    /// Optional. When it is null, no audit entries are written anywhere in this class.
    /// </summary>
    private readonly IAuditWriter? _audit;

    public EfAppointmentRepository(PelviTroDbContext db, IAuditWriter? audit = null)
    {
        _db = db;
        _audit = audit;
    }

    public async Task<IReadOnlyList<AppointmentListItem>> GetDayAsync(
        DateOnly day, CancellationToken cancellationToken = default)
    {
        // Days are compared by UTC date. For example, a start at 00:30 with a +02:00 offset is
        // 22:30 UTC, so it is listed under the previous day.
        var appointments = await _db.Appointments.AsNoTracking().ToListAsync(cancellationToken);

        var forDay = appointments
            .Where(a => DateOnly.FromDateTime(a.Start.UtcDateTime) == day)
            .OrderBy(a => a.Start)
            .ToList();

        // Returning here skips the patient query when nothing is booked.
        if (forDay.Count == 0)
        {
            return [];
        }

        // Distinct ids keep the Contains list short when a patient has several appointments that
        // day.
        var patientIds = forDay.Select(a => a.PatientId).Distinct().ToList();
        var patients = await _db.Patients.AsNoTracking()
            .Where(p => patientIds.Contains(p.Id))
            .ToListAsync(cancellationToken);
        var nameById = patients.ToDictionary(p => p.Id, p => p.FullName);

        // Items stay in start order. The status is exposed as its int value, and an appointment
        // whose patient was not found gets an empty name.
        return forDay
            .Select(a => new AppointmentListItem(
                a.Id,
                a.Start,
                a.DurationMinutes,
                (int)a.Status,
                nameById.TryGetValue(a.PatientId, out var name) ? name : string.Empty,
                a.Reason))
            .ToList();
    }

    public async Task<Guid> CreateAsync(
        Guid patientId,
        DateTimeOffset start,
        int durationMinutes,
        string reason,
        Guid? locationId = null,
        Guid? providerId = null,
        CancellationToken ct = default)
    {
        // Every new appointment starts as Booked; its Id is read only after SaveChangesAsync has
        // run.
        var appointment = new Appointment
        {
            PatientId = patientId,
            Start = start,
            DurationMinutes = durationMinutes,
            Status = AppointmentStatus.Booked,
            Reason = reason,
            LocationId = locationId,
            ProviderId = providerId,
        };

        _db.Appointments.Add(appointment);
        // Saving before auditing means the audit entry is written only after the appointment
        // itself has been stored.
        await _db.SaveChangesAsync(ct);

        if (_audit is not null)
        {
            // If the patient is not found, the summary uses a generic word instead of a name. Day
            // and time are formatted in the start's own offset, not UTC.
            var patient = await _db.Patients.AsNoTracking()
                .FirstOrDefaultAsync(p => p.Id == patientId, ct);
            await _audit.WriteAsync("appointment.booked", "Appointment", appointment.Id.ToString(),
                $"Termin i ri për {patient?.FullName ?? "pacient"} më {start:dd.MM} ora {start:HH:mm}", ct);
        }
        return appointment.Id;
    }

    /// <summary>
    /// An unknown id returns silently. The int is cast directly to AppointmentStatus.
    /// </summary>
    public async Task SetStatusAsync(Guid appointmentId, int status, CancellationToken ct = default)
    {
        var appointment = await _db.Appointments.FindAsync([appointmentId], ct);
        if (appointment is null)
        {
            return;
        }

        appointment.Status = (AppointmentStatus)status;
        await _db.SaveChangesAsync(ct);
        if (_audit is not null)
        {
            await _audit.WriteAsync("appointment.status", "Appointment", appointment.Id.ToString(),
                $"Statusi i terminit u ndryshua në {(AppointmentStatus)status}", ct);
        }
    }

    public async Task RescheduleAsync(
        Guid appointmentId, DateTimeOffset newStart, int? durationMinutes = null,
        CancellationToken ct = default)
    {
        var appointment = await _db.Appointments.FindAsync([appointmentId], ct);
        if (appointment is null)
        {
            return;
        }

        // The previous start is captured before it is overwritten, so the audit text can show both
        // times.
        var oldStart = appointment.Start;
        appointment.Start = newStart;
        // A null duration keeps the stored length and moves only the start.
        if (durationMinutes.HasValue)
        {
            appointment.DurationMinutes = durationMinutes.Value;
        }

        await _db.SaveChangesAsync(ct);
        if (_audit is not null)
        {
            var patient = await _db.Patients.AsNoTracking()
                .FirstOrDefaultAsync(p => p.Id == appointment.PatientId, ct);
            await _audit.WriteAsync("appointment.rescheduled", "Appointment", appointment.Id.ToString(),
                $"Termini i {patient?.FullName ?? "pacientit"} u zhvendos nga {oldStart:dd.MM} ora {oldStart:HH:mm} " +
                $"në {newStart:dd.MM} ora {newStart:HH:mm}", ct);
        }
    }

    public async Task<AppointmentConflict?> FindConflictAsync(
        DateTimeOffset start,
        int durationMinutes,
        Guid? providerId = null,
        Guid? excludeAppointmentId = null,
        CancellationToken ct = default)
    {
        // Only appointments on the same UTC date as the proposed start are compared.
        var day = DateOnly.FromDateTime(start.UtcDateTime);
        var end = start.Add(TimeSpan.FromMinutes(durationMinutes));

        // Filter in memory; appointments per instance number in the tens.
        var appointments = await _db.Appointments.AsNoTracking().ToListAsync(ct);

        // Cancelled and no-show entries never conflict. excludeAppointmentId lets an appointment
        // being moved ignore itself. Providers must match exactly, so a null providerId only
        // matches appointments that have no provider.
        var sameDay = appointments
            .Where(a => DateOnly.FromDateTime(a.Start.UtcDateTime) == day)
            .Where(a => a.Status != AppointmentStatus.Cancelled && a.Status != AppointmentStatus.NoShow)
            .Where(a => excludeAppointmentId is null || a.Id != excludeAppointmentId)
            .Where(a => a.ProviderId == providerId)
            .OrderBy(a => a.Start)
            .ToList();

        // The first overlap in start order is reported.
        var hit = sameDay.FirstOrDefault(a =>
        {
            var aEnd = a.Start.Add(TimeSpan.FromMinutes(a.DurationMinutes));
            // The intervals are half-open. For example, an existing 09:00–09:30 against a new
            // 09:30 start gives 09:00 < 10:00 true but 09:30 < 09:30 false, so back-to-back
            // bookings do not conflict.
            return a.Start < end && start < aEnd;
        });

        if (hit is null)
        {
            return null;
        }

        var patient = await _db.Patients.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == hit.PatientId, ct);
        return new AppointmentConflict(hit.Id, patient?.FullName ?? string.Empty, hit.Start, hit.DurationMinutes);
    }

    public async Task<IReadOnlyList<TimeOnly>> FindFreeSlotsAsync(
        Guid? providerId, DateOnly day, int durationMinutes, CancellationToken ct = default)
    {
        // A zero or negative duration yields no slots.
        if (durationMinutes <= 0)
        {
            return [];
        }

        // Missing or unparsable settings fall back to 08:00–17:00. A SlotMinutes value of zero or
        // less falls back to a 15-minute step.
        var settings = await _db.ClinicSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        var dayStart = ParseTime(settings?.DayStart, new TimeOnly(8, 0));
        var dayEnd = ParseTime(settings?.DayEnd, new TimeOnly(17, 0));
        var step = settings is { SlotMinutes: > 0 } ? settings.SlotMinutes : 15;
        if (dayEnd <= dayStart)
        {
            return [];
        }

        // Fetch appointments + blocked times and filter to the day in memory (the pattern this repository uses;
        // it keeps overlap/boundary semantics identical to FindConflictAsync).
        var appointments = await _db.Appointments.AsNoTracking().ToListAsync(ct);
        var busy = appointments
            .Where(a => DateOnly.FromDateTime(a.Start.UtcDateTime) == day)
            .Where(a => a.Status != AppointmentStatus.Cancelled && a.Status != AppointmentStatus.NoShow)
            .Where(a => a.ProviderId == providerId)
            .Select(a => (Start: a.Start, End: a.Start.AddMinutes(a.DurationMinutes)))
            .ToList();
        // Blocked times apply whatever the provider.
        var blocked = await _db.BlockedTimes.AsNoTracking().ToListAsync(ct);
        busy.AddRange(blocked.Where(b => DateOnly.FromDateTime(b.Start.UtcDateTime) == day)
            .Select(b => (Start: b.Start, End: b.Start.AddMinutes(b.DurationMinutes))));

        var slots = new List<TimeOnly>();
        var span = TimeSpan.FromMinutes(durationMinutes);
        // A candidate is offered only if it ends by dayEnd. For example, with 08:00–17:00, a
        // 15-minute step and a 60-minute duration, the last candidate is 16:00.
        for (var t = dayStart; t.ToTimeSpan() + span <= dayEnd.ToTimeSpan(); t = t.Add(TimeSpan.FromMinutes(step)))
        {
            // Slot times are taken as UTC (offset zero), matching the UTC day filter above.
            var start = new DateTimeOffset(day.ToDateTime(t), TimeSpan.Zero);
            var end = start + span;
            var overlaps = busy.Any(b => b.Start < end && start < b.End);
            if (!overlaps)
            {
                slots.Add(t);
            }
        }
        return slots;
    }

    /// <summary>
    /// Parses with the invariant culture; a null or unparsable value returns the fallback.
    /// </summary>
    private static TimeOnly ParseTime(string? value, TimeOnly fallback) =>
        TimeOnly.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                          System.Globalization.DateTimeStyles.None, out var t) ? t : fallback;
}
