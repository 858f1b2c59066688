/*
 * Builds a per-patient receivables aging list as of a given date. It loads every non-voided
 * invoice and, if a location is given, keeps only that location's invoices. It then loads the
 * payments, credit notes and refunds tied to those invoice ids and sums each per invoice. Per
 * patient it adds up the outstanding amounts, keeps only positive totals, and measures age from
 * the earliest issue date.
 */
using Microsoft.EntityFrameworkCore;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Per-patient accounts-receivable aging: the net outstanding balance of each
/// patient's non-voided invoices and the age in days of the oldest one.
/// </summary>
internal static class ArCalculator
{
    public static async Task<IReadOnlyList<AgedBalance>> ComputeAsync(
        PelviTroDbContext db, DateOnly asOf, Guid? locationId = null, CancellationToken ct = default)
    {
        var outstanding = await db.Invoices.AsNoTracking()
            .Where(i => i.Status != PelviTro.Domain.Billing.InvoiceStatus.Voided)
            .ToListAsync(ct);
        // The location filter runs in memory, after all non-voided invoices across every location
        // have been loaded.
        if (locationId is { } loc)
            outstanding = outstanding.Where(i => i.LocationId == loc).ToList();
        // Returning early on an empty set skips the three follow-up queries.
        if (outstanding.Count == 0) return [];

        var invoiceIds = outstanding.Select(i => i.Id).ToHashSet();

        // Scope by InvoiceId rather than by location: payment/credit/refund carry
        // no LocationId, so a location-scoped board would otherwise net against
        // spend elsewhere and under-report the debtor.
        var payments = await db.Payments.AsNoTracking()
            .Where(p => invoiceIds.Contains(p.InvoiceId)).ToListAsync(ct);
        // Summing per invoice id gives at most one value per invoice; invoices with no payments
        // have no key here.
        var paidByInvoice = payments.GroupBy(p => p.InvoiceId)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.Amount));

        var credits = await db.CreditNotes.AsNoTracking()
            .Where(c => invoiceIds.Contains(c.InvoiceId)).ToListAsync(ct);
        var creditByInvoice = credits.GroupBy(c => c.InvoiceId)
            .ToDictionary(g => g.Key, g => g.Sum(c => c.Amount));

        var refunds = await db.Refunds.AsNoTracking()
            .Where(r => invoiceIds.Contains(r.InvoiceId)).ToListAsync(ct);
        var refundByInvoice = refunds.GroupBy(r => r.InvoiceId)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.Amount));

        var rows = new List<AgedBalance>();
        foreach (var group in outstanding.GroupBy(i => i.PatientId))
        {
            // Rounding happens once on the patient total, not per invoice. Example: grand 100,
            // credits 10, payments 50, refunds 5 gives 100 − 10 − (50 − 5) = 45.
            decimal balance = BillingBalance.Round(group.Sum(i => BillingBalance.Outstanding(
                i.Grand,
                Get(creditByInvoice, i.Id),
                Get(paidByInvoice, i.Id),
                Get(refundByInvoice, i.Id))));
            // An overpaid invoice yields a negative amount that offsets debt on the same patient's
            // other invoices. Patients whose net is zero or negative are left out.
            if (balance <= 0) continue;
            // The issue date is taken from the UTC calendar date. Days is negative if asOf falls
            // before it.
            var issued = group.Min(i => DateOnly.FromDateTime(i.IssuedAt.UtcDateTime));
            rows.Add(new AgedBalance(group.Key, balance, asOf.DayNumber - issued.DayNumber));
        }
        return rows;
    }

    /// <summary>
    /// Returns 0 when an invoice has no matching rows.
    /// </summary>
    internal static decimal Get(IReadOnlyDictionary<Guid, decimal> d, Guid id)
        => d.TryGetValue(id, out var v) ? v : 0m;

    internal readonly record struct AgedBalance(Guid PatientId, decimal Balance, int Days);
}
