/*
 * Immutable patient profile holding identity, balance and invoice lines, plus optional household,
 * guardian and dependent details.
 */
namespace PelviTro.Shared.Contracts;

/// <summary>
/// The optional parameters come after the required ones, so callers may leave out all the household
/// fields.
/// </summary>
public sealed record PatientProfile(
    Guid Id,
    string FullName,
    string Code,
    string Phone,
    DateOnly? BirthDate,
    decimal Balance,
    IReadOnlyList<PatientInvoiceLine> Invoices,
    string Notes = "",
    string? HouseholdName = null,
    IReadOnlyList<HouseholdMemberRow>? HouseholdMembers = null,
    Guid? GuardianId = null,
    string? GuardianName = null,
    IReadOnlyList<HouseholdMemberRow>? Dependents = null);
