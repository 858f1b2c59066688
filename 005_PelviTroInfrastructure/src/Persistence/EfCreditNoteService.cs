/*
 * Issues credit notes and refunds against an invoice. Both methods follow the same order: an
 * optional period-lock check, rounding and rejecting non-positive amounts, loading the invoice and
 * refusing voided ones, summing earlier rows to find how much room is left, then staging and
 * saving the new rows. The audit entry is written only after the save succeeds. A cash refund also
 * stages an outgoing movement in an open cash session, and it is saved in the same call as the
 * refund.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Credit notes and refunds.
///
/// A credit note lowers what the patient owes — it issues a number from its own PR series and no money
/// changes hands (like the invoice itself). A refund returns money — it creates a Refund row and,
/// when it is paid out in cash, drops a 'Refund' movement into the open cash session, so the
/// physical drawer agrees with the books. Both are immutable once written; neither ever deletes.
/// </summary>
public sealed class EfCreditNoteService : ICreditNoteService
{
    /// <summary>
    /// The series and prefix go to the allocator together with the invoice's location, so numbering
    /// is scoped by all three.
    /// </summary>
    private const string Series = "CN";
    private const string Prefix = "PR";

    private readonly PelviTroDbContext _db;
    private readonly IInvoiceNumberAllocator _allocator;
    private readonly TimeProvider _clock;
    /// <summary>
    /// The last three collaborators are optional. When they are null, the period check and the
    /// audit entry are skipped, and IssuedBy falls back to "Sistemi".
    /// </summary>
    private readonly IAuditWriter? _audit;
    private readonly AuditActor? _actor;
    private readonly IPeriodLockService? _periodLocks;

    public EfCreditNoteService(
        PelviTroDbContext db,
        IInvoiceNumberAllocator allocator,
        TimeProvider clock,
        IAuditWriter? audit = null,
        AuditActor? actor = null,
        IPeriodLockService? periodLocks = null)
    {
        _db = db;
        _allocator = allocator;
        _clock = clock;
        _audit = audit;
        _actor = actor;
        _periodLocks = periodLocks;
    }

    public async Task<CreditNoteResult> IssueCreditNoteAsync(
        Guid invoiceId, decimal amount, string reason, CancellationToken ct = default)
    {
        // The check is awaited before any read or write, so if it throws, nothing has been loaded
        // or staged.
        if (_periodLocks is not null) { await _periodLocks.EnsureOpenAsync(_clock.GetUtcNow(), ct); }
        // Rounding happens before the zero check, so an amount that rounds to zero is rejected
        // like a negative one.
        amount = BillingBalance.Round(amount);
        if (amount <= 0m)
        {
            throw new InvalidOperationException("A credit note amount must be greater than zero.");
        }

        // FirstAsync throws when no invoice has this id, so a missing invoice surfaces as an
        // exception rather than a null.
        var invoice = await _db.Invoices.FirstAsync(i => i.Id == invoiceId, ct);

        if (invoice.Status == InvoiceStatus.Voided)
        {
            throw new InvalidOperationException($"Invoice {invoice.Number} is voided — nothing to credit.");
        }

        // The rows are loaded and summed in memory. An invoice with no credit notes sums to 0,
        // which leaves the whole creditable amount available.
        var alreadyCredited = (await _db.CreditNotes.Where(c => c.InvoiceId == invoiceId).ToListAsync(ct))
            .Sum(c => c.Amount);

        var creditable = BillingBalance.Creditable(invoice.Grand, alreadyCredited);
        // The comparison is strictly greater-than. If creditable is 30, an amount of 30 passes and
        // 30.01 is refused.
        if (amount > creditable)
        {
            throw new InvalidOperationException(
                $"Cannot credit €{amount} against invoice {invoice.Number}: only €{creditable} remains creditable.");
        }

        // The number is drawn before the note is saved, so a failing save happens after a number
        // has already been taken from the series.
        var number = await _allocator.NextAsync(Series, Prefix, invoice.LocationId, ct);
        var note = new CreditNote
        {
            InvoiceId = invoiceId,
            Number = number,
            Amount = amount,
            Reason = reason ?? string.Empty,
            IssuedAt = _clock.GetUtcNow(),
            IssuedBy = _actor?.Name ?? "Sistemi",
        };
        _db.CreditNotes.Add(note);
        // The audit runs after this save, so a failed save leaves no audit entry.
        await _db.SaveChangesAsync(ct);

        if (_audit is not null)
        {
            await _audit.WriteAsync("creditnote.issued", "CreditNote", number,
                $"Notë krediti {number} për faturën {invoice.Number} (€{amount}) — {reason}", ct);
        }

        return new CreditNoteResult(note.Id, number, amount);
    }

    public async Task<RefundResult> RefundAsync(
        Guid invoiceId, decimal amount, PaymentMethod method, string reason, CancellationToken ct = default)
    {
        if (_periodLocks is not null) { await _periodLocks.EnsureOpenAsync(_clock.GetUtcNow(), ct); }
        amount = BillingBalance.Round(amount);
        if (amount <= 0m)
        {
            throw new InvalidOperationException("A refund amount must be greater than zero.");
        }

        var invoice = await _db.Invoices.FirstAsync(i => i.Id == invoiceId, ct);
        if (invoice.Status == InvoiceStatus.Voided)
        {
            throw new InvalidOperationException($"Invoice {invoice.Number} is voided — nothing to refund.");
        }

        // Credits, payments and earlier refunds are each summed in memory, and every empty set
        // counts as 0, before all of them feed the refundable amount.
        var credits = (await _db.CreditNotes.Where(c => c.InvoiceId == invoiceId).ToListAsync(ct)).Sum(c => c.Amount);
        var payments = (await _db.Payments.Where(p => p.InvoiceId == invoiceId).ToListAsync(ct)).Sum(p => p.Amount);
        var refunded = (await _db.Refunds.Where(r => r.InvoiceId == invoiceId).ToListAsync(ct)).Sum(r => r.Amount);
        var refundable = BillingBalance.Refundable(invoice.Grand, credits, payments, refunded);
        if (amount > refundable)
        {
            throw new InvalidOperationException(
                $"Cannot refund €{amount} on invoice {invoice.Number}: only €{refundable} was overpaid.");
        }

        var refund = new Refund
        {
            InvoiceId = invoiceId,
            Amount = amount,
            Method = method,
            Reason = reason ?? string.Empty,
            RefundedAt = _clock.GetUtcNow(),
            IssuedBy = _actor?.Name ?? "Sistemi",
        };
        // Adding here only stages the refund. The cash movement below joins it, and the single
        // save at the end writes both or neither.
        _db.Refunds.Add(refund);

        // A cash refund leaves the till, so the drawer stays reconciled. A card/SEPA refund
        // goes back through the provider and leaves no physical cash to count.
        if (method == PaymentMethod.Cash)
        {
            var openSessions = await _db.CashboxSessions
                .Where(s => s.Status == Domain.Cashbox.CashboxSessionStatus.Open)
                .ToListAsync(ct);
            // An open session at the invoice's location is preferred, otherwise the first open
            // session anywhere is used. With no open session, the refund is still saved but no
            // movement is recorded.
            var session = openSessions.FirstOrDefault(s => s.LocationId == invoice.LocationId) ?? openSessions.FirstOrDefault();
            if (session is not null)
            {
                _db.Add(new Domain.Cashbox.CashMovement
                {
                    SessionId = session.Id,
                    At = _clock.GetUtcNow(),
                    Kind = Domain.Cashbox.CashMovementKind.Out,
                    Amount = amount,
                    Reason = $"Rimbursim faturë {invoice.Number}",
                });
            }
        }

        await _db.SaveChangesAsync(ct);

        if (_audit is not null)
        {
            // The audit entry is keyed by the invoice number, because a refund is given no number
            // of its own.
            await _audit.WriteAsync("refund.issued", "Refund", invoice.Number,
                $"Rimbursim €{amount} ({method}) për faturën {invoice.Number} — {reason}", ct);
        }

        return new RefundResult(refund.Id, amount, method);
    }
}
