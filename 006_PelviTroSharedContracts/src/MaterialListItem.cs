namespace PelviTro.Shared.Contracts;

/// <summary>One material row of the inventory list; <c>QtyOnHand</c> is the stock at the listed location.</summary>
public sealed record MaterialListItem(
    Guid Id,
    string Sku,
    string Name,
    string Unit,
    decimal QtyOnHand,
    decimal AvgCost,
    decimal ReorderLevel,
    bool IsLowStock);
