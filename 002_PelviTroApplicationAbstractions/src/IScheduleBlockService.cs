/*
 * Blocks a span of a day's schedule from a start time and duration, and lists a day's blocks.
 */
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

public interface IScheduleBlockService
{
    Task<Guid> BlockAsync(DateOnly day, TimeOnly start, int durationMinutes, int reason, string note, CancellationToken ct = default);
    Task<IReadOnlyList<ScheduleBlock>> ForDayAsync(DateOnly day, CancellationToken ct = default);
}
