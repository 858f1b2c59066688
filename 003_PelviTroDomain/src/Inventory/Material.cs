using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Inventory;

/// <summary>A stock material with its clinic-wide quantity and moving average cost.</summary>
public sealed class Material : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public string Sku { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Unit { get; set; } = string.Empty;

    public decimal QtyOnHand { get; set; }

    /// <summary>Moving weighted average unit cost.</summary>
    public decimal AvgCost { get; set; }

    public decimal ReorderLevel { get; set; }

    /// <summary>At or below the reorder level.</summary>
    public bool IsLowStock => QtyOnHand <= ReorderLevel;

    /// <summary>Adds stock and re-averages the cost: 10 @ 2.00 plus 10 @ 4.00 gives 20 @ 3.00.</summary>
    public void Receive(decimal qty, decimal unitCost)
    {
        if (qty <= 0) throw new ArgumentOutOfRangeException(nameof(qty), "A receipt needs a positive quantity.");
        if (unitCost < 0) throw new ArgumentOutOfRangeException(nameof(unitCost), "A unit cost cannot be negative.");
        // Stock at or below zero carries no cost worth averaging with.
        AvgCost = QtyOnHand <= 0
            ? unitCost
            : Math.Round((QtyOnHand * AvgCost + qty * unitCost) / (QtyOnHand + qty), 4, MidpointRounding.AwayFromZero);
        QtyOnHand += qty;
    }

    /// <summary>Takes stock out at the average cost and returns that cost (COGS), rounded to cents.</summary>
    public decimal Consume(decimal qty)
    {
        if (qty <= 0) throw new ArgumentOutOfRangeException(nameof(qty), "A consumption needs a positive quantity.");
        QtyOnHand -= qty;
        return Math.Round(qty * AvgCost, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Corrects the quantity by a signed amount (a count difference); the cost is unchanged.</summary>
    public void Adjust(decimal qty) => QtyOnHand += qty;
}
