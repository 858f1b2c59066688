using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

/// <summary>
/// Creates, lists and stages restores of database snapshots.
/// </summary>
public interface IBackupService
{
    /// <summary>
    /// The manual flag tells user-started backups apart from automatic ones.
    /// </summary>
    Task<BackupSnapshot> BackupNowAsync(bool manual = true, CancellationToken ct = default);
    Task<IReadOnlyList<BackupSnapshot>> ListAsync(CancellationToken ct = default);
    /// <summary>Stage a restore of a snapshot (SQLite: backs up the DB file; applied next launch).</summary>
    Task StageRestoreAsync(string snapshotId, CancellationToken ct = default);
    /// <summary>
    /// This is true between staging a restore and the next launch, which applies it.
    /// </summary>
    bool HasPendingRestore { get; }
}
