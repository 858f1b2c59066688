namespace PelviTro.Shared.Contracts;

/// <summary>A prescription with its line items, the allergy snapshot, and the override note —
/// the "prescription sheet" read model. <c>Status</c> is the <c>PrescriptionStatus</c>
/// (0=Active, 1=Cancelled).</summary>
public sealed record PrescriptionDetail(
    Guid Id,
    Guid PatientId,
    string PatientName,
    string PatientCode,
    string PatientAllergies,
    string PrescriberName,
    DateOnly IssuedOn,
    string? Diagnosis,
    string? Notes,
    string? AllergyOverrideReason,
    int Status,
    IReadOnlyList<PrescriptionLine> Lines);

/// <summary>One medication line on a prescription — the drug name is free text.</summary>
public sealed record PrescriptionLine(
    string DrugName,
    string? Dosage,
    string? Frequency,
    string? Duration,
    int? Quantity,
    string? Instructions);
