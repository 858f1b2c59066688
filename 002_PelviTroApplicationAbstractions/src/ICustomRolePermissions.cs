namespace PelviTro.Application.Abstractions;

/// <summary>
/// The effective capability set of a custom (clinic-defined) role, backing
/// <c>DeskPermissions.Has</c> for custom-role users. Built-in roles never hit this —
/// the hardcoded <c>RoleDefaults</c> stay the floor of every built-in role.
/// </summary>
public interface ICustomRolePermissions
{
    /// <summary>Permission keys granted to the role, or an empty set when the role is unknown.</summary>
    IReadOnlySet<string> PermissionsFor(string roleKey);

    /// <summary>Drop the cached catalog (after a Settings → Benutzerverwaltung edit).</summary>
    void Refresh();
}
