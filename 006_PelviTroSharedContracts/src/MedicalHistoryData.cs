namespace PelviTro.Shared.Contracts;

/// <summary>
/// A patient's structured medical history. <c>Conditions</c>, <c>Smoking</c> and <c>Asa</c> are
/// the ints of <c>MedicalConditions</c>, <c>SmokingStatus</c> and <c>AsaClass</c>.
/// </summary>
public sealed record MedicalHistoryData(
    Guid PatientId,
    int Conditions,
    int Smoking,
    int Asa,
    string? Notes,
    IReadOnlyList<PatientMedicationData> Medications,
    DateTimeOffset? RecordedAt,
    string? ReviewedBy);

/// <summary>One medication the patient currently takes.</summary>
public sealed record PatientMedicationData(string Name, string? Dose, string? Note);
