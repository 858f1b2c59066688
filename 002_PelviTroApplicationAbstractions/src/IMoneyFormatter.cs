namespace PelviTro.Application.Abstractions;

// Formats monetary amounts using the current clinic's CurrencyCode — the single
// source of truth for "€ 27,00" / "$ 27.00" / "£ 27,00" across the clinic UI.
public interface IMoneyFormatter
{
    // Currency code of the current clinic — EUR/USD/GBP.
    string CurrencyCode { get; }

    // Currency symbol for that code — e.g. "€", "$", "£".
    string Symbol { get; }

    // Unsigned, two-decimals: "€ 27,00", "$ 27.00".
    string Format(decimal value);

    // Signed variant of Format. Money stays decimal invariant — only presentation changes.
    string FormatSigned(decimal value);
}
