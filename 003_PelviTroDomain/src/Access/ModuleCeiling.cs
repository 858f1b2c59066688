using PelviTro.Domain.Identity;
using PelviTro.Shared.Contracts;

namespace PelviTro.Domain.Access;

/// <summary>
/// A clinic's module ceiling equals the modules its License entitles.
/// Valid or Grace -&gt; the License's modules (none without a payload); UnlicensedGrace -&gt; the full set;
/// any other status -&gt; nothing entitled. The full set is injected (Domain owns <see cref="PermissionModules"/>)
/// so Shared keeps zero module knowledge.
/// </summary>
public static class ModuleCeiling
{
    /// <summary>
    /// Example: a Grace license whose payload lists two modules yields those two; a Valid license
    /// with no payload yields an empty set, the same as an unknown status.
    /// </summary>
    public static IReadOnlyCollection<string> For(
        LicenseSnapshot snapshot,
        IReadOnlyCollection<string>? allModules = null) => snapshot.Status switch
    {
        LicenseStatus.Valid or LicenseStatus.Grace => snapshot.Payload?.Modules ?? [],
        LicenseStatus.UnlicensedGrace => allModules ?? PermissionModules.All.ToArray(),
        _ => []
    };
}
