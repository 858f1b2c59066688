using System.Threading;
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Sync;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// EF-backed implementation of <see cref="IChangeLog"/>.
///
/// Allocates increasing sequence numbers by reading the current
/// highest ChangeLog.Seq and writing (max + 1).
///
/// Reads use non-tracked queries.
/// </summary>
public sealed class EfChangeLog : IChangeLog
{
    private readonly PelviTroDbContext _db;
    private readonly TimeProvider _clock;

    public EfChangeLog(PelviTroDbContext db, TimeProvider? clock = null)
    {
        _db = db;
        // A null clock falls back to system time, and At is stored as UTC.
        _clock = clock ?? TimeProvider.System;
    }

    public async Task<long> RecordAsync(
        string entityType,
        string entityId,
        string op,
        CancellationToken ct = default)
    {
        // A single attempt: the next sequence number is the current
        // maximum plus one.
        var next = await CurrentMax(ct) + 1;

        var entry = new ChangeLogEntry
        {
            Seq = next,
            EntityType = entityType,
            EntityId = entityId,
            Op = op,
            At = _clock.GetUtcNow(),
        };
        _db.ChangeLog.Add(entry);
        // The number is returned only after the save completes. If the save throws, the caller
        // gets no number.
        await _db.SaveChangesAsync(ct);
        return next;
    }

    /// <summary>
    /// Only entries with Seq strictly above since are returned, in ascending order. Passing 0
    /// starts from the first entry, and passing the head returns an empty list. A take of 0 becomes
    /// 1, and 5000 becomes 1000.
    /// </summary>
    public async Task<IReadOnlyList<ChangeRow>> SinceAsync(long since, int take = 200, CancellationToken ct = default)
    {
        // Read without tracking.
        var rows = await _db.ChangeLog
            .AsNoTracking()
            .Where(c => c.Seq > since)
            .OrderBy(c => c.Seq)
            .Take(Math.Clamp(take, 1, 1000))
            .ToListAsync(ct);

        return rows
            .Select(c => new ChangeRow(c.Seq, c.EntityType, c.EntityId, c.Op, c.At, c.Payload))
            .ToList();
    }

    public async Task<long> HeadAsync(CancellationToken ct = default)
    {
        return await CurrentMax(ct);
    }

    private async Task<long> CurrentMax(CancellationToken ct)
    {
        var rows = await _db.ChangeLog.AsNoTracking().ToListAsync(ct);
        // An empty log gives 0, so the first entry gets 1. Stored numbers 3 and 7 give a head of 7
        // and a next number of 8.
        return rows.Count == 0 ? 0 : rows.Max(c => c.Seq);
    }
}
