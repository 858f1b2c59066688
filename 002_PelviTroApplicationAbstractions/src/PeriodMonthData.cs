namespace PelviTro.Application.Abstractions;

/// <summary>
/// One calendar month and whether it is closed; the lock fields are null for an open month.
/// </summary>
public sealed record PeriodMonthData(
    int Year,
    int Month,
    bool IsLocked,
    DateTimeOffset? LockedAt,
    string? LockedBy,
    string? Note);
