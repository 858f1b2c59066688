/*
 * Runs a cash-drawer session: open it with a starting float, record cash movements against its id,
 * then Z-close it with the counted total.
 */
using PelviTro.Domain.Cashbox;

namespace PelviTro.Application.Abstractions;

public interface ICashboxService
{
    Task<CashboxSession> OpenAsync(decimal openingFloat, Guid? locationId = null, CancellationToken cancellationToken = default);
    Task AddMovementAsync(Guid sessionId, CashMovementKind kind, decimal amount, string reason, CancellationToken cancellationToken = default);
    Task<CashboxCloseResult> ZCloseAsync(Guid sessionId, decimal countedTotal, CancellationToken cancellationToken = default);
}
