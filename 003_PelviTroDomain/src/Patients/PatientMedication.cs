using PelviTro.Domain.Common;

namespace PelviTro.Domain.Patients;

/// <summary>One medication inside a <see cref="MedicalHistory"/>.</summary>
public sealed class PatientMedication : Entity
{
    public Guid MedicalHistoryId { get; set; }

    /// <summary>
    /// This name is what MedicalAlertEngine checks against allergies and interactions.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    public string? Dose { get; set; }

    public string? Note { get; set; }
}
