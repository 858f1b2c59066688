/*
 * Builds dashboard chart data from billing records over the six months ending today, optionally
 * limited to one location. Four no-tracking queries load invoices, credit notes, payments and
 * refunds by day-key range, then all grouping happens in memory: a current-month payment breakdown
 * by method net of refunds, six monthly bars, and a thirty-day trend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

public sealed partial class EfDashboardQueries : IDashboardQueries
{
    public async partial Task<DashboardCharts> ChartsAsync(DateOnly today, Guid? locationId, CancellationToken ct)
    {
        // 6 tháng gần nhất, tính cả tháng hiện tại.
        var monthStart = new DateOnly(today.Year, today.Month, 1);
        // Starts on the first day of the month five months back; the range ends today, not at
        // month end.
        var fromYmd = PelviTroDbContext.Ymd(monthStart.AddMonths(-5));
        var toYmd = PelviTroDbContext.Ymd(today);

        var invoices = await _db.Invoices.AsNoTracking()
            .Where(i => i.Status != InvoiceStatus.Voided
                && (locationId == null || i.LocationId == locationId)
                && i.IssuedYmd >= fromYmd && i.IssuedYmd <= toYmd)
            .Select(i => new { i.IssuedAt, Grand = i.Grand })
            .ToListAsync(ct);

        // The location filter checks the linked invoice through a subquery, and that invoice's
        // voided status is not checked.
        var credits = await _db.CreditNotes.AsNoTracking()
            .Where(c => c.IssuedYmd >= fromYmd && c.IssuedYmd <= toYmd
                && (locationId == null || _db.Invoices.Any(i => i.Id == c.InvoiceId && i.LocationId == locationId)))
            .Select(c => new { c.IssuedAt, Amount = c.Amount })
            .ToListAsync(ct);

        var payments = await _db.Payments.AsNoTracking()
            .Where(p => p.PaidYmd >= fromYmd && p.PaidYmd <= toYmd
                && (locationId == null || _db.Invoices.Any(i => i.Id == p.InvoiceId && i.LocationId == locationId)))
            .Select(p => new { p.PaidAt, p.Method, p.Amount })
            .ToListAsync(ct);

        var refunds = await _db.Refunds.AsNoTracking()
            .Where(r => r.RefundedYmd >= fromYmd && r.RefundedYmd <= toYmd
                && (locationId == null || _db.Invoices.Any(i => i.Id == r.InvoiceId && i.LocationId == locationId)))
            .Select(r => new { r.RefundedAt, r.Method, r.Amount })
            .ToListAsync(ct);
        // The lower bound is monthStart and the upper bound comes from the toYmd filter, so only
        // this month's refunds count.
        var refundByMethod = refunds.Where(r => DateOf(r.RefundedAt) >= monthStart)
            .GroupBy(r => r.Method)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.Amount));

        // Doanh số ròng = Σ(invoice.Grand chưa hủy) − Σ(credit note) trong tháng.
        var breakdown = payments.Where(p => DateOf(p.PaidAt) >= monthStart)
            .GroupBy(p => p.Method)
            .Select(g => new MethodSlice(g.Key.ToString(), Round(g.Sum(p => p.Amount) - refundByMethod.GetValueOrDefault(g.Key))))
            .Where(s => s.Amount > 0)
            .OrderByDescending(s => s.Amount)
            .ToList();
        // Sums the rounded slices, so methods whose refunds reach or exceed payments add nothing,
        // and refunds under a method with no payment this month are never subtracted.
        var totalCollected = Round(breakdown.Sum(s => s.Amount));

        var bars = new List<RevenueBar>();
        // Counts down so bars run oldest to newest; with monthStart in March, the first bar is
        // October of the previous year.
        for (var i = 5; i >= 0; i--)
        {
            var m = monthStart.AddMonths(-i);
            var mEnd = m.AddMonths(1).AddDays(-1);
            var salesMonth = Round(
                       invoices.Where(x => DateOf(x.IssuedAt) >= m && DateOf(x.IssuedAt) <= mEnd)
                               .Sum(x => x.Grand)
                       - credits.Where(c => DateOf(c.IssuedAt) >= m && DateOf(c.IssuedAt) <= mEnd)
                               .Sum(c => c.Amount));
            var refundedMonth = Round(refunds
                .Where(r => DateOf(r.RefundedAt) >= m && DateOf(r.RefundedAt) <= mEnd)
                .Sum(r => r.Amount));
            // Refunds are rounded first, then subtracted from the month's payments, and the
            // difference is rounded again.
            var collectedMonth = Round(payments
                .Where(p => DateOf(p.PaidAt) >= m && DateOf(p.PaidAt) <= mEnd)
                .Sum(p => p.Amount) - refundedMonth);
            bars.Add(new RevenueBar(m.Year, m.Month, salesMonth, collectedMonth, refundedMonth));
        }

        var trend = new List<TrendPoint>(TrendDays);
        // Covers the thirty days ending today, oldest first, always inside the loaded range; each
        // point is invoice grand totals minus credit notes for that day, not payments.
        for (var i = 29; i >= 0; i--)
        {
            var day = today.AddDays(-i);
            var collected = Round(
                       invoices.Where(x => DateOf(x.IssuedAt) == day).Sum(x => x.Grand)
                       - credits.Where(c => DateOf(c.IssuedAt) == day).Sum(c => c.Amount));
            trend.Add(new TrendPoint(day, collected));
        }

        return new DashboardCharts(breakdown, totalCollected, bars, trend);
    }
}
