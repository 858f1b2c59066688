/*
 * Contract for listing clinic locations, adding one with name, address, chair count and opening
 * hours, and changing its chairs.
 */
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

public interface ILocationService
{
    Task<IReadOnlyList<LocationItem>> ListAsync(CancellationToken ct = default);
    Task<Guid> AddAsync(string name, string address, int chairs, string openingHours, CancellationToken ct = default);
    Task SetChairsAsync(Guid id, int chairs, CancellationToken ct = default);
}
