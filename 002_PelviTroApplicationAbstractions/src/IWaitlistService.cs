/*
 * Waitlist entries are added as walk-in or urgent with an optional patient link, then seated or
 * booked by entry id.
 */
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

public interface IWaitlistService
{
    Task<IReadOnlyList<WaitlistItem>> ListAsync(CancellationToken ct = default);
    Task<Guid> AddAsync(string name, bool walkIn, bool urgent, string note, Guid? patientId = null, CancellationToken ct = default);
    Task SeatAsync(Guid id, CancellationToken ct = default);
    Task BookAsync(Guid id, CancellationToken ct = default);
}
