using PelviTro.Domain.Common;

namespace PelviTro.Domain.Tenancy;

/// <summary>
/// The clinic's printed-document stylesheet — one row per clinic (unique <see cref="ClinicId"/>).
/// It holds presentation presets (header style, accent, column visibility) — user-controlled —
/// and never VAT stamps or immutable invoice snapshots, which live on the invoices and their
/// items and are fixed at issue.
/// </summary>
public sealed class InvoiceTemplate : Entity, IClinicOwned
{
    /// <summary>The owning clinic — the unique key.</summary>
    public Guid ClinicId { get; set; }

    /// <summary>Accent colour for headings and the paid stamp, #RRGGBB (#1A1F26 = classic black).</summary>
    public string AccentColorHex { get; set; } = "#1A1F26";

    /// <summary>How the clinic block reads in the header: name+address, name only,
    /// or address only. Closed vocabulary enforced by the printing layer's switch.</summary>
    public string HeaderStyle { get; set; } = "nameaddress";

    /// <summary>
    /// This can be true while LogoPng is still null, so a renderer must treat a missing image as no
    /// logo.
    /// </summary>
    public bool ShowLogo { get; set; }

    /// <summary>The clinic logo as PNG bytes; null until imported.</summary>
    public byte[]? LogoPng { get; set; }

    /// <summary>The text-column presets.</summary>
    public bool ShowQty { get; set; } = true;

    /// <summary>
    /// The column presets default to on, except the VAT column. Toggling one only changes what
    /// prints, not the stored invoice figures.
    /// </summary>
    public bool ShowUnitPrice { get; set; } = true;

    public string? FooterText { get; set; }

    public string? ThankYouText { get; set; }

    /// <summary>
    /// Off by default, while ShowVatBreakdown below defaults to on. The per-rate summary prints
    /// even when the per-line VAT column does not.
    /// </summary>
    public bool ShowVatColumn { get; set; }

    /// <summary>The VAT-breakdown presets (§37 PÇF): rate / base / amount by taxable bucket.</summary>
    public bool ShowVatBreakdown { get; set; } = true;

    /// <summary>
    /// Off by default, so ClinicBankAccount rows do not print until the clinic enables this.
    /// </summary>
    public bool ShowBankAccounts { get; set; }

    public bool ShowPaidStamp { get; set; }

    /// <summary>PaperSize key whose geometry the document uses — "A4" or "A5" today.</summary>
    public string PaperSize { get; set; } = "A4";

    /// <summary>Whether the totals values print bold (the "Paid" value always prints bold).</summary>
    public bool AccentFontBold { get; set; } = true;
}
