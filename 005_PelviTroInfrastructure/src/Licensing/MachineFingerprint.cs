using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using PelviTro.Application.Abstractions;

namespace PelviTro.Infrastructure.Licensing;

/// <summary>
/// Derives a stable per-install fingerprint for the local self-host license.
///
/// Keygen machine fingerprints must be unique per account, so we combine a
/// generated <b>install id</b> (always unique) with the host name and the
/// primary MAC address. The install id is stored on first use and reused
/// afterwards, so the fingerprint stays stable for this install.
/// </summary>
public static class MachineFingerprint
{
    public const string InstallIdKey = "pelvitro.machine.installId";

    /// <summary>Stable fingerprint for this install.</summary>
    public static string Compute(ISecretStore secrets)
    {
        // The install id lives in the secret store so the fingerprint survives restarts.
        var installId = secrets.Get(InstallIdKey);
        if (string.IsNullOrWhiteSpace(installId))
        {
            // No persisted binding yet: generate one and store it.
            installId = Guid.NewGuid().ToString("N");
            // Stored at once so later calls reuse this id instead of generating a new one.
            secrets.Set(InstallIdKey, installId);
        }

        return Compute(installId, MachineName(), PrimaryMac());
    }

    /// <summary>Pure variant for deterministic testing.</summary>
    public static string Compute(string installId, string machineName, string? primaryMac)
    {
        // Every part is trimmed and lower-cased, so case or spacing changes in host name or MAC do
        // not change the hash; a changed host name or primary MAC does.
        var input = string.Join('|', "pelvitro-fp-v1", installId.Trim().ToLowerInvariant(), machineName.Trim().ToLowerInvariant(), (primaryMac ?? "no-mac").Trim().ToLowerInvariant());
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        // 64 lower-case hex characters from the 32-byte SHA-256 digest.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>Human device name sent with activation for Keygen's device list.</summary>
    public static string DeviceName()
    {
        var host = MachineName();
        var user = Environment.UserName;
        // The user name is appended only when present, e.g. "HOST (alice)".
        return string.IsNullOrWhiteSpace(user) ? host : $"{host} ({user})";
    }

    private static string MachineName()
    {
        try { return Environment.MachineName; }
        catch { return "unknown-host"; }
    }

    private static string? PrimaryMac()
    {
        try
        {
            // Up, non-loopback adapters with a hardware address; Ethernet is preferred, otherwise
            // enumeration order decides.
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 0 : 1)
                .FirstOrDefault(n => n.GetPhysicalAddress().GetAddressBytes().Length > 0);

            var bytes = nic?.GetPhysicalAddress().GetAddressBytes();
            // Upper-case hex with no separators; null when no adapter qualifies, which Compute
            // hashes as "no-mac".
            return bytes is { Length: > 0 } ? Convert.ToHexString(bytes) : null;
        }
        catch { return null; }
    }
}
