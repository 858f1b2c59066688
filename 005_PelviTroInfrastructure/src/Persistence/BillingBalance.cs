namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// The invoice balance identity. A credit note cancels debt, so
/// outstanding = grand − credits − (payments − refunds).
/// </summary>
internal static class BillingBalance
{
    /// <summary>
    /// Refunds add back to the debt because they return money taken in. Example: grand 100, credits
    /// 20, payments 90, refunds 10 gives 0.
    /// </summary>
    public static decimal Outstanding(decimal grand, decimal credits, decimal payments, decimal refunds)
        => grand - credits - (payments - refunds);

    /// <summary>The invoice total left after credit notes.</summary>
    public static decimal Creditable(decimal grand, decimal credits)
        => grand - credits;

    /// <summary>
    /// How much of the net money taken in exceeds the creditable total; never negative.
    /// </summary>
    public static decimal Refundable(decimal grand, decimal credits, decimal payments, decimal refunds)
        => Math.Max(0m, payments - refunds - Creditable(grand, credits));

    /// <summary>Money rounding for sums of many money fields — two decimals, AwayFromZero.</summary>
    public static decimal Round(decimal value)
        => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
