/*
 * Keeps per-month period locks as rows keyed by year and month. CloseAsync adds a lock and
 * ReopenAsync deletes it; each writes an optional audit entry after the save. IsLockedAsync and
 * EnsureOpenAsync are the checks other code runs before writing, as the payment service in this
 * document does before recording a payment. RecentMonthsAsync merges the stored locks into a list
 * of recent calendar months.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// EF Core implementation of <see cref="IPeriodLockService"/>.
/// </summary>
public sealed class EfPeriodLockService : IPeriodLockService
{
    private readonly PelviTroDbContext _db;
    private readonly TimeProvider _clock;
    private readonly IAuditWriter? _audit;
    private readonly AuditActor? _actor;

    public EfPeriodLockService(PelviTroDbContext db, TimeProvider clock,
        IAuditWriter? audit = null, AuditActor? actor = null)
    {
        _db = db;
        _clock = clock;
        _audit = audit;
        _actor = actor;
    }

    public async Task<IReadOnlyList<PeriodLockData>> ListAsync(CancellationToken ct = default)
        => (await _db.PeriodLocks.AsNoTracking().ToListAsync(ct))
            .OrderByDescending(l => l.Year).ThenByDescending(l => l.Month)
            .Select(l => new PeriodLockData(l.Id, l.Year, l.Month, l.LockedAt, l.LockedBy, l.Note))
            .ToList();

    public async Task<IReadOnlyList<PeriodMonthData>> RecentMonthsAsync(int count, CancellationToken ct = default)
    {
        // A zero or negative count falls back to twelve months.
        if (count <= 0) count = 12;
        var locked = (await _db.PeriodLocks.AsNoTracking().ToListAsync(ct))
            .ToDictionary(l => (l.Year, l.Month));

        var now = _clock.GetUtcNow();
        // The anchor is the first day of the current UTC month. AddMonths rolls over years, so
        // with month 1 and count 3 the list holds month 1, then months 12 and 11 of the previous
        // year.
        var anchor = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero);
        var months = new List<PeriodMonthData>(count);
        for (int i = 0; i < count; i++)
        {
            var m = anchor.AddMonths(-i);
            months.Add(locked.TryGetValue((m.Year, m.Month), out var l)
                ? new PeriodMonthData(m.Year, m.Month, true, l.LockedAt, l.LockedBy, l.Note)
                : new PeriodMonthData(m.Year, m.Month, false, null, null, null));
        }
        return months;
    }

    public async Task CloseAsync(int year, int month, string? note, CancellationToken ct = default)
    {
        // Only the month is range-checked; any year value is accepted.
        if (month is < 1 or > 12)
            throw new InvalidOperationException($"Invalid month {month}.");
        // Closing a month that is already locked throws instead of adding a second lock row.
        var exists = await _db.PeriodLocks.AnyAsync(l => l.Year == year && l.Month == month, ct);
        if (exists)
            throw new InvalidOperationException($"Period {year:D4}-{month:D2} is already closed.");

        // LockedBy falls back to "Sistemi" when no actor is given, and a blank note is stored as
        // null; other notes are trimmed.
        _db.PeriodLocks.Add(new PeriodLock
        {
            Year = year,
            Month = month,
            LockedAt = _clock.GetUtcNow(),
            LockedBy = _actor?.Name ?? "Sistemi",
            Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
        });
        await _db.SaveChangesAsync(ct);
        if (_audit is not null)
            await _audit.WriteAsync("period.closed", nameof(PeriodLock), $"{year:D4}-{month:D2}", $"Periudha {year:D4}-{month:D2} u mbyll", ct);
    }

    public async Task ReopenAsync(int year, int month, CancellationToken ct = default)
    {
        // Reopening a month that has no lock throws.
        var lck = await _db.PeriodLocks.FirstOrDefaultAsync(l => l.Year == year && l.Month == month, ct)
            ?? throw new InvalidOperationException($"Period {year:D4}-{month:D2} is not closed.");

        // A period lock is removed outright; the audit-log entry below is the record that matters.
        _db.HardRemove(lck);
        await _db.SaveChangesAsync(ct);
        if (_audit is not null)
            await _audit.WriteAsync("period.reopened", nameof(PeriodLock), $"{year:D4}-{month:D2}", $"Periudha {year:D4}-{month:D2} u rihap", ct);
    }

    /// <summary>
    /// Year and Month are read from the date in its own offset, with no conversion to UTC, so a
    /// time near a month boundary with a non-zero offset can fall in a different month than its UTC
    /// instant.
    /// </summary>
    public async Task<bool> IsLockedAsync(DateTimeOffset date, CancellationToken ct = default)
        => await _db.PeriodLocks.AnyAsync(l => l.Year == date.Year && l.Month == date.Month, ct);

    public async Task EnsureOpenAsync(DateTimeOffset date, CancellationToken ct = default)
    {
        if (await IsLockedAsync(date, ct))
            throw new InvalidOperationException($"Period {date.Year:D4}-{date.Month:D2} is closed.");
    }
}
