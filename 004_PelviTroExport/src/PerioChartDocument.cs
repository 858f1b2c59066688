/*
 * Builds an A4 periodontal exam PDF by appending content top to bottom on one PdfBuilder, so call
 * order is print order: header rows, a rule, five summary rows, then the upper and lower tooth
 * tables. RenderArch works out column positions once per arch from the builder's left and right
 * edges. Its local header function and its row loop share those positions, so every cell in a
 * column lines up.
 */
using System.Globalization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Export;

/// <summary>
/// Renderers for the periodontal chart — a printable, shareable record of an exam.
/// The view hands in every label already localised.
/// </summary>
public static class PerioChartDocument
{
    /// <summary>PDF (A4): a header, a five-metric summary, and the upper and lower tooth tables.</summary>
    public static byte[] BuildPdf(
        PerioExamPrint exam, string clinicName, string clinicLine, PerioChartLabels t, DateTimeOffset at)
    {
        // 595.28 by 841.89 points is the A4 page size.
        var pdf = new PdfBuilder(595.28, 841.89, 54);
        pdf.RowStyled(clinicName, 17, true, PdfColor.Black, t.Title, 12, true, PdfColor.Black);
        pdf.RowStyled(clinicLine, 10.5, false, PdfColor.Gray, exam.PatientName, 11, true, PdfColor.Black);
        // The invariant culture keeps the date pattern's month abbreviation the same whatever the
        // thread culture is.
        pdf.Row(t.Date, at.ToString("dd MMM yyyy HH:mm", CultureInfo.InvariantCulture),
            10, false, PdfColor.Gray, PdfColor.Gray);
        pdf.Rule(null, 0.7, 4);

        pdf.Space(8);
        pdf.Row(t.MeanPpd, exam.Summary.MeanPpd, 11, true);
        pdf.Row(t.Bop, exam.Summary.Bop, 11);
        pdf.Row(t.Deep, exam.Summary.Deep, 11);
        pdf.Row(t.Mobile, exam.Summary.Mobile, 11);
        pdf.Row(t.Furcation, exam.Summary.Furcation, 11);

        pdf.Space(14);
        RenderArch(pdf, t.Upper, exam.Upper, t);
        pdf.Space(8);
        RenderArch(pdf, t.Lower, exam.Lower, t);
        return pdf.Build();
    }

    /// <summary>Prints one arch's tooth table (columns measured to the page width first).</summary>
    private static void RenderArch(PdfBuilder pdf, string heading,
        IReadOnlyList<PerioToothRow> rows, PerioChartLabels t)
    {
        var left = pdf.Left;
        var right = pdf.Right;
        const double fdiW = 46, recW = 44, calW = 44, mobW = 44, furcW = 46;
        // The two probing bands split whatever width the five fixed columns (224 points in total)
        // leave. For example, with left 54 and right 541.28 the bands get (487.28 − 224) / 2 =
        // 131.64 each.
        var bandW = (right - left - fdiW - recW - calW - mobW - furcW) / 2;
        // Each x is the previous column's x plus its width, so the seven columns tile the content
        // width with no gaps.
        var fdiX = left;
        var bucX = fdiX + fdiW;
        var linX = bucX + bandW;
        var recX = linX + bandW;
        var calX = recX + recW;
        var mobX = calX + calW;
        var furcX = mobX + mobW;

        void RenderHeader()
        {
            pdf.TableRow(
            [
                new PdfCell(t.ColTooth, fdiX, fdiW, PdfAlign.Left),
                new PdfCell(t.ColBuccal, bucX, bandW, PdfAlign.Center),
                new PdfCell(t.ColLingual, linX, bandW, PdfAlign.Center),
                new PdfCell(t.ColRec, recX, recW, PdfAlign.Center),
                new PdfCell(t.ColCal, calX, calW, PdfAlign.Center),
                new PdfCell(t.ColMob, mobX, mobW, PdfAlign.Center),
                new PdfCell(t.ColFurc, furcX, furcW, PdfAlign.Center),
            ], 9.5, true, PdfColor.Gray);
        }

        pdf.Space(6);
        pdf.Text(heading, 11.5, true, color: PdfColor.Teal);
        pdf.Space(3);
        // The column header is drawn once per arch, before any tooth rows.
        RenderHeader();
        pdf.Rule(null, 0.7, 2);

        foreach (var row in rows)
        {
            pdf.Reserve(16);
            if (!row.Probed)
            {
                // The note cell starts at the buccal column and spans both bands plus the four
                // fixed columns. That makes its width equal right − bucX, the rest of the row.
                pdf.TableRow(
                [
                    new PdfCell(row.Fdi, fdiX, fdiW, PdfAlign.Left),
                    new PdfCell(t.NotProbed, bucX, bandW * 2 + recW + calW + mobW + furcW, PdfAlign.Left),
                ], 10, false, PdfColor.Gray);
                // Unprobed teeth get only the note, never the measurement cells.
                continue;
            }

            pdf.TableRow(
            [
                new PdfCell(row.Fdi, fdiX, fdiW, PdfAlign.Left),
                new PdfCell(row.Buccal, bucX, bandW, PdfAlign.Center),
                new PdfCell(row.Lingual, linX, bandW, PdfAlign.Center),
                new PdfCell(row.Recession, recX, recW, PdfAlign.Center),
                new PdfCell(row.Cal, calX, calW, PdfAlign.Center),
                new PdfCell(row.Mobility, mobX, mobW, PdfAlign.Center),
                new PdfCell(row.Furcation, furcX, furcW, PdfAlign.Center),
            ], 10);
        }
    }
}
