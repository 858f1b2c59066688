/*
 * Runs a cashbox session lifecycle on EF Core. OpenAsync creates an open session per location,
 * AddMovementAsync records cash in or out against an open session, and ZCloseAsync reconciles and
 * closes it. After a Z-close the session rejects further movements and closes. The close derives
 * expected cash from the opening float, the session's cash payments and its movements. It then
 * stores the counted total, the variance and a Z-number drawn from a per-year counter. If an audit
 * writer is supplied, an entry is written after each save.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Cashbox;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// EF Core implementation of <see cref="ICashboxService"/> over the cashbox tables:
/// cash payments are linked to the open session (<c>Payment.SessionId</c>),
/// movements are persisted directly, and the Z-close snapshots the expected
/// total and issues the next per-year Z-number from <see cref="CashboxZCounter"/>.
/// </summary>
public sealed class EfCashboxService(PelviTroDbContext db, TimeProvider clock, IAuditWriter? audit = null, IPeriodLockService? periodLocks = null) : ICashboxService
{
    public async Task<CashboxSession> OpenAsync(decimal openingFloat, Guid? locationId = null, CancellationToken cancellationToken = default)
    {
        // Open sessions are loaded and then matched on LocationId in memory. A null locationId
        // matches only a session whose LocationId is also null.
        var alreadyOpen = (await db.CashboxSessions
            .Where(s => s.Status == CashboxSessionStatus.Open)
            .ToListAsync(cancellationToken))
            .Any(s => s.LocationId == locationId);
        if (alreadyOpen)
        {
            throw new InvalidOperationException("A cashbox session is already open for this location; Z-close it before opening another.");
        }

        var session = new CashboxSession
        {
            LocationId = locationId,
            OpenedAt = clock.GetUtcNow(),
            OpeningFloat = Round(openingFloat),
            Status = CashboxSessionStatus.Open,
        };
        db.CashboxSessions.Add(session);
        // The audit entry is written only after the session has been saved.
        await db.SaveChangesAsync(cancellationToken);
        if (audit is not null)
        {
            await audit.WriteAsync("cashbox.opened", "Cashbox", session.Id.ToString(),
            FormattableString.Invariant($"Arka u hap me kusur €{session.OpeningFloat}"), cancellationToken);
        }

        return session;
    }

    public async Task AddMovementAsync(Guid sessionId, CashMovementKind kind, decimal amount, string? reason, CancellationToken cancellationToken = default)
    {
        // When a period-lock service is supplied, the current time must fall in an open period
        // before any movement is recorded.
        if (periodLocks is not null) await periodLocks.EnsureOpenAsync(clock.GetUtcNow(), cancellationToken);
        // FirstAsync throws if no session has this id.
        var session = await db.CashboxSessions.FirstAsync(s => s.Id == sessionId, cancellationToken);
        if (session.Status != CashboxSessionStatus.Open)
        {
            throw new InvalidOperationException("Cannot add a cash movement to a Z-closed cashbox session.");
        }

        db.Add(new CashMovement
        {
            SessionId = session.Id,
            At = clock.GetUtcNow(),
            Kind = kind,
            Amount = Round(amount),
            Reason = reason,
        });
        await db.SaveChangesAsync(cancellationToken);
        if (audit is not null)
        {
            await audit.WriteAsync("cashbox.movement", "Cashbox", session.Id.ToString(),
            FormattableString.Invariant($"Lëvizje arke: {(kind == CashMovementKind.In ? "hyrje" : "dalje")} €{Round(amount)} — {reason}"), cancellationToken);
        }
    }

    public async Task<CashboxCloseResult> ZCloseAsync(Guid sessionId, decimal countedTotal, CancellationToken cancellationToken = default)
    {
        var session = await db.CashboxSessions
            .Include(s => s.Movements)
            .FirstAsync(s => s.Id == sessionId, cancellationToken);
        if (session.Status != CashboxSessionStatus.Open)
        {
            throw new InvalidOperationException("This cashbox session has already been Z-closed.");
        }

        // Cash payments count toward this session only if their SessionId links them to it.
        var cashPayments = (await db.Payments
                .Where(p => p.Method == PaymentMethod.Cash && p.SessionId == session.Id)
                .ToListAsync(cancellationToken))
            .Sum(p => p.Amount);
        var movementsIn = session.Movements.Where(m => m.Kind == CashMovementKind.In).Sum(m => m.Amount);
        var movementsOut = session.Movements.Where(m => m.Kind == CashMovementKind.Out).Sum(m => m.Amount);

        // For example, a float of 100 plus 250.50 in cash payments, plus 20 in and minus 45 out,
        // gives an expected 325.50. A count of 320 then gives a variance of -5.50.
        var expected = Round(session.OpeningFloat + cashPayments + movementsIn - movementsOut);
        var counted = Round(countedTotal);
        var variance = Round(counted - expected);

        // The counter year comes from the UTC time of the close, not from when the session was
        // opened.
        var year = clock.GetUtcNow().Year;
        var counter = await db.CashboxZCounters.FirstOrDefaultAsync(c => c.Year == year, cancellationToken);
        if (counter is null)
        {
            // A new year's counter starts at 0, so the first close that year gets number 1.
            counter = new CashboxZCounter { Year = year, LastNumber = 0 };
            db.CashboxZCounters.Add(counter);
        }

        counter.LastNumber++;
        var zNumber = CashboxZNumber.Format(year, counter.LastNumber);

        session.ClosedAt = clock.GetUtcNow();
        session.ExpectedTotal = expected;
        session.CountedTotal = counted;
        session.Variance = variance;
        session.Status = CashboxSessionStatus.ZClosed;
        session.ZNumber = zNumber;

        // The counter increment and the session close are saved in the same SaveChanges call.
        await db.SaveChangesAsync(cancellationToken);
        if (audit is not null)
        {
            await audit.WriteAsync("cashbox.zclose", "Cashbox", zNumber,
            FormattableString.Invariant($"Mbyllje Z {zNumber} variancë €{variance}"), cancellationToken);
        }

        return new CashboxCloseResult(zNumber, expected, counted, variance);
    }

    /// <summary>
    /// Midpoints round away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
