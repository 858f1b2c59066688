/*
 * Read-only platform views: the tenant list, aggregate metrics, one tenant's detail and the plan
 * catalog.
 */
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

// Cross-tenant platform queries for the platform back office.
public interface IPlatformQueries
{
    Task<IReadOnlyList<PlatformTenantItem>> TenantsAsync(CancellationToken ct = default);
    Task<PlatformMetrics> MetricsAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns a non-nullable TenantDetail, so callers get no null result for a missing tenant.
    /// </summary>
    Task<TenantDetail> TenantDetailAsync(Guid tenantId, CancellationToken ct = default);
    Task<IReadOnlyList<PlanItem>> PlansAsync(CancellationToken ct = default);
}
