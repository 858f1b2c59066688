/*
 * Opens a sample cashbox session at 08:00 UTC today with a 200 opening float and two movements.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Domain.Cashbox;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Infrastructure.Persistence;

public static class CashboxSeed
{
    // An open session so the cashbox area is usable out of the box. Idempotent.
    public static void Seed(PelviTroDbContext db)
    {
        // The seed is skipped if any session exists, open or closed.
        if (db.CashboxSessions.Any()) return;

        var opened = new DateTimeOffset(DateTime.UtcNow.Date.AddHours(8), TimeSpan.Zero);
        // Locations are sorted by name in memory and the first is used. With no locations,
        // LocationId stays null.
        var location = db.Locations.AsEnumerable().OrderBy(l => l.Name).FirstOrDefault();

        // The movements fall at 09:00 and 11:00 UTC, adding 50 and removing 20 relative to the
        // float.
        var session = new CashboxSession
        {
            OpeningFloat = 200m,
            OpenedAt = opened,
            LocationId = location?.Id,
            Status = CashboxSessionStatus.Open,
            Movements =
            {
                new CashMovement { At = opened.AddHours(1), Kind = CashMovementKind.In,  Amount = 50m, Reason = "Shtesë kusuri" },
                new CashMovement { At = opened.AddHours(3), Kind = CashMovementKind.Out, Amount = 20m, Reason = "Furnizime" },
            },
        };

        db.CashboxSessions.Add(session);
        db.SaveChanges();
    }
}
