using System.Globalization;

namespace PelviTro.Domain.Cashbox;

/// <summary>Z-close numbers: "Z-{yyyy}-{seq}", e.g. "Z-2026-0003".</summary>
public static class CashboxZNumber
{
    /// <summary>
    /// Uses invariant culture and D4 padding: Format(2026, 3) gives "Z-2026-0003". Numbers above
    /// 9999 simply grow wider.
    /// </summary>
    public static string Format(int year, int number)
        => string.Create(CultureInfo.InvariantCulture, $"Z-{year}-{number:D4}");
}
