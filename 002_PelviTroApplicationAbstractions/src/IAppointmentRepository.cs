using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

/// <summary>
/// Lists a clinic's appointments, books them, changes their status and moves them.
/// </summary>
public interface IAppointmentRepository
{
    /// <summary>
    /// Returns every appointment on one calendar day.
    /// </summary>
    Task<IReadOnlyList<AppointmentListItem>> GetDayAsync(
        DateOnly day, CancellationToken cancellationToken = default);

    /// <summary>Schedule a new appointment in the caller's clinic. Returns its id.</summary>
    Task<Guid> CreateAsync(
        Guid patientId,
        DateTimeOffset start,
        int durationMinutes,
        string reason,
        Guid? locationId = null,
        Guid? providerId = null,
        CancellationToken ct = default);

    /// <summary>Genuinely free start-times for a doctor on a day (overlap-closed check,
    /// same rule as <see cref="FindConflictAsync"/>) — powers "book the next open slot".</summary>
    Task<IReadOnlyList<TimeOnly>> FindFreeSlotsAsync(
        Guid? providerId, DateOnly day, int durationMinutes, CancellationToken ct = default);

    /// <summary>Change an appointment's status (status is an int: 0 Booked, 1 Confirmed, 2 CheckedIn, 3 InChair, 4 Completed, 5 NoShow, 6 Cancelled).</summary>
    Task SetStatusAsync(Guid appointmentId, int status, CancellationToken ct = default);

    /// <summary>Move an appointment to a new start time and (optionally) a new duration.</summary>
    Task RescheduleAsync(Guid appointmentId, DateTimeOffset newStart, int? durationMinutes = null, CancellationToken ct = default);

    /// <summary>
    /// Returns overlapping non-cancelled appointment (if any) for the same provider AND the same
    /// clinic location. Used by LobbyBoard to warn about a double-book (with a doctor, or for the
    /// same direct-reservation location) before saving a new one, or rescheduling an existing one.
    /// </summary>
    Task<AppointmentConflict> FindConflictAsync(
        DateTimeOffset start,
        int durationMinutes,
        Guid? providerId = null,
        Guid? excludeAppointmentId = null,
        CancellationToken ct = default);
}
