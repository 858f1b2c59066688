/*
 * Lists catalog services, only the active ones when activeOnly is true.
 */
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

public interface IServiceCatalogQueries
{
    Task<IReadOnlyList<ServiceCatalogRow>> ListAsync(bool activeOnly = false, CancellationToken ct = default);
}
