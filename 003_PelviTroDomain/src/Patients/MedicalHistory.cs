using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Patients;

/// <summary>A patient's medical screening (one per patient) with the medications taken.</summary>
public sealed class MedicalHistory : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public Guid PatientId { get; set; }

    public MedicalConditions Conditions { get; set; }

    public SmokingStatus Smoking { get; set; }

    public AsaClass Asa { get; set; }

    public string? Notes { get; set; }

    /// <summary>When the screening was last recorded or reviewed.</summary>
    public DateTimeOffset RecordedAt { get; set; }

    public string? ReviewedBy { get; set; }

    public List<PatientMedication> Medications { get; set; } = new();
}
