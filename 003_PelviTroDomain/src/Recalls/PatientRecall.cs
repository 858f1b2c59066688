using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Recalls;

/// <summary>
/// One patient's computed/tracked re-care state under a <see cref="RecallRule"/>.
/// <see cref="RuleId"/> is a <see cref="Guid"/> — every entity Id being a GUID/uuid on both engines.
/// </summary>
public sealed class PatientRecall : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public Guid PatientId { get; set; }

    /// <summary>FK → <see cref="RecallRule"/>'s Id (a GUID on both engines). Uniqueness for an
    /// open (<c>Due</c>/<c>Reminded</c>) recall per <c>(PatientId, RuleId)</c> is enforced in the
    /// repository write path, not by a DB index.</summary>
    public Guid RuleId { get; set; }

    public DateOnly LastVisit { get; set; }

    /// <summary>
    /// Due date derived from LastVisit and the rule's IntervalMonths. For example, IntervalMonths 6
    /// gives a due day six months after LastVisit.
    /// </summary>
    public DateOnly DueOn { get; set; }

    /// <summary>
    /// Only one Due or Reminded row may exist per patient and rule. That rule lives in the
    /// repository write path, so writes that bypass the repository can create duplicates.
    /// </summary>
    public RecallStatus Status { get; set; }

    /// <summary>When a recall reminder was actually sent.</summary>
    public DateTimeOffset? RemindedAt { get; set; }

    /// <summary>When the status last moved to booked, or null if never.</summary>
    public DateTimeOffset? BookedAt { get; set; }

    /// <summary>When a recall converted to a real revisit, or null if never.</summary>
    public DateTimeOffset? ConvertedAt { get; set; }

    /// <summary>The id of the actual SMS/email sent for this recall, or null if no reminder was sent.</summary>
    public Guid? SentMessageId { get; set; }

    /// <summary>The created appointment id once this recall converted to a real revisit, or null if it hasn't.</summary>
    public Guid? AppointmentId { get; set; }
}
