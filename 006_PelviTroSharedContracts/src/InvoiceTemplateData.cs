/*
 * Holds the settings for how an invoice is laid out: accent colour, header style, an optional PNG
 * logo, footer and thank-you texts, which columns and sections appear, and paper size. A second
 * record carries a labelled bank entry.
 */
namespace PelviTro.Shared.Contracts;

public sealed record InvoiceTemplateData(
    string AccentColorHex,
    string HeaderStyle,
    bool ShowLogo,
    byte[]? LogoPng,
    string? FooterText,
    string? ThankYouText,
    bool ShowQty,
    bool ShowUnitPrice,
    bool ShowVatColumn,
    bool ShowVatBreakdown,
    bool ShowBankAccounts,
    bool ShowPaidStamp,
    string PaperSize,
    bool AccentFontBold)
{
    /// <summary>
    /// Every read builds a new instance with these starting values: no logo, and VAT shown as a
    /// breakdown rather than a column.
    /// </summary>
    public static InvoiceTemplateData Default =>
        new(
            AccentColorHex: "#1A1F26",
            HeaderStyle: "nameaddress",
            ShowLogo: false,
            LogoPng: null,
            FooterText: null,
            ThankYouText: null,
            ShowQty: true,
            ShowUnitPrice: true,
            ShowVatColumn: false,
            ShowVatBreakdown: true,
            ShowBankAccounts: false,
            ShowPaidStamp: false,
            PaperSize: "A4",
            AccentFontBold: true);
}

public sealed record InvoiceBankLine(
    string Label,
    string? BankName,
    string? Iban);
