namespace PelviTro.Domain.Access;

/// <summary>
/// A module may be exercised only if the clinic's License entitles it at that scope.
/// </summary>
public sealed class ModuleEntitlement : IModuleEntitlement
{
    private readonly bool _entitled;

    private ModuleEntitlement(bool entitled) => _entitled = entitled;

    /// <summary>
    /// The scope and module are ignored: each instance answers the same for every request.
    /// </summary>
    public bool IsEntitled(AccessScope scope, string module) => _entitled;

    /// <summary>
    /// Shared singletons for the two fixed answers; the private constructor allows no others.
    /// </summary>
    public static readonly IModuleEntitlement AllOn = new ModuleEntitlement(true);
    public static readonly IModuleEntitlement None = new ModuleEntitlement(false);
}
