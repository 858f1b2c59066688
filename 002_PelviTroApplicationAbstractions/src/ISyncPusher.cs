using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

public interface ISyncPusher
{
    // Probe for the sync-server version/build.
    Task<SyncVersionInfo?> GetServerVersionAsync(string baseUrl, CancellationToken ct = default);

    /// <summary>
    /// Signs in and obtains the refresh token that the other calls need.
    /// </summary>
    Task<SyncConnectResult> ConnectAsync(string baseUrl, string username, string password, CancellationToken ct = default);

    /// <summary>
    /// Authenticates with the refresh token from `ConnectAsync`.
    /// </summary>
    Task<SyncPushResult> PushAsync(string baseUrl, string refreshToken, IReadOnlyList<ChangeRow> changes, CancellationToken ct = default);

    // Incremental pull of the rows after `sinceSeq`.
    Task<SyncPullResult> PullAsync(string baseUrl, string refreshToken, long sinceSeq, CancellationToken ct = default);

    /// <summary>
    /// `fingerprint` identifies this machine when claiming a seat.
    /// </summary>
    Task<SyncSeatResult> CheckOutSeatAsync(string baseUrl, string refreshToken, string fingerprint, string machineName, CancellationToken ct = default);
    Task<SyncPreconfigResult> GetPreconfigProfileAsync(string baseUrl, string refreshToken, CancellationToken ct = default);
    /// <summary>
    /// Applied is true when the server confirms the profile was applied; NewRefreshToken is the token
    /// the call's refresh rotated to, null when the refresh failed.
    /// </summary>
    Task<(bool Applied, string? NewRefreshToken)> MarkPreconfigProfileAppliedAsync(string baseUrl, string refreshToken, CancellationToken ct = default);
}
