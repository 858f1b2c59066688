/*
 * Builds a cash-flow summary for an inclusive date range: payments minus refunds per payment
 * method as inflow, and expenses summed per category as outflow, plus rounded totals and their
 * net. Payments and refunds are filtered in the database through the context's Ymd keys, while
 * every expense is loaded and filtered in memory by its date. Each row is rounded before totals
 * are summed.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Expenses;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

public sealed class EfCashflowQueries : ICashflowQueries
{
    private readonly PelviTroDbContext _db;
    private const int PaymentMethodCash = 0;
    private const int PaymentMethodCard = 1;
    private const int PaymentMethodBank = 2;

    public EfCashflowQueries(PelviTroDbContext db) => _db = db;

    public async Task<CashflowSummary> ForRangeAsync(
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken = default)
    {
        var fromYmd = PelviTroDbContext.Ymd(from);
        var toYmd = PelviTroDbContext.Ymd(to);

        var paymentProjections = await _db.Payments
            .AsNoTracking()
            .Where(p => p.PaidYmd >= fromYmd && p.PaidYmd <= toYmd)
            .Select(p => new { p.Method, p.Amount })
            .ToListAsync(cancellationToken);

        var refundProjections = await _db.Refunds
            .AsNoTracking()
            .Where(r => r.RefundedYmd >= fromYmd && r.RefundedYmd <= toYmd)
            .Select(r => new { r.Method, r.Amount })
            .ToListAsync(cancellationToken);

        var inRows = new List<CashflowInRow>();
        // Only method values 0, 1 and 2 become inflow rows; payments or refunds with any other
        // method are left out of the inflow.
        foreach (var method in new[] {
            PaymentMethodCash,
            PaymentMethodCard,
            PaymentMethodBank })
        {
            var pSum = paymentProjections
                .Where(p => (int)p.Method == method)
                .Sum(p => p.Amount);

            var rSum = refundProjections
                .Where(r => (int)r.Method == method)
                .Sum(r => r.Amount);

            var net = Round(pSum - rSum);
            // The skip tests the raw sums, so a method whose refunds cancel its payments still
            // gets a row: 50 paid and 50 refunded yields net 0.
            if (pSum == 0m && rSum == 0m) continue;
            inRows.Add(new CashflowInRow(method, net));
        }

        var inTotal = Round(inRows.Sum(r => r.Amount));

        // No date filter reaches the database here; the range test runs on the loaded list below.
        var expenseProjections = await _db.Expenses
            .AsNoTracking()
            .Select(e => new { e.Date, e.Category, e.Amount })
            .ToListAsync(cancellationToken);

        var outList = expenseProjections
            .Where(e => e.Date >= from && e.Date <= to)
            .GroupBy(e => (int)e.Category)
            .Select(g => new CashflowOutRow(g.Key, Round(g.Sum(e => e.Amount))))
            .OrderBy(r => r.Category)
            .ToList();

        var outTotal = Round(outList.Sum(r => r.Amount));

        return new CashflowSummary(
            inRows,
            outList,
            TotalIn: inTotal,
            TotalOut: outTotal,
            Net: Round(inTotal - outTotal));
    }

    /// <summary>
    /// Midpoints round away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Round(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
