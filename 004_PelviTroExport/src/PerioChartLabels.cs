namespace PelviTro.Export;

/// <summary>
/// Localized labels bag for the periodontal chart PDF.
/// </summary>
public sealed record PerioChartLabels(
    string Title,
    string Date,
    string ColTooth,
    string ColBuccal,
    string ColLingual,
    string ColRec,
    string ColCal,
    string ColMob,
    string ColFurc,
    string Upper,
    string Lower,
    string MeanPpd,
    string Bop,
    string Deep,
    string Mobile,
    string Furcation,
    string NotProbed);
