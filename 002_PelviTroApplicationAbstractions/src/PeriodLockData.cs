/*
 * Record with id, year, month, lock time, LockedBy text and a nullable note.
 */
namespace PelviTro.Application.Abstractions;

public sealed record PeriodLockData(
    Guid Id,
    int Year,
    int Month,
    DateTimeOffset LockedAt,
    string LockedBy,
    string? Note);
