using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// EF implementation of <see cref="IServiceCatalogService"/>: the catalogue editor's add, update and
/// (de)activate. Rows are never deleted.
/// </summary>
public sealed class EfServiceCatalogService : IServiceCatalogService
{
    private readonly PelviTroDbContext _db;

    public EfServiceCatalogService(PelviTroDbContext db) => _db = db;

    /// <summary>A null tax takes the clinic's default tax treatment; the new service goes last.</summary>
    public async Task<Guid> AddAsync(string name, string code, decimal price, TaxTreatment? tax = null,
        int durationMinutes = 0, bool toothScoped = false, string category = "", CancellationToken ct = default)
    {
        var settings = await _db.ClinicSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        // Every sort order is loaded. An empty catalogue starts at 0; with orders 0, 2 and 5 the
        // new service gets 6.
        var orders = await _db.ServiceCatalog.Select(s => s.SortOrder).ToListAsync(ct);
        var item = new ServiceCatalogItem
        {
            Name = name, Code = code, Price = price,
            Tax = tax ?? settings?.DefaultTaxTreatment ?? TaxTreatment.Exempt,
            SortOrder = orders.Count == 0 ? 0 : orders.Max() + 1,
            Category = category, DurationMinutes = durationMinutes, ToothScoped = toothScoped,
        };
        _db.ServiceCatalog.Add(item);
        await _db.SaveChangesAsync(ct);
        return item.Id;
    }

    public async Task UpdateAsync(Guid id, string name, string code, decimal price, TaxTreatment tax,
        int durationMinutes, bool toothScoped, string category = "", CancellationToken ct = default)
    {
        // FirstAsync throws when the id is unknown.
        var item = await _db.ServiceCatalog.FirstAsync(s => s.Id == id, ct);
        item.Name = name;
        item.Code = code;
        item.Price = price;
        item.Tax = tax;
        item.DurationMinutes = durationMinutes;
        item.ToothScoped = toothScoped;
        item.Category = category;
        await _db.SaveChangesAsync(ct);
    }

    public async Task SetActiveAsync(Guid id, bool active, CancellationToken ct = default)
    {
        // FirstAsync throws when the id is unknown.
        var item = await _db.ServiceCatalog.FirstAsync(s => s.Id == id, ct);
        item.IsActive = active;
        await _db.SaveChangesAsync(ct);
    }
}
