/*
 * Issues a refresh token string for an authenticated user; redeeming a raw token may yield no
 * user.
 */
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

public interface IRefreshTokenStore
{
    Task<string> IssueAsync(AuthenticatedUser user, CancellationToken ct = default);
    Task<AuthenticatedUser?> RedeemAsync(string rawToken, CancellationToken ct = default);
}
