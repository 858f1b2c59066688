using Microsoft.EntityFrameworkCore;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>When the database has no users, the app should be in first-run setup.</summary>
public static class SetupState
{
    /// <summary>
    /// IgnoreQueryFilters counts users that a global filter would hide, so filtered-out accounts
    /// still end first-run setup.
    /// </summary>
    public static bool IsFirstRun(PelviTroDbContext db) => !db.Users.IgnoreQueryFilters().Any();
}
