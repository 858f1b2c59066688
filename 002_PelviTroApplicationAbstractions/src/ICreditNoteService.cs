using PelviTro.Domain.Billing;

namespace PelviTro.Application.Abstractions;

/// <summary>
/// Reverses invoices with credit notes and refunds money to patients.
/// </summary>
public interface ICreditNoteService
{
    /// <summary>
    /// The amount may be part of the invoice total; invalid requests throw
    /// InvalidCreditNoteException.
    /// </summary>
    Task<CreditNoteResult> IssueCreditNoteAsync(
        Guid invoiceId, decimal amount, string reason, CancellationToken ct = default);

    /// <summary>
    /// Money back to the patient for a reversal: creates a negative
    /// <see cref="RefundPayment"/> on the invoice and revises the day's recorded receipt's
    /// paid-cents down by the refund while keeping its Mat.-Nr. (the PDF gets a REVISED line) —
    /// the parent invoice and its receipt number are untouched. Open negotiation: partial
    /// amounts allowed; over-refund and foreign-clinic invoices throw <see cref="InvalidCreditNoteException"/>.
    /// Only completed reversals (<see cref="CreditNoteReason.DoctorMistake"/> and
    /// <see cref="CreditNoteReason.ExceptionalHardship"/>, "Für den Patienten") offer this — the print prompts "Geld zurück erhalten?".
    /// Data-only: no print, no list refresh — the caller wires those in left→right flow.
    /// </summary>
    Task<RefundResult> RefundAsync(
        Guid invoiceId, decimal amount, PaymentMethod method, string reason, CancellationToken ct = default);
}
