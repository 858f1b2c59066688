namespace PelviTro.Shared.Contracts;

/// <summary>
/// Initial data snapshot for the patient-edit modal: names, contact details, birth date, allergies,
/// billing company, household, guardian and address.
/// </summary>
public sealed record PatientEditData(
    string FirstName,
    string LastName,
    string? Phone,
    string? NationalId,
    DateOnly? BirthDate,
    string? Allergies,
    Guid? BillToCompanyId,
    Guid? HouseholdId = null,
    Guid? GuardianPatientId = null,
    string? AddressStreet = null,
    string? AddressCity = null,
    string? AddressPostalCode = null);
