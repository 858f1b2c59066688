using PelviTro.Domain.Tenancy;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Dev/demo seed: the clinic's two sites, so the location menu, rosters and stock have somewhere
/// to point. Idempotent — does nothing once any location exists.
/// </summary>
public static class LocationSeed
{
    public static void Seed(PelviTroDbContext db)
    {
        if (db.Locations.Any()) return;

        db.Locations.AddRange(
            new Location { Name = "Demo Oral Care — Prishtinë", Chairs = 3, Address = "Rr. Shembull 1, Prishtinë 10000", OpeningHours = "E hënë–E shtunë 08:00–17:00" },
            new Location { Name = "Demo Oral Care — Prizren", Chairs = 2, Address = "Rr. Shembull 7, Prizren 20000", OpeningHours = "E hënë–E premte 09:00–17:00" });
        db.SaveChanges();
    }
}
