namespace PelviTro.Infrastructure.Licensing;

/// <summary>
/// Categorical outcome of a Keygen validate-key / activate / deactivate call.
/// </summary>
public enum KeygenErrorKind
{
    /// <summary>No error — call succeeded.</summary>
    None = 0,
    /// <summary>License expiry date has passed.</summary>
    Expired,
    /// <summary>Account suspended or license revoked.</summary>
    Suspended,
    /// <summary>License seat count exhausted on the server.</summary>
    MachineLimit,
    /// <summary>Caller-supplied license key not found on Keygen.</summary>
    NotFound,
    /// <summary>Policy scope mismatch (product / user / entitlements).</summary>
    ScopeMismatch,
    /// <summary>HTTP transport failed (DNS, TLS, timeout).</summary>
    Offline,
    /// <summary>Catch-all for unrecognised Keygen errors / 5xx responses.</summary>
    Generic,
}
