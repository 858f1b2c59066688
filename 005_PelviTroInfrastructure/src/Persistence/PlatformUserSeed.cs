using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>Idempotent seed of the demo <b>PelviTro provider</b> login (only when none exists) — the one identity for the owner panel + console.</summary>
public static class PlatformUserSeed
{
    /// <summary>The demo provider login name.</summary>
    public const string DemoUsername = "platform";
    public const string DemoPassword = "pelvitro";

    public static void Seed(PelviTroDbContext db, IPasswordHasher hasher)
    {
        // Seeds the demo login only when no platform user exists, so any existing account blocks
        // it.
        if (db.PlatformUsers.Any()) return;
        // Only the hash of the demo password is stored, produced by the injected hasher.
        db.PlatformUsers.Add(new PlatformUser { Username = DemoUsername, DisplayName = "PelviTro Provider", PasswordHash = hasher.Hash(DemoPassword), Active = true });
        db.SaveChanges();
    }

    /// <summary>Ensure a platform user with the given credentials exists — independent of the demo seed,
    /// so a first console login can be created from configuration.</summary>
    public static void SeedAdmin(PelviTroDbContext db, IPasswordHasher hasher, string username, string password)
    {
        // The name is trimmed before both the existence check and the insert, so " admin " and
        // "admin" count as the same user.
        username = username.Trim();
        // An existing user with this name keeps its current password, so the configured password
        // is not applied to it.
        if (db.PlatformUsers.Any(u => u.Username == username)) return;
        db.PlatformUsers.Add(new PlatformUser { Username = username, DisplayName = "PelviTro Provider", PasswordHash = hasher.Hash(password), Active = true });
        db.SaveChanges();
    }
}
