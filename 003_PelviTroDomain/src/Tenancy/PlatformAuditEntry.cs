using PelviTro.Domain.Common;

namespace PelviTro.Domain.Tenancy;

/// <summary>
/// An immutable platform-portal audit row — one per privileged action a platform admin
/// performed (sign-in, issue/renew/revoke, suspend/reinstate, tenant lifecycle, admin
/// management). Rows are written inside the same transaction as the change itself, so a
/// failed change leaves no spurious record. Read back through a server-side
/// <c>ORDER BY Seq DESC LIMIT ?</c>.
/// </summary>
public sealed class PlatformAuditEntry : Entity
{
    /// <summary>The acting platform-admin session, or null when the action ran anonymously — a
    /// failed sign-in with an unknown username. A successful sign-in attributes to its own session.</summary>
    public Guid? PlatformUserId { get; set; }

    /// <summary>The acting username — denormalised so the history survives deactivation or deletion
    /// of the account; required. Frozen from the signed-in session, never from a request body.</summary>
    public string Actor { get; set; } = string.Empty;

    /// <summary>A code-fixed action name the caller passes explicitly — never inferred.</summary>
    public string Action { get; set; } = string.Empty;

    /// <summary>The tenant the action targeted, or null for portal-wide actions.</summary>
    public Guid? TenantId { get; set; }

    /// <summary>Free text for the affected thing — e.g. <c>"yearly · expires 2026-12-01"</c> for issue/renew,
    /// or a ref or plan key for activate/suspend. Null for actions with nothing meaningful to record
    /// (revoke, reinstate); set explicitly at the repository layer, not copied from the input.</summary>
    public string? Detail { get; set; }

    /// <summary>When the action happened (UTC).</summary>
    public DateTimeOffset At { get; set; }

    /// <summary>Monotonic order — <c>IDENTITY</c> (SQLite <c>rowid</c> / PG <c>bigint GENERATED</c>).
    /// The log sorts descending on this for its "latest first" feed.</summary>
    public long Seq { get; set; }
}
