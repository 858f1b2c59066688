using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Issues invoices: gets a gap-free number from the <see cref="IInvoiceNumberAllocator"/>, computes totals with the
/// domain <see cref="CartCalculator"/> (kuponi → rabati → TVSH, rotundja vetëm te fatura), snapshot-ing every line,
/// all in one save.
/// </summary>
public sealed class EfInvoiceService : IInvoiceService
{
    private const string Series = "INV";
    private const string Prefix = "PR";

    private readonly PelviTroDbContext _db;
    private readonly IInvoiceNumberAllocator _allocator;
    private readonly TimeProvider _clock;
    private readonly IAuditWriter? _audit;
    private readonly IPeriodLockService? _periodLocks;
    private readonly CurrentUser? _currentUser;

    public EfInvoiceService(
        PelviTroDbContext db, IInvoiceNumberAllocator allocator, TimeProvider clock,
        IAuditWriter? audit = null, IPeriodLockService? periodLocks = null, CurrentUser? currentUser = null)
    {
        _db = db;
        _allocator = allocator;
        _clock = clock;
        _audit = audit;
        _periodLocks = periodLocks;
        _currentUser = currentUser;
    }

    public async Task<InvoiceResult> IssueAsync(
        Guid patientId,
        IReadOnlyList<InvoiceLineInput> lines,
        Discount discount,
        Guid? locationId = null,
        CancellationToken cancellationToken = default)
    {
        // The period check uses the current time, since the invoice is dated now; voiding checks
        // the original issue date instead.
        if (_periodLocks is not null)
            await _periodLocks.EnsureOpenAsync(_clock.GetUtcNow(), cancellationToken);

        // Effective tax per line, driven by the country VAT regime on ClinicSettings (single row). With the regime off
        // (not registered) every line is exempt; with it on, each line keeps its own TaxTreatment (VatRegimePolicy).
        // The calls below pass the *effective* TaxTreatment per line.
        var businessSettings = await _db.ClinicSettings.AsNoTracking().FirstOrDefaultAsync(cancellationToken);
        var regime = businessSettings?.VatRegime ?? VatRegime.NotRegistered;
        // A missing settings row means regime Off and prices entered excluding VAT.
        var mode = businessSettings?.PricesIncludeVat == true ? PricingMode.IncludesVat : PricingMode.ExcludesVat;
        // Effective treatments are computed once and reused for both the totals and the stored
        // lines, so the two cannot disagree.
        var effectiveTax = lines.Select(l => VatRegimePolicy.Effective(regime, l.Tax)).ToArray();

        // Compute totals with the domain calculator — the single source of truth for the invoice maths.
        var cartLines = lines.Select((l, i) => new CartLine(l.UnitPrice, l.Quantity, effectiveTax[i])).ToList();
        var totals = CartCalculator.Compute(cartLines, discount, mode);

        // The number is drawn only after totals are computed, so a calculator exception never
        // consumes a number; a failure in the save below still can, since allocation happens
        // before it.
        var number = await _allocator.NextAsync(Series, Prefix, locationId, cancellationToken);

        var invoice = new Invoice
        {
            PatientId = patientId,
            LocationId = locationId,
            ProviderId = _currentUser?.UserId,
            Number = number,
            IssuedAt = _clock.GetUtcNow(),
            Net = totals.Net,
            Discount = totals.Discount,
            Vat8 = totals.Vat8,
            Vat18 = totals.Vat18,
            Grand = totals.Grand,
            Status = InvoiceStatus.Issued,
        };

        // LineNo is the zero-based position in the input list, so the printed order follows the
        // caller's order.
        for (var i = 0; i < lines.Count; i++)
        {
            var input = lines[i];
            // Persist the **net** unit price (CartCalculator.NetUnitPrice undoes the gross-entry conversion for
            // tax-included lines) so the stored lines agree with the Grand the calculator derived from those same nets.
            invoice.Lines.Add(new InvoiceLine
            {
                LineNo = i,
                Description = input.Description,
                UnitPrice = CartCalculator.NetUnitPrice(input.UnitPrice, effectiveTax[i], mode),
                Quantity = input.Quantity,
                Tax = effectiveTax[i],
            });
        }

        _db.Invoices.Add(invoice);
        // Invoice and lines go in one save; the audit entry is written only after it succeeds, so
        // a failed save leaves no audit record.
        await _db.SaveChangesAsync(cancellationToken);
        if (_audit is not null)
            await _audit.WriteAsync("invoice.issued", "Invoice", number, $"Faturë {number} u lëshua (€{totals.Grand})",
                cancellationToken);

        // The returned Grand comes from the calculator totals, the same value stored on the
        // invoice.
        return new InvoiceResult(invoice.Id, invoice.Number, totals.Grand, invoice.ProviderId);
    }

    public async Task VoidAsync(Guid invoiceId, string reason, CancellationToken cancellationToken = default)
    {
        // FirstAsync throws when the id does not exist, before any lock or status check.
        var invoice = await _db.Invoices.FirstAsync(i => i.Id == invoiceId, cancellationToken);
        if (_periodLocks is not null)
            await _periodLocks.EnsureOpenAsync(invoice.IssuedAt, cancellationToken);

        if (invoice.Status == InvoiceStatus.Voided)
            throw new InvalidOperationException($"Invoice {invoice.Number} is already voided.");

        // An accidental invoice can be struck out, but only one with no money recorded against it.
        // Money moves through a refund, never a delete.
        var hasMoney = await _db.Payments.AnyAsync(p => p.InvoiceId == invoiceId, cancellationToken)
            || invoice.Status is InvoiceStatus.PartiallyPaid or InvoiceStatus.FullyPaid;
        if (hasMoney)
            throw new InvalidOperationException(
                $"Invoice {invoice.Number} has payments recorded and cannot be voided — issue a refund/credit note instead.");

        // Voiding needs no reason check here; the reason only appears in the audit text.
        invoice.Status = InvoiceStatus.Voided;
        // The number stays consumed (gap-free audit trail) — voiding frees the *outstanding* balance, not the number.
        await _db.SaveChangesAsync(cancellationToken);
        if (_audit is not null)
            await _audit.WriteAsync("invoice.voided", "Invoice", invoice.Number,
                $"Faturë {invoice.Number} u anulua — {reason}", cancellationToken);
    }
}
