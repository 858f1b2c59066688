using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

/// <summary>
/// Read models for stock, lots, cost of goods and batch recall.
/// </summary>
public interface IInventoryQueries
{
    /// <summary>
    /// Materials scoped to <paramref name="locationId"/> (the active clinic): each row carries
    /// the stock currently on hand AT that location only.
    /// </summary>
    Task<IReadOnlyList<MaterialListItem>> ListAsync(Guid? locationId = null, CancellationToken cancellationToken = default);

    /// <summary>The current month's COGS: the INFLOW price of a consumption — the buy
    /// price of the lot(s) CONSTITUTING the outflow, summed.
    /// </summary>
    Task<decimal> MonthCogsAsync(DateOnly anchor, Guid? locationId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lots of the active clinic, optionally to one material.
    /// Each row surfaces qty on hand and days-to-expiry. Non-expiring lots have null
    /// expiry and null <c>DaysToExpiry</c>; <c>IsExpired</c> / <c>IsNearExpiry</c> tell the UI how to color them.
    /// </summary>
    Task<IReadOnlyList<StockLotItem>> ListLotsAsync(Guid? materialId = null, CancellationToken cancellationToken = default);

    /// <summary>Lots whose expiry falls within <paramref name="withinDays"/> days of <paramref name="asOf"/>, scoped to the active clinic.</summary>
    Task<IReadOnlyList<StockLotItem>> ExpiringSoonAsync(DateOnly asOf, int withinDays, Guid? locationId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Senior-doctor insight: which delivered services consume the most materials
    /// (e.g. crown vs crown-on-implant) for the month of <paramref name="anchor"/>.
    /// </summary>
    Task<IReadOnlyList<ServiceCogsItem>> CogsByServiceAsync(DateOnly anchor, CancellationToken cancellationToken = default);

    /// <summary>
    /// Batch recall: every visit/patient that consumed lot <paramref name="lotId"/>.
    /// Hard-scoped to the current clinic.
    /// </summary>
    Task<IReadOnlyList<LotRecallItem>> LotRecallAsync(Guid lotId, CancellationToken cancellationToken = default);
}
