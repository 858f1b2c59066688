namespace PelviTro.Export;

/// <summary>
/// Localized strings for the credit note document.
/// </summary>
public sealed record CreditNoteLabels(
    string Title,
    string For,
    string Date,
    string AgainstInvoice,
    string Reason,
    string Amount,
    string IssuedBy,
    string Note);
