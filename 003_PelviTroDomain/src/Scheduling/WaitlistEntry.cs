using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Scheduling;

/// <summary>
/// One row of the book-a-cancellation queue: who is waiting, for what, whether they are
/// clinically urgent (surfaced first, never as a hard sort rule — a late-booking slot filled
/// by the oldest wait beats leaving the chair empty), and where they are in the offer cycle
/// (waiting → offered → booked | declined | expired). Offered and Expired are STATES here,
/// never rows: FIFO means exactly one live offer at a time, and <see cref="CreatedAt"/> is
/// the release moment a cancelling operator keeps.
/// </summary>
public sealed class WaitlistEntry : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    /// <summary>Null for a walk-in with no card created yet — intake creates the patient on first book.</summary>
    public Guid? PatientId { get; set; }

    /// <summary>Walk-in name; also the display label that soft-matches an existing card.</summary>
    public string Name { get; set; } = string.Empty;

    public WaitlistKind Kind { get; set; }

    public string? Note { get; set; }

    /// <summary>
    /// Surfaced first in the list, but not a strict sort key ahead of wait time.
    /// </summary>
    public bool IsUrgent { get; set; }

    /// <summary>
    /// Offered and expired are values of this status. A new offer changes this row rather than
    /// adding one.
    /// </summary>
    public WaitlistStatus Status { get; set; }

    /// <summary>
    /// The FIFO position comes from this timestamp.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }
}
