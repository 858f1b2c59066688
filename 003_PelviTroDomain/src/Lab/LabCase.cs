using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Lab;

/// <summary>A dental lab order of a patient, moved along <see cref="LabWorkflow"/>.</summary>
public sealed class LabCase : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public Guid PatientId { get; set; }

    public string Description { get; set; } = string.Empty;

    public string? Vendor { get; set; }

    public LabCaseStatus Status { get; set; }

    public decimal? Cost { get; set; }

    /// <summary>When the case first went to the lab.</summary>
    public DateTimeOffset? SentAt { get; set; }
}
