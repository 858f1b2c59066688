/*
 * Fills an empty invoice table with five demo invoices, their line items and three payments, all
 * linked to existing patients taken in code order. Seed builds the invoices with the Invoice and
 * Line helpers and saves them, then adds payments with the Payment helper in a second save. Dates
 * come from the current UTC time, so the data is placed around the day the seed runs.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Patients;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Demo invoices and payments so the report pages have data from day one:
/// four invoices in the current month and one older invoice.
/// Status mix: Paid, Sent and Draft. No-op when Invoices already exist.
/// </summary>
public static class ReportsDemoSeed
{
    public static void Seed(PelviTroDbContext db)
    {
        if (db.Invoices.Any()) return;

        var patients = db.Patients.OrderBy(p => p.Code).ToList();
        if (patients.Count == 0) return;

        var now = DateTimeOffset.UtcNow;
        var monthStart = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero);
        var todayMidnight = new DateTimeOffset(now.Year, now.Month, now.Day, 0, 0, 0, TimeSpan.Zero);

        // Wraps by patient count: with two patients the invoices go to patients 0, 1, 0, 1, 0, and
        // with five or more each invoice gets its own patient.
        Guid Id(int i) => patients[i % patients.Count].Id;

        // Days back from today, clamped to the start of the current month.
        DateTimeOffset Recent(int daysAgo, int hour)
        {
            // Clamping keeps the four recent invoices inside the current month. For example, on
            // the 3rd, Recent(6, 9) would land in the previous month, so it becomes the 1st at
            // 09:00.
            var d = todayMidnight.AddDays(-daysAgo);
            if (d < monthStart) d = monthStart;
            return d.AddHours(hour);
        }

        // The grand total is passed separately and must match the lines by hand, e.g. 2 × 45.00 +
        // 60.00 = 150.00. The last invoice is 92 days back with no clamping, so it falls outside
        // the current month.
        var invs = new List<Invoice>
        {
            Invoice(Id(0),  $"{now.Year}-0001",  Recent( 6, 9),  240.00m, InvoiceStatus.FullyPaid,
                    Line(1, "Kurorë metal-qeramikë", 240.00m, 1)),
            Invoice(Id(1),  $"{now.Year}-0002",  Recent( 4, 11), 150.00m, InvoiceStatus.Issued,
                    Line(1, "Mbushje kompozite", 45.00m, 2),
                    Line(2, "Pastrim & lustrim", 60.00m, 1)),
            Invoice(Id(2),  $"{now.Year}-0003",  Recent( 2, 10), 480.00m, InvoiceStatus.Issued,
                    Line(1, "Trajtim kanali", 180.00m, 1),
                    Line(2, "Kurorë metal-qeramikë", 240.00m, 1),
                    Line(3, "Anestezi lokale", 60.00m, 1)),
            Invoice(Id(3),  $"{now.Year}-0004",  Recent( 0, 13), 90.00m,  InvoiceStatus.FullyPaid,
                    Line(1, "Kontroll + pastrim", 90.00m, 1)),
            Invoice(Id(4),  $"{now.Year}-0000",  now.AddDays(-92), 380.00m, InvoiceStatus.Issued,
                    Line(1, "Protezë e pjesshme", 380.00m, 1)),
        };

        db.Invoices.AddRange(invs);
        // Invoices are saved before any payment is added, so every payment points at a stored
        // invoice. The 50.00 paid on the 150.00 invoice leaves 100.00 open.
        db.SaveChanges();

        // Payments for the two Paid invoices and a partial payment on the Sent one.
        db.Payments.AddRange(new[]
        {
            Payment(invs[0].Id, 240.00m, PaymentMethod.Card, Recent(6, 10)),
            Payment(invs[1].Id,  50.00m, PaymentMethod.Cash, Recent(4, 12)),
            Payment(invs[3].Id,  90.00m, PaymentMethod.Cash, Recent(0, 14)),
        });
        db.SaveChanges();
    }

    static Invoice Invoice(Guid patientId, string number, DateTimeOffset issuedAt, decimal grand,
                           InvoiceStatus status, params InvoiceLine[] lines)
    {
        // Net equals Grand, and the discount and both VAT amounts are zero, which fits the
        // tax-exempt lines that Line builds.
        var inv = new Invoice
        {
            PatientId = patientId,
            Number = number,
            IssuedAt = issuedAt,
            Net = grand,
            Discount = 0m, Vat8 = 0m, Vat18 = 0m, Grand = grand,
            Status = status,
        };
        foreach (var ln in lines) inv.Lines.Add(ln);
        return inv;
    }

    static InvoiceLine Line(int no, string description, decimal unitPrice, int qty) => new()
    {
        LineNo = no, Description = description,
        UnitPrice = unitPrice, Quantity = qty, Tax = TaxTreatment.Exempt,
    };

    static Payment Payment(Guid invoiceId, decimal amount, PaymentMethod method, DateTimeOffset paidAt) => new()
    {
        InvoiceId = invoiceId, Amount = amount, Method = method, PaidAt = paidAt,
    };
}
