using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Checks a clinic login against the stored hashes. Before sign-in no clinic is current, so the
/// users of every clinic on this database are candidates; with a current clinic only its users are.
/// Sets nothing: the caller opens the session in the returned user's clinic.
/// </summary>
public sealed class EfUserAuthenticator(PelviTroDbContext db, IPasswordHasher hasher) : IUserAuthenticator
{
    public async Task<AuthenticatedUser?> AuthenticateAsync(string username, string password, CancellationToken ct = default)
    {
        var clinic = db.CurrentClinicId;
        var candidates = await db.Users.IgnoreQueryFilters().AsNoTracking()
            .Where(u => !u.IsDeleted && u.Username == username && (clinic == null || u.ClinicId == clinic))
            .ToListAsync(ct);
        // An inactive account is refused even with the right password.
        var user = candidates.FirstOrDefault(u => u.IsActive && hasher.Verify(password, u.PasswordHash));
        return user is null
            ? null
            : new AuthenticatedUser(user.Id, user.Username, user.DisplayName, user.RoleKey, user.ClinicId, MustChangePassword: false);
    }
}
