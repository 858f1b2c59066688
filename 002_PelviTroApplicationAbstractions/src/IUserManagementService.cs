namespace PelviTro.Application.Abstractions;

// Administration of clinic users.
public interface IUserManagementService
{
    // Create a clinic login. Returns the one-time plaintext password.
    Task<string> AddAsync(string displayName, string username, string roleKey, CancellationToken cancellationToken = default);

    // Activate/deactivate a user.
    Task SetActiveAsync(Guid userId, bool active, CancellationToken cancellationToken = default);

    // Update the user's role by role key.
    Task SetRoleAsync(Guid userId, string roleKey, CancellationToken cancellationToken = default);

    // Reset the password. Returns the once-shown plaintext.
    Task<string> ResetPasswordAsync(Guid userId, CancellationToken cancellationToken = default);

    // Set/clear the user's home location.
    Task SetHomeLocationAsync(Guid userId, Guid? locationId, CancellationToken cancellationToken = default);

    // Create or update the user's local login.
    Task UpsertLocalLoginAsync(Guid userId, string username, string displayName, string roleKey, string plainPassword, CancellationToken cancellationToken = default);
}
