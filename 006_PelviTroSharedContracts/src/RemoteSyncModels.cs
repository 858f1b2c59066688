/*
 * Immutable records reporting a remote connection test, and a join attempt that wraps that test.
 */
namespace PelviTro.Shared.Contracts;

public sealed record RemoteConnectionTest(
    bool Reachable,
    SyncCompatibility Compatibility,
    bool CredentialsOk,
    SyncVersionInfo? Server,
    string? Error)
{
    /// <summary>
    /// True only when the server is reachable, compatible and accepts the credentials; Server and
    /// Error play no part.
    /// </summary>
    public bool Ok => Reachable && Compatibility == SyncCompatibility.Compatible && CredentialsOk;
}

public sealed record RemoteJoinResult(
    bool Ok,
    RemoteConnectionTest Test,
    int PulledApplied,
    Guid? UserId,
    string? DisplayName,
    string? RoleKey,
    string? Error,
    bool SeatDenied = false,
    string? SeatCode = null,
    int SeatsUsed = 0,
    int SeatsTotal = 0);
