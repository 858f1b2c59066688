using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Identity;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

public sealed class EfRefreshTokenStore(PelviTroDbContext db, TimeProvider? clock = null, TimeSpan? lifetime = null)
    : IRefreshTokenStore
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly TimeSpan _lifetime = lifetime ?? TimeSpan.FromDays(30);

    public async Task<string> IssueAsync(AuthenticatedUser user, CancellationToken ct = default)
    {
        // 32 random bytes => a ~43-char base64url token. Only its SHA-256 hash is
        // stored, so a database read cannot mint working sessions.
        var raw = Base64Url(RandomNumberGenerator.GetBytes(32));

        db.RefreshTokens.Add(new RefreshToken
        {
            ClinicId = user.ClinicId,
            UserId = user.UserId,
            TokenHash = Hash(raw),
            ExpiresAt = _clock.GetUtcNow() + _lifetime,
            // Snapshot of the identity at issue; a refresh reads the user's current state.
            Username = user.Username,
            DisplayName = user.DisplayName,
            RoleKey = user.RoleKey,
        });

        await db.SaveChangesAsync(ct);
        return raw;
    }

    public async Task<AuthenticatedUser?> RedeemAsync(string rawToken, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(rawToken)) return null;

        var hash = Hash(rawToken);
        var token = await db.RefreshTokens.IgnoreQueryFilters()
            .FirstOrDefaultAsync(t => t.TokenHash == hash, ct);

        // Unknown, already rotated, logged out, or lapsed all read as "sign in again".
        if (token is null || token.RevokedAt is not null || token.ExpiresAt <= _clock.GetUtcNow())
            return null;

        // Rotate: the presented token is now spent. A leaked, replayed token therefore
        // fails - the rightful holder will have moved on to the successor.
        token.RevokedAt = _clock.GetUtcNow();
        await db.SaveChangesAsync(ct);

        // A deactivated or removed user signs in again, and is refused; a changed role applies.
        var user = await db.Users.IgnoreQueryFilters().AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == token.UserId && u.IsActive && !u.IsDeleted, ct);
        return user is null ? null : new AuthenticatedUser(token.UserId, user.Username, user.DisplayName,
            user.RoleKey, token.ClinicId, MustChangePassword: false);
    }

    private static string Hash(string raw) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
