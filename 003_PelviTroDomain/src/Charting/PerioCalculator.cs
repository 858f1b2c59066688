/*
 * Reduces sites to a count, mean Ppd, percent of sites with Bop set, and how many reach the deep
 * threshold.
 */
namespace PelviTro.Domain.Charting;

public static class PerioCalculator
{
    /// <summary>Pocket depth (mm) at/above which a site counts as deep.</summary>
    public const int DeepThresholdMm = 6;

    public static PerioStats Stats(IReadOnlyCollection<PerioSite> sites)
    {
        // Empty input yields zeros instead of dividing by zero.
        if (sites.Count == 0) return new PerioStats(0, 0m, 0m, 0);
        // Rounds to two places: Ppd values 3, 4 and 4 give 3.67.
        var avg = Math.Round((decimal)sites.Sum(s => s.Ppd) / sites.Count, 2, MidpointRounding.AwayFromZero);
        var bop = Math.Round(100m * sites.Count(s => s.Bop) / sites.Count, 2, MidpointRounding.AwayFromZero);
        var deep = sites.Count(s => s.Ppd >= DeepThresholdMm);
        return new PerioStats(sites.Count, avg, bop, deep);
    }
}
