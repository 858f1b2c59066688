namespace PelviTro.Domain.Billing;

/// <summary>A cart-level discount: a percentage of the net or a fixed amount off it.</summary>
public sealed record Discount(DiscountKind Kind, decimal Value)
{
    /// <summary>No discount.</summary>
    public static readonly Discount None = new(DiscountKind.Amount, 0m);
}
