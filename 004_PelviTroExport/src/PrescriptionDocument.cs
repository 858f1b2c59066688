using System.Globalization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Export;

/// <summary>
/// Renderers for the printable prescription.
///
/// The caller passes every label already localised, so this project needs no
/// resources of its own.
/// </summary>
public static class PrescriptionDocument
{
    /// <summary>PDF (A4) for a patient, a fax, or a pharmacy.</summary>
    public static byte[] BuildPdf(PrescriptionDetail d, string clinicName, string clinicLine,
        PrescriptionPdfLabels t)
    {
        // Same A4 page and 54-point margins as the perio chart, so both records share one
        // letterhead layout.
        var pdf = new PdfBuilder(595.28, 841.89, 54);

        // Letterhead — the clinic name, with the issue date on the right.
        pdf.RowStyled(clinicName, 17, true, PdfColor.Black,
            d.IssuedOn.ToString("dd MMM yyyy", CultureInfo.InvariantCulture),
            10.5, false, PdfColor.Gray);
        pdf.Text(clinicLine, 10.5, false, color: PdfColor.Gray);
        pdf.Rule(null, 0.7, 4);

        pdf.Space(6);
        pdf.Text(t.Title, 13, true);
        pdf.Space(4);

        // Patient, then the allergies and diagnosis if set.
        pdf.Text($"{t.For} {d.PatientName}  ({d.PatientCode})", 11.5);
        // Allergies print in red and only when present. A blank line would read as "no known
        // allergies".
        if (!string.IsNullOrWhiteSpace(d.PatientAllergies))
            pdf.Text($"{t.Allergies} {d.PatientAllergies}", 10.5, color: PdfColor.Red);
        if (!string.IsNullOrWhiteSpace(d.Diagnosis))
            pdf.Text($"{t.Diagnosis} {d.Diagnosis}", 10.5, color: PdfColor.Gray);
        pdf.Space(10);

        // Lines — the heading is the drug; the second line carries what the pharmacist needs.
        pdf.Text("Rx", 22, true, color: PdfColor.Teal);
        pdf.Space(2);
        // Numbering counts printed lines from 1 in the order of d.Lines, so the numbers match the
        // order the pharmacist reads them.
        var n = 0;
        foreach (var ln in d.Lines)
        {
            n++;
            pdf.Text($"{n}.  {ln.DrugName}", 12, true);
            pdf.Space(6);

            var details = DetailLine(ln, t.QtyFormat);
            // A line with every detail blank prints as the drug name alone, with no empty grey row
            // beneath it.
            if (details.Length > 0) pdf.Wrapped(details, 10.5, color: PdfColor.Gray, indent: 22);
            pdf.Space(4);
        }

        pdf.Space(6);
        if (!string.IsNullOrWhiteSpace(d.Notes))
        {
            pdf.Text(t.Notes, 9.5, true, color: PdfColor.Gray);
            pdf.Wrapped(d.Notes, 10.5);
            pdf.Space(6);
        }

        // An override is a legal fact about a dispense, so it prints even on a patient's
        // copy — hiding it from the patient would let the two copies disagree.
        if (!string.IsNullOrWhiteSpace(d.AllergyOverrideReason))
        {
            pdf.Rule(null, 0.7, 4);
            pdf.Text(t.Override, 9.5, true, color: PdfColor.Red);
            pdf.Wrapped(d.AllergyOverrideReason, 10.5, color: PdfColor.Red);
            pdf.Space(6);
        }

        // Signature block — right-aligned, with room to sign by hand.
        pdf.Space(34);
        pdf.Text(d.PrescriberName, 12, true, PdfAlign.Right);
        pdf.Text(t.Signature, 9.5, color: PdfColor.Gray, align: PdfAlign.Right);
        return pdf.Build();
    }

    /// <summary>Dosage, frequency, duration and quantity on one line — only what's filled.</summary>
    private static string DetailLine(PrescriptionLine ln, string qtyFormat)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(ln.Dosage)) parts.Add(ln.Dosage);
        if (!string.IsNullOrWhiteSpace(ln.Frequency)) parts.Add(ln.Frequency);
        if (!string.IsNullOrWhiteSpace(ln.Duration)) parts.Add(ln.Duration);
        // Quantity is formatted with the invariant culture, so a decimal quantity prints with a
        // point, e.g. 1.5, whatever the localised wording around it.
        if (ln.Quantity is { } q)
            parts.Add(string.Format(CultureInfo.InvariantCulture, qtyFormat, q));
        if (!string.IsNullOrWhiteSpace(ln.Instructions)) parts.Add(ln.Instructions);
        // The middle-dot separator shows only between the parts that are filled, so there is never
        // a leading or doubled separator.
        return string.Join("  ·  ", parts);
    }
}
