using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Identity;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Reads and writes the admin-managed roles. Talks to <see cref="PelviTroDbContext"/>
/// directly rather than through a page service so the list, the editor and the user form all see
/// the same rows; the thin role service in the UI page layer delegates here.
///
/// Deleting a role is refused while any user still holds it — reassigning users silently would
/// strip capabilities the admin never chose to remove.
/// </summary>
public sealed class EfCustomRoleService : ICustomRoleService
{
    private readonly PelviTroDbContext _db;
    private readonly IAuditWriter? _audit;
    private readonly ICustomRolePermissions? _cache;

    public EfCustomRoleService(PelviTroDbContext db, IAuditWriter? audit = null, ICustomRolePermissions? cache = null)
    {
        _db = db;
        _audit = audit;
        _cache = cache;
    }

    public async Task<IReadOnlyList<CustomRoleItem>> ListAsync(CancellationToken ct = default)
    {
        var rows = await _db.CustomRoles.AsNoTracking().OrderBy(r => r.Name).ToListAsync(ct);
        return rows
            .Select(r => new CustomRoleItem(r.RoleKey, r.Name, r.ToPermissionSet().ToList(), r.ClonedFrom))
            .ToList();
    }

    public async Task<string> CreateAsync(
        string name, IReadOnlyCollection<string> permissions, string? clonedFrom, CancellationToken ct = default)
    {
        // Key generation reads the taken keys and the insert happens later, so two concurrent
        // creates can pick the same key.
        var key = await GenerateKeyAsync(ct);
        var role = new CustomRole
        {
            RoleKey = key,
            Name = name.Trim(),
            PermissionsCsv = FilterToCsv(permissions),
            ClonedFrom = string.IsNullOrWhiteSpace(clonedFrom) ? null : clonedFrom,
        };
        _db.CustomRoles.Add(role);
        await _db.SaveChangesAsync(ct);
        // Cache refresh runs after the save, so it reloads committed roles; skipping it would
        // leave permission checks on the old set.
        _cache?.Refresh();
        if (_audit is not null)
        {
            await _audit.WriteAsync("role.created", "CustomRole", role.Id.ToString(), $"Rol i ri '{role.Name}' ({role.RoleKey})", ct);
        }
        return key;
    }

    public async Task UpdateAsync(
        string roleKey, string name, IReadOnlyCollection<string> permissions, CancellationToken ct = default)
    {
        // Non-custom keys are ignored silently, so built-in roles can never be renamed or
        // re-permissioned here.
        if (!CustomRole.IsCustomKey(roleKey))
        {
            return;
        }
        var role = await _db.CustomRoles.FirstOrDefaultAsync(r => r.RoleKey == roleKey, ct);
        if (role is null)
        {
            return;
        }
        role.Name = name.Trim();
        role.PermissionsCsv = FilterToCsv(permissions);
        await _db.SaveChangesAsync(ct);
        _cache?.Refresh();
        if (_audit is not null)
        {
            await _audit.WriteAsync("role.updated", "CustomRole", role.Id.ToString(), $"Roli '{role.Name}' ({role.RoleKey}) u përditësua", ct);
        }
    }

    public async Task<bool> DeleteAsync(string roleKey, CancellationToken ct = default)
    {
        if (!CustomRole.IsCustomKey(roleKey))
        {
            return false;
        }
        var role = await _db.CustomRoles.FirstOrDefaultAsync(r => r.RoleKey == roleKey, ct);
        if (role is null)
        {
            return false;
        }
        // A role still assigned to any user is kept and false is returned, the same result as an
        // unknown key.
        if (await _db.Users.AnyAsync(u => u.RoleKey == roleKey, ct))
        {
            return false;
        }
        _db.CustomRoles.Remove(role);
        await _db.SaveChangesAsync(ct);
        _cache?.Refresh();
        if (_audit is not null)
        {
            await _audit.WriteAsync("role.deleted", "CustomRole", role.Id.ToString(), $"Roli '{role.Name}' ({role.RoleKey}) u fshi", ct);
        }
        return true;
    }

    /// <summary>Drop anything that is not a known permission key before it is stored verbatim.</summary>
    private static string FilterToCsv(IReadOnlyCollection<string> permissions) =>
        string.Join(',', permissions.Where(p => Domain.Identity.Permissions.All.Contains(p)).Distinct(StringComparer.Ordinal));

    private async Task<string> GenerateKeyAsync(CancellationToken ct)
    {
        var taken = new HashSet<string>(await _db.CustomRoles.AsNoTracking().Select(r => r.RoleKey).ToListAsync(ct), StringComparer.Ordinal);
        // Takes the lowest free number, so with custom-1 and custom-3 taken the next key is
        // custom-2 and a deleted role's key is handed out again.
        for (var n = 1; ; n++)
        {
            var key = $"custom-{n}";
            if (!taken.Contains(key))
            {
                return key;
            }
        }
    }
}
