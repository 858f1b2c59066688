using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelviTro.Desktop.Composition;

namespace PelviTro.Desktop;

/// <summary>
/// Refuses a database that a newer build has migrated: one whose applied migrations include
/// migrations this program does not know.
/// </summary>
public static class SchemaGuard
{
    /// <summary>No-op when no database file exists yet (first install).</summary>
    public static void EnsureCompatible()
    {
        if (!File.Exists(AppPaths.DatabasePath)) return;
        using var scope = DesktopServices.Provider.CreateScope();
        EnsureCompatible(scope.ServiceProvider.GetRequiredService<DbContext>());
    }

    /// <exception cref="InvalidOperationException">The database is newer than this program.</exception>
    public static void EnsureCompatible(DbContext db)
    {
        var unknown = UnknownMigrations(db);
        if (unknown.Count > 0)
        {
            throw new InvalidOperationException(
                "The database was created by a newer PelviTro version; update this program before opening it. " +
                "Unknown migrations: " + string.Join(", ", unknown));
        }
    }

    /// <summary>Applied migrations this program does not contain.</summary>
    public static IReadOnlyList<string> UnknownMigrations(DbContext db)
    {
        var known = db.Database.GetMigrations().ToHashSet(StringComparer.Ordinal);
        return db.Database.GetAppliedMigrations().Where(m => !known.Contains(m)).ToList();
    }
}
