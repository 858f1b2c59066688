using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Prescriptions;

/// <summary>A written prescription with its drug lines; an allergy/interaction override keeps its reason.</summary>
public sealed class Prescription : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public Guid PatientId { get; set; }

    public Guid? VisitId { get; set; }

    public string PrescriberName { get; set; } = string.Empty;

    public DateOnly IssuedOn { get; set; }

    public string? Diagnosis { get; set; }

    public string? Notes { get; set; }

    /// <summary>The prescriber's written reason for prescribing despite a conflict; null when none was needed.</summary>
    public string? AllergyOverrideReason { get; set; }

    public PrescriptionStatus Status { get; set; }

    public List<PrescriptionItem> Items { get; set; } = new();
}
