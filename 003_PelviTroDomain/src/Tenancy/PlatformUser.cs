using PelviTro.Domain.Common;

namespace PelviTro.Domain.Tenancy;

/// <summary>
/// A human platform admin — a named account that signs in to the Platform Admin app with a
/// username and password, replacing the single shared <c>PlatformAdmin:ApiKey</c>. Every
/// admin activates tenants and runs the rest of the admin surface, so attribution becomes
/// per-person. Sits at the ROOT of the clinic-scoped model (an account OF the platform, not
/// of a clinic): no <c>ClinicId</c>, NOT a sync member, NOT <see cref="IClinicOwned"/>.
/// </summary>
public sealed class PlatformUser : Entity
{
    /// <summary>The login name; UNIQUE, required (NOT NULL).</summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>The self-describing PBKDF2 hash ("v1:iter:salt:hash") — never the plaintext.</summary>
    public string PasswordHash { get; set; } = string.Empty;

    /// <summary>The name shown in the portal (e.g. on a suspend confirmation); required.</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>False disables the account without deleting it, so its audit rows stay attributable.</summary>
    public bool Active { get; set; } = true;
}
