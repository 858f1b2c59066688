namespace PelviTro.Shared.Contracts;

/// <summary>
/// A prescription for the list view — patient, prescriber, issue date, how many lines it
/// has, a one-line summary of the drugs, whether the allergy-conflict override was
/// recorded, and its <c>PrescriptionStatus</c> (0=Active, 1=Cancelled). <see cref="VisitId"/> is null for
/// prescriptions not seeded from a consultation.
/// </summary>
public sealed record PrescriptionListItem(
    Guid Id,
    Guid PatientId,
    string PatientName,
    string PatientCode,
    string PrescriberName,
    DateOnly IssuedOn,
    int ItemCount,
    string Summary,
    bool HadAllergyOverride,
    int Status,
    Guid? VisitId = null);
