using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

// Tenant-scoped credential check at the login boundary.
public interface IUserAuthenticator
{
    // null when the credentials are not accepted.
    Task<AuthenticatedUser?> AuthenticateAsync(string username, string password, CancellationToken ct = default);
}
