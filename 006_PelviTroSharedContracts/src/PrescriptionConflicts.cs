namespace PelviTro.Shared.Contracts;

/// <summary>A prescribed drug that matches one of the patient's recorded allergies.</summary>
public sealed record AllergyConflict(string DrugName, string Allergy);

/// <summary>A prescribed drug that interacts with a medication the patient already takes.</summary>
public sealed record MedicationConflict(string DrugName, string ExistingMedication, string Detail);
