using System;
using System.IO;
using Avalonia;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using Velopack;

namespace PelviTro.Desktop;

internal partial class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    public static int Main(string[] args)
    {
        // Velopack must run FIRST — it intercepts install/update/uninstall
        // hooks (e.g. running `PelviTro --veloapp-install <version>` from an
        // installer) before the app reaches its database migrations or
        // takes the single-instance mutex.
        VelopackApp.Build().Run();

        // Backup-before-apply: the running process is the NEW version (we are the post-apply hook).
        // It must snapshot the DB the previous build may have migrated/written BEFORE this/any build
        // migrates it further. No-op on a plain (non-update) launch. Synchronous; never throws.
        BackupService.BackupBeforeApply(Path.Combine(AppPaths.DataDirectory, BackupService.DbFileName));

        // A restore staged in Settings → Data swaps the chosen snapshot in now, while no
        // connection to the database is open yet.
        SqliteBackupService.ApplyPendingRestore(AppPaths.DatabasePath);

        // Startup-time schema guard: refuse to run against a database
        // that's NEWER than this executable understands instead of
        // silently treating unknown columns as missing. No-op on a
        // fresh first-install database (that DB is created by this very
        // build's migrations below). See SchemaGuard.
        SchemaGuard.EnsureCompatible();

        // One-time legacy-DB migration: PelviTro's data directory was
        // renamed Altitude -> EHR and again EHR -> PelviTro without its
        // optional data migration being done, stranding a real user's
        // data in a directory the app no longer reads. Only ever acts
        // when the current (PelviTro) directory has no database yet and
        // an old one exists — a fresh install or a user with existing
        // data is left untouched. See LegacyDataMigration.
        LegacyDataMigration.MigrateIfNeeded();

        // Bring the local SQLite database up to the current
        // schema *before* the UI/host starts resolving repositories —
        // the UI doesn't silently migrate a database the persistence
        // layer owns. No-op on a fresh install / already up-to-date DB.
        ApplyDatabaseMigrations();

        // Single-instance guard: only ONE PelviTro instance may own
        // local.db at a time. Two instances pointed at the same SQLite
        // file corrupts data (proven live on the SplitDesktop debug
        // path: two instances = two correctly-titled windows that keep
        // destroying each other's data). Non-blocking: if an instance is
        // already holding the lock, bring it forward and exit quietly.
        if (!SingleInstance.TryClaim())
        {
            // This instance exits before Avalonia starts, leaving the database and window to the
            // instance that already holds the lock.
            SingleInstance.SignalExistingInstance();
            // A second launch is a normal outcome, so it exits with 0 rather than an error code.
            return 0;
        }

        // The try starts only after the lock is claimed, so the finally never disposes a lock this
        // process does not hold.
        try
        {
            // This blocks until the desktop lifetime ends, and its return value becomes the
            // process exit code.
            return BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // Release the single-instance lock however the app exits.
            SingleInstance.Dispose();
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
