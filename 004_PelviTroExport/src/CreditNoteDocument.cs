/*
 * Renders a credit note as PDF bytes in one top-to-bottom pass: header with number and issue date,
 * title, patient and invoice reference, reason, negated amount, optional issuer and a centered
 * note. Each builder call appends below the previous one, so call order is page order.
 */
using System.Globalization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Export;

/// <summary>
/// Builds the credit-note document: the negative refund record against a
/// posted invoice.
/// </summary>
public static class CreditNoteDocument
{
    public static byte[] BuildPdf(CreditNoteReceiptData d, string clinicName, string clinicLine, CreditNoteLabels t)
    {
        // Red accent — shared by the clinic name, the title and the amount row.
        var credit = PdfColor.FromHex("#B02A37");
        // 595.28 by 841.89 points is the A4 page size.
        var pdf = new PdfBuilder(595.28, 841.89, 54);

        pdf.RowStyled(clinicName, 17, true, credit, d.Number, 12, true, PdfColor.Black, null);
        pdf.RowStyled(clinicLine, 10.5, false, PdfColor.Gray, t.Date + ": " + d.IssuedAt.ToString("dd MMM yyyy", CultureInfo.InvariantCulture), 10, false, PdfColor.Gray, null);
        pdf.Rule();
        pdf.Space(6);

        pdf.Text(t.Title, 15, true, PdfAlign.Left, credit);
        pdf.Space(6);
        pdf.Text($"{t.For} {d.PatientName}  ({d.PatientCode})", 11.5);
        pdf.Text(t.AgainstInvoice + " " + d.InvoiceNumber, 10.5, false, PdfAlign.Left, PdfColor.Gray);

        pdf.Space(10);
        pdf.Text(t.Reason, 9.5, true, PdfAlign.Left, PdfColor.Gray);
        // A blank or whitespace-only reason prints a dash, so the section is never empty.
        pdf.Wrapped(string.IsNullOrWhiteSpace(d.Reason) ? "—" : d.Reason, 11);

        pdf.Space(10);
        pdf.Rule();
        pdf.Space(4);
        // A minus is prefixed to the formatted amount, so 12.5 prints as -€12.50.
        pdf.Row(t.Amount, "-" + Eur(d.Amount), 13, true, credit, credit);

        pdf.Space(10);
        // The issuer line is omitted when IssuedBy is null, empty or whitespace.
        if (!string.IsNullOrWhiteSpace(d.IssuedBy)) pdf.Text(t.IssuedBy + ": " + d.IssuedBy, 10, false, PdfAlign.Left, PdfColor.Gray);

        pdf.Space(24);
        pdf.Text(t.Note, 10.5, false, PdfAlign.Center, PdfColor.Gray);
        return pdf.Build();
    }

    private static string Eur(decimal v) => "€" + v.ToString("#,##0.00", CultureInfo.InvariantCulture);
}
