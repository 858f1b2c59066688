namespace PelviTro.Shared.Contracts;

/// <summary>A single entry from the change log.</summary>
public sealed record ChangeRow(
    long Seq,
    string EntityType,
    string EntityId,
    string Op,
    DateTimeOffset At,
    string? Payload = null);
