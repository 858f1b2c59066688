using System.Globalization;
using PelviTro.Application.Abstractions;

namespace PelviTro.Application;

/// <summary>
/// Process-wide currency formatter. The desktop replaces <see cref="Current"/> at
/// start-up (from the clinic's Currency setting) and on save, so every screen that
/// asks for "money" renders in the clinic's currency without being passed anything.
/// Tests/new instances use the default currency.
/// </summary>
public sealed class MoneyFormatter : IMoneyFormatter
{
    public static MoneyFormatter Current { get; private set; } = new(null);

    public string CurrencyCode { get; private set; } = "EUR";
    public string Symbol { get; private set; } = "€";

    public MoneyFormatter(string? currencyCode = null) => SetCurrency(currencyCode);

    public void SetCurrency(string? currencyCode)
    {
        // Null, empty or whitespace falls back to EUR; otherwise the code is trimmed and
        // upper-cased, so " usd" becomes "USD".
        CurrencyCode = string.IsNullOrWhiteSpace(currencyCode) ? "EUR" : currencyCode.Trim().ToUpperInvariant();
        Symbol = SymbolFor(CurrencyCode);
        // Every construction or SetCurrency call makes this instance the process-wide Current, so
        // the most recently configured formatter wins.
        Current = this;
    }

    public string Format(decimal value) => Symbol + value.ToString("#,##0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// The sign goes before the symbol, so -1234.5 in EUR renders as "-€1,234.50" rather than
    /// "€-1,234.50".
    /// </summary>
    public string FormatSigned(decimal value) =>
        (value < 0 ? "-" : "") + Symbol + Math.Abs(value).ToString("#,##0.00", CultureInfo.InvariantCulture);

    private static string SymbolFor(string code) => code switch
    {
        "EUR" => "€",
        "USD" => "$",
        "GBP" => "£",
        "JPY" => "¥",
        "CHF" => "CHF ",
        "ALL" => "L ",
        "MKD" => "ден ",
        "RSD" => "дин ",
        _ => code + " "
    };
}
