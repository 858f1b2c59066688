/*
 * Records expenses and reports expense totals per category. RecordAsync rounds the amount to
 * cents. For cash expenses it checks the period lock when that service is present, finds an open
 * cashbox session or opens one, and adds an outgoing cash movement. One SaveChanges stores the
 * expense and the movement together, and only cash expenses are then audited. Non-cash expenses
 * skip the lock check, the cash movement and the audit. TotalsByCategoryAsync sums rounded amounts
 * per category over an inclusive date range.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Cashbox;
using PelviTro.Domain.Expenses;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

public sealed class EfExpenseService : IExpenseService
{
    private readonly PelviTroDbContext _db;
    private readonly TimeProvider _clock;
    /// <summary>
    /// The audit writer, period locks and cashbox service are optional, and when one is null
    /// RecordAsync skips its step.
    /// </summary>
    private readonly IAuditWriter? _audit;
    private readonly IPeriodLockService? _periodLocks;
    private readonly ICashboxService? _cashbox;

    public EfExpenseService(
        PelviTroDbContext db,
        TimeProvider? clock = null,
        IAuditWriter? audit = null,
        IPeriodLockService? periodLocks = null,
        ICashboxService? cashbox = null)
    {
        _db = db;
        // Without an injected clock the system clock supplies the times for the lock check and the
        // cash movement.
        _clock = clock ?? TimeProvider.System;
        _audit = audit;
        _periodLocks = periodLocks;
        _cashbox = cashbox;
    }

    public async Task<Guid> RecordAsync(DateOnly date, ExpenseCategory category, string description, decimal amount, string? vendorName = null, CancellationToken cancellationToken = default, PaymentMethod method = PaymentMethod.Cash)
    {
        var rounded = Round(amount);
        var expense = new Expense
        {
            Date = date,
            Category = category,
            Description = description,
            Amount = rounded,
            VendorName = vendorName,
            PaymentMethod = method,
        };
        if (method == PaymentMethod.Cash)
        {
            if (_periodLocks is not null)
            {
                // The lock is checked against the current time, not the expense date, and it runs
                // before anything is added to the context.
                await _periodLocks.EnsureOpenAsync(_clock.GetUtcNow(), cancellationToken);
            }

            var session = await ResolveOrOpenSessionAsync(cancellationToken);
            // When no session is open and there is no cashbox service to open one, the expense is
            // still saved, with no cash movement.
            if (session is not null)
            {
                _db.Add(new CashMovement
                {
                    SessionId = session.Id,
                    At = _clock.GetUtcNow(),
                    Kind = CashMovementKind.Out,
                    Amount = rounded,
                    Reason = string.IsNullOrWhiteSpace(description) ? "Shpenzim" : $"Shpenzim: {description}",
                });
            }
        }

        // A single save stores the expense and its cash movement together. The audit runs only
        // after the save succeeds, because it needs the saved id. The expense joins the context
        // only here, after the period check, so a refused expense leaves nothing pending.
        _db.Expenses.Add(expense);
        await _db.SaveChangesAsync(cancellationToken);
        // The audit runs only for cash expenses, and only when a writer is present.
        if (_audit is not null && method == PaymentMethod.Cash)
        {
            await _audit.WriteAsync("expense.recorded", "Expense", expense.Id.ToString(), FormattableString.Invariant($"Shpenzim cash €{rounded} — {description}"), cancellationToken);
        }

        return expense.Id;
    }

    private async Task<CashboxSession?> ResolveOrOpenSessionAsync(CancellationToken ct)
    {
        // Prefer a tenant-wide open session; fall back to any location-scoped one.
        var open = await _db.CashboxSessions.Where(s => s.Status == CashboxSessionStatus.Open).ToListAsync(ct);
        // A tenant-wide session, with a null LocationId, is preferred; otherwise the first open
        // session is used.
        var session = open.FirstOrDefault(s => s.LocationId is null) ?? open.FirstOrDefault();
        // A new session is opened with a zero float.
        return session ?? (_cashbox is null ? null : await _cashbox.OpenAsync(0m, null, ct));
    }

    public async Task<IReadOnlyList<CategoryTotal>> TotalsByCategoryAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken = default)
    {
        // All expenses are loaded and the date range is applied in memory.
        var expenses = await _db.Expenses.AsNoTracking().ToListAsync(cancellationToken);
        return expenses.Where(e => e.Date >= from && e.Date <= to)
            .GroupBy(e => e.Category)
            .Select(g => new CategoryTotal((int)g.Key, Round(g.Sum(e => e.Amount))))
            .OrderBy(t => t.Category)
            .ToList();
    }

    /// <summary>
    /// Midpoints round away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
