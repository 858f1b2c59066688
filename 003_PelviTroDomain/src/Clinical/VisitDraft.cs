using PelviTro.Domain.Billing;
using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Clinical;

/// <summary>A visit in progress (Open) or finished (Completed): notes, cart, perio and discount.</summary>
public sealed class VisitDraft : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public Guid PatientId { get; set; }

    public Guid? AppointmentId { get; set; }

    public Guid? LocationId { get; set; }

    public VisitStatus Status { get; set; }

    public DateTimeOffset StartedAt { get; set; }

    public DateTimeOffset UpdatedAt { get; set; }

    public DateTimeOffset? CompletedAt { get; set; }

    public string? Notes { get; set; }

    /// <summary>The cart lines as JSON.</summary>
    public string CartJson { get; set; } = "[]";

    /// <summary>The chart sequence when the visit began; later entries belong to this visit.</summary>
    public long BaselineSeq { get; set; }

    public string? PerioJson { get; set; }

    public DiscountKind DiscountKind { get; set; }

    public decimal DiscountValue { get; set; }

    /// <summary>The invoice issued when the visit was completed.</summary>
    public Guid? InvoiceId { get; set; }
}
