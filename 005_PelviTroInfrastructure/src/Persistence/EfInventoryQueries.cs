/*
 * Serves read-only inventory and cost queries over the EF Core context. It lists materials, either
 * tenant-wide or per location from lot quantities, and sums a month's material consumption cost.
 * It also lists stock lots with expiry flags, compares per-service consumption cost against
 * invoiced revenue, and traces which patients received a lot. Each query reads untracked rows,
 * often whole tables, then filters, groups and sorts them in memory with LINQ to Objects. Month
 * boundaries are UTC calendar days checked by IsDateInRange, and money is rounded to two places
 * away from zero.
 */
namespace PelviTro.Infrastructure.Persistence;

using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Inventory;
using PelviTro.Shared.Contracts;

/// <summary>Inventory read adapter.</summary>
public sealed class EfInventoryQueries : IInventoryQueries
{
    private readonly PelviTroDbContext _db;

    public EfInventoryQueries(PelviTroDbContext db) => _db = db;

    /// <summary>
    /// With no location, the stored material QtyOnHand and IsLowStock are used as they are. In both
    /// branches the result lists low-stock rows first, then sorts by name ignoring case.
    /// </summary>
    public async Task<IReadOnlyList<MaterialListItem>> ListAsync(Guid? locationId = null, CancellationToken cancellationToken = default)
    {
        if (locationId is not { } loc)
        {
            var materials = await _db.Materials.AsNoTracking().ToListAsync(cancellationToken);
            return materials
                .OrderByDescending(m => m.IsLowStock)
                .ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                .Select(m => new MaterialListItem(
                    m.Id, m.Sku, m.Name, m.Unit, m.QtyOnHand, m.AvgCost, m.ReorderLevel, m.IsLowStock))
                .ToList();
        }

        // Branch view: qty is the SUM over lots at this location, not the
        // tenant-global material.QtyOnHand.
        var allMaterials = await _db.Materials.AsNoTracking().ToListAsync(cancellationToken);
        // Only lots with positive stock at this location are read, so a material with no such lot
        // is left out of the branch list entirely.
        var lots = await _db.StockLots.AsNoTracking()
            .Where(l => l.LocationId == loc && l.QtyOnHand > 0)
            .ToListAsync(cancellationToken);
        // Example: two lots of 3 and 2 give 5; with ReorderLevel 5 the item is marked low stock
        // because the test below is "at or under".
        var branchQty = lots.GroupBy(l => l.MaterialId)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.QtyOnHand));

        return allMaterials
            .Where(m => branchQty.ContainsKey(m.Id))
            .Select(m =>
            {
                // The indexer cannot miss here because the Where above keeps only materials that
                // have a branch entry.
                var qty = branchQty[m.Id];
                return new MaterialListItem(
                    m.Id, m.Sku, m.Name, m.Unit, qty, m.AvgCost, m.ReorderLevel,
                    qty <= m.ReorderLevel);
            })
            .OrderByDescending(m => m.IsLowStock)
            .ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Loads every movement and filters in memory to consumption rows within the anchor's month. A
    /// null locationId counts all locations, and a missing UnitCost counts as zero cost.
    /// </summary>
    public async Task<decimal> MonthCogsAsync(DateOnly anchor, Guid? locationId = null, CancellationToken cancellationToken = default)
    {
        var movements = await _db.StockMovements.AsNoTracking().ToListAsync(cancellationToken);
        var monthStart = new DateOnly(anchor.Year, anchor.Month, 1);
        // Stepping to the first of the next month and back one day gives the true last day,
        // whatever the month's length or leap year.
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);
        return Math.Round(
            movements.Where(m => m.Kind == MovementKind.ConsumeMaterial
                && (locationId == null || m.LocationId == locationId) &&
                    IsDateInRange(m.At, monthStart, monthEnd))
                .Sum(m => m.Qty * (m.UnitCost ?? 0m)),
            2,
            MidpointRounding.AwayFromZero);
    }

    public async Task<IReadOnlyList<StockLotItem>> ListLotsAsync(
        Guid? materialId = null, CancellationToken cancellationToken = default)
    {
        // Only lots that still hold stock are listed.
        var query = _db.StockLots.AsNoTracking().Where(l => l.QtyOnHand > 0);
        if (materialId != null)
        {
            var id = materialId.Value;
            query = query.Where(l => l.MaterialId == id);
        }

        var lots = await query.ToListAsync(cancellationToken);
        var names = await MaterialNamesAsync(cancellationToken);
        // Expiry flags and days-left are measured from today's UTC date.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);

        // Lots with no expiry sort last via MaxValue, and ties go to the earliest received.
        return lots
            .OrderBy(l => l.Expiry ?? DateOnly.MaxValue)
            .ThenBy(l => l.ReceivedAt)
            .Select(l => ToItem(l, names, today))
            .ToList();
    }

    public async Task<IReadOnlyList<StockLotItem>> ExpiringSoonAsync(
        DateOnly asOf, int withinDays, Guid? locationId = null, CancellationToken cancellationToken = default)
    {
        // Lots with zero stock are never reported, even if expired.
        var query = _db.StockLots.AsNoTracking().Where(l => l.QtyOnHand > 0);
        if (locationId is { } loc)
            query = query.Where(l => l.LocationId == loc);

        var lots = await query.ToListAsync(cancellationToken);
        var names = await MaterialNamesAsync(cancellationToken);

        // Expired lots are included alongside those expiring within withinDays. Each item's own
        // soon flag comes from ToItem, which uses a 60-day window rather than withinDays.
        return lots
            .Where(l => l.IsExpired(asOf) || l.IsExpiringSoon(asOf, withinDays))
            .OrderBy(l => l.Expiry ?? DateOnly.MaxValue)
            .ThenBy(l => l.ReceivedAt)
            .Select(l => ToItem(l, names, asOf))
            .ToList();
    }

    /// <summary>
    /// Theoretical COGS per service. Numerator is
    /// <c>StockMovement</c> consume: Kind=1 with a ServiceCatalogItemId,
    /// so legacy consume rows (NULL service) stay OUT. Denominator is invoiced
    /// revenue per service in the month (non-void invoices, lines matched by
    /// service name).
    /// </summary>
    public async Task<IReadOnlyList<ServiceCogsItem>> CogsByServiceAsync(
        DateOnly anchor, CancellationToken cancellationToken = default)
    {
        var services = await _db.ServiceCatalog.AsNoTracking().ToListAsync(cancellationToken);
        var boms = await _db.BomLines.AsNoTracking().ToListAsync(cancellationToken);
        var movements = await _db.StockMovements.AsNoTracking()
            .Where(m => m.Kind == MovementKind.ConsumeMaterial && m.ServiceCatalogItemId != null)
            .ToListAsync(cancellationToken);
        var monthStart = new DateOnly(anchor.Year, anchor.Month, 1);
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);
        // The numeric issued-day keys narrow invoices in the database query. IssuedAt is then
        // checked against the same UTC-day range in memory.
        var fromYmd = PelviTroDbContext.Ymd(monthStart);
        var toYmd = PelviTroDbContext.Ymd(monthEnd);
        var monthInvoices = await _db.Invoices.AsNoTracking()
            .Where(i => i.Status != InvoiceStatus.Voided
                   && i.IssuedYmd >= fromYmd && i.IssuedYmd <= toYmd)
            .Include(i => i.Lines)
            .ToListAsync(cancellationToken);
        var monthLines = monthInvoices
            .Where(i => IsDateInRange(i.IssuedAt, monthStart, monthEnd))
            .SelectMany(i => i.Lines).ToList();

        // Cost per service is the rounded sum of quantity times unit cost for the month's
        // consumption rows.
        var consumeByService = movements
            .Where(m => IsDateInRange(m.At, monthStart, monthEnd))
            .GroupBy(m => m.ServiceCatalogItemId!.Value)
            .ToDictionary(g => g.Key, g => Round(g.Sum(m => m.Qty * (m.UnitCost ?? 0m))));
        var bomCountByService = boms
            .GroupBy(b => b.ServiceCatalogItemId)
            .ToDictionary(g => g.Key, g => g.Count());

        // A service is reported if it has BOM lines or consumption this month, even with no
        // invoiced revenue.
        var serviceIds = new HashSet<Guid>(bomCountByService.Keys);
        serviceIds.UnionWith(consumeByService.Keys);
        var nameById = services.ToDictionary(s => s.Id, s => s.Name);

        var rows = new List<ServiceCogsItem>();
        foreach (var id in serviceIds)
        {
            // Ids that are not in the service catalog are dropped, since revenue matching needs
            // the name.
            if (!nameById.TryGetValue(id, out var name)) continue;
            // A service with BOM lines but no consumption gets a cost of 0.
            var cogs = consumeByService.GetValueOrDefault(id);
            var revenue = MonthServiceRevenue(monthLines, name);
            var margin = Round(revenue - cogs);
            // Example: revenue 200 and cost 50 give a margin of 150 and a percent of 75. With zero
            // revenue the percent is null, which avoids dividing by zero.
            decimal? marginPercent = revenue > 0m
                ? Round(margin / revenue * 100m)
                : null;
            rows.Add(new ServiceCogsItem(
                id, name, revenue, cogs, margin, marginPercent,
                bomCountByService.GetValueOrDefault(id)));
        }
        // The costliest services come first, with ties broken by name ignoring case.
        return rows
            .OrderByDescending(r => r.Cogs)
            .ThenBy(r => r.ServiceName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Per-patient lot recall. Driven by the append-only
    /// <c>StockMovement</c> ledger (<c>StockLotId</c> set, <c>Kind == ConsumeMaterial</c>).
    /// Patient name is resolved from the patient's first and last name.
    /// </summary>
    public async Task<IReadOnlyList<LotRecallItem>> LotRecallAsync(
        Guid lotId, CancellationToken cancellationToken = default)
    {
        var movements = await _db.StockMovements.AsNoTracking()
            .Where(m => m.StockLotId == lotId && m.Kind == MovementKind.ConsumeMaterial)
            .ToListAsync(cancellationToken);
        // Returning early skips the patient query when nothing was consumed from the lot.
        if (movements.Count == 0) return Array.Empty<LotRecallItem>();

        var patientIds = movements
            .Where(m => m.PatientId.HasValue).Select(m => m.PatientId!.Value).ToHashSet();
        var patients = await _db.Patients.AsNoTracking()
            .Where(p => patientIds.Contains(p.Id))
            .Select(p => new { p.Id, p.FirstName, p.LastName })
            .ToListAsync(cancellationToken);
        // Trim removes the joining space when either name part is empty.
        var nameById = patients.ToDictionary(p => p.Id, p => (p.FirstName + " " + p.LastName).Trim());

        return movements
            .OrderByDescending(m => m.At)
            .Select(m => new LotRecallItem(
                m.Id, m.At, m.Qty, m.PatientId,
                m.PatientId.HasValue && nameById.TryGetValue(m.PatientId.Value, out var n) ? n : "—",
                m.VisitId))
            .ToList();
    }

    /// <summary>
    /// Maps every material id to its name and unit. ToItem reads only the name.
    /// </summary>
    private async Task<Dictionary<Guid, (string Name, string Unit)>> MaterialNamesAsync(
        CancellationToken ct) =>
        await _db.Materials.AsNoTracking()
            .Select(m => new { m.Id, m.Name, m.Unit })
            .ToDictionaryAsync(m => m.Id, m => (m.Name, m.Unit), ct);

    // One StockLotItem shape for both lot list queries.
    private static StockLotItem ToItem(
        StockLot l, Dictionary<Guid, (string Name, string Unit)> names, DateOnly asOf) =>
        new(
            l.Id, l.MaterialId,
            names.TryGetValue(l.MaterialId, out var m) ? m.Name : "—",
            l.LotNumber, l.Expiry, l.QtyOnHand, l.QtyReceived, l.UnitCost,
            l.SupplierName, l.IsExpired(asOf), l.IsExpiringSoon(asOf, 60),
            l.Expiry is { } ex ? ex.DayNumber - asOf.DayNumber : null);

    /// <summary>
    /// Revenue counts invoice lines whose description equals the service name, ignoring case.
    /// Example: three lines of quantity 1 at 40 give 120.
    /// </summary>
    private static decimal MonthServiceRevenue(List<InvoiceLine> lines, string name) =>
        Round(lines
            .Where(l => string.Equals(l.Description, name, StringComparison.OrdinalIgnoreCase))
            .Sum(l => l.UnitPrice * (decimal)l.Quantity));

    private static decimal Round(decimal v) =>
        Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Both ends of the range are inclusive. The instant is first converted to its UTC date, so a
    /// late-evening local time with a negative offset can land on the next day.
    /// </summary>
    internal static bool IsDateInRange(DateTimeOffset at, DateOnly from, DateOnly to)
    {
        var d = DateOnly.FromDateTime(at.UtcDateTime);
        return d >= from && d <= to;
    }
}
