namespace PelviTro.Application.Abstractions;

public interface IUserAccountService
{
    // Changes the user's password; false when the current password is not accepted.
    Task<bool> ChangePasswordAsync(Guid userId, string currentPassword, string newPassword, CancellationToken cancellationToken = default);
}
