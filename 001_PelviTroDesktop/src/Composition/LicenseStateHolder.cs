using PelviTro.Application.Abstractions;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.Composition;

/// <summary>The licence state of this install as last evaluated; screens read it before writing.</summary>
public sealed class LicenseStateHolder
{
    /// <summary>Unlicensed until an evaluated licence is set.</summary>
    public LicenseSnapshot Snapshot { get; private set; } = new(LicenseStatus.Unlicensed, null, null, null);

    public LicenseStatus Status => Snapshot.Status;

    public event Action? Changed;

    /// <summary>A licence expired past its grace: the program is read-only ("Lic.state.expired").</summary>
    public bool BlocksWrites => Status is LicenseStatus.Expired;

    public void Set(LicenseSnapshot snapshot)
    {
        Snapshot = snapshot;
        Changed?.Invoke();
    }

    /// <summary>Evaluates the stored licence with the program's own check and holds the result.</summary>
    public async Task RefreshAsync(IClinicSettingsService settings, ILicenseState evaluator, DateTimeOffset now,
        CancellationToken ct = default)
    {
        var blob = await settings.GetLicenseBlobAsync(ct);
        Set(evaluator.Evaluate(blob ?? string.Empty, now));
    }
}
