namespace PelviTro.Shared.Contracts;

/// <summary>Presentation-relevant validity of a locally cached license. Kept as an int-backed
/// enum so it binds directly as an RPC parameter.</summary>
public enum LicenseStatus
{
    /// <summary>No valid license is cached.</summary>
    Unlicensed,

    /// <summary>A valid, non-expired license is cached.</summary>
    Valid,

    /// <summary>The license has expired but the device is still within its grace window.</summary>
    Grace,

    /// <summary>The license has expired and the grace window has elapsed.</summary>
    Expired,

    /// <summary>The cached license failed validation.</summary>
    Invalid,

    /// <summary>No license yet, but still within the install's unlicensed grace window.</summary>
    UnlicensedGrace,
}
