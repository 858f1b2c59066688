namespace PelviTro.Shared.Contracts;

/// <summary>Compact patient row for the lobby <c>patient.list</c> response — covers the "all registered patients" table
/// (code, sex, phone, national ID, allergies, balance, last visit, explicit status). <c>Balance</c> is the total due.
/// <c>Status</c>: 0 = Active (the registered default), 1 = Archived.</summary>
public sealed record PatientListItem(Guid Id, string Code, string FullName, string Initials, string? Phone,
    string? NationalId, string? Allergies, decimal Balance, DateOnly? LastVisit, int Status);
