using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

public interface ITodayQueries
{
    // Live board for the given day.
    Task<TodayBoard> BoardAsync(DateOnly day, Guid? locationId = null, CancellationToken ct = default);
}
