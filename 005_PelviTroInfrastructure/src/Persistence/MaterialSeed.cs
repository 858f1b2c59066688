using PelviTro.Domain.Inventory;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Dev/demo seed: consumables with one received lot each (and its receipt movement), one of them
/// below its reorder level. Idempotent — does nothing once any material exists.
/// </summary>
public static class MaterialSeed
{
    public static void Seed(PelviTroDbContext db)
    {
        if (db.Materials.Any()) return;

        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var received = DateTimeOffset.UtcNow.AddDays(-14);
        // (SKU, name, unit, qty received, unit cost, reorder level, expiry months; null = none, supplier)
        (string Sku, string Name, string Unit, decimal Qty, decimal Cost, decimal Reorder, int? ExpiryMonths, string Supplier)[] plan =
        [
            ("COMP-A2", "Kompozit A2", "copë", 12m, 18.50m, 5m, 18, "Dental Depo"),
            ("ANEST-2", "Anestezi Lidokainë 2%", "ampulë", 40m, 0.85m, 20m, 12, "Medifarm"),
            ("GLOVE-M", "Doreza nitrili M", "kuti", 3m, 6.20m, 5m, null, "Dental Depo"),
            ("IMPR-ALG", "Alginat për masë", "pako", 6m, 11.00m, 2m, 9, "Medifarm"),
        ];

        foreach (var (sku, name, unit, qty, cost, reorder, expiry, supplier) in plan)
        {
            var material = new Material { Sku = sku, Name = name, Unit = unit, ReorderLevel = reorder };
            // Receive sets the on-hand quantity and the average cost.
            material.Receive(qty, cost);
            var lot = new StockLot
            {
                MaterialId = material.Id,
                LotNumber = $"{sku}-{received:yyMMdd}",
                Expiry = expiry is { } m ? today.AddMonths(m) : null,
                QtyReceived = qty,
                QtyOnHand = qty,
                UnitCost = cost,
                ReceivedAt = received,
                SupplierName = supplier,
            };
            db.Materials.Add(material);
            db.StockLots.Add(lot);
            db.StockMovements.Add(new StockMovement
            {
                MaterialId = material.Id,
                At = received,
                Kind = MovementKind.Receipt,
                Qty = qty,
                UnitCost = cost,
                StockLotId = lot.Id,
            });
        }
        db.SaveChanges();
    }

    /// <summary>
    /// Point the demo lots without a location at the locations, round-robin in name order, and
    /// each lot's movements with it. Runs after the location seed; no-op without locations.
    /// </summary>
    public static void AssignLocations(PelviTroDbContext db)
    {
        var locations = db.Locations.ToList().OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase).ToList();
        if (locations.Count == 0) return;

        var lots = db.StockLots.Where(l => l.LocationId == null).AsEnumerable()
            .OrderBy(l => l.ReceivedAt).ThenBy(l => l.LotNumber, StringComparer.Ordinal).ToList();
        if (lots.Count == 0) return;
        for (var i = 0; i < lots.Count; i++)
        {
            var lot = lots[i];
            lot.LocationId = locations[i % locations.Count].Id;
            foreach (var mv in db.StockMovements.Where(s => s.StockLotId == lot.Id && s.LocationId == null))
                mv.LocationId = lot.LocationId;
        }
        db.SaveChanges();
    }
}
