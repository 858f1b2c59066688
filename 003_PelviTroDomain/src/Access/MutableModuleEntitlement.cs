/*
 * Decides module entitlement from four ordinal string sets: a module is on only when it is in the
 * ceiling and in none of the local, platform or regime disable-sets. SetLocal changes the local
 * set one module at a time, and only for modules that neither platform nor regime blocks. Reset
 * replaces all four sets at once.
 */
namespace PelviTro.Domain.Access;

// The dashboard's in-memory entitlement simulator. Hides the modules a platform/regime/local switch has
// disabled; every switch defaults on, so a fresh instance entitles everything it was given.
// Single-scope: the dashboard simulates one clinic, so AccessScope is ignored.
public sealed class MutableModuleEntitlement : IModuleEntitlement
{
    /// <summary>
    /// Not readonly because Reset assigns a new set here, while the three disable-sets are refilled
    /// in place.
    /// </summary>
    private HashSet<string> _ceiling;
    private readonly HashSet<string> _local, _platform, _regime;

    public MutableModuleEntitlement(IEnumerable<string>? disabled = null)
        : this(null, disabled, null, null) { }

    public MutableModuleEntitlement(
        IEnumerable<string>? ceiling, IEnumerable<string>? local,
        IEnumerable<string>? platform, IEnumerable<string>? regime)
    {
        // A null ceiling falls back to every name in PermissionModules.All, so the one-argument
        // constructor starts from the full module list.
        _ceiling = ceiling is null
            ? new HashSet<string>(PelviTro.Domain.Identity.PermissionModules.All, StringComparer.Ordinal)
            : new HashSet<string>(ceiling, StringComparer.Ordinal);
        _local = New(local); _platform = New(platform); _regime = New(regime);
    }

    private static HashSet<string> New(IEnumerable<string>? s) => new(s ?? [], StringComparer.Ordinal);

    public bool IsEntitled(AccessScope scope, string module) =>
        _ceiling.Contains(module) && !_local.Contains(module) && !_platform.Contains(module) && !_regime.Contains(module);

    /// <summary>
    /// Passes default for the scope, which IsEntitled ignores.
    /// </summary>
    public bool IsDisabled(string module) => !IsEntitled(default, module);

    public ModuleProvenance ProvenanceOf(string module)
    {
        if (!_ceiling.Contains(module)) return ModuleProvenance.OutsideCeiling;
        // The checks run in order: ceiling, platform, regime, local. A module in both the platform
        // and local sets therefore reports PlatformDisabled.
        if (_platform.Contains(module)) return ModuleProvenance.PlatformDisabled;
        if (_regime.Contains(module)) return ModuleProvenance.RegimeDisabled;
        if (_local.Contains(module)) return ModuleProvenance.LocalDisabled;
        return ModuleProvenance.Entitled;
    }

    public bool CanToggleLocally(string module) =>
        _ceiling.Contains(module) && !_platform.Contains(module) && !_regime.Contains(module);

    public bool SetLocal(string module, bool enabled)
    {
        // On refusal it returns false and leaves _local untouched, so a regime-disabled module
        // stays off whatever enabled says.
        if (!CanToggleLocally(module)) return false;
        if (enabled) _local.Remove(module); else _local.Add(module);
        return true;
    }

    public void Reset(IEnumerable<string> ceiling, IEnumerable<string> local,
                      IEnumerable<string> platform, IEnumerable<string> regime)
    {
        _ceiling = new HashSet<string>(ceiling, StringComparer.Ordinal);
        Replace(_local, local); Replace(_platform, platform); Replace(_regime, regime);
    }

    private static void Replace(HashSet<string> target, IEnumerable<string> source)
    {
        target.Clear();
        foreach (var s in source) target.Add(s);
    }

    /// <summary>
    /// Builds a new collection from the current sets on every read.
    /// </summary>
    public IReadOnlyCollection<string> EffectiveEntitled =>
        [.. _ceiling.Where(m => !_local.Contains(m) && !_platform.Contains(m) && !_regime.Contains(m))];
}
