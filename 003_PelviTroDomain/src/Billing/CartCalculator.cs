namespace PelviTro.Domain.Billing;

/// <summary>
/// The invoice maths: line nets, then the cart discount, then VAT on the discounted nets.
/// Amounts are rounded only at invoice level (two places, halves away from zero).
/// </summary>
public static class CartCalculator
{
    /// <summary>Totals of <paramref name="lines"/> after <paramref name="discount"/>.</summary>
    public static CartTotals Compute(IReadOnlyList<CartLine> lines, Discount discount, PricingMode mode)
    {
        if (discount.Value < 0 || (discount.Kind == DiscountKind.Percent && discount.Value > 100))
            throw new ArgumentOutOfRangeException(nameof(discount), "Discount must be 0–100 % or a non-negative amount.");

        decimal net = 0m, net8 = 0m, net18 = 0m;
        foreach (var l in lines)
        {
            if (l.Quantity < 0 || l.UnitPrice < 0)
                throw new ArgumentOutOfRangeException(nameof(lines), "Price and quantity must not be negative.");
            var lineNet = NetUnitPrice(l.UnitPrice, l.Tax, mode, round: false) * l.Quantity;
            net += lineNet;
            if (l.Tax == TaxTreatment.Reduced8) net8 += lineNet;
            else if (l.Tax == TaxTreatment.Standard18) net18 += lineNet;
        }

        // An amount larger than the cart takes the cart to zero, never below.
        var off = discount.Kind == DiscountKind.Percent ? net * discount.Value / 100m : Math.Min(discount.Value, net);
        // The discount is spread over the lines in proportion to their nets, so each rate keeps its share.
        var keep = net == 0m ? 0m : (net - off) / net;
        var vat8 = net8 * keep * 0.08m;
        var vat18 = net18 * keep * 0.18m;

        var rNet = Round(net);
        var rOff = Round(off);
        var rVat8 = Round(vat8);
        var rVat18 = Round(vat18);
        return new CartTotals(rNet, rOff, rVat8, rVat18, rNet - rOff + rVat8 + rVat18);
    }

    /// <summary>
    /// The net unit price: a VAT-inclusive price has its VAT taken out (118.00 at 18 % gives 100.00),
    /// an exclusive one is returned as is.
    /// </summary>
    public static decimal NetUnitPrice(decimal unitPrice, TaxTreatment tax, PricingMode mode)
        => NetUnitPrice(unitPrice, tax, mode, round: true);

    private static decimal NetUnitPrice(decimal unitPrice, TaxTreatment tax, PricingMode mode, bool round)
    {
        if (mode != PricingMode.IncludesVat || tax == TaxTreatment.Exempt) return unitPrice;
        var net = unitPrice / (1m + (int)tax / 100m);
        return round ? Math.Round(net, 4, MidpointRounding.AwayFromZero) : net;
    }

    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
