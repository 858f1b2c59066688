/*
 * Adds three sample walk-in waitlist entries, one marked urgent, with creation times in the recent
 * past, and saves them at once unless any waitlist row already exists.
 */
using PelviTro.Domain.Scheduling;

namespace PelviTro.Infrastructure.Persistence;

/// Seeds a few waitlist walk-ins on a clinic's database if it has none yet.
public static class WaitlistSeed
{
    public static void Seed(PelviTroDbContext db)
    {
        if (db.Waitlist.Any()) return;

        // Capturing now once keeps the offsets consistent: the entries read as waiting 40, 25 and
        // 10 minutes, oldest first.
        var now = DateTimeOffset.UtcNow;
        db.Waitlist.AddRange(
            new WaitlistEntry { Name = "Fatime Lika", Kind = WaitlistKind.WalkIn, IsUrgent = true, Note = "Dhimbje dhembi", CreatedAt = now.AddMinutes(-40) },
            new WaitlistEntry { Name = "Genc Mala", Kind = WaitlistKind.WalkIn, Note = "Pastrim", CreatedAt = now.AddMinutes(-25) },
            new WaitlistEntry { Name = "Kreshnik Beqa", Kind = WaitlistKind.WalkIn, Note = "Mbushje e thyer", CreatedAt = now.AddMinutes(-10) });
        db.SaveChanges();
    }
}
