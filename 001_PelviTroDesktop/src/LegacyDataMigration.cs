namespace PelviTro.Desktop;

/// <summary>
/// The data folder was renamed Altitude -&gt; EHR -&gt; PelviTro. A database left in an old folder is
/// moved into the current one, but only when the current folder has no database.
/// </summary>
public static class LegacyDataMigration
{
    /// <summary>Old folder names under local application data, newest first.</summary>
    public static readonly string[] LegacyFolderNames = ["EHR", "Altitude"];

    public static void MigrateIfNeeded() => MigrateIfNeeded(AppPaths.LocalAppDataRoot, AppPaths.DataDirectory);

    /// <summary>Returns the folder the database came from, or null when nothing was moved.</summary>
    internal static string? MigrateIfNeeded(string localAppDataRoot, string currentDir)
    {
        var currentDb = Path.Combine(currentDir, BackupService.DbFileName);
        if (File.Exists(currentDb)) return null;

        foreach (var name in LegacyFolderNames)
        {
            var oldDir = Path.Combine(localAppDataRoot, name);
            var oldDb = Path.Combine(oldDir, BackupService.DbFileName);
            if (!File.Exists(oldDb)) continue;

            Directory.CreateDirectory(currentDir);
            // The WAL file may hold committed rows, so it moves together with the database.
            foreach (var suffix in new[] { "-wal", "-shm" })
            {
                if (File.Exists(oldDb + suffix)) File.Move(oldDb + suffix, currentDb + suffix, overwrite: true);
            }
            File.Move(oldDb, currentDb);
            // Patient files and backups belong to that database; moved when the current folder has none.
            foreach (var sub in new[] { "files", BackupService.BackupsFolderName })
            {
                var from = Path.Combine(oldDir, sub);
                var to = Path.Combine(currentDir, sub);
                if (Directory.Exists(from) && !Directory.Exists(to)) Directory.Move(from, to);
            }
            return oldDir;
        }
        return null;
    }
}
