namespace PelviTro.Domain.Access;

/// <summary>
/// The dashboard's module-entitlement simulator — <see cref="IsEntitled"/> is the single place
/// the disable-switch semantics (entitled AND NOT OverrideDisabled) are applied. Scope is fixed
/// by the simulated clinic; the parameter leaves room for per-clinic switches.
/// </summary>
public interface IModuleEntitlement
{
    /// <summary>
    /// Implementations must honour every disable switch, not only the ceiling.
    /// </summary>
    bool IsEntitled(AccessScope scope, string module);
}
