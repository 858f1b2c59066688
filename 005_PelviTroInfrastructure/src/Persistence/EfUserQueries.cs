/*
 * Serves read-only user lookups from the EF Core context without change tracking: one method lists
 * every user, and the other fetches a single user's home location.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Read-only user lookups.
/// </summary>
public sealed class EfUserQueries : IUserQueries
{
    private readonly PelviTroDbContext _db;
    public EfUserQueries(PelviTroDbContext db) { _db = db; }

    public async Task<IReadOnlyList<UserListItem>> ListAsync(CancellationToken ct = default)
    {
        // Loads the whole table so sorting runs in memory, where a StringComparer can be applied.
        var users = await _db.Users.AsNoTracking().ToListAsync(ct);

        // Descending on a bool puts active users first.
        return users
            .OrderByDescending(u => u.IsActive)
            .ThenBy(u => u.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(u => new UserListItem(u.DisplayName, u.Username, u.RoleKey, u.IsActive, u.Id, u.HomeLocationId))
            .ToList();
    }

    public async Task<Guid?> HomeLocationAsync(Guid userId, CancellationToken ct = default)
    {
        var user = await _db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, ct);
        // Null when no user has this Id.
        return user?.HomeLocationId;
    }
}
