using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Identity;

/// <summary>A stored refresh token (only its SHA-256 hash) with a snapshot of the user.</summary>
public sealed class RefreshToken : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public Guid UserId { get; set; }

    public string TokenHash { get; set; } = string.Empty;

    public DateTimeOffset ExpiresAt { get; set; }

    /// <summary>Set when the token is spent (rotated) or logged out.</summary>
    public DateTimeOffset? RevokedAt { get; set; }

    public string Username { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string RoleKey { get; set; } = string.Empty;
}
