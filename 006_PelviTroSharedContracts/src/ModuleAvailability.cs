namespace PelviTro.Shared.Contracts;

/// <summary>Resolved availability of a platform module for the signed-in user's tenant. Kept as
/// an int-backed enum so it binds directly as an RPC parameter.</summary>
public enum ModuleAvailability
{
    /// <summary>The module is available.</summary>
    Available,

    /// <summary>The tenant has turned the module off locally.</summary>
    LocallyDisabled,

    /// <summary>The module is turned off by the platform, regardless of the tenant's own
    /// toggle.</summary>
    ManagedByPlatform,

    /// <summary>The module is turned off by the product regime.</summary>
    RegimeDisabled,

    /// <summary>The module is outside the tenant's plan.</summary>
    OutsidePlan,

    /// <summary>Locked by an operator licence; not a user-facing switch.</summary>
    ProvisioningLock,

    /// <summary>Switched on by the cloud.</summary>
    CloudEnabled,

    /// <summary>Forced on in a debug build.</summary>
    DebugForced,
}
