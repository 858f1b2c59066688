/*
 * Turns a finalized sale record, the clinic's name and labels and an optional template into PDF
 * bytes by driving one PdfBuilder from top to bottom. The order is letterhead, header rows,
 * bill-to block, line table, totals, an optional paid stamp, bank accounts and the footer.
 * Template flags hide or show blocks and table columns, and the VAT column and VAT subtotals need
 * both the template flag and the clinic VAT switch. Table column positions are computed once and
 * shared by the header and body rows, while small helpers format money, VAT rates, initials and
 * address lines.
 */
using System.Globalization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Export;

/// <summary>
/// Renders a finalized sale as a one-page PDF receipt.
///
/// Amounts are VAT-inclusive; all strings are the caller's already-resolved locale labels.
/// </summary>
public static class InvoiceReceiptDocument
{
    /// <summary>
    /// Builds the PDF, honouring the clinic's VAT setting: with VAT turned off the per-line VAT
    /// column and the VAT subtotals are dropped.
    /// </summary>
    public static byte[] BuildPdf(InvoiceReceiptData d, string clinicName, string clinicLine, InvoiceReceiptLabels t,
        InvoiceTemplateData? template = null, IReadOnlyList<InvoiceBankLine>? banks = null, bool vatEnabled = true)
    {
        var tpl = template ?? InvoiceTemplateData.Default;
        bool showVatColumn = tpl.ShowVatColumn && vatEnabled;
        bool showVatBreakdown = tpl.ShowVatBreakdown && vatEnabled;
        var accent = PdfColor.FromHex(tpl.AccentColorHex);

        // ---- page geometry: paper size picks A4 vs Letter ----
        double width = tpl.PaperSize == "Letter" ? 612 : 595.28;
        // Sizes are in PDF points. Any PaperSize other than exactly "Letter" falls back to A4.
        double height = tpl.PaperSize == "Letter" ? 792 : 841.89;
        var pdf = new PdfBuilder(width, height, 54);

        // ---- letterhead: logo (or initials block) ----
        if (tpl.ShowLogo)
        {
            var logo = PdfImage.TryDecodePng(tpl.LogoPng);
            if (logo != null)
            {
                double logoH = 46;
                // The logo is fixed at 46 points high and its width is scaled to keep the aspect
                // ratio, so a 200×100 image is drawn 92 wide.
                pdf.Image(logo, logoH * logo.Width / logo.Height, pdf.Left);
                pdf.Space(8);
            }
            else
            {
                double blockH = 44;
                pdf.FillBox(pdf.Left, blockH, accent); // brand-color stand-in for a logo
                // The initials colour is picked against the accent fill so it stays readable:
                // black on light accents (luminance above 0.6), white otherwise.
                var onAccent = accent.Luminance > 0.6 ? PdfColor.Black : PdfColor.White;
                pdf.Text(Initials(clinicName), 20, true, PdfAlign.Left, onAccent, blockH, 14);
                pdf.Space(8);
            }
        }

        // header rows: name + number, then clinic line (unless the template asks for name only) + date
        pdf.RowStyled(clinicName, 17, tpl.AccentFontBold, accent, d.Number, 12, true, PdfColor.Black, null);
        if (tpl.HeaderStyle != "name")
        {
            // The invariant culture keeps the month abbreviation the same whatever the server
            // culture is.
            pdf.RowStyled(clinicLine, 10.5, false, PdfColor.Gray, $"{t.Date}: {d.IssuedAt.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)}", 10, false, PdfColor.Gray, null);
        }
        else
        {
            // The empty left cell still keeps the date on its own row, at the same position as in
            // the full header.
            pdf.RowStyled(string.Empty, 10.5, false, PdfColor.Gray, $"{t.Date}: {d.IssuedAt.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)}", 10, false, PdfColor.Gray, null);
        }
        if (!string.IsNullOrWhiteSpace(d.ClinicNui))
            pdf.Text($"{t.Nui}: {d.ClinicNui}", 9.5, false, PdfAlign.Left, PdfColor.Gray);
        pdf.Rule(thickness: 0.7, padding: 4);

        // ---- bill-to block ----
        pdf.Space(6);
        pdf.Text($"{t.For} {d.PatientName}  ({d.PatientCode})", 11.5);
        if (!string.IsNullOrWhiteSpace(d.BillToCompany))
        {
            pdf.Text($"{t.BillTo} {d.BillToCompany}", 10.5, false, PdfAlign.Left, PdfColor.Gray);
            if (!string.IsNullOrWhiteSpace(d.CompanyNui))
                pdf.Text($"{t.Nui}: {d.CompanyNui}", 10, false, PdfAlign.Left, PdfColor.Gray);
        }
        else
        {
            // The postal address is printed only when no billing company is set.
            foreach (var l in AddressLines(d.AddressStreet, d.AddressCity, d.AddressPostalCode))
                pdf.Text(l, 10.5, false, PdfAlign.Left, PdfColor.Gray);
        }
        pdf.Space(10);

        // ---- lines table: map columns + x positions from whichever columns are visible ----
        var totalW = 82d; var totalX = pdf.Right - totalW;
        var vatW = 44d; var vatX = 0d;
        // Columns are laid out right to left. Each visible column takes its width plus an 8-point
        // gap left of the previous one, and the item column gets what remains. With Right at 541
        // and every column shown, total sits at 459, VAT at 407, unit at 327, qty at 279, and the
        // item width is 271 minus Left. Hidden columns keep an x of 0 but are never drawn.
        var right = totalX - 8;
        if (showVatColumn) { vatX = right - vatW; right = vatX - 8; }
        var unitW = 72d; var unitX = 0d;
        if (tpl.ShowUnitPrice) { unitX = right - unitW; right = unitX - 8; }
        var qtyW = 40d; var qtyX = 0d;
        if (tpl.ShowQty) { qtyX = right - qtyW; right = qtyX - 8; }
        var itemX = pdf.Left;
        var itemW = right - pdf.Left;

        // The header and body rows must test the same flags in the same order, or the cells fall
        // under the wrong headings.
        PdfCell[] HeaderCells()
        {
            var header = new List<PdfCell> { new(t.ColItem, itemX, itemW, PdfAlign.Left) };
            if (tpl.ShowQty) header.Add(new(t.ColQty, qtyX, qtyW, PdfAlign.Right));
            if (tpl.ShowUnitPrice) header.Add(new(t.ColUnit, unitX, unitW, PdfAlign.Right));
            if (showVatColumn) header.Add(new(t.ColVat, vatX, vatW, PdfAlign.Right));
            header.Add(new(t.ColTotal, totalX, totalW, PdfAlign.Right));
            return header.ToArray();
        }
        pdf.TableRow(HeaderCells(), 9.5, bold: true, color: PdfColor.Gray);
        pdf.Rule(thickness: 0.7, padding: 4);
        foreach (var l in d.Lines)
        {
            var cells = new List<PdfCell> { new(l.Description, itemX, itemW, PdfAlign.Left) };
            if (tpl.ShowQty) cells.Add(new(l.Quantity.ToString(CultureInfo.InvariantCulture), qtyX, qtyW, PdfAlign.Right));
            if (tpl.ShowUnitPrice) cells.Add(new(Eur(l.UnitPrice), unitX, unitW, PdfAlign.Right));
            if (showVatColumn) cells.Add(new(VatTag(l.Tax), vatX, vatW, PdfAlign.Right));
            cells.Add(new(Eur(l.LineTotal), totalX, totalW, PdfAlign.Right));
            pdf.TableRow(cells.ToArray(), 10.5);
        }
        pdf.Rule(thickness: 0.7, padding: 4);
        // The note only makes sense when VAT is on and unit prices are visible, and it is skipped
        // if the label is blank.
        if (vatEnabled && tpl.ShowUnitPrice && !string.IsNullOrWhiteSpace(t.ExVatNote))
        {
            pdf.Space(2);
            pdf.Text(t.ExVatNote, 8.5, false, PdfAlign.Left, PdfColor.Gray);
        }

        // ---- totals ----
        pdf.Space(4);
        Totals(pdf, t.Subtotal, Eur(d.Net));
        if (d.Discount > 0) Totals(pdf, t.Discount, "-" + Eur(d.Discount));
        if (showVatBreakdown)
        {
            // The exempt figure is summed from lines whose Tax is exactly 0, and the 8% and 18%
            // amounts come from the sale record.
            var exempt = d.Lines.Where(l => l.Tax == 0).Sum(l => l.LineTotal);
            if (exempt > 0) Totals(pdf, t.Exempt, Eur(exempt));
            if (d.Vat8 > 0) Totals(pdf, t.Vat + " 8%", Eur(d.Vat8));
            if (d.Vat18 > 0) Totals(pdf, t.Vat + " 18%", Eur(d.Vat18));
        }

        pdf.Space(2);
        pdf.Row(t.Grand, Eur(d.Grand), 13, true, accent, accent);
        if (d.Credited > 0)
            pdf.Row(t.Credit, "-" + Eur(d.Credited), 11, leftColor: PdfColor.Gray, rightColor: PdfColor.Gray);
        pdf.Row(t.Paid, Eur(d.Paid), 11, leftColor: PdfColor.Gray, rightColor: PdfColor.Gray);
        if (d.Refunded > 0)
            pdf.Row(t.Refunded, "-" + Eur(d.Refunded), 11, leftColor: PdfColor.Gray, rightColor: PdfColor.Gray);
        // Refunds reduce what counts as paid. For example, Grand 100, Credited 10, Paid 80 and
        // Refunded 5 give 100 − 10 − 75 = 15, shown in red. Zero or less hides the row and allows
        // the paid stamp.
        var balance = d.Grand - d.Credited - (d.Paid - d.Refunded);
        if (balance > 0)
            pdf.Row(t.Balance, Eur(balance), 11.5, true, PdfColor.Red, PdfColor.Red);

        // ---- paid stamp (only when nothing is left to pay and the template keeps it) ----
        if (tpl.ShowPaidStamp && balance <= 0)
        {
            pdf.Space(8);
            pdf.Stamp(t.PaidStamp, accent);
        }

        // ---- bank accounts for transfer ----
        if (tpl.ShowBankAccounts && banks != null && banks.Count > 0)
        {
            pdf.Space(14);
            pdf.Rule(thickness: 0.7, padding: 4);
            pdf.Text(t.BankHeading, 10, true, color: accent);
            foreach (var b in banks)
            {
                // Blank parts are dropped so the separator never appears doubled or at the ends.
                var parts = new[] { b.Label, b.BankName, b.Iban }.Where(x => !string.IsNullOrWhiteSpace(x));
                pdf.Text(string.Join("  ·  ", parts), 10, color: PdfColor.Gray);
            }
        }

        pdf.Space(24);
        // The template's own thank-you text overrides the locale label when it has content.
        var thank = string.IsNullOrWhiteSpace(tpl.ThankYouText) ? t.Thanks : tpl.ThankYouText;
        pdf.Text(thank, 10.5, false, PdfAlign.Center, PdfColor.Gray);
        if (!string.IsNullOrWhiteSpace(tpl.FooterText))
        {
            pdf.Space(4);
            pdf.Wrapped(tpl.FooterText, 9.5, false, PdfColor.Gray);
        }

        return pdf.Build();
    }

    /// <summary>
    /// Address lines for the bill-to block: the street line first (when available) followed by
    /// "CITY POSTAL".
    /// </summary>
    public static IEnumerable<string> AddressLines(string? street, string? city, string? postal)
    {
        // The street line comes first and is trimmed. A blank street yields no line.
        if (!string.IsNullOrWhiteSpace(street)) yield return street.Trim();
        // City and postal code are trimmed and joined with one space, skipping blanks. For
        // example, " Springfield " and "1000" give "Springfield 1000", and a city alone gives just
        // the city.
        var cityLocality = string.Join(" ", new[] { city, postal }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!.Trim()));
        // With neither value present, nothing is yielded and the bill-to block shows only the
        // patient line.
        if (cityLocality.Length > 0) yield return cityLocality;
    }

    private static void Totals(PdfBuilder pdf, string label, string value) =>
        pdf.Row(label, value, 10.5, leftColor: PdfColor.Gray);

    /// <summary>
    /// Any rate other than 8 or 18 is shown as "0%".
    /// </summary>
    private static string VatTag(int tax) => tax switch { 8 => "8%", 18 => "18%", _ => "0%" };

    private static string Initials(string name)
    {
        // Parentheses become spaces so bracketed words still split. The first letters of the first
        // two words are uppercased, so "north (clinic) care" gives "NC".
        var letters = string.Concat(name.Replace("(", " ").Replace(")", " ")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2)
            .Select(w => char.ToUpperInvariant(w[0])));
        // A name with no words, such as an empty or all-space string, falls back to a single "N".
        return letters.Length == 0 ? "N" : letters;
    }

    /// <summary>
    /// The invariant culture fixes a comma thousands separator and two decimals after a dot, so
    /// 1234.5 becomes "€1,234.50".
    /// </summary>
    private static string Eur(decimal v) => "€" + v.ToString("#,##0.00", CultureInfo.InvariantCulture);
}
