/*
 * Lists notification items relative to the day the caller passes in.
 */
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

public interface INotificationQueries
{
    Task<IReadOnlyList<NotificationItem>> ListAsync(
        DateOnly today,
        CancellationToken ct = default);
}
