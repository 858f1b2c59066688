namespace PelviTro.Shared.Contracts;

/// <summary>
/// One row of a duplicate-patient lookup:
/// the id + the 3 signals (NationalId / Phone / FullName) used to spot patients that may be the same person.
/// </summary>
public sealed record PatientDuplicateRow(Guid Id, string? NationalId, string? Phone, string FullName);
