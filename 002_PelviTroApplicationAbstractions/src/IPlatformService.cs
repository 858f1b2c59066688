using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

public interface IPlatformService
{
    // Update Clinic status for the given tenants (suspend or reactivate).
    Task SetStatusAsync(IReadOnlyList<Guid> tenantIds, TenantStatus status, string? reason = null, CancellationToken ct = default);

    // Move the Clinic to a different plan by key.
    Task ChangePlanAsync(Guid tenantId, string planKey, CancellationToken ct = default);

    // Platform-side disabled-module list for the Clinic's entitlements.
    Task SetEntitlementsAsync(Guid tenantId, IReadOnlyList<string> disabledModules, CancellationToken ct = default);

    // Update a plan's display name, monthly price, and capacity limits (platform Plans view).
    Task UpdatePlanAsync(string planKey, string displayName, decimal monthlyPrice, int maxClinics, int maxUsers, CancellationToken ct = default);

    // Extend the trial by the given number of days.
    Task ExtendTrialAsync(Guid tenantId, int days, CancellationToken ct = default);
}
