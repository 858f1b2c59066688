/*
 * Builds a snapshot of the open cash-drawer session, optionally limited to one location. It loads
 * the session with its movements, sums the cash payments tagged with that session, and adds manual
 * in and out movements to get the expected drawer balance. With no matching open session it
 * returns a zeroed, closed summary with no movements.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Cashbox;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>EF-backed read side over the cash-drawer session + movement log.</summary>
public sealed class EfCashboxQueries : ICashboxQueries
{
    /// <summary>
    /// Shared empty list used by the no-session summary, so that path allocates no list.
    /// </summary>
    private static readonly IReadOnlyList<CashMovementItem> Empty = Array.Empty<CashMovementItem>();

    private readonly PelviTroDbContext _db;

    public EfCashboxQueries(PelviTroDbContext db) => _db = db;

    public async Task<CashboxSummary> CurrentAsync(Guid? locationId = null, CancellationToken cancellationToken = default)
    {
        // A null locationId places no location filter, so an open session at any location matches.
        var session = await _db.CashboxSessions.Include(s => s.Movements)
            .Where(s => s.Status == CashboxSessionStatus.Open && (locationId == null || s.LocationId == locationId))
            .FirstOrDefaultAsync(cancellationToken);
        if (session is null)
            return new CashboxSummary(Guid.Empty, false, default, 0m, 0m, 0m, 0m, 0m, Empty);

        // Cash takings are Payment rows collected while this drawer was open (SessionId).
        var cashInTakings = (await _db.Payments.Where(p => p.Method == PaymentMethod.Cash && p.SessionId == session.Id).ToListAsync(cancellationToken))
            .Sum(p => p.Amount);

        var movements = session.Movements.OrderBy(m => m.At).ToList();
        var manualIn = movements.Where(m => m.Kind == CashMovementKind.In).Sum(m => m.Amount);
        var manualOut = movements.Where(m => m.Kind == CashMovementKind.Out).Sum(m => m.Amount);
        // For example, a float of 100 plus takings of 250 plus 20 in minus 50 out gives 320.
        var computed = session.OpeningFloat + cashInTakings + manualIn - manualOut;

        // The movement kind is cast to int for the contract item.
        var items = movements.Select(m => new CashMovementItem(m.At, (int)m.Kind, m.Amount, m.Reason)).ToList();
        return new CashboxSummary(session.Id, true, session.OpenedAt, session.OpeningFloat, cashInTakings, manualIn, manualOut, computed, items);
    }
}
