using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

/// <summary>
/// Clinic-defined roles on top of the fixed four: the editable permission catalog and
/// the recoverable delete. Built-in roles stay code constants; custom roles are data rows
/// sharing the same permission-key vocabulary (<c>DeskPermissions</c>).
/// </summary>
public interface ICustomRoleService
{
    /// <summary>The clinic's custom roles, name-ordered (Settings → Benutzerverwaltung catalog).</summary>
    Task<IReadOnlyList<CustomRoleItem>> ListAsync(CancellationToken ct = default);

    /// <summary>
    /// Create a custom role from a name + permission keys (starts from any built-in's
    /// permission set — "clone any built-in"). Keys outside <c>DeskPermissions.All</c> are
    /// ignored; password re-auth per the sensitive-action rule. Returns the new role key.
    /// </summary>
    Task<string> CreateAsync(string name, IReadOnlyCollection<string> permissions,
        string clonedFrom, CancellationToken ct = default);

    /// <summary>Rename and/or re-pick a custom role's permissions. Built-ins are refused.</summary>
    Task UpdateAsync(string roleKey, string name, IReadOnlyCollection<string> permissions,
        CancellationToken ct = default);

    /// <summary>
    /// Recoverable delete: flagged AND renamed so its normalized name frees up for reuse;
    /// refused while a live user holds the role. False when not found/not custom/holders.
    /// </summary>
    Task<bool> DeleteAsync(string roleKey, CancellationToken ct = default);
}
