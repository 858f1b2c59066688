namespace PelviTro.Desktop;

/// <summary>
/// Where the program keeps its data: one folder under the user's local application data
/// (%LOCALAPPDATA% on Windows, $XDG_DATA_HOME or ~/.local/share on Linux).
/// </summary>
public static class AppPaths
{
    /// <summary>Folder name under local application data.</summary>
    public const string AppFolderName = "PelviTro";

    /// <summary>The user's local application data root (the parent of every data folder, old and new).</summary>
    public static string LocalAppDataRoot =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

    /// <summary>The data folder; created on first read.</summary>
    public static string DataDirectory => Ensure(Path.Combine(LocalAppDataRoot, AppFolderName));

    /// <summary>The SQLite database file (local.db).</summary>
    public static string DatabasePath => Path.Combine(DataDirectory, BackupService.DbFileName);

    /// <summary>Connection string for <see cref="DatabasePath"/>.</summary>
    public static string ConnectionString => "Data Source=" + DatabasePath;

    /// <summary>Patient files (scans, photos, documents).</summary>
    public static string FilesDirectory => Ensure(Path.Combine(DataDirectory, "files"));

    /// <summary>Database snapshots.</summary>
    public static string BackupsDirectory => Ensure(Path.Combine(DataDirectory, BackupService.BackupsFolderName));

    private static string Ensure(string dir)
    {
        Directory.CreateDirectory(dir);
        return dir;
    }
}
