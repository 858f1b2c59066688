using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Platform (provider) sign-in against <see cref="Domain.Tenancy.PlatformUser"/>. An unknown name,
/// an inactive account or a wrong password all give null; a refused sign-in is written to the
/// platform audit when one is given.
/// </summary>
public sealed class EfPlatformAuthenticator(
    PelviTroDbContext db,
    IPasswordHasher hasher,
    IPlatformAudit? audit = null) : IPlatformAuthenticator
{
    public async Task<AuthenticatedPlatformUser?> AuthenticateAsync(string username, string password, CancellationToken ct = default)
    {
        var name = (username ?? string.Empty).Trim();
        var user = await db.PlatformUsers.AsNoTracking().FirstOrDefaultAsync(u => u.Username == name, ct);
        if (user is null || !user.Active || !hasher.Verify(password ?? string.Empty, user.PasswordHash))
        {
            if (audit is not null)
                await audit.WriteAsync("platform.login-failed", null, name, name, null, ct);
            return null;
        }
        return new AuthenticatedPlatformUser(user.Id, user.Username, user.DisplayName);
    }
}
