/*
 * Maps license-validation status code strings to coarse error categories, ignoring case, and
 * recognizes the codes that mean no machine is activated.
 */
namespace PelviTro.Infrastructure.Licensing;

public static class KeygenError
{
    /// <summary>
    /// Null and empty both yield Offline, because null becomes an empty string before the switch.
    /// Any unlisted code, such as "foo", falls through to Generic.
    /// </summary>
    public static KeygenErrorKind Kind(string code) => (code ?? "").ToUpperInvariant() switch
    {
        "VALID"                  => KeygenErrorKind.None,
        "EXPIRED" or "OVERDUE" or "EXPIRING"
                                 => KeygenErrorKind.Expired,
        "SUSPENDED" or "BANNED"  => KeygenErrorKind.Suspended,
        "TOO_MANY_MACHINES" or "TOO_MANY_CORES" or "TOO_MANY_PROCESSES"
                                 => KeygenErrorKind.MachineLimit,
        "NOT_FOUND"              => KeygenErrorKind.NotFound,
        "HEARTBEAT_DEAD"
        or "FINGERPRINT_SCOPE_MISMATCH"
        or "FINGERPRINT_SCOPE_REQUIRED"
        or "HEARTBEAT_NOT_STARTED"
                                 => KeygenErrorKind.ScopeMismatch,
        ""                       => KeygenErrorKind.Offline,
        _                        => KeygenErrorKind.Generic,
    };

    /// <summary>
    /// Only the two listed codes return true, in any case; null returns false.
    /// </summary>
    public static bool IsNoMachine(string code) => (code ?? "").ToUpperInvariant() switch
    {
        "NO_MACHINE" or "NO_MACHINES" => true,
        _ => false,
    };
}
