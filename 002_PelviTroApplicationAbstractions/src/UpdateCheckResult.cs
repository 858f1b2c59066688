namespace PelviTro.Application.Abstractions;

/// <summary>
/// Outcome of asking the update feed for a newer build.
/// </summary>
public sealed record UpdateCheckResult;
