namespace PelviTro.Shared.Contracts;

/// <summary>A clinic user whose credentials (or refresh token) were accepted.</summary>
public sealed record AuthenticatedUser(
    Guid UserId,
    string Username,
    string DisplayName,
    string RoleKey,
    Guid ClinicId,
    bool MustChangePassword);
