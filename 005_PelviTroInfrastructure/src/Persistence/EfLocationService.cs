/*
 * Reads and writes clinic locations through the EF Core context: listing returns untracked rows
 * sorted by name as LocationItem records, adding normalizes the input before one save, and
 * changing the chair count loads a tracked row and saves it.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Tenancy;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

public sealed class EfLocationService(PelviTroDbContext db) : ILocationService
{
    public async Task<IReadOnlyList<LocationItem>> ListAsync(CancellationToken ct = default) =>
        (await db.Locations.AsNoTracking().OrderBy(l => l.Name).ToListAsync(ct))
            .Select(l => new LocationItem(l.Id, l.Name, l.Address, l.Chairs, l.OpeningHours)).ToList();

    public async Task<Guid> AddAsync(string name, string? address, int chairs, string? openingHours, CancellationToken ct = default)
    {
        // A blank address or blank opening hours are stored as null, and a chair count below one
        // becomes one, so 0 or -3 is saved as 1.
        var location = new Location
        {
            Name = name.Trim(),
            Address = string.IsNullOrWhiteSpace(address) ? null : address.Trim(),
            Chairs = Math.Max(1, chairs),
            OpeningHours = string.IsNullOrWhiteSpace(openingHours) ? null : openingHours.Trim()
        };

        db.Locations.Add(location);
        await db.SaveChangesAsync(ct);
        return location.Id;
    }

    public async Task SetChairsAsync(Guid id, int chairs, CancellationToken ct = default)
    {
        var location = await db.Locations.FirstOrDefaultAsync(l => l.Id == id, ct);
        // An unknown id is ignored and nothing is saved.
        if (location is null) return;

        location.Chairs = Math.Max(1, chairs);
        await db.SaveChangesAsync(ct);
    }
}
