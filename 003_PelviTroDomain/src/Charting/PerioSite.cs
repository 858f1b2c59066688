namespace PelviTro.Domain.Charting;

/// <summary>One probed site: pocket depth in mm and bleeding on probing.</summary>
public sealed record PerioSite(int Ppd, bool Bop);
