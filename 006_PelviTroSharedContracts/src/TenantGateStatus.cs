namespace PelviTro.Shared.Contracts;

/// <summary>
/// Small, cacheable snapshot of a tenant's gate state for the tenant-status middleware.
/// <paramref name="TenantId"/> is null if the tenant doesn't exist.
/// </summary>
public sealed record TenantGateStatus(Guid? TenantId, TenantStatus Status);
