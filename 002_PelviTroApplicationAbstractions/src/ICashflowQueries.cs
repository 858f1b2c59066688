using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

/// <summary>
/// Read model that summarises cash flow over a date range.
/// </summary>
public interface ICashflowQueries
{
    /// <summary>Clinic-wide cash-flow picture for the range; clinic-scoped by the service itself.</summary>
    Task<CashflowSummary> ForRangeAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken = default);
}
