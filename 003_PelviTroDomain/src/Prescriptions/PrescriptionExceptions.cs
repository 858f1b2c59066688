using PelviTro.Shared.Contracts;

namespace PelviTro.Domain.Prescriptions;

/// <summary>A prescription was refused: a drug conflicts with the patient's documented allergies and no reason was given.</summary>
public sealed class AllergyConflictException(IReadOnlyList<AllergyConflict> conflicts)
    : InvalidOperationException($"Allergy conflict: {conflicts.Count} drug(s) clash with documented allergies; a written reason is required.")
{
    public IReadOnlyList<AllergyConflict> Conflicts { get; } = conflicts;
}

/// <summary>A prescription was refused: a drug interacts with a current medication and no reason was given.</summary>
public sealed class MedicationInteractionException(IReadOnlyList<MedicationConflict> interactions)
    : InvalidOperationException($"Drug interaction: {interactions.Count} drug(s) interact with current medications; a written reason is required.")
{
    public IReadOnlyList<MedicationConflict> Interactions { get; } = interactions;
}
