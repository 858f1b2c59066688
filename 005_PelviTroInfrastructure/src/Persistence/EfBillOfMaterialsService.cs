/*
 * Keeps per-service material lists and turns a visit's billed services into stock consumption.
 * GetForServiceAsync reads a service's lines and joins them to material name, unit and average
 * cost; SetForServiceAsync deletes and rewrites those lines in one save. ConsumeForVisitAsync
 * multiplies each line by the service quantity, calls Consume on the tracked material, splits the
 * quantity across lots with FefoAllocator, and adds one ConsumeMaterial movement per segment. The
 * ConsumeMaterial movements already stored for a visit are how a repeat call is detected, and each
 * writing method commits through a single SaveChangesAsync on the shared context.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Inventory;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>The clinic's per-service consumables default: which disposables and bulk supplies a service uses
/// per visit. Catalog-side management plus invoice-driven stock consumption.</summary>
public sealed class EfBillOfMaterialsService : IBillOfMaterialsService
{
    private readonly PelviTroDbContext _db;
    /// <summary>
    /// Supplies the date passed to lot allocation and the At timestamp on each movement.
    /// </summary>
    private readonly TimeProvider _clock;

    public EfBillOfMaterialsService(PelviTroDbContext db, TimeProvider clock)
    {
        _db = db;
        _clock = clock;
    }

    public async Task<IReadOnlyList<BomLineItem>> GetForServiceAsync(Guid serviceCatalogItemId, CancellationToken cancellationToken = default)
    {
        var lines = await _db.BomLines
            .AsNoTracking()
            .Where(b => b.ServiceCatalogItemId == serviceCatalogItemId)
            .ToListAsync(cancellationToken);

        // A service with no lines returns here, so the material query is never run.
        if (lines.Count == 0)
        {
            return Array.Empty<BomLineItem>();
        }

        // A BOM line stores only the MaterialId — resolve the material name/unit + current avg cost in
        // one pass, ordering by name for a stable catalog display. A line whose material has since been deleted is skipped.
        var matIds = lines.Select(l => l.MaterialId).ToHashSet();
        var materials = await _db.Materials.AsNoTracking()
            .Where(m => matIds.Contains(m.Id))
            .ToListAsync(cancellationToken);
        var materialsById = materials.ToDictionary(m => m.Id);

        return lines
            .Where(l => materialsById.ContainsKey(l.MaterialId))
            .Select(l =>
            {
                var m = materialsById[l.MaterialId];
                // Cost comes from the material's current AvgCost rather than from the line, so the
                // figure shown changes as stock costs change.
                return new BomLineItem(m.Id, m.Name, m.Unit, l.Qty, m.AvgCost);
            })
            .OrderBy(l => l.MaterialName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task SetForServiceAsync(Guid serviceCatalogItemId, IReadOnlyList<BomLineInput> lines, CancellationToken cancellationToken = default)
    {
        // Replace, not merge, so an editor's list is the whole truth.
        var existing = await _db.BomLines
            .Where(b => b.ServiceCatalogItemId == serviceCatalogItemId)
            .ToListAsync(cancellationToken);
        if (existing.Count > 0)
        {
            // Old lines are queued for removal here and only leave the database when the new set
            // is saved below.
            _db.HardRemoveRange(existing);
        }

        // Coalesce a duplicate MaterialId — a service uses each material once, so summing is friendlier than rejecting.
        foreach (var group in lines.Where(l => l.Qty > 0)
                                   .GroupBy(l => l.MaterialId)
                                   .Select(g => new { MaterialId = g.Key, Qty = g.Sum(x => x.Qty) }))
        {
            // Lines with Qty zero or below are dropped, so an empty or all-zero list clears the
            // service's lines. Example: inputs (A,2), (A,3), (B,0) become a single line for A with
            // Qty 5.
            _db.BomLines.Add(new BomLine
            {
                ServiceCatalogItemId = serviceCatalogItemId,
                MaterialId = group.MaterialId,
                Qty = group.Qty,
            });
        }

        // Removals and additions go out in this one SaveChangesAsync call.
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task<BomConsumeResult> ConsumeForVisitAsync(
        Guid visitId, Guid patientId, Guid? providerId,
        IReadOnlyList<BomServiceQty> services, CancellationToken cancellationToken = default)
    {
        // Idempotency: a retry/double-call must not consume twice. So: if ANY sale movement for this visit is
        // already present, this is a repeat — return an inert result without writing.
        var alreadyConsumed = await _db.StockMovements.AnyAsync(
            m => m.VisitId == visitId && m.Kind == MovementKind.ConsumeMaterial, cancellationToken);
        if (alreadyConsumed)
        {
            return new BomConsumeResult(false, 0, Array.Empty<string>());
        }

        // The set only narrows the query. The loop below still walks every entry in services, so
        // two entries for the same service both consume.
        var serviceIds = services.Select(s => s.ServiceCatalogItemId).ToHashSet();
        if (serviceIds.Count == 0)
        {
            // Every early return has the same shape: false, zero and no names. A caller cannot
            // tell a repeat apart from a visit with nothing to consume.
            return new BomConsumeResult(false, 0, Array.Empty<string>());
        }

        var boms = (await _db.BomLines.AsNoTracking()
            .Where(b => serviceIds.Contains(b.ServiceCatalogItemId))
            .ToListAsync(cancellationToken))
            .GroupBy(b => b.ServiceCatalogItemId)
            .ToDictionary(g => g.Key, g => g.ToList());

        if (boms.Count == 0)
        {
            return new BomConsumeResult(false, 0, Array.Empty<string>());
        }

        var matIds = boms.Values.SelectMany(v => v).Select(b => b.MaterialId).ToHashSet();
        // Tracked: the allocated lots and the per-material Consume change the loaded entities in place.
        var materials = (await _db.Materials.Where(m => matIds.Contains(m.Id)).ToListAsync(cancellationToken))
            .ToDictionary(m => m.Id);
        // Each material's lot list is loaded once and reused across services, so a later line
        // allocates against lots that earlier lines have already drawn down.
        var lotsByMaterial = (await _db.StockLots.Where(l => matIds.Contains(l.MaterialId)).ToListAsync(cancellationToken))
            .GroupBy(l => l.MaterialId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<StockLot>)g.ToList());

        var today = DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime);
        var movementCount = 0;
        var shortMaterials = new HashSet<string>();

        foreach (var svc in services)
        {
            // Services with a quantity of zero or below, and services with no lines, add nothing.
            if (svc.Qty <= 0 || !boms.TryGetValue(svc.ServiceCatalogItemId, out var lines))
            {
                continue;
            }

            foreach (var line in lines)
            {
                if (!materials.TryGetValue(line.MaterialId, out var material))
                {
                    continue;
                }

                // Example: a line with Qty 2 and a service with Qty 3 owe 6.
                var owed = line.Qty * svc.Qty;
                if (owed <= 0)
                {
                    continue;
                }

                // The cost is read before Consume, so each movement records the average cost as it
                // stood before this consumption.
                var unitCost = material.AvgCost;
                material.Consume(owed);

                var segments = FefoAllocator.Allocate(lotsByMaterial.GetValueOrDefault(line.MaterialId,
                    Array.Empty<StockLot>()), owed, today);
                foreach (var seg in segments)
                {
                    // A segment with no lot is the part the lots could not cover. It is still
                    // written, with a null StockLotId and LocationId, and the material is reported
                    // as short.
                    if (seg.Lot is null)
                    {
                        shortMaterials.Add(material.Name);
                    }

                    _db.StockMovements.Add(new StockMovement
                    {
                        MaterialId = material.Id,
                        At = _clock.GetUtcNow(),
                        Kind = MovementKind.ConsumeMaterial,
                        Qty = seg.Qty,
                        UnitCost = unitCost,
                        StockLotId = seg.Lot?.Id,
                        LocationId = seg.Lot?.LocationId,
                        ServiceCatalogItemId = svc.ServiceCatalogItemId,
                        ProviderId = providerId,
                        VisitId = visitId,
                        PatientId = patientId,
                    });
                    movementCount++;
                }
            }
        }

        // The count stays at zero when every matched line was skipped, and then nothing is saved.
        if (movementCount == 0)
        {
            return new BomConsumeResult(false, 0, Array.Empty<string>());
        }

        await _db.SaveChangesAsync(cancellationToken);
        // The HashSet lists each short material once, even if several services or segments ran
        // short of it, and the names are returned sorted.
        return new BomConsumeResult(true, movementCount, shortMaterials.OrderBy(x => x).ToList());
    }
}
