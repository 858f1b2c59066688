namespace PelviTro.Shared.Contracts;

/// <summary>
/// Strongly typed result for POST /api/sync/seat.
/// </summary>
public sealed record SyncSeatResult(
    bool    Ok,
    bool    Granted,
    string? Code,
    string? MachineId,
    int     SeatsUsed,
    int     SeatsTotal,
    string? NewRefreshToken,
    string? Error);
