using PelviTro.Domain.Common;

namespace PelviTro.Domain.Tenancy;

/// <summary>
/// A licensable practice under a <see cref="Tenant"/> — the unit the per-tenant licence grant
/// caps. The first clinic per tenant is auto-created at tenant-activation.
/// </summary>
public sealed class Clinic : Entity
{
    /// <summary>The owning tenant's GUID (a <see cref="Tenant"/> row id).</summary>
    public Guid TenantId { get; set; }

    /// <summary>The owning account's GUID — denormalized from <c>Tenant.OwnerId</c> at creation so
    /// licence enforcement counts clinics without a join.</summary>
    public Guid OwnerId { get; set; }

    /// <summary>Display name — neutral default; tenants rename it in Settings. Required.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The registered legal name used on printed documents; when null, printing falls
    /// back to <see cref="Name"/>.</summary>
    public string? LegalName { get; set; }
}
