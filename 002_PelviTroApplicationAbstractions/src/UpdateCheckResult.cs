namespace PelviTro.Application.Abstractions;

/// <summary>
/// Outcome of asking the update feed for a newer build: its version, or null when this build is the
/// latest.
/// </summary>
public sealed record UpdateCheckResult(string? AvailableVersion);
