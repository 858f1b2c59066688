namespace PelviTro.Shared.Contracts;

/// <summary>Platform-level lifecycle state of a clinic tenant. Kept as an int-backed enum so it
/// binds directly as an RPC parameter.</summary>
public enum TenantStatus
{
    /// <summary>Fully operational — the default state of a live clinic.</summary>
    Active,

    /// <summary>Evaluation period.</summary>
    Trial,

    /// <summary>Access is suspended.</summary>
    Suspended,

    /// <summary>Terminal decommission state.</summary>
    Churned,
}
