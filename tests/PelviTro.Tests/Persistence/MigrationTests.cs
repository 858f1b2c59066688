using Microsoft.EntityFrameworkCore;
using Xunit;

namespace PelviTro.Tests.Persistence;

public class MigrationTests
{
    [Fact]
    public void Migration_creates_a_fresh_database_with_no_pending_changes()
    {
        using var t = new TestDb();
        using var db = t.Open();
        Assert.Empty(db.Database.GetPendingMigrations());
        Assert.False(db.Database.HasPendingModelChanges());
        Assert.Equal(0, db.Patients.IgnoreQueryFilters().Count());
    }
}
