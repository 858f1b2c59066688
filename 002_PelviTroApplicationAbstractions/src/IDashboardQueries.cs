using PelviTro.Shared.Contracts;
namespace PelviTro.Application.Abstractions;

/// <summary>
/// Numbers and lists for the dashboard.
/// </summary>
public interface IDashboardQueries
{
    /// <summary>
    /// A null location means the figures are not limited to one location.
    /// </summary>
    Task<DashboardStats> GetAsync(DateOnly today, Guid? locationId = null, CancellationToken ct = default);
    /// <summary>
    /// Returns the rows behind one dashboard figure, chosen by the drill kind.
    /// </summary>
    Task<IReadOnlyList<DrillRow>> DrillAsync(DateOnly today, DashboardDrill kind, Guid? locationId = null, CancellationToken ct = default);

    /// <summary>Trend/mix chart series (revenue per day, visits per weekday, top services).
    /// Refreshed with the rest of the Dashboard.</summary>
    Task<DashboardCharts> ChartsAsync(DateOnly today, Guid? locationId = null, CancellationToken ct = default);
}
