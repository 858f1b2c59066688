/*
 * Immutable input for creating a patient, in which only the first and last names are non-nullable.
 */
namespace PelviTro.Shared.Contracts;

/// <summary>
/// The company, household and guardian links and the address parts default to null when omitted.
/// </summary>
public sealed record CreatePatientInput(
    string FirstName,
    string LastName,
    string? Phone,
    string? NationalId,
    DateOnly? BirthDate,
    string? Allergies,
    Guid? BillToCompanyId = null,
    Guid? HouseholdId = null,
    Guid? GuardianPatientId = null,
    string? AddressStreet = null,
    string? AddressCity = null,
    string? AddressPostalCode = null);
