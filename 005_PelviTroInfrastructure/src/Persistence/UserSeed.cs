using PelviTro.Application.Abstractions;
using PelviTro.Domain.Identity;

namespace PelviTro.Infrastructure.Persistence;

/// Seeds the demo staff on a clinic's database if it has none yet. The demo password
/// for all of them is "pelvitro" — enough to sign in for offline testing; a real
/// rollout resets these passwords before adding actual staff.
public static class UserSeed
{
    public const string DemoPassword = "pelvitro";

    /// <summary>
    /// Only an empty Users table is seeded; with any user present, even an inactive one, nothing is
    /// added.
    /// </summary>
    public static void Seed(PelviTroDbContext db, IPasswordHasher hasher)
    {
        if (db.Users.Any()) return;

        db.Users.AddRange(
            User("drin", "Drin Kolaj", "owner", hasher),
            User("admin", "Mira Dushku", "admin", hasher),
            User("teuta", "Dr. Teuta Morina", "dentist", hasher),
            User("vesa", "Vesa Lleshi", "nurse", hasher),
            User("jeta", "Jeta Bajrami", "reception", hasher),
            User("agon", "Agon Dema", "accountant", hasher),
            User("ilir", "Ilir Zeka", "labtech", hasher),
            User("provider", "PelviTro Provider", "provider", hasher));
        // Every seeded account shares DemoPassword, hashed per user by the given hasher.
        db.SaveChanges();
    }

    private static ClinicUser User(string username, string displayName, string roleKey, IPasswordHasher hasher) =>
        new()
        {
            Username = username,
            DisplayName = displayName,
            RoleKey = roleKey,
            PasswordHash = hasher.Hash(DemoPassword),
            IsActive = true,
        };
}
