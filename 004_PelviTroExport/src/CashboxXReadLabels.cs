namespace PelviTro.Export;

/// <summary>
/// Localized strings for the cashbox X-read document.
/// </summary>
public sealed record CashboxXReadLabels(
    string Title,
    string OpenedAt,
    string OpeningFloat,
    string CashCollected,
    string CashOut,
    string Expected,
    string Movements,
    string ColTime,
    string ColType,
    string ColReason,
    string ColAmount,
    string In,
    string Out);
