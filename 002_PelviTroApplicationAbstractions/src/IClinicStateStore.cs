using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

/// <summary>Per-machine state: onboarding flag + sync cursor.</summary>
public interface IClinicStateStore
{
    /// <summary>
    /// Returns the onboarding flag and sync cursor for this machine.
    /// </summary>
    Task<ClinicState> GetAsync(CancellationToken ct = default);
    /// <summary>
    /// Records the push cursor and when it happened, separate from the pull cursor set by
    /// SetPulledAsync.
    /// </summary>
    Task SetSyncedAsync(long seq, DateTimeOffset at, CancellationToken ct = default);
    /// <summary>
    /// Marks onboarding as done on this machine.
    /// </summary>
    Task SetOnboardingCompleteAsync(CancellationToken ct = default);

    /// <summary>Read the sync connection (url, token, auto-sync toggle) from the local DB.</summary>
    Task<SyncConnection> GetSyncConnectionAsync(CancellationToken ct = default);
    /// <summary>Persist the sync URL and refresh token (enrolment / re-login). Never writes a password.</summary>
    Task SetSyncConnectionAsync(string url, string refreshToken, CancellationToken ct = default);
    /// <summary>Advance the server-change cursor after a successful pull.</summary>
    Task SetPulledAsync(long seq, CancellationToken ct = default);
    /// <summary>Toggle whether the background loop runs (still editable manually).</summary>
    Task SetAutoSyncAsync(bool enabled, CancellationToken ct = default);
}
