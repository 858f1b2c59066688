using PelviTro.Shared.Contracts;
namespace PelviTro.Application.Abstractions;

/// <summary>Records changes to the desktop's local log (Sync-In) and serves them up for push.
/// Local writes inside the current unit of work.</summary>
public interface IChangeLog
{
    /// <summary>
    /// Returns the sequence number of the new entry, which SinceAsync later pages by.
    /// </summary>
    Task<long> RecordAsync(string entityType, string entityId, string op, CancellationToken ct = default);
    /// <summary>
    /// Rows come after the cursor value given, at most take of them per call.
    /// </summary>
    Task<IReadOnlyList<ChangeRow>> SinceAsync(long since, int take = 200, CancellationToken ct = default);
    /// <summary>
    /// Returns the newest sequence number.
    /// </summary>
    Task<long> HeadAsync(CancellationToken ct = default);
}
