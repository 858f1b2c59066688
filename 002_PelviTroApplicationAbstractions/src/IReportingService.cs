/*
 * The reporting methods each take an optional locationId that narrows the report to one location.
 */
using PelviTro.Shared.Contracts;
namespace PelviTro.Application.Abstractions;

// Money reports (sales book, A/R aging, provider productivity).
public interface IReportingService
{
    Task<IReadOnlyList<SalesBookRow>> SalesBookAsync(DateOnly from, DateOnly to, Guid? locationId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Aging is taken as of a single date, unlike the sales book and productivity reports, which
    /// span a from-to range.
    /// </summary>
    Task<IReadOnlyList<ArAgingRow>> ArAgingAsync(DateOnly asOf, Guid? locationId = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ProviderProductivityRow>> ProviderProductivityAsync(DateOnly from, DateOnly to, Guid? locationId = null, CancellationToken cancellationToken = default);
}
