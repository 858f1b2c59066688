using PelviTro.Application.Abstractions;
using PelviTro.Infrastructure.Licensing;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.Composition;

/// <summary>
/// Keygen licence files for this device, checked offline with <see cref="KeygenLicenseFile"/> against
/// the verify key the caller supplies (the program carries none). Without a key every file is refused.
/// </summary>
public sealed class KeygenLicenseCoordinator(ISecretStore secrets, string? publicKeyHex, int graceDays, TimeProvider clock)
{
    /// <summary>A verify key was supplied; otherwise nothing can be activated.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(publicKeyHex);

    /// <summary>This install's machine fingerprint (<see cref="MachineFingerprint"/>).</summary>
    public string DeviceId => MachineFingerprint.Compute(secrets);

    /// <summary>The snapshot of a licence file for this machine; null when it does not verify.</summary>
    public LicenseSnapshot? Verify(string licenseFile)
    {
        if (!IsConfigured || !KeygenLicenseFile.TryParseAndVerify(licenseFile, publicKeyHex!, out var dataset) || dataset is null)
            return null;
        return KeygenSnapshotMapper.Map(dataset, DeviceId, graceDays, clock.GetUtcNow());
    }

    /// <summary>
    /// Keeps the key and file when the file verifies as valid (or in grace) for this machine; returns
    /// its snapshot, or null when refused (nothing is stored then).
    /// </summary>
    public LicenseSnapshot? Activate(string licenseKey, string licenseFile)
    {
        var snapshot = Verify(licenseFile);
        if (snapshot?.Status is not (LicenseStatus.Valid or LicenseStatus.Grace)) return null;
        secrets.Set(KeygenSecretKeys.LicenseKey, licenseKey.Trim());
        secrets.Set(KeygenSecretKeys.LicenseFile, licenseFile);
        secrets.Set(KeygenSecretKeys.MachineId, DeviceId);
        return snapshot;
    }

    /// <summary>The stored licence file, verified again now; null when none or it no longer verifies.</summary>
    public LicenseSnapshot? Current() =>
        secrets.Get(KeygenSecretKeys.LicenseFile) is { Length: > 0 } file ? Verify(file) : null;

    /// <summary>Forgets this device's Keygen licence.</summary>
    public void Deactivate()
    {
        secrets.Delete(KeygenSecretKeys.LicenseKey);
        secrets.Delete(KeygenSecretKeys.LicenseFile);
        secrets.Delete(KeygenSecretKeys.MachineId);
    }
}
