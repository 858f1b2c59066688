/*
 * Immutable input for issuing a prescription to a patient, carrying its lines as a read-only list.
 */
namespace PelviTro.Shared.Contracts;

/// <summary>
/// VisitId defaults to null when omitted.
/// </summary>
public sealed record CreatePrescriptionInput(
    Guid PatientId,
    string PrescriberName,
    DateOnly IssuedOn,
    string? Diagnosis,
    string? Notes,
    string? AllergyOverrideReason,
    IReadOnlyList<PrescriptionLine> Lines,
    Guid? VisitId = null);
