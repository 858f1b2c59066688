using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>Process-lifetime cache of custom-role grants — <see cref="ICustomRolePermissions"/> for
/// the two non-scoped consumers (<c>RolePermissionProvider</c>, <c>PermissionAuthorizationHandler</c>).
/// A singleton cannot inject the scoped tenant <c>PelviTroDbContext</c>, so it takes a factory delegate
/// that Program.cs binds to the main context — binding a plain delegate keeps the Application layer
/// free of any EF/Infrastructure dependency. Built on first use and on <see cref="Refresh"/> — after
/// a grant or revoke — because the token and authorization handler both consult permissions per
/// request; re-querying the DB per check would be O(requests). Lazy because the clinic database does
/// not exist until the user picks a clinic, which happens after startup.</summary>
public sealed class CustomRolePermissionCache : ICustomRolePermissions
{
    // The same frozen empty set every miss returns (no per-lookup allocation).
    private static readonly IReadOnlySet<string> Empty = new HashSet<string>(StringComparer.Ordinal);

    private readonly Func<PelviTroDbContext> _dbFactory;
    /// <summary>
    /// Stays null until first use, so nothing touches the database before a clinic is picked.
    /// </summary>
    private Dictionary<string, IReadOnlySet<string>>? _map;
    private readonly object _gate = new();

    public CustomRolePermissionCache(Func<PelviTroDbContext> dbFactory) => _dbFactory = dbFactory;

    /// <summary>
    /// A role with no stored grants gets the shared empty set rather than null.
    /// </summary>
    public IReadOnlySet<string> PermissionsFor(string roleKey)
        => (_map ?? Load()).TryGetValue(roleKey, out var granted) ? granted : Empty;

    /// <summary>
    /// Builds a new map and swaps it in whole, so readers see either the old or the new grants,
    /// never a half-built map.
    /// </summary>
    public void Refresh() => Load();

    private Dictionary<string, IReadOnlySet<string>> Load()
    {
        // The lock serializes loads; concurrent first calls may each reload, but each one
        // publishes a complete map.
        lock (_gate)
        {
            using var db = _dbFactory();
            // Ordinal comparison means role keys match case-sensitively.
            var map = new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal);
            // Read without tracking because the rows only feed the map and are never saved.
            foreach (var role in db.CustomRoles.AsNoTracking().ToList())
                map[role.RoleKey] = role.ToPermissionSet();
            return _map = map;
        }
    }
}
