using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelviTro.Desktop;
using PelviTro.Desktop.Composition;
using PelviTro.Infrastructure.Persistence;
using Xunit;

namespace PelviTro.Tests.Desktop;

/// <summary>The composition root on a test database file instead of AppPaths.</summary>
internal static class DesktopTestServices
{
    public static ServiceProvider On(string dbPath)
    {
        var services = new ServiceCollection();
        DesktopServices.Register(services);
        // Added after Register, so when the options are resolved the test file's options win over
        // the registered ones.
        services.AddSingleton(new DbContextOptionsBuilder<PelviTroDbContext>().UseSqlite($"Data Source={dbPath}").Options);
        return services.BuildServiceProvider();
    }
}

public class StartupTests
{
    /// <summary>
    /// A new directory per call, named with a dash-free Guid, so parallel tests never share files.
    /// </summary>
    private static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"pelvitro-start-{Guid.NewGuid():N}")).FullName;

    [Fact]
    public void Every_service_of_the_composition_root_has_what_it_needs()
    {
        var services = new ServiceCollection();
        DesktopServices.Register(services);
        // ValidateOnBuild fails the build if any registration cannot get its constructor
        // dependencies. ValidateScopes rejects scoped services taken from the root provider.
        using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
        Assert.Contains(services, d => d.ServiceType == typeof(PelviTro.Application.Abstractions.IMessageSender));
    }

    [Fact]
    public void Migrations_bring_a_fresh_file_to_the_schema_and_the_guard_refuses_a_newer_one()
    {
        var dir = TempDir();
        try
        {
            using (var sp = DesktopTestServices.On(Path.Combine(dir, "local.db")))
            {
                // The program's own startup routine migrates the fresh file.
                PelviTro.Desktop.Program.ApplyDatabaseMigrations(sp);
                using var scope = sp.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<DbContext>();
                // The file has no pending migrations, and the model has no changes missing from
                // the last migration.
                Assert.Empty(db.Database.GetPendingMigrations());
                Assert.False(db.Database.HasPendingModelChanges());
                // A freshly migrated schema must pass the guard.
                SchemaGuard.EnsureCompatible(db);

                // A migration this build does not know: the database came from a newer version.
                db.Database.ExecuteSql($"INSERT INTO __EFMigrationsHistory (MigrationId, ProductVersion) VALUES ({"29991231000000_Future"}, {"99.0"})");
                // The guard refuses a history row it does not know and names that migration in the
                // message.
                var ex = Assert.Throws<InvalidOperationException>(() => SchemaGuard.EnsureCompatible(db));
                Assert.Contains("29991231000000_Future", ex.Message);
            }
        }
        finally
        {
            // Pooled SQLite connections keep the file open. Clearing the pools first lets the
            // directory be deleted.
            SqliteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Legacy_database_moves_only_when_the_current_folder_has_none()
    {
        var root = TempDir();
        try
        {
            var current = Path.Combine(root, AppPaths.AppFolderName);
            var old = Directory.CreateDirectory(Path.Combine(root, "EHR")).FullName;
            File.WriteAllText(Path.Combine(old, BackupService.DbFileName), "old");
            Directory.CreateDirectory(Path.Combine(old, "files"));

            // The move returns the folder it took the data from and carries the database and the
            // files folder into the current folder.
            Assert.Equal(old, LegacyDataMigration.MigrateIfNeeded(root, current));
            Assert.Equal("old", File.ReadAllText(Path.Combine(current, BackupService.DbFileName)));
            Assert.True(Directory.Exists(Path.Combine(current, "files")));

            // The current folder now has a database: a second old one stays where it is.
            var older = Directory.CreateDirectory(Path.Combine(root, "Altitude")).FullName;
            File.WriteAllText(Path.Combine(older, BackupService.DbFileName), "older");
            // Null means nothing moved, because the current folder already has a database.
            Assert.Null(LegacyDataMigration.MigrateIfNeeded(root, current));
            Assert.Equal("old", File.ReadAllText(Path.Combine(current, BackupService.DbFileName)));
            Assert.True(File.Exists(Path.Combine(older, BackupService.DbFileName)));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void A_claim_fails_while_another_instance_holds_the_lock()
    {
        var dir = TempDir();
        try
        {
            // The first instance's claim: the lock file opened exclusively.
            using (new FileStream(Path.Combine(dir, SingleInstance.LockFileName), FileMode.OpenOrCreate,
                       FileAccess.ReadWrite, FileShare.None))
            {
                // While the exclusive handle is open, the claim fails.
                Assert.False(SingleInstance.TryClaim(dir));
            }
            // Once that handle is closed, the claim succeeds and holds until
            // SingleInstance.Dispose below.
            Assert.True(SingleInstance.TryClaim(dir));
        }
        finally
        {
            // This releases the claim, so the directory can be deleted and later tests can claim
            // again.
            SingleInstance.Dispose();
            Directory.Delete(dir, true);
        }
    }
}
