using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Tenancy;
using PelviTro.Infrastructure.Persistence;
using Xunit;

namespace PelviTro.Tests.Money;

public class BillingTests
{
    [Fact]
    public async Task Issue_from_cart_numbers_per_clinic_discount_before_vat()
    {
        // Each test gets its own clinic on its own database, with the clock fixed at
        // MoneyWorld.Today.
        using var w = new MoneyWorld();
        var p = w.Patient("Ana", "Krasniqi");
        var lines = new[]
        {
            new InvoiceLineInput("Mbushje", 50m, 2, TaxTreatment.Standard18),
            new InvoiceLineInput("Pastrim", 30m, 1, TaxTreatment.Reduced8),
            new InvoiceLineInput("Konsultë", 20m, 1, TaxTreatment.Exempt),
        };
        // The same lines are issued twice, once with a discount and once without, so the two
        // numbers come out consecutive.
        var first = await w.Invoices.IssueAsync(p, lines, new Discount(DiscountKind.Percent, 10m));
        var second = await w.Invoices.IssueAsync(p, lines, Discount.None);

        // Net 150, 10 % off = 15, VAT on the discounted nets: 100×0.9×18 % + 30×0.9×8 %.
        var inv = await w.Db.Invoices.Include(i => i.Lines).SingleAsync(i => i.Id == first.Id);
        // The exempt 20 is discounted too but takes no VAT: 150 − 15 + 16.20 + 2.16 = 153.36.
        Assert.Equal((150m, 15m, 16.20m, 2.16m, 153.36m), (inv.Net, inv.Discount, inv.Vat18, inv.Vat8, inv.Grand));
        Assert.Equal(3, inv.Lines.Count);
        // Invoice numbers count per clinic, and the second issue takes the next one.
        Assert.Equal(("INV-PR-2026-0001", "INV-PR-2026-0002"), (first.Number, second.Number));

        // A new clinic gets a new context. Its numbering starts again at 0001 even though the
        // first clinic already used it.
        w.UseClinic(Guid.NewGuid());
        var other = await w.IssueAsync(w.Patient("Bes", "Hoxha"), 10m);
        Assert.Equal("INV-PR-2026-0001", other.Number);
    }

    [Fact]
    public async Task Clinic_not_registered_for_vat_charges_none()
    {
        using var w = new MoneyWorld(VatRegime.NotRegistered);
        var r = await w.IssueAsync(w.Patient("Ana", "Krasniqi"), 100m, TaxTreatment.Standard18);
        var inv = await w.Db.Invoices.Include(i => i.Lines).SingleAsync(i => i.Id == r.Id);
        // A clinic not registered for VAT charges no 18 % on 100, and the line's tax is stored as
        // Exempt rather than as requested.
        Assert.Equal((0m, 100m), (inv.Vat18, inv.Grand));
        Assert.Equal(TaxTreatment.Exempt, inv.Lines[0].Tax);
    }

    [Fact]
    public async Task Pay_in_part_then_in_full_and_a_paid_invoice_cannot_be_voided()
    {
        using var w = new MoneyWorld();
        var inv = await w.IssueAsync(w.Patient("Ana", "Krasniqi"), 100m, TaxTreatment.Standard18);

        var part = await w.Payments.PayAsync(inv.Id, 50m, PaymentMethod.Cash);
        // Grand is 100 + 18 % = 118, so paying 50 leaves 68.
        Assert.Equal((InvoiceStatus.PartiallyPaid, 68m), (part.Status, part.Remaining));
        // A cash payment lands in a till the payment opened itself.
        Assert.NotNull((await w.Db.Payments.SingleAsync()).SessionId);

        // Paying exactly the remaining 68 settles the invoice, and PaidTotal adds up payments
        // across methods.
        var full = await w.Payments.PayAsync(inv.Id, 68m, PaymentMethod.Card);
        Assert.Equal((InvoiceStatus.FullyPaid, 0m, 118m), (full.Status, full.Remaining, full.PaidTotal));
        // Once money is taken, the invoice can no longer be voided.
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Invoices.VoidAsync(inv.Id, "gabim"));
    }

    [Fact]
    public async Task Void_credit_note_and_refund_move_the_balances()
    {
        using var w = new MoneyWorld(VatRegime.NotRegistered);
        var p = w.Patient("Ana", "Krasniqi");
        // Without VAT, grand equals the price, here 40.
        var wrong = await w.IssueAsync(p, 40m);
        await w.Invoices.VoidAsync(wrong.Id, "gabim");
        Assert.Equal(InvoiceStatus.Voided, (await w.Db.Invoices.SingleAsync(i => i.Id == wrong.Id)).Status);
        // A voided invoice takes no credit note.
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Credits.IssueCreditNoteAsync(wrong.Id, 10m, "x"));

        var inv = await w.IssueAsync(p, 100m);
        await w.Payments.PayAsync(inv.Id, 100m, PaymentMethod.Card);
        var note = await w.Credits.IssueCreditNoteAsync(inv.Id, 30m, "zbritje");
        Assert.Equal("CN-PR-2026-0001", note.Number);
        // After crediting 30, only 70 of the 100 is left to credit, so 71 is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Credits.IssueCreditNoteAsync(inv.Id, 71m, "x"));
        // Paid 100 against 70 still owed: only 30 is overpaid.
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Credits.RefundAsync(inv.Id, 31m, PaymentMethod.Card, "x"));
        await w.Credits.RefundAsync(inv.Id, 30m, PaymentMethod.Card, "kthim");

        // The receipt reports the refund separately and does not reduce Paid.
        var receipt = (await new EfInvoiceQueries(w.Db).GetReceiptAsync(inv.Id))!;
        Assert.Equal((100m, 30m, 30m), (receipt.Paid, receipt.Credited, receipt.Refunded));
        var activity = await new EfCreditNoteQueries(w.Db).ForPatientAsync(p);
        Assert.Equal((1, 1), (activity.CreditNotes.Count, activity.Refunds.Count));
        // 100 invoiced − 30 credited = 70 owed, and 100 paid − 30 refunded = 70. Nothing remains
        // outstanding, so aging is empty.
        Assert.Empty(await new EfReportingService(w.Db).ArAgingAsync(DateOnly.FromDateTime(MoneyWorld.Today.UtcDateTime)));
    }
}
