using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Inventory;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Entity Framework implementation of <see cref="IInventoryService"/>. Quantity and cost rules live
/// in the domain (<c>Material.Receive/Consume/Adjust</c>); this service adds the stock lots and the
/// movement ledger rows and persists them with a single <c>SaveChangesAsync</c> per operation.
/// </summary>
public sealed class EfInventoryService : IInventoryService
{
    private readonly PelviTroDbContext _db;
    private readonly TimeProvider _clock;
    private readonly IAuditWriter? _audit;

    public EfInventoryService(PelviTroDbContext db, TimeProvider clock, IAuditWriter? audit = null)
    {
        _db = db;
        _clock = clock;
        _audit = audit;
    }

    /// <inheritdoc />
    public async Task<InventoryResult> ReceiveAsync(Guid materialId, decimal qty, decimal unitCost,
        string? lotNumber = null, DateOnly? expiry = null, string? supplier = null,
        Guid? locationId = null, CancellationToken cancellationToken = default)
    {
        // FirstAsync throws when no material has this id, so an unknown id fails before any lot or
        // movement is added.
        var material = await _db.Materials.FirstAsync(m => m.Id == materialId, cancellationToken);
        // A receipt books into the lot of a resolved branch: the given location, otherwise the
        // first location of the clinic by name. The same branch goes on the lot and the movement.
        var branch = await ResolveReceiveBranchAsync(locationId, cancellationToken);

        // The domain updates quantity and average cost first; if it rejects the receipt, nothing
        // has been added to the context and nothing is saved.
        material.Receive(qty, unitCost);
        var lot = AddLot(materialId, qty, unitCost, lotNumber, expiry, supplier, branch);
        // The lot id is set on the new lot object before saving, so the receipt movement can point
        // at the lot in the same SaveChanges.
        Record(materialId, MovementKind.Receipt, qty, unitCost, lot.Id, branch);
        await _db.SaveChangesAsync(cancellationToken);
        // The audit entry is written only after the stock change has been saved, so a failed save
        // leaves no audit trail for it.
        if (_audit is not null)
        {
            var batch = string.IsNullOrWhiteSpace(lotNumber) ? "" : $" · lot {lotNumber}";
            await _audit.WriteAsync("inventory.received", "Material", material.Sku,
                FormattableString.Invariant($"Pranim stoku: {material.Name} +{qty} {material.Unit} @ €{unitCost}{batch}"), cancellationToken);
        }
        return Result(material, 0m);
    }

    /// <inheritdoc />
    public async Task<InventoryResult> ConsumeAsync(Guid materialId, decimal qty,
        Guid? locationId = null, CancellationToken cancellationToken = default)
    {
        var material = await _db.Materials.FirstAsync(m => m.Id == materialId, cancellationToken);
        // The movement rows are booked at the average cost as it was before this consumption.
        var bookedUnitCost = material.AvgCost;
        var cogs = material.Consume(qty);
        // With a location only that location's lots are allocated; without one, all lots of the material.
        var lots = await _db.StockLots.Where(l => l.MaterialId == materialId).ToListAsync(cancellationToken);
        // Filtering happens in memory after loading every lot of the material; without a location,
        // lots of all branches compete in expiry order.
        if (locationId is { } loc)
            lots = lots.Where(l => l.LocationId == loc).ToList();
        // Today is taken as the UTC date, so around midnight local time the expiry cutoff can
        // differ by a day from the clinic's calendar.
        var today = DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime);
        foreach (var seg in FefoAllocator.Allocate(lots, qty, today))
            Record(materialId, MovementKind.Consumption, seg.Qty, bookedUnitCost, seg.Lot?.Id, seg.Lot?.LocationId ?? locationId);
        await _db.SaveChangesAsync(cancellationToken);
        return Result(material, cogs);
    }

    private StockLot AddLot(Guid materialId, decimal qty, decimal unitCost, string? lotNumber,
        DateOnly? expiry, string? supplier, Guid? locationId = null)
    {
        var lot = new StockLot
        {
            MaterialId = materialId,
            LocationId = locationId,
            LotNumber = (lotNumber ?? string.Empty).Trim(),
            Expiry = expiry,
            QtyReceived = qty,
            QtyOnHand = qty,
            UnitCost = unitCost,
            ReceivedAt = _clock.GetUtcNow(),
            SupplierName = string.IsNullOrWhiteSpace(supplier) ? null : supplier.Trim()
        };
        _db.StockLots.Add(lot);
        return lot;
    }

    /// <summary>Returns the given location, otherwise the first location by name
    /// (case-insensitive), or null when there is none.</summary>
    private async Task<Guid?> ResolveReceiveBranchAsync(Guid? locationId, CancellationToken ct)
    {
        if (locationId is { } id) return id;
        // All locations are loaded untracked and ordered in memory with a case-insensitive
        // comparer, so the choice does not depend on the database collation.
        var any = await _db.Locations.AsNoTracking().ToListAsync(ct);
        return any.OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault()?.Id;
    }

    /// <inheritdoc />
    public async Task<InventoryResult> AdjustAsync(Guid materialId, decimal qty, Guid? locationId = null,
        CancellationToken cancellationToken = default)
    {
        var material = await _db.Materials.FirstAsync(m => m.Id == materialId, cancellationToken);

        material.Adjust(qty);
        // Adjustments carry no unit cost and no lot; only the material total changes, and lot
        // quantities on hand are left as they are.
        Record(materialId, MovementKind.Adjustment, qty, null, null, locationId);
        await _db.SaveChangesAsync(cancellationToken);
        if (_audit is not null)
            await _audit.WriteAsync("inventory.adjusted", "Material", material.Sku,
                $"Stok i rregulluar: {material.Name} {(qty >= 0 ? "+" : "−")}{Math.Abs(qty)} {material.Unit}", cancellationToken);
        return Result(material, 0m);
    }

    /// <inheritdoc />
    public async Task<Guid> CreateMaterialAsync(string name, string sku, string unit, decimal reorderLevel,
        decimal initialQty, decimal initialCost, Guid? locationId = null, CancellationToken cancellationToken = default)
    {
        // The SKU is trimmed and upper-cased, so "ab-1 " and "AB-1" give the same SKU.
        var material = new Material { Name = name.Trim(), Sku = sku.Trim().ToUpperInvariant(), Unit = unit.Trim(), ReorderLevel = reorderLevel };
        _db.Materials.Add(material);
        // With zero or negative opening stock, no lot, receipt or branch lookup happens; the
        // material starts empty.
        if (initialQty > 0)
        {
            // The opening lot lands in the resolved branch of the clinic.
            var branch = await ResolveReceiveBranchAsync(locationId, cancellationToken);
            material.Receive(initialQty, initialCost);
            var lot = AddLot(material.Id, initialQty, initialCost, null, null, null, branch);
            Record(material.Id, MovementKind.Receipt, initialQty, initialCost, lot.Id, branch);
        }
        await _db.SaveChangesAsync(cancellationToken);
        if (_audit is not null)
            await _audit.WriteAsync("inventory.material-added", "Material", material.Sku,
                $"Material i ri: {material.Name} ({material.Sku}), gjendja fillestare {initialQty} {material.Unit}", cancellationToken);
        return material.Id;
    }

    /// <summary>Adds a ledger row to the context; it is persisted by the caller's SaveChanges.</summary>
    /// <param name="lotId">Lot the quantity is taken from or added to; null for adjustments.</param>
    /// <param name="locationId">Location of the stock.</param>
    private void Record(Guid materialId, MovementKind kind, decimal qty, decimal? unitCost,
        Guid? lotId = null, Guid? locationId = null)
        => _db.StockMovements.Add(new StockMovement { MaterialId = materialId, At = _clock.GetUtcNow(), Kind = kind, Qty = qty, UnitCost = unitCost, StockLotId = lotId, LocationId = locationId });

    private static InventoryResult Result(Material material, decimal cogs)
        => new(material.QtyOnHand, material.AvgCost, cogs, material.IsLowStock);
}
