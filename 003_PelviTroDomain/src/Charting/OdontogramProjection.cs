namespace PelviTro.Domain.Charting;

/// <summary>What one tooth shows: the standing entries of each layer, oldest first.</summary>
public sealed record ToothProjection(
    string Fdi,
    IReadOnlyList<ToothChartEntry> Existing,
    IReadOnlyList<ToothChartEntry> Planned,
    IReadOnlyList<ToothChartEntry> Completed)
{
    /// <summary>The newest condition of the most advanced layer (completed, planned, existing), or None.</summary>
    public ToothCondition Top =>
        Completed.Count > 0 ? Completed[^1].Condition
        : Planned.Count > 0 ? Planned[^1].Condition
        : Existing.Count > 0 ? Existing[^1].Condition
        : ToothCondition.None;
}

/// <summary>Replays the append-only chart into per-tooth state.</summary>
public static class OdontogramProjection
{
    /// <summary>
    /// Entries replay in sequence order; a <see cref="ToothCondition.None"/> entry clears its layer
    /// on that tooth.
    /// </summary>
    public static IReadOnlyDictionary<string, ToothProjection> ProjectDetailed(IEnumerable<ToothChartEntry> entries)
    {
        var layers = new Dictionary<(string Fdi, ChartLayer Layer), List<ToothChartEntry>>();
        foreach (var e in entries.OrderBy(e => e.Sequence))
        {
            if (!layers.TryGetValue((e.Fdi, e.Layer), out var list))
                layers[(e.Fdi, e.Layer)] = list = new List<ToothChartEntry>();
            if (e.Condition == ToothCondition.None) list.Clear();
            else list.Add(e);
        }
        IReadOnlyList<ToothChartEntry> Of(string fdi, ChartLayer layer)
            => layers.TryGetValue((fdi, layer), out var l) ? l : Array.Empty<ToothChartEntry>();
        return layers.Keys.Select(k => k.Fdi).Distinct().ToDictionary(f => f,
            f => new ToothProjection(f, Of(f, ChartLayer.Existing), Of(f, ChartLayer.Planned), Of(f, ChartLayer.Completed)));
    }
}
