namespace PelviTro.Shared.Contracts;

/// <summary>One schedule block row: a start, a duration in minutes, a reason code and an
/// optional note.</summary>
public sealed record ScheduleBlock(Guid Id, DateTimeOffset Start, int DurationMinutes, int Reason, string? Note);
