namespace PelviTro.Domain.Identity;

/// <summary>
/// The licensable modules a clinic can be entitled to (the keys of the Settings module switches).
/// A permission belongs to a module when its key starts with the module key.
/// </summary>
public static class PermissionModules
{
    public static readonly IReadOnlyList<string> All = ["inventory", "lab", "perio", "fiscalization", "comms"];

    /// <summary>
    /// The module of a permission key ("lab.write" -&gt; "lab"), or null when its first segment is no
    /// module ("patients.write").
    /// </summary>
    public static string? ModuleFor(string permission)
    {
        var dot = permission.IndexOf('.');
        var prefix = dot < 0 ? permission : permission[..dot];
        return All.Contains(prefix) ? prefix : null;
    }
}
