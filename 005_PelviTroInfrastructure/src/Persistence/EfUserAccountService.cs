using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>The signed-in user's own account (a user of the current clinic).</summary>
public sealed class EfUserAccountService(PelviTroDbContext db, IPasswordHasher hasher) : IUserAccountService
{
    public async Task<bool> ChangePasswordAsync(Guid userId, string currentPassword, string newPassword,
        CancellationToken cancellationToken = default)
    {
        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId, cancellationToken);
        // An unknown user and a wrong current password both return false, so callers cannot tell
        // them apart.
        if (user is null || !hasher.Verify(currentPassword, user.PasswordHash)) return false;
        user.PasswordHash = hasher.Hash(newPassword);
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }
}
