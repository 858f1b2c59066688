/*
 * Checks a list of drug names against a patient's allergies and medication interactions, and
 * creates prescriptions.
 */
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

public interface IPrescriptionService
{
    Task<IReadOnlyList<AllergyConflict>> CheckAllergiesAsync(Guid patientId, IReadOnlyList<string> drugNames, CancellationToken ct = default);
    Task<IReadOnlyList<MedicationConflict>> CheckInteractionsAsync(Guid patientId, IReadOnlyList<string> drugNames, CancellationToken ct = default);

    /// <summary>
    /// Returns the new prescription id; the allergy and interaction checks are separate calls.
    /// </summary>
    Task<Guid> CreateAsync(CreatePrescriptionInput input, CancellationToken ct = default);
}
