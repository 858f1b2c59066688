/*
 * Builds three read-only reports from the EF Core context: a sales book, receivables aging, and
 * provider productivity. Each report runs no-tracking queries and then assembles rows in memory.
 * The sales book merges non-voided invoices issued in the window with credit notes recorded in the
 * window, taking each note's net/VAT split from its credited invoice through CreditReversal.Split.
 * Aging leaves balance computation to ArCalculator and only attaches patient names. Productivity
 * groups invoices by provider and nets payments against refunds through an invoice-to-provider
 * map. Missing or blank names fall back to a dash.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

public sealed class EfReportingService : IReportingService
{
    /// <summary>
    /// One context serves every query here, and each query is awaited before the next begins, so
    /// the context never runs two operations at once.
    /// </summary>
    private readonly PelviTroDbContext _db;

    public EfReportingService(PelviTroDbContext db) => _db = db;

    /// <inheritdoc />
    public async Task<IReadOnlyList<SalesBookRow>> SalesBookAsync(DateOnly from, DateOnly to, Guid? locationId = null, CancellationToken cancellationToken = default)
    {
        // Both bounds are inclusive on the Ymd keys, so from == to selects a single day, and from
        // > to selects nothing.
        var fromYmd = PelviTroDbContext.Ymd(from);
        var toYmd = PelviTroDbContext.Ymd(to);

        // Only statutory documents count: voided invoices carry no
        // receivable and issue no credit note (VoidInvoice).
        var rows = await _db.Invoices.AsNoTracking()
            .Where(i => i.Status != InvoiceStatus.Voided
                        && (locationId == null || i.LocationId == locationId)
                        && i.IssuedYmd >= fromYmd && i.IssuedYmd <= toYmd)
            .Select(i => new
            {
                i.Id,
                i.Number,
                i.IssuedAt,
                i.PatientId,
                i.Net,
                i.Vat8,
                i.Vat18,
                i.Grand,
                Lines = i.Lines.Select(l => new { Tax = (int)l.Tax, l.UnitPrice, l.Quantity }),
            })
            .ToListAsync(cancellationToken);

        // Loads every patient rather than only those on these rows, because credit-note patients
        // are resolved later from the same dictionary.
        var names = await LoadPatientNamesAsync(cancellationToken);
        // Exempt is the unrounded sum of UnitPrice × Quantity over lines with tax code 0. For
        // example, lines of 50 × 2 and 30 × 1 at code 0 give 130.
        var list = rows.Select(i => new SalesBookRow(
            Number: i.Number,
            IssuedAt: i.IssuedAt,
            PatientId: i.PatientId,
            PatientName: NameOf(names, i.PatientId),
            Net: i.Net,
            Vat8: i.Vat8,
            Vat18: i.Vat18,
            Grand: i.Grand,
            InvoiceId: i.Id,
            IsCreditNote: false,
            Exempt: i.Lines.Where(l => l.Tax == 0).Sum(l => l.UnitPrice * l.Quantity)))
            .ToList();

        // Credit notes (payment refunds and clinical corrections) reverse
        // revenue for the day they are recorded, in their proportional
        // net/VAT split. A reversal whose original falls outside the branch
        // is left out.
        var creditNotes = await _db.CreditNotes.AsNoTracking()
            .Where(c => c.IssuedYmd >= fromYmd && c.IssuedYmd <= toYmd)
            .ToListAsync(cancellationToken);
        // Distinct ids mean an invoice with several credit notes is fetched only once.
        var creditedInvoiceIds = creditNotes
            .Select(c => c.InvoiceId)
            .Distinct()
            .ToList();

        // The query is skipped when nothing was credited. Credited invoices are fetched without
        // status, date or branch filters, because the original may be issued before the window or
        // at another branch. The branch check happens afterwards.
        var notes = creditedInvoiceIds.Count == 0
            ? new List<(Guid Id, Guid PatientId, Guid? LocationId, decimal Net, decimal Vat8, decimal Vat18, decimal Grand, decimal ExemptLines)>()
            : (await _db.Invoices.AsNoTracking()
                .Where(i => creditedInvoiceIds.Contains(i.Id))
                .Select(i => new
                {
                    i.Id,
                    i.PatientId,
                    i.LocationId,
                    i.Net,
                    i.Vat8,
                    i.Vat18,
                    i.Grand,
                    Lines = i.Lines.Select(l => new { Tax = (int)l.Tax, l.UnitPrice, l.Quantity }),
                })
                .ToListAsync(cancellationToken))
            .Select(i => (i.Id, i.PatientId, i.LocationId, i.Net, i.Vat8, i.Vat18, i.Grand,
                ExemptLines: i.Lines.Where(l => l.Tax == 0).Sum(l => l.UnitPrice * l.Quantity)))
            .ToList();

        // Both lookups are keyed by invoice id. An id missing from them means the credited invoice
        // was not found.
        var patientOfInvoice = notes.ToDictionary(i => i.Id, i => i.PatientId);
        var taxOfInvoice = notes.ToDictionary(i => i.Id,
            i => (i.Net, i.Vat8, i.Vat18, i.Grand, i.ExemptLines));

        // A null set disables branch filtering. Otherwise, a credit note is kept only if its
        // invoice was found and belongs to the requested branch.
        var branchInvoiceIds = locationId is null
            ? null
            : notes.Where(i => i.LocationId == locationId).Select(i => i.Id).ToHashSet();

        list.AddRange(creditNotes
            .Where(c => branchInvoiceIds == null || branchInvoiceIds.Contains(c.InvoiceId))
            .Select(c =>
            {
                // Falling back to Guid.Empty makes NameOf return a dash. All-zero tax totals are
                // then handed to Split unchanged.
                var patientId = patientOfInvoice.TryGetValue(c.InvoiceId, out var pid) ? pid : Guid.Empty;
                var tax = taxOfInvoice.TryGetValue(c.InvoiceId, out var t) ? t : (0m, 0m, 0m, 0m, 0m);
                var (net, vat8, vat18, grand, exempt) = CreditReversal.Split(c.Amount,
                    tax.Item1, tax.Item2, tax.Item3, tax.Item4, tax.Item5);
                // InvoiceId stays default for credit-note rows, and IsCreditNote marks them apart
                // from invoice rows.
                return new SalesBookRow(
                    Number: c.Number,
                    IssuedAt: c.IssuedAt,
                    PatientId: patientId,
                    PatientName: NameOf(names, patientId),
                    Net: net,
                    Vat8: vat8,
                    Vat18: vat18,
                    Grand: grand,
                    InvoiceId: default,
                    IsCreditNote: true,
                    Exempt: exempt);
            }));

        // Rows are ordered by issue time, with ties broken by ordinal number comparison, so the
        // order does not depend on culture.
        return list.OrderBy(r => r.IssuedAt).ThenBy(r => r.Number, StringComparer.Ordinal).ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ArAgingRow>> ArAgingAsync(DateOnly asOf, Guid? locationId = null, CancellationToken cancellationToken = default)
    {
        // Returning early on an empty result avoids the patient-name query entirely.
        var aged = await ArCalculator.ComputeAsync(_db, asOf, locationId, cancellationToken);
        if (aged.Count == 0)
            return Array.Empty<ArAgingRow>();

        var patientIds = aged.Select(a => a.PatientId).Distinct().ToList();
        // The id-filtered overload loads only the patients that appear in the aging result.
        var names = await LoadPatientNamesAsync(patientIds, cancellationToken);

        // Rows run from the oldest unpaid debt downward. Equal ages are ordered by patient id.
        return aged.Select(a => new ArAgingRow(a.PatientId, NameOf(names, a.PatientId), a.Balance, a.Days))
            .OrderByDescending(r => r.DaysOldestUnpaid)
            .ThenBy(r => r.PatientId)
            .ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ProviderProductivityRow>> ProviderProductivityAsync(DateOnly from, DateOnly to, Guid? locationId = null, CancellationToken cancellationToken = default)
    {
        // This uses the same inclusive day window as the sales book. Payments and refunds below
        // use it too.
        var fromYmd = PelviTroDbContext.Ymd(from);
        var toYmd = PelviTroDbContext.Ymd(to);

        // Non-void invoices in the window, optionally scoped to a branch.
        var invoices = await _db.Invoices.AsNoTracking()
            .Where(i => i.Status != InvoiceStatus.Voided
                        && (locationId == null || i.LocationId == locationId)
                        && i.IssuedYmd >= fromYmd && i.IssuedYmd <= toYmd)
            .ToListAsync(cancellationToken);

        // With no invoices there is nothing to attribute, so the payment, refund and user queries
        // are skipped.
        if (invoices.Count == 0)
            return Array.Empty<ProviderProductivityRow>();

        // Invoice id → attributed provider (null = unattributed). Payments are
        // attributed through their invoice, not the collecting cashier.
        var invoiceProvider = invoices.ToDictionary(i => i.Id, i => i.ProviderId);

        // Cash collected, minus the refunds netted per provider.
        var paymentRows = (await _db.Payments.AsNoTracking()
            .Where(p => p.PaidYmd >= fromYmd && p.PaidYmd <= toYmd)
            .ToListAsync(cancellationToken))
            .Where(p => invoiceProvider.ContainsKey(p.InvoiceId))
            .ToList();

        // Refunds are cash out; they net against the collections of the
        // invoice they are recorded against.
        var refunds = (await _db.Refunds.AsNoTracking()
            .Where(r => r.RefundedYmd >= fromYmd && r.RefundedYmd <= toYmd)
            .ToListAsync(cancellationToken))
            .Where(r => invoiceProvider.ContainsKey(r.InvoiceId))
            .ToList();

        // Unlike the patient lookups, this loads every user, and the productivity rows resolve
        // provider names from them.
        var names = await LoadProviderNamesAsync(cancellationToken);

        var rows = new List<ProviderProductivityRow>();
        // Invoices with a null ProviderId form their own group, reported under the dash name.
        foreach (var group in invoices.GroupBy(i => i.ProviderId))
        {
            // Production is the rounded sum of Grand over the group's in-window invoices.
            var production = Round(group.Sum(i => i.Grand));
            var invoiceCount = group.Count();
            var ids = group.Select(i => i.Id).ToHashSet();
            // Only payments and refunds dated in the window and recorded against this group's
            // in-window invoices are counted. Payments on invoices issued earlier drop out. For
            // example, payments of 100 and 50 with a 30 refund give 120. Rounding happens after
            // the subtraction, and the result can be negative.
            var collected = Round(paymentRows.Where(p => ids.Contains(p.InvoiceId)).Sum(p => p.Amount)
                - refunds.Where(p => ids.Contains(p.InvoiceId)).Sum(p => p.Amount));
            // Divides the already-rounded production and rounds again. For example, 100.00 across
            // 3 invoices gives 33.33.
            var avg = invoiceCount == 0 ? 0m : Round(production / invoiceCount);

            rows.Add(new ProviderProductivityRow(group.Key, ProviderNameOf(names, group.Key),
                production, collected, invoiceCount, avg));
        }

        // Highest production first; ties broken by name for stable output.
        return rows.OrderByDescending(r => r.Production)
            .ThenBy(r => r.Provider, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Assigning by indexer means a repeated id keeps the last display name instead of throwing.
    /// </summary>
    private async Task<Dictionary<Guid, string>> LoadProviderNamesAsync(CancellationToken cancellationToken)
    {
        var users = await _db.Users.AsNoTracking().ToListAsync(cancellationToken);
        var names = new Dictionary<Guid, string>(users.Count);
        foreach (var u in users)
            names[u.Id] = u.DisplayName;
        return names;
    }

    /// <summary>
    /// Returns a dash for a null provider, an unknown id, or a blank display name.
    /// </summary>
    private static string ProviderNameOf(IReadOnlyDictionary<Guid, string> names, Guid? providerId)
        => providerId.HasValue && names.TryGetValue(providerId.GetValueOrDefault(), out var name) && !string.IsNullOrWhiteSpace(name)
            ? name
            : "—";

    /// <summary>
    /// Full-table load used by the sales book. A repeated id keeps the last name.
    /// </summary>
    private async Task<Dictionary<Guid, string>> LoadPatientNamesAsync(CancellationToken cancellationToken)
    {
        var patients = await _db.Patients.AsNoTracking().ToListAsync(cancellationToken);
        var names = new Dictionary<Guid, string>(patients.Count);
        foreach (var p in patients)
            names[p.Id] = p.FullName;
        return names;
    }

    /// <summary>
    /// An empty id set returns at once without touching the database. Otherwise the ids are copied
    /// to a list that the Contains filter is built on.
    /// </summary>
    private async Task<Dictionary<Guid, string>> LoadPatientNamesAsync(IReadOnlyCollection<Guid> patientIds, CancellationToken cancellationToken)
    {
        if (patientIds.Count == 0)
            return new Dictionary<Guid, string>();

        var ids = patientIds.ToList();
        var patients = await _db.Patients.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .ToListAsync(cancellationToken);
        var names = new Dictionary<Guid, string>(patients.Count);
        foreach (var p in patients)
            names[p.Id] = p.FullName;
        return names;
    }

    /// <summary>
    /// Returns a dash when the patient is unknown or the stored name is blank, so report rows
    /// always have a printable name.
    /// </summary>
    private static string NameOf(IReadOnlyDictionary<Guid, string> names, Guid patientId)
        => names.TryGetValue(patientId, out var name) && !string.IsNullOrWhiteSpace(name) ? name : "—";

    /// <summary>
    /// Rounds to two decimals with midpoints away from zero. For example, 2.345 becomes 2.35 and
    /// -2.345 becomes -2.35.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
