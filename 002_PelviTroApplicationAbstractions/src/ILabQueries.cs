/*
 * Returns the lab cases as a read-only list of items.
 */
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

public interface ILabQueries
{
    Task<IReadOnlyList<LabCaseListItem>> ListAsync(CancellationToken cancellationToken = default);
}
