using System.Globalization;

namespace PelviTro.Domain.Billing;

/// <summary>Document numbers in the "INV-{clinic}-{yyyy}-{seq}" form, e.g. "INV-PR-2026-0001".</summary>
public static class InvoiceNumber
{
    public static string Format(string series, string prefix, int year, int number)
        => string.Create(CultureInfo.InvariantCulture, $"{series}-{prefix}-{year}-{number:D4}");
}
