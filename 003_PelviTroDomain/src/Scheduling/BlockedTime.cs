using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Scheduling;

/// <summary>A non-bookable window on the calendar (lunch, meeting, holiday).</summary>
public sealed class BlockedTime : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    /// <summary>
    /// The window ends at Start plus DurationMinutes, the same shape as Appointment.
    /// </summary>
    public DateTimeOffset Start { get; set; }

    public int DurationMinutes { get; set; }

    public BlockReason Reason { get; set; }

    public string? Note { get; set; }
}
