namespace PelviTro.Shared.Contracts;

/// <summary>A perio-exam record carrying the chart as an opaque JSON payload.</summary>
public sealed record PerioExamData(Guid Id, DateTimeOffset RecordedAt,
    Guid? VisitDraftId, string Payload);

/// <summary>Lightweight perio-exam history row for the dashboard list.</summary>
public sealed record PerioExamHistoryItem(Guid Id, DateTimeOffset RecordedAt);
