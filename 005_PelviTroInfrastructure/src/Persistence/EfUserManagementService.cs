using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Identity;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Clinic user administration (Settings → Users). Passwords are stored only as hashes; a new or
/// reset password is returned once in plaintext. Each change is audited when a writer is given.
/// </summary>
public sealed class EfUserManagementService(
    PelviTroDbContext db,
    IPasswordHasher hasher,
    IAuditWriter? audit = null) : IUserManagementService
{
    /// <summary>
    /// Returns the temporary password in plaintext once; only its hash is stored.
    /// </summary>
    public async Task<string> AddAsync(string displayName, string username, string roleKey, CancellationToken cancellationToken = default)
    {
        var password = TemporaryPassword.New();
        var user = new ClinicUser
        {
            Username = username.Trim(),
            DisplayName = displayName.Trim(),
            RoleKey = roleKey,
            PasswordHash = hasher.Hash(password),
            IsActive = true,
        };
        db.Users.Add(user);
        await db.SaveChangesAsync(cancellationToken);
        // The audit runs after the save, so a failed save writes no audit line.
        await AuditAsync("user.created", user, $"Përdoruesi '{user.Username}' u shtua ({roleKey})", cancellationToken);
        return password;
    }

    public async Task SetActiveAsync(Guid userId, bool active, CancellationToken cancellationToken = default)
    {
        // An unknown id is ignored and nothing is saved.
        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId, cancellationToken);
        if (user is null) return;
        user.IsActive = active;
        await db.SaveChangesAsync(cancellationToken);
        await AuditAsync(active ? "user.activated" : "user.deactivated", user,
            $"Përdoruesi '{user.Username}' u {(active ? "aktivizua" : "çaktivizua")}", cancellationToken);
    }

    public async Task SetRoleAsync(Guid userId, string roleKey, CancellationToken cancellationToken = default)
    {
        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId, cancellationToken);
        if (user is null) return;
        // The old role is captured before the change so the audit summary can show both roles.
        var was = user.RoleKey;
        user.RoleKey = roleKey;
        await db.SaveChangesAsync(cancellationToken);
        await AuditAsync("user.role-changed", user, $"Roli i '{user.Username}': {was} → {roleKey}", cancellationToken);
    }

    public async Task<string> ResetPasswordAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        // Unlike the other setters, an unknown id throws here, because a password must be
        // returned.
        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId, cancellationToken)
            ?? throw new InvalidOperationException("Unknown user.");
        var password = TemporaryPassword.New();
        user.PasswordHash = hasher.Hash(password);
        await db.SaveChangesAsync(cancellationToken);
        await AuditAsync("user.password-reset", user, $"Fjalëkalimi i '{user.Username}' u rivendos", cancellationToken);
        return password;
    }

    /// <summary>
    /// This change is saved without an audit line.
    /// </summary>
    public async Task SetHomeLocationAsync(Guid userId, Guid? locationId, CancellationToken cancellationToken = default)
    {
        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId, cancellationToken);
        if (user is null) return;
        user.HomeLocationId = locationId;
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>Keeps the remote account's id, so the same person is one user on both sides.</summary>
    public async Task UpsertLocalLoginAsync(Guid userId, string username, string displayName, string roleKey, string plainPassword, CancellationToken cancellationToken = default)
    {
        // Creates the user under the given id when missing. An existing user is overwritten,
        // including the password hash.
        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId, cancellationToken);
        if (user is null)
        {
            user = new ClinicUser { Id = userId, IsActive = true };
            db.Users.Add(user);
        }
        user.Username = username.Trim();
        user.DisplayName = displayName.Trim();
        user.RoleKey = roleKey;
        // IsActive is set only on a new user, so an existing deactivated user stays inactive.
        user.PasswordHash = hasher.Hash(plainPassword);
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Without a writer this completes at once.
    /// </summary>
    private Task AuditAsync(string action, ClinicUser user, string summary, CancellationToken ct) =>
        audit?.WriteAsync(action, "User", user.Id.ToString(), summary, ct) ?? Task.CompletedTask;
}

/// <summary>Random one-time passwords, shown once and then stored only as a hash.</summary>
internal static class TemporaryPassword
{
    /// <summary>No ambiguous glyphs (0/O, 1/I/l), since the password is read out and typed.</summary>
    private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZabcdefghjkmnpqrstuvwxyz23456789";

    /// <summary>
    /// Each character is drawn uniformly by RandomNumberGenerator from 54 symbols, so 12 characters
    /// give about 69 bits. A length of 0 gives an empty string.
    /// </summary>
    public static string New(int length = 12)
    {
        var chars = new char[length];
        for (var i = 0; i < chars.Length; i++)
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        return new string(chars);
    }
}
