/*
 * Applies platform-level changes to tenants and plans through the EF context: batch suspend or
 * activate, switching a tenant's plan, forcing modules off, editing plan terms and extending
 * trials. Each method loads entities from _db, changes the tracked entities and then writes audit
 * entries through _audit, stamped with _actor.Name. Dates and times come from the injected
 * TimeProvider. Rejected requests throw InvalidOperationException before any entity is changed.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using PelviTro.Domain.Tenancy;
using PelviTro.Application.Abstractions;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// The EF implementation of <see cref="IPlatformService"/> — enforces the
/// suspend / plan constraints every time and emits a platform audit event for
/// each mutation.
/// </summary>
public sealed class EfPlatformService : IPlatformService
{
    private readonly PelviTroDbContext _db;
    private readonly TimeProvider _clock;
    private readonly IPlatformAudit _audit;
    /// <summary>
    /// Its Name is passed as the actor on every audit entry written here.
    /// </summary>
    private readonly AuditActor _actor;

    public EfPlatformService(PelviTroDbContext db, TimeProvider clock, IPlatformAudit audit, AuditActor actor)
    {
        _db = db;
        _clock = clock;
        _audit = audit;
        _actor = actor;
    }

    public async Task SetStatusAsync(
        IReadOnlyList<Guid> tenantIds, TenantStatus status, string? reason = null, CancellationToken ct = default)
    {
        if (tenantIds.Count == 0)
        {
            return; // filter matched nothing — no-op rather than an error
        }
        // The set removes duplicate ids, so each tenant is changed and audited once. Ids with no
        // matching tenant are skipped without error.
        var ids = tenantIds.ToHashSet();
        var tenants = await _db.Tenants.Where(t => ids.Contains(t.Id)).ToListAsync(ct);
        if (tenants.Count == 0)
        {
            return;
        }

        // Mutate every tenant in the batch, then one platform-audit row each.
        foreach (var tenant in tenants)
        {
            tenant.Status = status;
            // Suspending stamps the time and a trimmed reason, and a whitespace-only reason is
            // stored as null. Any other status clears both fields.
            if (status == TenantStatus.Suspended)
            {
                tenant.SuspendedAt = _clock.GetUtcNow();
                tenant.SuspendReason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
            }
            else
            {
                tenant.SuspendedAt = null;
                tenant.SuspendReason = null;
            }
        }
        // Every status other than Suspended is audited as "tenant.activate".
        var action = status == TenantStatus.Suspended ? "tenant.suspend" : "tenant.activate";
        foreach (var tenant in tenants)
        {
            // The audit receives the reason as passed in, untrimmed and possibly null.
            await _audit.WriteAsync(action, tenant.Id, reason, _actor.Name, null, ct);
        }
    }

    public async Task ChangePlanAsync(Guid tenantId, string planKey, CancellationToken ct = default)
    {
        // Trimming lets " pro " match a plan keyed "pro"; a null key becomes empty before the
        // lookup.
        var key = (planKey ?? string.Empty).Trim();
        var tenant = await _db.Tenants.FirstOrDefaultAsync(t => t.Id == tenantId, ct);
        if (tenant is null)
        {
            throw new InvalidOperationException($"tenant {tenantId} does not exist");
        }
        var newPlan = await _db.Plans.FirstOrDefaultAsync(p => p.Key == key, ct)
            ?? throw new InvalidOperationException($"plan '{key}' does not exist");

        // The open subscription is the one with no EndedOn. If several match, only the first
        // returned is closed.
        var open = await _db.Subscriptions.FirstOrDefaultAsync(s => s.TenantId == tenantId && s.EndedOn == null, ct)
            ?? throw new InvalidOperationException($"tenant {tenantId} has no open subscription");
        // This check runs before the old subscription is closed, so a no-op switch changes
        // nothing.
        if (open.PlanId == newPlan.Id)
        {
            throw new InvalidOperationException("already on this plan");
        }

        // Capture the old plan + price BEFORE closing the subscription, for the
        // audit detail.
        var oldPlan = await _db.Plans.FirstOrDefaultAsync(p => p.Id == open.PlanId, ct);
        var oldPrice = open.Price;

        // Close the current subscription and start a new one — this is what
        // records the plan change.
        var today = DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime);
        // The old subscription ends on the same date the new one starts.
        open.EndedOn = today;
        _db.Subscriptions.Add(new Subscription
        {
            TenantId = tenantId,
            PlanId = newPlan.Id,
            Price = newPlan.MonthlyPrice,
            StartedOn = today,
            EndedOn = null,
            BillingCycle = "monthly",
        });

        // "0.##" with the invariant culture drops trailing zeros and uses a dot, so 49.50 → 29.00
        // prints as "€49.5 → €29".
        var detail =
            $"{oldPlan?.Key ?? "?"} → {newPlan.Key} " +
            $"(€{oldPrice.ToString("0.##", CultureInfo.InvariantCulture)} → " +
            $"€{newPlan.MonthlyPrice.ToString("0.##", CultureInfo.InvariantCulture)})";
        await _audit.WriteAsync("tenant.plan-changed", tenantId, detail, _actor.Name, null, ct);
    }

    public async Task SetEntitlementsAsync(Guid tenantId, IReadOnlyList<string> disabledModules, CancellationToken ct = default)
    {
        var tenant = await _db.Tenants.FirstOrDefaultAsync(t => t.Id == tenantId, ct);
        if (tenant is null)
        {
            throw new InvalidOperationException($"tenant {tenantId} does not exist");
        }

        // Normalise: keep only provided module keys, trim, and store as a
        // comma-separated FORCE-DISABLED list. An empty / null list → null (no
        // platform override), so the tenant is governed by the subscription.
        var normalised = (disabledModules ?? Array.Empty<string>())
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .Select(m => m.Trim())
            .ToList();
        // For example, [" a ", "", "b"] is stored as "a,b". Duplicates are kept, and an all-blank
        // list clears the override.
        tenant.PlatformDisabledModules = normalised.Count == 0 ? null : string.Join(",", normalised);

        // One platform-audit row for the override change; detail is the new
        // forced-off module key list (or "—" when cleared to "no override").
        var detail = normalised.Count == 0 ? "—" : string.Join(",", normalised);
        await _audit.WriteAsync("tenant.entitlements", tenantId, detail, _actor.Name, null, ct);
    }

    public async Task UpdatePlanAsync(
        string planKey, string displayName, decimal monthlyPrice, int maxClinics, int maxUsers, CancellationToken ct = default)
    {
        var key = (planKey ?? string.Empty).Trim();
        var plan = await _db.Plans.FirstOrDefaultAsync(p => p.Key == key, ct)
            ?? throw new InvalidOperationException($"plan '{key}' does not exist");

        var oldPrice = plan.MonthlyPrice;
        plan.DisplayName = (displayName ?? string.Empty).Trim();
        plan.MonthlyPrice = monthlyPrice;
        plan.MaxClinics = maxClinics;
        plan.MaxUsers = maxUsers;

        // When the price is unchanged, the audit detail is only the plan key.
        var priceChange = oldPrice == monthlyPrice
            ? string.Empty
            : $" (€{oldPrice.ToString("0.##", CultureInfo.InvariantCulture)} → " +
              $"€{monthlyPrice.ToString("0.##", CultureInfo.InvariantCulture)})";
        // Plan edits are not tied to one tenant, so the tenant id is null.
        await _audit.WriteAsync("plan.updated", null, plan.Key + priceChange, _actor.Name, null, ct);
    }

    public async Task ExtendTrialAsync(Guid tenantId, int days, CancellationToken ct = default)
    {
        var tenant = await _db.Tenants.FirstOrDefaultAsync(t => t.Id == tenantId, ct)
            ?? throw new InvalidOperationException($"tenant {tenantId} does not exist");
        if (tenant.Status != TenantStatus.Trial)
        {
            throw new InvalidOperationException($"tenant {tenantId} is not on Trial");
        }

        // Out-of-range input is clamped, not rejected: 0 or a negative count becomes 1, and 200
        // becomes 90.
        var extend = Math.Clamp(days, 1, 90);
        var today = DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime);
        // A trial still running is extended from its current end. With 5 days left and days = 10,
        // it ends 15 days from today. An expired or missing end date counts from today.
        var basis = tenant.TrialEndsOn is { } end && end > today ? end : today;
        tenant.TrialEndsOn = basis.AddDays(extend);

        // The detail has the form "+10d → yyyy-MM-dd", showing the new end date.
        await _audit.WriteAsync(
            "tenant.trial-extended", tenantId, $"+{extend}d → {tenant.TrialEndsOn:yyyy-MM-dd}", _actor.Name, null, ct);
    }
}
