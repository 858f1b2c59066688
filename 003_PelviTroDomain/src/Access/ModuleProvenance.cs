namespace PelviTro.Domain.Access;

/// <summary>Why a module is — or isn't — entitled. The disable layers are independent switches.</summary>
public enum ModuleProvenance
{
    /// <summary>
    /// Only this value means IsEntitled returns true.
    /// </summary>
    Entitled,         // on: inside the ceiling, not disabled by any switch
    /// <summary>
    /// Only this state can be switched back on locally.
    /// </summary>
    LocalDisabled,    // off only because the local (tenant) switch is off
    PlatformDisabled, // off because the platform disable-set contains it
    RegimeDisabled,    // off because the country-regime disable-set contains it
    /// <summary>
    /// Checked first, so it wins over any disable switch.
    /// </summary>
    OutsideCeiling,   // the module isn't in the ceiling (in no profile)
    OperatorLicensed, // locked by an operator licence
    CloudEnabled,     // switched on by the cloud
    DebugForced,      // forced on in a debug build
}
