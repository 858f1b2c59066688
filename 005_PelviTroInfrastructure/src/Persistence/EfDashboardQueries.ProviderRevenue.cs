/*
 * Builds the per-provider revenue rows for a dashboard. It keeps the non-void invoices issued in
 * the date window and, optionally, at one location, and narrows the window's payments and refunds
 * to those invoices. It then loads user display names and material-consumption stock movements,
 * and groups the invoices by provider. For each provider it computes production, net cash, visits,
 * average value, consumables cost and margin. Rows are sorted by production, highest first, then
 * by provider name.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Identity;
using PelviTro.Domain.Inventory;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

public sealed partial class EfDashboardQueries : IDashboardQueries
{
    private async partial Task<IReadOnlyList<ProviderRevenue>> ProviderRevenuesAsync(
        IReadOnlyList<Invoice> nonVoidInvoices,
        IReadOnlyList<Payment> windowPayments,
        IReadOnlyList<Refund> windowRefunds,
        DateOnly from,
        DateOnly to,
        Guid? locationId,
        CancellationToken ct)
    {
        // An invoice is kept when its issue day lies between from and to inclusive; a null
        // locationId keeps every location.
        var inWindow = nonVoidInvoices
            .Where(i => DateOf(i.IssuedAt) is var day && day >= from && day <= to && (locationId is null || i.LocationId == locationId))
            .ToList();
        if (inWindow.Count == 0)
        {
            return Array.Empty<ProviderRevenue>();
        }

        var invoiceIds = inWindow.Select(i => i.Id).ToHashSet();
        // Payments and refunds are limited to the kept invoice ids, so net cash only counts money
        // tied to invoices produced in this window.
        var payments = windowPayments.Where(p => invoiceIds.Contains(p.InvoiceId)).ToList();
        var refunds = windowRefunds.Where(r => invoiceIds.Contains(r.InvoiceId)).ToList();

        var users = await _db.Users.AsNoTracking().ToListAsync(ct);
        var nameById = users.ToDictionary(u => u.Id, u => u.DisplayName);

        // consumables per provider (issues) in the window.
        var consumablesByProvider = await _db.StockMovements.AsNoTracking()
            .Where(m => m.Kind == MovementKind.ConsumeMaterial && m.ProviderId != null)
            .ToListAsync(ct);
        // Dates are filtered in memory after loading every consumption movement that has a
        // provider. Each movement costs Qty times UnitCost, and a missing cost counts as zero: 3 ×
        // 2.50 plus 1 with no cost gives 7.50.
        var consumableMap = consumablesByProvider
            .Where(m => DateOf(m.At) >= from)
            .Where(m => DateOf(m.At) <= to)
            .GroupBy(m => m.ProviderId!.Value)
            .ToDictionary(g => g.Key, g => Round(g.Sum(m => m.Qty * (m.UnitCost ?? 0m))));

        var list = new List<ProviderRevenue>();
        foreach (var grp in inWindow.GroupBy(i => i.ProviderId))
        {
            // Invoices without a provider, or whose provider id has no user, are labelled with a
            // dash.
            var provider = grp.Key is { } pid && nameById.TryGetValue(pid, out var nm) ? nm : "—";
            var production = Round(grp.Sum(i => i.Grand));
            var visits = grp.Count();
            var invoiceSet = grp.Select(i => i.Id).ToHashSet();
            // Net is payments minus refunds on this provider's invoices: 200 paid and 50 refunded
            // gives 150.
            var net = Round(payments.Where(p => invoiceSet.Contains(p.InvoiceId)).Sum(p => p.Amount) - refunds.Where(r => invoiceSet.Contains(r.InvoiceId)).Sum(r => r.Amount));
            var avgValue = visits == 0 ? 0m : Round(production / visits);
            // A null provider key has no consumables, so its margin equals its production.
            var consumables = grp.Key is { } pk ? consumableMap.GetValueOrDefault(pk, 0m) : 0m;
            var margin = Round(production - consumables);
            list.Add(new ProviderRevenue(provider, Initials(provider), production, net, visits, avgValue, consumables, margin));
        }
        // The ordinal name tiebreak gives rows with equal production a fixed order.
        return list.OrderByDescending(r => r.Production).ThenBy(r => r.Provider, StringComparer.Ordinal).ToList();
    }
}
