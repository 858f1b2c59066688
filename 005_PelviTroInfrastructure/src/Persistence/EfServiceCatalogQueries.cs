/*
 * Loads every service catalog entry untracked, then filters, sorts and maps the rows in memory
 * into ServiceCatalogRow contracts.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

public sealed class EfServiceCatalogQueries : IServiceCatalogQueries
{
    private readonly PelviTroDbContext _db;

    public EfServiceCatalogQueries(PelviTroDbContext db) => _db = db;

    public async Task<IReadOnlyList<ServiceCatalogRow>> ListAsync(bool activeOnly = false, CancellationToken ct = default)
    {
        // The whole table is read before filtering, so activeOnly does not narrow the database
        // query.
        var items = await _db.ServiceCatalog.AsNoTracking().ToListAsync(ct);

        // With activeOnly false every row passes; SortOrder ties fall back to case-insensitive
        // name order, and Tax is passed as its integer value.
        return items
            .Where(s => !activeOnly || s.IsActive)
            .OrderBy(s => s.SortOrder)
            .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .Select(s => new ServiceCatalogRow(
                s.Id, s.Name, s.Code, s.Price, (int)s.Tax, s.IsActive,
                s.Category, s.DurationMinutes, s.ToothScoped))
            .ToList();
    }
}
