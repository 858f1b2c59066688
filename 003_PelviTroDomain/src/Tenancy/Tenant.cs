using PelviTro.Domain.Common;
using PelviTro.Shared.Contracts;

namespace PelviTro.Domain.Tenancy;

/// <summary>
/// A paying customer of the platform — one row per tenant. The tenant is the top of the
/// commercial hierarchy: it carries the whole network's identity across the portable
/// platform database, which sits at the ROOT of the clinic-scoped model — its rows are
/// platform-scoped, NOT owned by a clinic, so <see cref="Tenant"/> deliberately does NOT
/// implement <see cref="IClinicOwned"/> (compare <see cref="Location"/>, which rides the
/// ordinary clinic sync). The constructor-style initializers double as a NOT-NULL guard
/// and the required-field markers.
/// </summary>
public sealed class Tenant : Entity
{
    /// <summary>The tenant's name — the network's top-level label; required (NOT NULL).</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The <see cref="Owner"/> account that owns this tenant.
    /// </summary>
    public Guid OwnerId { get; set; }

    /// <summary>Lifecycle state — see <see cref="PelviTro.Shared.Contracts.TenantStatus"/>.</summary>
    public TenantStatus Status { get; set; }

    /// <summary>
    /// The calendar day (inclusive) a <c>trial</c> runs until; null when the tenant is
    /// already paying or suspended. The lifecycle, not the licence grant, owns the period
    /// to end — a grant is still issued to let a clinic activate during a trial.
    /// </summary>
    public DateOnly? TrialEndsOn { get; set; }

    /// <summary>
    /// The tenant's safety ceiling — a CSV of module keys a platform admin withholds for a
    /// free trial or a lapsed/suspended tenant, so a clinic running it cannot reach paid-only
    /// features regardless of any per-clinic toggle. <c>null</c> = no platform ceiling (a
    /// paying tenant); it is intersected server-side into each clinic's keyset on every edit.
    /// </summary>
    public string? PlatformDisabledModules { get; set; }

    /// <summary>When the tenant was provisioned (UTC) — set once at creation.</summary>
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>When the tenant was suspended (UTC), or null if it never was. Kept across a
    /// later reinstate so the audit trail of the last suspension survives.</summary>
    public DateTimeOffset? SuspendedAt { get; set; }

    /// <summary>Free-text reason a tenant was suspended; cleared on reinstate.</summary>
    public string? SuspendReason { get; set; }

    /// <summary>Opt-in switch: when true, the clinic's practice profile is stamped from the
    /// preconfig fields below on first activation. Default false so existing tenants are
    /// unaffected when this feature ships.</summary>
    public bool PreconfigEnabled { get; set; }

    /// <summary>Registered business name to pre-fill on the clinic's Settings → Business page.</summary>
    public string? PreconfigClinicLegalName { get; set; }

    /// <summary>VAT number (NUI) to pre-fill.</summary>
    public string? PreconfigVatNumber { get; set; }

    /// <summary>Fiscal number (NIPT) to pre-fill.</summary>
    public string? PreconfigFiscalNumber { get; set; }

    /// <summary>VAT regime, stored as a number.</summary>
    public int? PreconfigVatRegime { get; set; }

    /// <summary>ISO currency code, e.g. "EUR" or "ALL".</summary>
    public string? PreconfigCurrency { get; set; }

    /// <summary>Stamped once when the profile is applied; null means not yet done.
    /// Guards re-application on subsequent activations.</summary>
    public DateTimeOffset? PreconfigProfileAppliedAt { get; set; }
}
