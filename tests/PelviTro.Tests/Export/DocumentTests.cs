using System.Text;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;
using PelviTro.Export;
using PelviTro.Shared.Contracts;
using Xunit;

namespace PelviTro.Tests.Export;

public class DocumentTests
{
    /// <summary>
    /// One fixed instant for every document, so dates print the same on every run.
    /// </summary>
    private static readonly DateTimeOffset At = new(2026, 3, 14, 9, 30, 0, TimeSpan.Zero);

    /// <summary>The PDF's text as the content streams show it (they are not compressed).</summary>
    private static string Pdf(byte[] bytes)
    {
        // Latin1 maps each byte to one character, so the PDF bytes read back one-to-one.
        var text = Encoding.Latin1.GetString(bytes);
        Assert.StartsWith("%PDF-1.4", text);
        Assert.EndsWith("%%EOF", text);
        return text;
    }

    private static void Shows(string pdf, params string[] values)
    {
        // Tj shows the literal string in parentheses before it, so each value must be a whole
        // string on its own.
        foreach (var v in values) Assert.Contains("(" + v + ") Tj", pdf);
    }

    [Fact]
    public void Invoice_receipt_holds_lines_totals_and_paid_stamp()
    {
        // Worked totals: 100 minus a 10 discount is 90, 18% VAT on 90 is 16.2, and 90 + 16.2 gives
        // 106.2.
        var d = new InvoiceReceiptData(Guid.NewGuid(), "INV-2026-0042", At, "Arta Krasniqi", "P-0007", null,
            "Rr. Nena Tereze 5", "Prishtine", "10000", 100m, 10m, 0m, 16.2m, 106.2m, 106.2m, 2,
            new[] { new InvoiceReceiptLine("Mbushje kompozite", 2, 50m, 100m, 18) });
        var t = new InvoiceReceiptLabels("Invoice", "For", "Bill to", "Date", "Item", "Qty", "Unit", "Total",
            "Subtotal", "Discount", "VAT", "Grand total", "Paid", "Balance", "Thanks");
        var tpl = InvoiceTemplateData.Default with { ShowPaidStamp = true };

        var pdf = Pdf(InvoiceReceiptDocument.BuildPdf(d, "Klinika Dentare", "Prishtine", t, tpl));

        // Parentheses inside text are escaped as \( and \). \200 is the WinAnsi byte for the euro
        // sign, so the discount prints as minus euro 10.00.
        Shows(pdf, "INV-2026-0042", "For Arta Krasniqi  \\(P-0007\\)", "Mbushje kompozite", "Rr. Nena Tereze 5",
            "Prishtine 10000", "-\\20010.00", "\\200106.20", "PAID");
    }

    [Fact]
    public void Invoice_address_lines_skip_blank_parts()
    {
        // Each part is trimmed, and blank parts are dropped.
        Assert.Equal(new[] { "Main 1", "Peja" }, InvoiceReceiptDocument.AddressLines(" Main 1 ", "Peja", " "));
        Assert.Empty(InvoiceReceiptDocument.AddressLines(null, "", null));
    }

    [Fact]
    public void Credit_note_holds_number_invoice_and_reason()
    {
        var d = new CreditNoteReceiptData(Guid.NewGuid(), "CN-0003", At, "INV-0042", "Arta Krasniqi", "P-0007",
            "Wrong tooth billed", 25.5m, 106.2m, "Dr. Berisha");
        var t = new CreditNoteLabels("Credit note", "For", "Date", "Against invoice", "Reason", "Amount", "Issued by", "Note");

        var pdf = Pdf(CreditNoteDocument.BuildPdf(d, "Klinika Dentare", "Prishtine", t));

        Shows(pdf, "CN-0003", "Wrong tooth billed");
        // Plain Contains is used because these values may sit inside a longer string.
        Assert.Contains("INV-0042", pdf);
        Assert.Contains("25.50", pdf);
    }

    [Fact]
    public void Cashbox_x_read_prints_kind_0_as_money_in_and_others_as_out()
    {
        // Movement kind 0 is money in and kind 1 is money out.
        var s = new CashboxSummary(Guid.NewGuid(), true, At, 50m, 120m, 30m, 20m, 180m, new[]
        {
            new CashMovementItem(At.AddHours(1), 0, 30m, "Change top-up"),
            new CashMovementItem(At.AddHours(2), 1, 20m, "Supplies"),
        });
        var t = new CashboxXReadLabels("X-Read", "Opened", "Float", "Cash", "Out", "Expected", "Movements",
            "Time", "Type", "Reason", "Amount", "IN", "OUT");

        var pdf = Pdf(CashboxXReadDocument.BuildPdf(s, "Klinika Dentare", "Prishtine", t, At.AddHours(3)));

        // The money-in movement prints with a plus sign and the euro byte.
        Shows(pdf, "Change top-up", "Supplies", "IN", "OUT", "+\\20030.00");
        Assert.Contains("180.00", pdf);
    }

    [Fact]
    public void Perio_chart_holds_patient_teeth_and_summary()
    {
        var exam = new PerioExamPrint("Arta Krasniqi", new PerioExamSummary("2.8 mm", "17%", "3", "1", "0"),
            new[] { new PerioToothRow("16", "3 2 5", "2 2 3", "1", "4", "I", "-", true) },
            new[] { new PerioToothRow("36", "", "", "", "", "", "", false) });
        var t = new PerioChartLabels("Perio chart", "Date", "Tooth", "Buccal", "Lingual", "Rec", "CAL", "Mob", "Furc",
            "Upper", "Lower", "Mean PPD", "BOP", "Deep", "Mobile", "Furcation", "not probed");

        var pdf = Pdf(PerioChartDocument.BuildPdf(exam, "Klinika Dentare", "Prishtine", t, At));

        Shows(pdf, "Arta Krasniqi", "16", "3 2 5", "36");
        Assert.Contains("2.8 mm", pdf);
    }

    [Fact]
    public void X_read_out_rows_and_the_perio_chart_captions_hold_only_characters_the_pdf_font_carries()
    {
        var s = new CashboxSummary(Guid.NewGuid(), true, At, 50m, 0m, 20m, 0m, 30m,
            new[] { new CashMovementItem(At.AddHours(1), 1, 20m, "Supplies") });
        var t = new CashboxXReadLabels("X-Read", "Opened", "Float", "Cash", "Out", "Expected", "Movements",
            "Time", "Type", "Reason", "Amount", "IN", "OUT");
        var exam = new PerioExamPrint("Arta Krasniqi", new PerioExamSummary("2.8 mm", "17%", "3", "1", "0"), [], []);
        var loc = new LocalizationService();

        // Select is lazy, so each culture is set just before its chart is built, when Assert.All
        // enumerates.
        var pdfs = new[] { LocalizationService.Albanian, LocalizationService.English }.Select(c =>
        {
            loc.SetCulture(c);
            return Pdf(PerioChartDocument.BuildPdf(exam, "Klinika Dentare", "Prishtine", PatientProfileViewModel.PerioLabels(loc), At));
        }).Append(Pdf(CashboxXReadDocument.BuildPdf(s, "Klinika Dentare", "Prishtine", t, At.AddHours(3))));

        // A character outside WinAnsi is written as "?", escaped as \077.
        Assert.All(pdfs, pdf => Assert.DoesNotContain("\\077", pdf));
    }

    [Fact]
    public void Prescription_numbers_its_lines_and_prints_allergies()
    {
        // The second line has only a name and must still be numbered.
        var d = new PrescriptionDetail(Guid.NewGuid(), Guid.NewGuid(), "Arta Krasniqi", "P-0007", "Penicillin",
            "Dr. Berisha", new DateOnly(2026, 3, 14), "Abscess", "Take with food", null, 0, new[]
            {
                new PrescriptionLine("Amoxicillin 500 mg", "1 caps", "3x/day", "7 days", 21, null),
                new PrescriptionLine("Ibuprofen 400 mg", null, null, null, null, null),
            });
        var t = new PrescriptionPdfLabels("Prescription", "For", "Allergies:", "Diagnosis:", "Notes", "Override",
            "Signature", "Qty {0}");

        var pdf = Pdf(PrescriptionDocument.BuildPdf(d, "Klinika Dentare", "Prishtine", t));

        Shows(pdf, "1.  Amoxicillin 500 mg", "2.  Ibuprofen 400 mg", "Allergies: Penicillin", "Take with food");
    }

    private static readonly ReportPdfLabels ReportLabels = new("Report", "Range", "Sales book", "AR aging", "Total",
        "Generated", "No.", "Issued", "Patient", "Grand", "Outstanding", "Days", "Net", "VAT 8", "VAT 18");

    /// <summary>
    /// The comma in the first patient's name forces CSV quoting. The credit note carries negative
    /// amounts.
    /// </summary>
    private static readonly SalesBookRow[] Sales =
    {
        new("INV-0001", At, Guid.NewGuid(), "Arta, Krasniqi", 100m, 0m, 18m, 118m),
        new("CN-0001", At, Guid.NewGuid(), "Besa Gashi", -10m, 0m, 0m, -10m, IsCreditNote: true),
    };

    private static readonly ArAgingRow[] Aging = { new(Guid.NewGuid(), "Besa Gashi", 42.5m, 31) };

    [Fact]
    public void Report_pdf_holds_sales_aging_and_productivity()
    {
        var prod = new[] { new ProviderProductivityRow(null, "Dr. Berisha", 500m, 450m, 5, 100m) };

        var pdf = Pdf(ReportDocument.BuildPdf("Klinika Dentare", new DateOnly(2026, 3, 1), new DateOnly(2026, 3, 31),
            Sales, Aging, ReportLabels, "14 Mar 2026", prod));

        Shows(pdf, "INV-0001", "CN-0001", "Besa Gashi", "Dr. Berisha", "31");
    }

    [Fact]
    public void Report_csv_quotes_commas_and_drops_vat_columns_without_vat()
    {
        var csv = ReportDocument.BuildCsv(Sales, Aging, ReportLabels);
        // The date prints as "14 Mar 2026", and the field holding a comma is quoted.
        Assert.Contains("INV-0001,14 Mar 2026,\"Arta, Krasniqi\",100.00,0.00,0.00,18.00,118.00", csv);
        Assert.Contains("Besa Gashi,42.50,31", csv);

        // With VAT off, the VAT columns are dropped from the header.
        var noVat = ReportDocument.BuildCsv(Sales, Aging, ReportLabels, vatEnabled: false);
        Assert.Contains("No.,Issued,Patient,Grand", noVat);
        Assert.DoesNotContain("VAT 8", noVat);
    }
}
