using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Cashbox;

namespace PelviTro.Infrastructure.Persistence;

public sealed class EfPaymentService : IPaymentService
{
    private readonly PelviTroDbContext _db;
    private readonly TimeProvider _clock;
    private readonly IAuditWriter? _audit;
    private readonly IPeriodLockService? _periodLocks;
    private readonly ICashboxService? _cashbox;

    public EfPaymentService(PelviTroDbContext db, TimeProvider clock, IAuditWriter? audit = null,
        IPeriodLockService? periodLocks = null, ICashboxService? cashbox = null)
    { _db = db; _clock = clock; _audit = audit; _periodLocks = periodLocks; _cashbox = cashbox; }

    /// <summary>
    /// Throws when the current month is closed, before anything is read or written. Without a
    /// period-lock service no check is made.
    /// </summary>
    public async Task<PaymentResult> PayAsync(Guid invoiceId, decimal amount, PaymentMethod method, CancellationToken cancellationToken = default)
    {
        if (_periodLocks is not null)
            await _periodLocks.EnsureOpenAsync(_clock.GetUtcNow(), cancellationToken);
        var invoice = await _db.Invoices.FirstAsync(i => i.Id == invoiceId, cancellationToken);
        // The paid total includes earlier payments plus this one, so an invoice paid in parts
        // turns Paid once the sum reaches Grand.
        var priorPayments = await _db.Payments.Where(p => p.InvoiceId == invoiceId).ToListAsync(cancellationToken);
        decimal paidTotal = priorPayments.Sum(p => p.Amount) + amount;

        // A cash payment is attached to an open cashbox session.
        Guid? cashSessionId = null;
        if (method == PaymentMethod.Cash)
        {
            // With no open session and no cashbox service this is null, and the cash payment is
            // saved without a session.
            var session = await ResolveOrOpenSessionAsync(invoice.LocationId, cancellationToken);
            cashSessionId = session?.Id;
        }

        _db.Payments.Add(new Payment { InvoiceId = invoiceId, Amount = amount, Method = method, PaidAt = _clock.GetUtcNow(), SessionId = cashSessionId });
        // Overpayment still counts as Paid; the status is set from the sum alone and never returns
        // to an unpaid state here.
        invoice.Status = paidTotal >= invoice.Grand ? InvoiceStatus.FullyPaid : InvoiceStatus.PartiallyPaid;
        // The payment record and the invoice status change are saved together.
        await _db.SaveChangesAsync(cancellationToken);
        // The audit entry is written after the save, so a failing audit write leaves the payment
        // recorded.
        if (_audit is not null)
            await _audit.WriteAsync("payment.recorded", nameof(Payment), invoice.Number, $"Pagesë €{amount} ({method})", cancellationToken);

        // Rounded, non-negative balance.
        decimal balance = Math.Max(0m, Math.Round(invoice.Grand - paidTotal, 2, MidpointRounding.AwayFromZero));
        // Example: Grand 100.00, paid 120.00 gives balance 0, not -20.00.
        return new PaymentResult(paidTotal, invoice.Status, balance);
    }

    /// <summary>Returns an open session for <paramref name="locationId"/> (or any open session),
    /// opening one when none exists and a Cashbox service is available.</summary>
    private async Task<CashboxSession?> ResolveOrOpenSessionAsync(Guid? locationId, CancellationToken ct)
    {
        // All open sessions are loaded so a session at another location can be used when none
        // matches; a null location matches a session with no location.
        var open = await _db.CashboxSessions.Where(s => s.Status == CashboxSessionStatus.Open).ToListAsync(ct);
        var match = open.FirstOrDefault(s => s.LocationId == locationId) ?? open.FirstOrDefault();
        if (match is not null)
            return match;
        // Open the session through the owning Cashbox capability rather than
        // constructing a session directly.
        return _cashbox is null ? null : await _cashbox.OpenAsync(0m, locationId, ct);
    }
}
