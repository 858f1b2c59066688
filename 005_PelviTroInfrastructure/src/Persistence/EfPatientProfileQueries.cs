/*
 * Builds a read-only patient profile from the EF Core context, or returns null when no patient has
 * the given id. It loads the patient's invoices and the payments, credit notes and refunds linked
 * to them, totals each per invoice, and derives per-invoice outstanding amounts and an overall
 * balance through BillingBalance. Household siblings, guardian name and dependents are then
 * fetched with separate queries and combined into one PatientProfile.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Patients;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

public sealed class EfPatientProfileQueries : IPatientProfileQueries
{
    private readonly PelviTroDbContext _db;

    public EfPatientProfileQueries(PelviTroDbContext db) => _db = db;

    public async Task<PatientProfile?> GetAsync(Guid patientId, CancellationToken ct = default)
    {
        var p = await _db.Patients.FirstOrDefaultAsync(x => x.Id == patientId, ct);
        if (p is null) return null;

        var invoices = await _db.Invoices.Where(i => i.PatientId == patientId).ToListAsync(ct);
        var invoiceIds = invoices.Select(i => i.Id).ToList();

        // With no invoices, the three queries are skipped and empty lists are used instead.
        var payments = invoiceIds.Count == 0
            ? new List<Payment>()
            : await _db.Payments.Where(x => invoiceIds.Contains(x.InvoiceId)).ToListAsync(ct);
        var credits = invoiceIds.Count == 0
            ? new List<CreditNote>()
            : await _db.CreditNotes.Where(x => invoiceIds.Contains(x.InvoiceId)).ToListAsync(ct);
        var refunds = invoiceIds.Count == 0
            ? new List<Refund>()
            : await _db.Refunds.Where(x => invoiceIds.Contains(x.InvoiceId)).ToListAsync(ct);

        // Each map holds one total per invoice id, for example payments of 40 and 60 on one
        // invoice give 100.
        var paidByInvoice = payments.GroupBy(p => p.InvoiceId).ToDictionary(g => g.Key, g => g.Sum(p => p.Amount));
        var creditByInvoice = credits.GroupBy(c => c.InvoiceId).ToDictionary(g => g.Key, g => g.Sum(c => c.Amount));
        var refundByInvoice = refunds.GroupBy(r => r.InvoiceId).ToDictionary(g => g.Key, g => g.Sum(r => r.Amount));

        // An invoice with no matching rows counts as 0 rather than failing the lookup.
        decimal paidFor(Guid invoiceId) => paidByInvoice.TryGetValue(invoiceId, out var v) ? v : 0m;
        decimal creditFor(Guid invoiceId) => creditByInvoice.TryGetValue(invoiceId, out var v) ? v : 0m;
        decimal refundFor(Guid invoiceId) => refundByInvoice.TryGetValue(invoiceId, out var v) ? v : 0m;

        decimal outstanding(Invoice i) => BillingBalance.Outstanding(i.Grand, creditFor(i.Id), paidFor(i.Id), refundFor(i.Id));

        // Voided invoices are left out of the patient balance but still appear in the invoice
        // lines. Rounding is applied once to the summed total, not to each term.
        var patientBalance = BillingBalance.Round(
            invoices.Where(i => i.Status != InvoiceStatus.Voided).Sum(outstanding)
        );

        // Lines are ordered newest first by issue date, and each line's outstanding amount is
        // rounded separately.
        var invoiceLines = invoices
            .OrderByDescending(i => i.IssuedAt)
            .Select(i => new PatientInvoiceLine(
                i.Id,
                i.Number,
                i.IssuedAt,
                i.Grand,
                paidFor(i.Id),
                i.Status.ToString(),
                creditFor(i.Id),
                refundFor(i.Id),
                BillingBalance.Round(outstanding(i)))
            )
            .ToList();

        // A null note becomes an empty string, so the profile never carries null notes.
        var notes = p.Notes ?? "";

        string? householdName = null;
        var siblings = new List<HouseholdMemberRow>();
        // Siblings exclude the patient itself and are sorted by last name, then first name,
        // ignoring case.
        if (p.HouseholdId is { } hid)
        {
            var h = await _db.Households.AsNoTracking().FirstOrDefaultAsync(x => x.Id == hid, ct);
            // If the household row is missing, the name stays null but members are still queried.
            householdName = h?.Name;
            var householdMembers = await _db.Patients.AsNoTracking()
                .Where(x => x.HouseholdId == hid && x.Id != patientId)
                .ToListAsync(ct);
            siblings = householdMembers
                .OrderBy(x => x.LastName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.FirstName, StringComparer.OrdinalIgnoreCase)
                .Select(x => new HouseholdMemberRow(x.Id, x.FullName, x.Code))
                .ToList();
        }

        Guid? guardianId = p.GuardianPatientId;
        string? guardianName = null;
        if (guardianId is { } gid)
        {
            var g = await _db.Patients.AsNoTracking().FirstOrDefaultAsync(x => x.Id == gid, ct);
            // The guardian name stays null when the id points to no patient.
            guardianName = g?.FullName;
        }

        // Dependents are looked up for every patient, whether or not it has a household or
        // guardian.
        var dependentPatients = await _db.Patients.AsNoTracking()
            .Where(x => x.GuardianPatientId == patientId)
            .ToListAsync(ct);
        var dependents = dependentPatients
            .OrderBy(x => x.LastName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.FirstName, StringComparer.OrdinalIgnoreCase)
            .Select(x => new HouseholdMemberRow(x.Id, x.FullName, x.Code))
            .ToList();

        return new PatientProfile(
            p.Id,
            p.FullName,
            p.Code,
            p.Phone,
            p.DateOfBirth,
            patientBalance,
            invoiceLines,
            notes,
            householdName,
            siblings,
            guardianId,
            guardianName,
            dependents);
    }
}
