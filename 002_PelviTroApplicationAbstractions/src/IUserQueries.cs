using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

// User-management read queries.
public interface IUserQueries
{
    /// <summary>
    /// Lists all clinic users for the admin view.
    /// </summary>
    Task<IReadOnlyList<UserListItem>> ListAsync(CancellationToken ct = default);
    // The user's home location, or null when none is set.
    Task<Guid?> HomeLocationAsync(Guid userId, CancellationToken ct = default);
}
