using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

public interface IPlatformAuthenticator
{
    // Platform user sign-in. Returns the authenticated principal or null.
    Task<AuthenticatedPlatformUser?> AuthenticateAsync(string username, string password, CancellationToken ct = default);
}
