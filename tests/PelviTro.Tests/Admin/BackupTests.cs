using Microsoft.Data.Sqlite;
using PelviTro.Domain.Tenancy;
using PelviTro.Infrastructure.Persistence;
using Xunit;

namespace PelviTro.Tests.Admin;

public class BackupTests
{
    [Fact]
    public async Task A_backup_is_made_listed_and_its_staged_restore_applied_at_the_next_start()
    {
        using var t = new TestDb();
        var dir = Path.Combine(Path.GetTempPath(), $"pelvitro-backups-{Guid.NewGuid():N}");
        try
        {
            using (var db = t.Open()) { db.Owners.Add(new Owner { Name = "Before" }); db.SaveChanges(); }
            var backups = new SqliteBackupService(t.Path, dir, new FixedClock(AdminKit.Now));

            var snap = await backups.BackupNowAsync();
            File.WriteAllText(Path.Combine(dir, "notes.db"), "hand-placed"); // not a snapshot name
            Assert.Equal(["manual-20260302-0930"], (await backups.ListAsync()).Select(s => s.Id));
            Assert.True(snap.SizeBytes > 0);

            using (var db = t.Open()) { db.Owners.Add(new Owner { Name = "After" }); db.SaveChanges(); }
            await Assert.ThrowsAsync<FileNotFoundException>(() => backups.StageRestoreAsync("manual-19990101-0000"));
            await backups.StageRestoreAsync(snap.Id);
            Assert.True(backups.HasPendingRestore);

            // Next start: every connection is closed before the swap.
            SqliteConnection.ClearAllPools();
            SqliteBackupService.ApplyPendingRestore(t.Path);

            Assert.False(backups.HasPendingRestore);
            using var restored = t.Open();
            Assert.Equal(["Before"], restored.Owners.Select(o => o.Name));
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(dir, recursive: true);
        }
    }
}
