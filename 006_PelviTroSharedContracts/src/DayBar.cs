namespace PelviTro.Shared.Contracts;

/// <summary>
/// One bar in a quiet-day or busiest-day distribution chart. <paramref name="Dow"/>
/// is preserved alongside the label so the client can colour weekends differently
/// without re-parsing locale strings server-side.
/// </summary>
public sealed record DayBar(string Label, decimal Value, DayOfWeek Dow = DayOfWeek.Monday);
