using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using PelviTro.Infrastructure.Persistence;

namespace PelviTro.Tests;

/// <summary>A real SQLite file per test, brought to the current schema by the migration.</summary>
public sealed class TestDb : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"pelvitro-test-{Guid.NewGuid():N}.db");
    public ClinicContext Clinic { get; } = new();

    public TestDb()
    {
        using var db = Open();
        db.Database.Migrate();
    }

    public PelviTroDbContext Open() =>
        new(new DbContextOptionsBuilder<PelviTroDbContext>().UseSqlite($"Data Source={Path}").Options, Clinic);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        foreach (var f in new[] { Path, Path + "-wal", Path + "-shm" })
            if (File.Exists(f)) File.Delete(f);
    }
}

/// <summary>The program's data folder (AppPaths) points at a temporary folder for the whole test run.</summary>
internal static class TestDataHome
{
    [ModuleInitializer]
    internal static void UseTemporaryDataHome()
    {
        var home = Directory.CreateTempSubdirectory("pelvitro-data-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(home, true); } catch (IOException) { } };
    }
}
