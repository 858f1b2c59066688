/*
 * Saves and lists blocked schedule times with Entity Framework. BlockAsync builds a UTC start from
 * a day and time and saves a BlockedTime, and ForDayAsync returns one day's blocks as
 * ScheduleBlock records, ordered by start.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Scheduling;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

public sealed class EfScheduleBlockService(PelviTroDbContext db) : IScheduleBlockService
{
    public async Task<Guid> BlockAsync(DateOnly day, TimeOnly start, int durationMinutes, int reason, string note, CancellationToken ct = default)
    {
        var block = new BlockedTime
        {
            Start = new DateTimeOffset(day.Year, day.Month, day.Day, start.Hour, start.Minute, 0, TimeSpan.Zero),
            DurationMinutes = durationMinutes,
            Reason = (BlockReason)reason,
            Note = note,
        };
        db.BlockedTimes.Add(block);
        await db.SaveChangesAsync(ct);
        return block.Id;
    }

    public async Task<IReadOnlyList<ScheduleBlock>> ForDayAsync(DateOnly day, CancellationToken ct = default)
    {
        // Every blocked time is loaded, then filtered in memory rather than in the query.
        var all = await db.BlockedTimes.AsNoTracking().ToListAsync(ct);
        // Compares the UTC date, matching how BlockAsync builds Start.
        return all.Where(b => DateOnly.FromDateTime(b.Start.UtcDateTime) == day)
                  .OrderBy(b => b.Start)
                  .Select(b => new ScheduleBlock(b.Id, b.Start, b.DurationMinutes, (int)b.Reason, b.Note))
                  .ToList();
    }
}
