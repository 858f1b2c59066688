using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.Composition;

/// <summary>The licence state of this install as last evaluated; screens read it before writing.</summary>
public sealed class LicenseStateHolder
{
    /// <summary>Unlicensed until an evaluated licence is set.</summary>
    public LicenseSnapshot Snapshot { get; private set; } = new(LicenseStatus.Unlicensed, null, null, null);

    public LicenseStatus Status => Snapshot.Status;

    public event Action? Changed;

    /// <summary>No licence, one expired past its grace, or one that failed verification.</summary>
    public bool BlocksWrites => Status is LicenseStatus.Unlicensed or LicenseStatus.Expired or LicenseStatus.Invalid;

    public void Set(LicenseSnapshot snapshot)
    {
        Snapshot = snapshot;
        Changed?.Invoke();
    }
}
