namespace PelviTro.Shared.Contracts;

/// <summary>
/// The outcome of evaluating a cached licence: its status, the verified payload (null when there is
/// none or it failed to verify) and the UTC calendar days on which validity and grace end.
/// </summary>
public sealed record LicenseSnapshot(
    LicenseStatus Status,
    LicensePayload? Payload,
    DateOnly? ValidUntil,
    DateOnly? GraceUntil);
