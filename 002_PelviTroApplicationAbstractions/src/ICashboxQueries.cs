using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

/// <summary>
/// Read model for the cashbox page.
/// </summary>
public interface ICashboxQueries
{
    /// <summary>Live status for the Cashbox page; clinic-scoped by the service itself.</summary>
    Task<CashboxSummary> CurrentAsync(Guid? locationId = null, CancellationToken cancellationToken = default);
}
