using System.Reflection;
using Microsoft.Data.Sqlite;

namespace PelviTro.Desktop;

/// <summary>
/// Start-up backups taken before anything opens the database. An update is recognised by the
/// program version differing from the one recorded at the previous launch.
/// </summary>
public static class BackupService
{
    public const string DbFileName = "local.db";
    public const string BackupsFolderName = "backups";
    /// <summary>Records the version of the last launch, next to the database.</summary>
    public const string VersionMarkerFileName = "last-run.version";

    /// <summary>
    /// After an update (the version differs from the recorded one) snapshots <paramref name="dbPath"/>
    /// into the backups folder as <c>preupdate-yyyyMMdd-HHmm.db</c>. No-op on a plain launch and on a
    /// fresh install. Never throws.
    /// </summary>
    public static void BackupBeforeApply(string dbPath) =>
        BackupBeforeApply(dbPath, CurrentVersion(), DateTimeOffset.UtcNow);

    internal static void BackupBeforeApply(string dbPath, string version, DateTimeOffset now)
    {
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(dbPath))!;
            var marker = Path.Combine(dir, VersionMarkerFileName);
            var previous = File.Exists(marker) ? File.ReadAllText(marker).Trim() : null;
            if (previous is not null && previous != version && File.Exists(dbPath))
            {
                var backups = Directory.CreateDirectory(Path.Combine(dir, BackupsFolderName)).FullName;
                var target = Path.Combine(backups, $"preupdate-{now.UtcDateTime:yyyyMMdd-HHmm}.db");
                // The online backup API also takes what is still in the WAL file.
                using (var src = new SqliteConnection(new SqliteConnectionStringBuilder
                       { DataSource = dbPath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
                using (var dst = new SqliteConnection(new SqliteConnectionStringBuilder
                       { DataSource = target, Pooling = false }.ToString()))
                {
                    src.Open();
                    dst.Open();
                    src.BackupDatabase(dst);
                }
            }
            if (Directory.Exists(dir) && previous != version)
            {
                File.WriteAllText(marker, version);
            }
        }
        catch (Exception)
        {
            // A failed snapshot must not stop the program from starting.
        }
    }

    private static string CurrentVersion()
    {
        var asm = Assembly.GetEntryAssembly() ?? typeof(BackupService).Assembly;
        return asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
               ?? asm.GetName().Version?.ToString() ?? "0";
    }
}
