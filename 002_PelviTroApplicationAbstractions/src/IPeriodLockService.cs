namespace PelviTro.Application.Abstractions;

// Clinic-wide period lock.
public interface IPeriodLockService
{
    // Closed/reopened months.
    Task<IReadOnlyList<PeriodLockData>> ListAsync(CancellationToken ct = default);
    // The `count` most recent months.
    Task<IReadOnlyList<PeriodMonthData>> RecentMonthsAsync(int count, CancellationToken ct = default);
    // Close a month, with an optional note.
    Task CloseAsync(int year, int month, string? note, CancellationToken ct = default);
    // Reopen a month.
    Task ReopenAsync(int year, int month, CancellationToken ct = default);
    // True if the month of `date` is closed.
    Task<bool> IsLockedAsync(DateTimeOffset date, CancellationToken ct = default);
    // The write guard for `date`'s month.
    Task EnsureOpenAsync(DateTimeOffset date, CancellationToken ct = default);
}
