using System.Globalization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Export;

/// <summary>
/// Builds the cashier X-Read document — a middle-of-shift snapshot (opening
/// float + cash-in − cash-out = expected now) with the movement list, and
/// WITHOUT an actual count. Localized via <see cref="CashboxXReadLabels"/>.
/// </summary>
public static class CashboxXReadDocument
{
    /// <summary>
    /// Dates and amounts are formatted with the invariant culture, so only the labels in the label
    /// set change with language; month names and digit grouping stay English.
    /// </summary>
    public static byte[] BuildPdf(CashboxSummary s, string clinicName, string clinicLine,
        CashboxXReadLabels t, DateTimeOffset at)
    {
        // The page is 595.28 by 841.89 points, which is A4, with a margin of 54 points on every
        // side.
        var pdf = new PdfBuilder(595.28, 841.89, 54);

        pdf.RowStyled(clinicName, 17, true, PdfColor.Black, t.Title, 12, true, PdfColor.Black);
        pdf.RowStyled(clinicLine, 10.5, false, PdfColor.Gray, at.ToString("dd MMM yyyy HH:mm", CultureInfo.InvariantCulture), 10, false, PdfColor.Gray);
        pdf.Rule();
        pdf.Space(6);

        pdf.Row(t.OpenedAt, s.OpenedAt.ToString("dd MMM yyyy HH:mm", CultureInfo.InvariantCulture), 10.5, false, PdfColor.Gray, null);
        pdf.Space(6);
        pdf.Row(t.OpeningFloat,   Eur(s.OpeningFloat), 11);
        // Cash collected combines cash payments with paid-in movements, and paid-out movements
        // appear on their own line. The figures shown are opening float + payments + in − out;
        // Expected is read from the summary and is not recomputed here.
        pdf.Row(t.CashCollected, Eur(s.CashPayments + s.MovementsIn), 11);
        pdf.Row(t.CashOut,        "-" + Eur(s.MovementsOut), 11);
        pdf.Space(2);
        pdf.Row(t.Expected, Eur(s.Expected), 13, true);

        pdf.Space(16);
        pdf.Text(t.Movements, 11.5, true);
        pdf.Space(4);

        // Movements table — time | type | reason | amount, right edge fixed.
        double right = pdf.Right, amtW = 90, amtX = right - amtW;
        // Columns run from the left margin: time at 58, a gap of 8, then type at 70, with the
        // amount column pinned 90 wide against the right margin. The reason column takes what
        // remains, so it shrinks when the margin grows.
        const double timeW = 58, typeW = 70, gap = 8;
        double x1 = pdf.Left, x2 = x1 + timeW + gap, x3 = x2 + typeW + gap;
        double textW = amtX - x3 - gap;

        pdf.TableRow(new[]
        {
            new PdfCell(t.ColTime,   x1, timeW, PdfAlign.Left),
            new PdfCell(t.ColType,   x2, typeW, PdfAlign.Left),
            new PdfCell(t.ColReason, x3, textW, PdfAlign.Left),
            new PdfCell(t.ColAmount, amtX, amtW, PdfAlign.Right),
        }, 9.5, true, PdfColor.Gray);
        pdf.Rule();

        foreach (var m in s.Movements)
        {
            // Kind carries the domain's CashMovementKind as an int: In (0) is money in, any other
            // kind is printed as money out.
            bool paidIn = m.Kind == 0;
            pdf.TableRow(new[]
            {
                new PdfCell(m.At.ToString("HH:mm", CultureInfo.InvariantCulture), x1, timeW, PdfAlign.Left),
                new PdfCell(paidIn ? t.In : t.Out,  x2, typeW, PdfAlign.Left),
                new PdfCell(m.Reason,                      x3, textW, PdfAlign.Left),
                new PdfCell((paidIn ? "+€" : "-€") + m.Amount.ToString("#,##0.00", CultureInfo.InvariantCulture),
                            amtX, amtW, PdfAlign.Right),
            }, 10.5);
        }

        return pdf.Build();
    }

    private static string Eur(decimal v) => "€" + v.ToString("#,##0.00", CultureInfo.InvariantCulture);
}
