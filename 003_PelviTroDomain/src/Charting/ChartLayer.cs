namespace PelviTro.Domain.Charting;

/// <summary>The three condition layers a chart carries per tooth, in the standard colour order.</summary>
public enum ChartLayer { Existing, Planned, Completed }
