/*
 * Turns sales-book, AR-aging and optional provider-productivity rows into either a PDF byte array
 * through PdfBuilder or a CSV string, writing the sections in the same order in both. Dates and
 * amounts are formatted with the invariant culture, so the output does not change with the
 * server's locale. The PDF path places columns right to left from the builder's right edge and
 * sums the sales totals while it writes the rows. The CSV path writes plain two-decimal numbers
 * and adds the Vat8 and Vat18 columns when VAT is enabled. A null or empty productivity list
 * leaves that section out of both outputs.
 */
using System.Globalization;
using System.Text;
using PelviTro.Shared.Contracts;

namespace PelviTro.Export;

/// <summary>Renders the accountant report bundle (sales book, AR aging, provider productivity) to PDF and CSV.</summary>
public static class ReportDocument
{
    /// <summary>
    /// Two-digit day, invariant-culture abbreviated month name and four-digit year, separated by
    /// spaces.
    /// </summary>
    private static string Date(DateOnly d) => d.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// No thousands grouping, so CSV amounts never contain a comma and need no quoting; 1234.5
    /// gives "1234.50".
    /// </summary>
    private static string Num(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Grouped display amount for the PDF; 1234.5 gives "€1,234.50", and -1234.5 gives
    /// "€-1,234.50".
    /// </summary>
    private static string Eur(decimal v) => "€" + v.ToString("#,##0.00", CultureInfo.InvariantCulture);

    public static byte[] BuildPdf(
        string clinicName,
        DateOnly from,
        DateOnly to,
        IReadOnlyList<SalesBookRow> sales,
        IReadOnlyList<ArAgingRow> aging,
        ReportPdfLabels t,
        string generatedOn,
        IReadOnlyList<ProviderProductivityRow>? productivity = null,
        bool vatEnabled = true)
    {
        // Width and height are A4 portrait in PDF points.
        var b = new PdfBuilder(595.28, 841.89, 54);

        b.RowStyled(clinicName, 17, true, PdfColor.Black, t.Title, 11, false, PdfColor.Gray);
        b.Text($"{t.Range}: {Date(from)} – {Date(to)}", 10, color: PdfColor.Gray);
        b.Rule(null, 0.7, 4);
        b.Space(8);

        // Sales book
        b.Text(t.SalesBook, 13, true);
        b.Space(4);

        // Sales columns are placed right to left with 6-point gaps: grand at right−72, exempt at
        // right−144 and net at right−216, while the patient column starts at left+154.
        double right = b.Right;
        double grandW = 72, grandX = right - grandW;
        double exemptW = 66, exemptX = grandX - exemptW - 6;
        double netW = 66, netX = exemptX - netW - 6;
        double numX = b.Left, numW = 84;
        double issX = b.Left + 88, issW = 62;
        double patX = issX + issW + 4;
        // Without VAT the net and exempt columns are absent, so the patient column stretches to
        // the grand column; with VAT its width is (right − left) − 376, so a 480-point body leaves
        // 104 points.
        double patEnd = vatEnabled ? netX : grandX;
        double patW = patEnd - patX - 6;

        // Uses the same positions and VAT condition as each data row, so the headings line up with
        // their values.
        PdfCell[] SalesHeader()
        {
            var cells = new List<PdfCell>
            {
                new(t.ColNumber, numX, numW),
                new(t.ColIssued, issX, issW),
                new(t.ColPatient, patX, patW),
            };
            if (vatEnabled)
            {
                cells.Add(new(t.ColNet, netX, netW, PdfAlign.Right));
                cells.Add(new(t.ColExempt, exemptX, exemptW, PdfAlign.Right));
            }
            cells.Add(new(t.ColGrand, grandX, grandW, PdfAlign.Right));
            return cells.ToArray();
        }

        b.TableRow(SalesHeader(), 9, true, PdfColor.Gray);
        b.Rule(null, 0.7, 4);

        // Every row adds to all three sums whatever vatEnabled is, but the net and exempt sums are
        // printed only when VAT is enabled.
        decimal sNet = 0, sEx = 0, sGrand = 0;
        foreach (var r in sales)
        {
            sNet += r.Net;
            sEx += r.Exempt;
            sGrand += r.Grand;
            // IssuedAt goes through UtcDateTime, so the printed day is the UTC calendar day.
            var cells = new List<PdfCell>
            {
                new(r.Number, numX, numW),
                new(Date(DateOnly.FromDateTime(r.IssuedAt.UtcDateTime)), issX, issW),
                new(r.PatientName, patX, patW),
            };
            if (vatEnabled)
            {
                cells.Add(new(Eur(r.Net), netX, netW, PdfAlign.Right));
                cells.Add(new(Eur(r.Exempt), exemptX, exemptW, PdfAlign.Right));
            }
            cells.Add(new(Eur(r.Grand), grandX, grandW, PdfAlign.Right));
            b.TableRow(cells.ToArray(), 9);
        }
        // An empty sales list still prints the header, a gray dash placeholder and a total row of
        // zeros.
        if (sales.Count == 0)
        {
            b.Text("—", 10.5, color: PdfColor.Gray, indent: 2);
        }

        // Sales totals
        b.Rule(null, 0.7, 4);
        // The total label spans the number, issued and patient columns, from the left edge to
        // where the amount columns begin.
        var totalCells = new List<PdfCell> { new(t.Total, numX, patEnd - numX, PdfAlign.Left) };
        if (vatEnabled)
        {
            totalCells.Add(new(Eur(sNet), netX, netW, PdfAlign.Right));
            totalCells.Add(new(Eur(sEx), exemptX, exemptW, PdfAlign.Right));
        }
        totalCells.Add(new(Eur(sGrand), grandX, grandW, PdfAlign.Right));
        b.TableRow(totalCells.ToArray(), 10, true);

        b.Space(16);

        // AR aging
        b.Text(t.ArAging, 13, true);
        b.Space(4);
        // Aging columns also run right to left: days at right−70, outstanding at right−202 after a
        // 12-point gap, and the patient name fills the rest less 10 points.
        double dW = 70, dX = right - dW;
        double outW = 120, outX = dX - outW - 12;
        double aptX = b.Left, aptW = outX - b.Left - 10;
        b.TableRow(
            new[] { new PdfCell(t.ColPatient, aptX, aptW), new PdfCell(t.ColOutstanding, outX, outW, PdfAlign.Right), new PdfCell(t.ColDays, dX, dW, PdfAlign.Right) },
            9.5, true, PdfColor.Gray);
        b.Rule(null, 0.7, 4);
        foreach (var r in aging)
        {
            b.TableRow(
                new[] { new PdfCell(r.PatientName, aptX, aptW), new PdfCell(Eur(r.Outstanding), outX, outW, PdfAlign.Right), new PdfCell(r.DaysOldestUnpaid.ToString(CultureInfo.InvariantCulture), dX, dW, PdfAlign.Right) },
                10.5);
        }
        if (aging.Count == 0)
        {
            b.Text("—", 10.5, color: PdfColor.Gray, indent: 2);
        }

        // Provider productivity
        if (productivity is { Count: > 0 })
        {
            b.Space(16);
            b.Text(t.Productivity, 13, true);
            b.Space(4);
            // Five columns run right to left with 8-point gaps: average at right−92, visits at
            // right−162, collected at right−270 and production at right−378, and the provider name
            // takes what remains.
            double avgW = 92, avgX = right - avgW;
            double visW = 62, visX = avgX - visW - 8;
            double colW = 100, colX = visX - colW - 8;
            double prodW = 100, prodX = colX - prodW - 8;
            double pvX = b.Left, pvW = prodX - b.Left - 8;

            PdfCell[] ProdHeader() => new[]
            {
                new PdfCell(t.ColProvider, pvX, pvW),
                new PdfCell(t.ColProduction, prodX, prodW, PdfAlign.Right),
                new PdfCell(t.ColCollected, colX, colW, PdfAlign.Right),
                new PdfCell(t.ColVisits, visX, visW, PdfAlign.Right),
                new PdfCell(t.ColAvg, avgX, avgW, PdfAlign.Right),
            };
            b.TableRow(ProdHeader(), 9.5, true, PdfColor.Gray);
            b.Rule(null, 0.7, 4);
            foreach (var r in productivity)
            {
                b.TableRow(
                    new[]
                    {
                        new PdfCell(r.Provider, pvX, pvW),
                        new PdfCell(Eur(r.Production), prodX, prodW, PdfAlign.Right),
                        new PdfCell(Eur(r.Collected), colX, colW, PdfAlign.Right),
                        new PdfCell(r.Visits.ToString(CultureInfo.InvariantCulture), visX, visW, PdfAlign.Right),
                        new PdfCell(Eur(r.AvgPerVisit), avgX, avgW, PdfAlign.Right),
                    },
                    10.5);
            }
        }

        b.Space(20);
        // The footer prints the caller's preformatted generatedOn string exactly as given.
        b.Text(t.Generated + ": " + generatedOn, 8.5, color: PdfColor.Gray, align: PdfAlign.Right);

        // Called after all content has been added, to produce the document bytes.
        return b.Build();
    }

    public static string BuildCsv(
        IReadOnlyList<SalesBookRow> sales,
        IReadOnlyList<ArAgingRow> aging,
        ReportPdfLabels t,
        IReadOnlyList<ProviderProductivityRow>? productivity = null,
        bool vatEnabled = true)
    {
        var sb = new StringBuilder();
        sb.Append(t.SalesBook).Append('\n');
        // With VAT the CSV carries Vat8 and Vat18 columns that the PDF does not show; every amount
        // goes through Num, not Eur.
        if (vatEnabled)
        {
            sb.AppendLine(Csv(t.ColNumber, t.ColIssued, t.ColPatient, t.ColNet, t.ColExempt,
                t.ColVat8, t.ColVat18, t.ColGrand));
            foreach (var r in sales)
                sb.AppendLine(Csv(r.Number, Date(DateOnly.FromDateTime(r.IssuedAt.UtcDateTime)),
                    r.PatientName, Num(r.Net), Num(r.Exempt), Num(r.Vat8), Num(r.Vat18), Num(r.Grand)));
        }
        else
        {
            sb.AppendLine(Csv(t.ColNumber, t.ColIssued, t.ColPatient, t.ColGrand));
            foreach (var r in sales)
                sb.AppendLine(Csv(r.Number, Date(DateOnly.FromDateTime(r.IssuedAt.UtcDateTime)),
                    r.PatientName, Num(r.Grand)));
        }

        // A blank line separates the sections, and each section's title stands on its own line
        // above its header row.
        sb.Append('\n').Append(t.ArAging).Append('\n');
        sb.AppendLine(Csv(t.ColPatient, t.ColOutstanding, t.ColDays));
        foreach (var r in aging)
            sb.AppendLine(Csv(r.PatientName, Num(r.Outstanding), r.DaysOldestUnpaid.ToString(CultureInfo.InvariantCulture)));

        if (productivity is { Count: > 0 })
        {
            sb.Append('\n').Append(t.Productivity).Append('\n');
            sb.AppendLine(Csv(t.ColProvider, t.ColProduction, t.ColCollected, t.ColVisits, t.ColAvg));
            foreach (var r in productivity)
                sb.AppendLine(Csv(r.Provider, Num(r.Production), Num(r.Collected),
                    r.Visits.ToString(CultureInfo.InvariantCulture), Num(r.AvgPerVisit)));
        }

        return sb.ToString();
    }

    /// <summary>
    /// A field is quoted only if it contains a comma, a double quote or a line feed, and inner
    /// quotes are doubled, so a"b,c becomes "a""b,c"; a null field becomes an empty one.
    /// </summary>
    private static string Csv(params string[] fields) =>
        string.Join(',', fields.Select(f =>
        {
            var s = f ?? string.Empty;
            return s.Contains(',') || s.Contains('"') || s.Contains('\n')
                ? "\"" + s.Replace("\"", "\"\"") + "\""
                : s;
        }));
}
