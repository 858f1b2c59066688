namespace PelviTro.Domain.Charting;

/// <summary>Headline figures of a perio exam: site count, mean depth (mm), bleeding share (%) and deep sites.</summary>
public sealed record PerioStats(int Sites, decimal MeanPpd, decimal BopPercent, int DeepSites);
