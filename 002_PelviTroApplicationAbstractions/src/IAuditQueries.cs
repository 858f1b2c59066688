/*
 * Reads audit entries as a recent batch (take defaults to 100) or as one page of a given size,
 * optionally narrowed by category.
 */
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

public interface IAuditQueries
{
    Task<IReadOnlyList<AuditItem>> RecentAsync(int take = 100, CancellationToken ct = default);
    Task<AuditPage> PagedAsync(int page, int pageSize, string category = null, CancellationToken ct = default);
}
