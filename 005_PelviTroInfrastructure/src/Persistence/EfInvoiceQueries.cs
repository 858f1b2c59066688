/*
 * Builds a read-only receipt for one invoice by loading the invoice with its lines, its patient,
 * an optional bill-to company, the clinic settings, and every payment, credit note and refund
 * linked to it. The single method combines these into an InvoiceReceiptData and returns null when
 * no invoice has the given id.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;
using PelviTro.Shared.Contracts;
using System.Linq;
using System.Threading;

namespace PelviTro.Infrastructure.Persistence;

public sealed class EfInvoiceQueries : IInvoiceQueries
{
    private readonly PelviTroDbContext _db;
    public EfInvoiceQueries(PelviTroDbContext db) => _db = db;

    public async Task<InvoiceReceiptData?> GetReceiptAsync(Guid invoiceId, CancellationToken ct = default)
    {
        // Lines are included here because they are sorted and projected in memory further down.
        var inv = await _db.Invoices.AsNoTracking().Include(i => i.Lines).FirstOrDefaultAsync(i => i.Id == invoiceId, ct);
        if (inv is null) return null;
        var patient = await _db.Patients.AsNoTracking().FirstOrDefaultAsync(p => p.Id == inv.PatientId, ct);
        string? company = null, companyNui = null;
        // The id is bound only when the patient exists and has a non-null company id.
        if (patient?.BillToCompanyId is { } companyId)
        {
            var bc = await _db.BillToCompanies.AsNoTracking().FirstOrDefaultAsync(c => c.Id == companyId, ct);
            company = bc?.Name;
            companyNui = bc?.Nui;
        }
        // Header info: clinic NUI, and patient's address only when
        // not billed against a company.
        var settings = await _db.ClinicSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        var clinicNui = settings?.Nui;
        // A company id whose company row is missing or has a blank name leaves the patient's
        // address on the receipt.
        var useCompany = !string.IsNullOrWhiteSpace(company);
        var street = useCompany ? null : patient?.AddressStreet;
        var city = useCompany ? null : patient?.AddressCity;
        var postal = useCompany ? null : patient?.AddressPostalCode;

        var payments = await _db.Payments.AsNoTracking().Where(p => p.InvoiceId == invoiceId).ToListAsync(ct);
        // The totals are summed in memory, and an invoice with no rows gives zero.
        var paid = payments.Sum(p => p.Amount);
        var notes = await _db.CreditNotes.AsNoTracking().Where(c => c.InvoiceId == invoiceId).ToListAsync(ct);
        var credited = notes.Sum(c => c.Amount);
        var refunds = await _db.Refunds.AsNoTracking().Where(r => r.InvoiceId == invoiceId).ToListAsync(ct);
        var refunded = refunds.Sum(r => r.Amount);
        // Each line total is UnitPrice × Quantity, so 2 × 15.00 gives 30.00.
        var lines = inv.Lines.OrderBy(l => l.LineNo)
            .Select(l => new InvoiceReceiptLine(l.Description, l.Quantity, l.UnitPrice, l.UnitPrice * l.Quantity, (int)l.Tax))
            .ToList();
        // A missing patient shows "—" for both the name and the code.
        return new InvoiceReceiptData(inv.Id, inv.Number, inv.IssuedAt, patient?.FullName ?? "—", patient?.Code ?? "—", company,
            street, city, postal,
            inv.Net, inv.Discount, inv.Vat8, inv.Vat18, inv.Grand, paid, (int)inv.Status, lines, credited, refunded, clinicNui, companyNui);
    }
}
