using PelviTro.Domain.Inventory;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Pure FEFO allocation: consume non-expired lots before expired ones, and
/// among those the lot whose expiry falls first (nulls last), splitting
/// across lots. Mutates QtyOnHand as it goes; any residue past all on-hand
/// stock becomes an untracked segment against Lot-less stock so it still
/// prices and bills to the visit.
/// </summary>
internal static class FefoAllocator
{
    internal readonly record struct Segment(StockLot? Lot, decimal Qty);

    public static IReadOnlyList<Segment> Allocate(
        IReadOnlyList<StockLot> lots, decimal qty, DateOnly asOf)
    {
        // A zero or negative request allocates nothing and leaves every lot unchanged.
        if (qty <= 0) return [];

        // False sorts before true, so usable lots come first. A lot with no expiry counts as
        // expiring last, and ties go to the earliest received. For example, lots of 3 and 5 with a
        // request of 10 give segments 3, 5 and a lot-less 2.
        var ordered = lots
            .Where(l => l.QtyOnHand > 0)
            .OrderBy(l => l.IsExpired(asOf))
            .ThenBy(l => l.Expiry ?? DateOnly.MaxValue)
            .ThenBy(l => l.ReceivedAt)
            .ToList();

        var segments = new List<Segment>();
        var remaining = qty;
        foreach (var lot in ordered)
        {
            if (remaining <= 0) break;
            var take = Math.Min(lot.QtyOnHand, remaining);
            // The caller's lots are reduced in place, so they must be saved or discarded along
            // with the segments.
            lot.QtyOnHand -= take;
            remaining -= take;
            segments.Add(new Segment(lot, take));
        }
        if (remaining > 0)
            segments.Add(new Segment(null, remaining));
        return segments;
    }
}
