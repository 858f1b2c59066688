namespace PelviTro.Shared.Contracts;

/// <summary>One issued licence grant for the platform's licence list.</summary>
public sealed record LicenseGrantItem(
    Guid Id,
    Guid TenantId,
    string TenantName,
    Guid? ClinicId,
    string? ClinicName,
    string? ActivationHash,
    DateTimeOffset IssuedAt,
    DateTimeOffset? ValidFrom,
    DateTimeOffset? ValidTo,
    int GraceDays,
    int? MaxSeats,
    Guid? IssuedById,
    bool Revoked = false);
