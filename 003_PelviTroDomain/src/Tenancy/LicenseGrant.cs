using PelviTro.Domain.Common;
using PelviTro.Shared.Contracts;

namespace PelviTro.Domain.Tenancy;

/// <summary>
/// What the platform REMEMBERS about an issued licence, after purging its proof-signature bytes.
/// A grant records who was licensed, when, and until when; the offline cross-check key is a hash —
/// the signed blob remains with the customer as the full record. One row per tenant×clinic, so
/// issuing and re-issuing renew that clinic (revoking first for an instant change of plan).
/// </summary>
public sealed class LicenseGrant : Entity
{
    /// <summary>Days past <see cref="ValidUntil"/> before the licence reports expired; 14 by default.</summary>
    public int GraceDays { get; set; } = 14;

    /// <summary>The licensed clinic — the blob's <c>cid</c> claim, the server-side allocation unit
    /// (Owner → Tenant → Clinic → User). Guid.Empty on rows issued before clinic tenancy.</summary>
    public Guid ClinicId { get; set; }

    /// <summary>The licensed tenant — the blob's <c>tid</c> claim.</summary>
    public Guid TenantId { get; set; }

    /// <summary>The blob's <c>iat</c> (server's clock when the grant was first issued).</summary>
    public DateTimeOffset IssuedAt { get; set; }

    /// <summary>The blob's <c>exp</c> — the current term's end (server's day + the requested
    /// term), advanced in place by a renewal.</summary>
    public DateTimeOffset ValidUntil { get; set; }

    /// <summary>When the grant was last renewed (null for never-renewed grants).</summary>
    public DateTimeOffset? LastRenewedAt { get; set; }

    /// <summary>True once the platform invalidated this grant.</summary>
    public bool Revoked { get; set; }

    /// <summary>Integrity digest over a canonical serialisation of the OTHER columns; the signed
    /// blob stays the undisputed record.</summary>
    public string KeyHash { get; set; } = string.Empty;

    /// <summary>Seat cap for the grant; null when uncapped.</summary>
    public int? MaxSeats { get; set; }

    /// <summary>The platform user who issued the grant, if known.</summary>
    public Guid? IssuedById { get; set; }
}
