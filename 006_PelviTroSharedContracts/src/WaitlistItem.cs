namespace PelviTro.Shared.Contracts;

/// <summary>One person waiting; <c>PatientId</c> and <c>Phone</c> are null for an unregistered walk-in.</summary>
public sealed record WaitlistItem(
    Guid Id,
    string Name,
    string Initials,
    bool WalkIn,
    bool Urgent,
    string? Note,
    Guid? PatientId,
    string? Phone);
