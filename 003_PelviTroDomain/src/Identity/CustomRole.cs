using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Identity;

/// <summary>A clinic-defined role ("custom-N") with its permission keys as CSV.</summary>
public sealed class CustomRole : Entity, IClinicOwned
{
    private const string KeyPrefix = "custom-";

    public Guid ClinicId { get; set; }

    public string RoleKey { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string PermissionsCsv { get; set; } = string.Empty;

    /// <summary>The role this one was copied from, if any.</summary>
    public string? ClonedFrom { get; set; }

    /// <summary>True for keys of custom roles ("custom-1"); built-in role keys are false.</summary>
    public static bool IsCustomKey(string? roleKey)
        => roleKey is not null && roleKey.StartsWith(KeyPrefix, StringComparison.Ordinal);

    /// <summary>The permission keys of <see cref="PermissionsCsv"/>.</summary>
    public IReadOnlySet<string> ToPermissionSet()
        => new HashSet<string>(
            PermissionsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StringComparer.Ordinal);
}
