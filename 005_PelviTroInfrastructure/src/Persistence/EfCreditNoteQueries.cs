/*
 * Assembles read-only credit-note data for display, using untracked queries throughout. A receipt
 * chains note, invoice and patient lookups. A patient's credit activity first collects that
 * patient's invoices, then matches credit notes and refunds to them by invoice id.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

public sealed class EfCreditNoteQueries(PelviTroDbContext db) : ICreditNoteQueries
{
    private readonly PelviTroDbContext _db = db;

    public async Task<CreditNoteReceiptData?> GetReceiptAsync(Guid creditNoteId, CancellationToken ct = default)
    {
        var note = await _db.CreditNotes.AsNoTracking().FirstOrDefaultAsync(c => c.Id == creditNoteId, ct);
        // An unknown note id yields null. A note whose invoice or patient is not found still
        // yields a receipt, with "—" text and a 0 invoice total.
        if (note is null) return null;

        var invoice = await _db.Invoices.AsNoTracking().FirstOrDefaultAsync(i => i.Id == note.InvoiceId, ct);
        var patient = invoice is null
            ? null
            : await _db.Patients.AsNoTracking().FirstOrDefaultAsync(p => p.Id == invoice.PatientId, ct);

        return new CreditNoteReceiptData(
            note.Id, note.Number, note.IssuedAt,
            invoice?.Number ?? "—", patient?.FullName ?? "—", patient?.Code ?? "—",
            note.Reason, note.Amount, invoice?.Grand ?? 0m, note.IssuedBy);
    }

    public async Task<CreditActivity> ForPatientAsync(Guid patientId, CancellationToken ct = default)
    {
        var invoices = await _db.Invoices.AsNoTracking()
            .Where(i => i.PatientId == patientId).ToListAsync(ct);
        // Returning early skips loading credit notes and refunds when the patient has no invoices.
        if (invoices.Count == 0) return new CreditActivity([], []);

        var numberOf = invoices.ToDictionary(i => i.Id, i => i.Number);
        var invoiceIds = numberOf.Keys.ToHashSet();

        // The whole credit-note table is loaded, then filtered and sorted newest first in memory;
        // refunds below are handled the same way.
        var notes = (await _db.CreditNotes.AsNoTracking().ToListAsync(ct))
            .Where(c => invoiceIds.Contains(c.InvoiceId))
            .OrderByDescending(c => c.IssuedAt)
            .Select(c => new PatientCreditNoteLine(
                c.Id, c.Number, c.IssuedAt,
                numberOf.TryGetValue(c.InvoiceId, out var n) ? n : "—",
                c.Amount, c.Reason))
            .ToList();

        var refunds = (await _db.Refunds.AsNoTracking().ToListAsync(ct))
            .Where(r => invoiceIds.Contains(r.InvoiceId))
            .OrderByDescending(r => r.RefundedAt)
            .Select(r => new PatientRefundLine(
                r.Id, r.RefundedAt,
                numberOf.TryGetValue(r.InvoiceId, out var nr) ? nr : "—",
                r.Amount, r.Method.ToString(), r.Reason))
            .ToList();

        return new CreditActivity(notes, refunds);
    }
}
