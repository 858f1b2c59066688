using System.Globalization;
using Microsoft.Data.Sqlite;
using PelviTro.Application.Abstractions;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Point-in-time backups via SQLite's online backup API (<see cref="SqliteConnection.BackupDatabase(SqliteConnection)"/>) — the
/// engine-blessed way to copy a DB that's open. A restore can't run while the app holds the DB open, so it
/// only *stages* the chosen snapshot; <see cref="ApplyPendingRestore"/> swaps it in at the
/// next startup, before the app touches the database.
/// </summary>
public sealed class SqliteBackupService : IBackupService
{
    private readonly string _dbPath;
    private readonly string _backupsDir;
    private readonly TimeProvider _clock;

    public SqliteBackupService(string dbPath, string backupsDir, TimeProvider clock)
    {
        _dbPath = dbPath;
        _backupsDir = backupsDir;
        _clock = clock;
        Directory.CreateDirectory(_backupsDir);
    }

    private string PendingPath => _dbPath + ".restore-pending";

    public bool HasPendingRestore => File.Exists(PendingPath);

    public Task<BackupSnapshot> BackupNowAsync(bool manual = true, CancellationToken ct = default)
    {
        var at = _clock.GetUtcNow();
        // The id has minute precision, so two backups of the same kind in one minute map to the
        // same file name.
        var id = $"{(manual ? "manual" : "auto")}-{at:yyyyMMdd-HHmm}";
        var file = Path.Combine(_backupsDir, id + ".db");

        using var src = new SqliteConnection("Data Source=" + _dbPath);
        // Unpooled, so closing it writes the copy's WAL into the file: a second backup in the same
        // minute rewrites a WAL-mode file.
        using var dst = new SqliteConnection("Data Source=" + file + ";Pooling=False");
        src.Open();
        dst.Open();
        // The online backup API copies a consistent image even while other connections have the
        // source open.
        src.BackupDatabase(dst);

        return Task.FromResult(new BackupSnapshot(id, at, new FileInfo(file).Length, manual));
    }

    public Task<IReadOnlyList<BackupSnapshot>> ListAsync(CancellationToken ct = default)
    {
        var list = new List<BackupSnapshot>();
        foreach (var f in Directory.EnumerateFiles(_backupsDir, "*.db"))
        {
            var id = Path.GetFileNameWithoutExtension(f);
            var dash = id.IndexOf('-');
            // A file whose name has no dash or starts with one is skipped.
            if (dash <= 0) continue;
            var manual = id[..dash] == "manual";
            // Files whose suffix does not parse as the id timestamp are left out of the list, so
            // hand-placed copies don't show up.
            if (!DateTimeOffset.TryParseExact(id[(dash + 1)..], "yyyyMMdd-HHmm", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var at))
            {
                continue;
            }

            list.Add(new BackupSnapshot(id, at, new FileInfo(f).Length, manual));
        }

        return Task.FromResult<IReadOnlyList<BackupSnapshot>>(list.OrderByDescending(s => s.At).ToList());
    }

    public Task StageRestoreAsync(string snapshotId, CancellationToken ct = default)
    {
        // Path.GetFileName removes any directory part of snapshotId, so the lookup stays inside
        // the backups folder.
        var src = Path.Combine(_backupsDir, Path.GetFileName(snapshotId) + ".db");
        if (!File.Exists(src)) throw new FileNotFoundException("Unknown snapshot.", src);
        // Staging again before a restart replaces the earlier choice, so only the last staged
        // snapshot is applied.
        File.Copy(src, PendingPath, overwrite: true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Must run while no connection to the DB is open — it is the
    /// only moment the file can be replaced safely. Also drops the now-stale WAL/SHM sidecars.
    /// </summary>
    public static void ApplyPendingRestore(string dbPath)
    {
        var pending = dbPath + ".restore-pending";
        if (!File.Exists(pending)) return;

        // The copy runs before the delete, so a failure part-way leaves the staged file in place
        // and the next startup tries again.
        File.Copy(pending, dbPath, overwrite: true);
        File.Delete(pending);
        // Leftover WAL/SHM files belong to the old database, and SQLite could replay them onto the
        // restored file.
        foreach (var sidecar in new[] { "-wal", "-shm" })
        {
            var s = dbPath + sidecar;
            if (File.Exists(s)) File.Delete(s);
        }
    }
}
