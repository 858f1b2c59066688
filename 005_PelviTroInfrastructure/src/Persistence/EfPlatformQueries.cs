/*
 * Builds read-only admin views across all tenants by loading whole tables without tracking and
 * joining them in memory through dictionaries keyed by id. The tenant list and the metrics both
 * treat a subscription as open when EndedOn is null, and take the first open one per tenant as
 * current. The detail view loads one tenant with its owner, clinics, user count and full
 * subscription history. The methods share only the injected context and need no call order.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Tenancy;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Cross-tenant aggregation reads for the SaaS platform admin dashboard.
/// </summary>
public sealed class EfPlatformQueries : IPlatformQueries
{
    private readonly PelviTroDbContext _db;
    public EfPlatformQueries(PelviTroDbContext db) => _db = db;

    public async Task<IReadOnlyList<PlatformTenantItem>> TenantsAsync(CancellationToken ct = default)
    {
        // Four whole tables are loaded and then joined in memory, so the cost grows with total row
        // counts.
        var tenants = await _db.Tenants.AsNoTracking().ToListAsync(ct);
        var openSubs = await _db.Subscriptions.AsNoTracking().Where(s => s.EndedOn == null).ToListAsync(ct);
        var plans = await _db.Plans.AsNoTracking().ToListAsync(ct);
        var clinics = await _db.Clinics.AsNoTracking().ToListAsync(ct);

        var planById = plans.ToDictionary(p => p.Id);
        // GroupBy with First keeps one open subscription per tenant where a plain ToDictionary
        // would throw on duplicate keys; which one is kept follows load order.
        var subByTenant = openSubs.GroupBy(s => s.TenantId).ToDictionary(g => g.Key, g => g.First());
        // Tenants without clinics have no entry here, so TryGetValue below leaves their count at
        // 0.
        var clinicCount = clinics.GroupBy(c => c.TenantId).ToDictionary(g => g.Key, g => g.Count());

        return tenants
            .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .Select(t =>
            {
                subByTenant.TryGetValue(t.Id, out var sub);
                // If the subscription's PlanId matches no plan, plan stays null: key and display
                // name become empty strings, but the price still comes from the subscription.
                Plan? plan = sub is not null && planById.TryGetValue(sub.PlanId, out var p) ? p : null;
                clinicCount.TryGetValue(t.Id, out var cc);
                return new PlatformTenantItem(t.Id, t.Name, plan?.Key ?? "", plan?.DisplayName ?? "", cc, t.Status, sub?.Price ?? 0m);
            })
            .ToList();
    }

    public async Task<PlatformMetrics> MetricsAsync(CancellationToken ct = default)
    {
        var tenants = await _db.Tenants.AsNoTracking().ToListAsync(ct);
        var openSubs = await _db.Subscriptions.AsNoTracking().Where(s => s.EndedOn == null).ToListAsync(ct);
        var plans = await _db.Plans.AsNoTracking().ToListAsync(ct);

        // Example: an Active tenant with an open subscription priced 49 and a Trial tenant priced
        // 29 give an MRR of 49. An Active tenant with no open subscription adds 0.
        var subByTenant = openSubs.GroupBy(s => s.TenantId).ToDictionary(g => g.Key, g => g.First());

        // MRR counts only tenants that are actually generating revenue.
        var mrr = tenants.Where(t => t.Status == TenantStatus.Active)
                         .Sum(t => subByTenant.TryGetValue(t.Id, out var s) ? s.Price : 0m);

        // Counts every open subscription per plan whatever the tenant's status, so unlike MRR this
        // includes trial, suspended and churned tenants.
        var tenantCountByPlanId = openSubs.GroupBy(s => s.PlanId).ToDictionary(g => g.Key, g => g.Count());
        var byPlan = plans
            .OrderBy(p => p.MonthlyPrice)
            .Select(p => new PlanCount(p.Key, p.DisplayName, tenantCountByPlanId.TryGetValue(p.Id, out int c) ? c : 0))
            .ToList();

        // Total counts all tenants, whatever their status.
        return new PlatformMetrics(
            Mrr: mrr,
            Active: tenants.Count(t => t.Status == TenantStatus.Active),
            Trial: tenants.Count(t => t.Status == TenantStatus.Trial),
            Suspended: tenants.Count(t => t.Status == TenantStatus.Suspended),
            Churned: tenants.Count(t => t.Status == TenantStatus.Churned),
            Total: tenants.Count,
            ByPlan: byPlan);
    }

    public async Task<TenantDetail?> TenantDetailAsync(Guid tenantId, CancellationToken ct = default)
    {
        var tenant = await _db.Tenants.AsNoTracking().FirstOrDefaultAsync(t => t.Id == tenantId, ct);
        // An unknown id yields null rather than an exception.
        if (tenant is null) return null;

        // A missing owner leaves OwnerName as an empty string.
        var owner = await _db.Owners.AsNoTracking().FirstOrDefaultAsync(o => o.Id == tenant.OwnerId, ct);
        var clinics = await _db.Clinics.AsNoTracking().Where(c => c.TenantId == tenantId).ToListAsync(ct);

        // Users are clinic-scoped, so count them across this tenant's clinics,
        // ignoring query filters over the tenant's clinic ids.
        var clinicIds = clinics.Select(c => c.Id).ToList();
        // With no clinics the count is 0 without a database round trip.
        int userCount = clinicIds.Count == 0 ? 0
            : await _db.Users.IgnoreQueryFilters().AsNoTracking().CountAsync(u => clinicIds.Contains(u.ClinicId), ct);

        var plans = await _db.Plans.AsNoTracking().ToListAsync(ct);
        var planById = plans.ToDictionary(p => p.Id);

        var subs = await _db.Subscriptions.AsNoTracking().Where(s => s.TenantId == tenantId).ToListAsync(ct);
        // Descending on a bool puts true, the open subscriptions, first. Within each group the
        // latest start comes first, then the latest end.
        var history = subs
            .OrderByDescending(s => s.EndedOn == null) // open/current first
            .ThenByDescending(s => s.StartedOn)
            .ThenByDescending(s => s.EndedOn)
            .Select(s =>
            {
                // An unmatched plan gives empty key and display name; price, dates and billing
                // cycle still come from the subscription.
                planById.TryGetValue(s.PlanId, out var plan);
                return new SubscriptionHistoryItem(plan?.Key ?? "", plan?.DisplayName ?? "", s.Price, s.StartedOn, s.EndedOn, s.BillingCycle);
            })
            .ToList();

        // Sorting once keeps ClinicNames and Clinics in the same order, so their entries line up
        // by index.
        var clinicList = clinics.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();

        return new TenantDetail(
            Id: tenant.Id,
            Name: tenant.Name,
            Status: tenant.Status,
            TrialEndsOn: tenant.TrialEndsOn,
            CreatedAt: tenant.CreatedAt,
            SuspendedAt: tenant.SuspendedAt,
            SuspendReason: tenant.SuspendReason,
            OwnerName: owner?.Name ?? "",
            ClinicNames: clinicList.Select(c => c.Name).ToList(),
            UserCount: userCount,
            Subscriptions: history,
            PlatformDisabledModules: tenant.PlatformDisabledModules,
            Clinics: clinicList.Select(c => new TenantClinicItem(c.Id, c.Name)).ToList());
    }

    /// <summary>
    /// Sorted in memory by monthly price ascending, the same order the metrics use for ByPlan.
    /// </summary>
    public async Task<IReadOnlyList<PlanItem>> PlansAsync(CancellationToken ct = default) =>
        (await _db.Plans.AsNoTracking().ToListAsync(ct))
            .OrderBy(p => p.MonthlyPrice)
            .Select(p => new PlanItem(p.Key, p.DisplayName, p.MonthlyPrice, p.MaxClinics, p.MaxUsers))
            .ToList();
}
