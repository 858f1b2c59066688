namespace PelviTro.Infrastructure.Licensing;

/// <summary>
/// Keys under which Keygen licensing state is stored in the settings.
/// </summary>
public static class KeygenSecretKeys
{
    /// <summary>The raw license key the customer typed in.</summary>
    public const string LicenseKey = "pelvitro.keygen.licenseKey";

    /// <summary>Keygen-signed license file blob (opaque).</summary>
    public const string LicenseFile = "pelvitro.keygen.licenseFile";

    /// <summary>Machine fingerprint Keygen recorded us by.</summary>
    public const string MachineId = "pelvitro.keygen.machineId";
}
