namespace PelviTro.Shared.Contracts;

/// <summary>
/// One pre-formatted (Label, Value) row in a drill-down panel rendered next to a
/// macro ECharts view. The server applies a single <c>$</c> / count format per
/// component family so the client just renders both strings as they are.
/// </summary>
public sealed record DrillRow(string Label, string Value);
