namespace PelviTro.Shared.Contracts;

/// <summary>
/// Periodontal chart row for one tooth, keyed by its FDI number.
/// </summary>
public sealed record PerioToothRow(
    string Fdi,
    string Buccal,
    string Lingual,
    string Recession,
    string Cal,
    string Mobility,
    string Furcation,
    bool Probed,
    string NaMark = "");

/// <summary>
/// Headline figures shown above the periodontal chart.
/// </summary>
public sealed record PerioExamSummary(
    string MeanPpd,
    string Bop,
    string Deep,
    string Mobile,
    string Furcation);

/// <summary>
/// Printable periodontal exam sheet that pairs the headline summary with separate tooth-row lists
/// for the upper and lower arches.
/// </summary>
public sealed record PerioExamPrint(
    string PatientName,
    PerioExamSummary Summary,
    IReadOnlyList<PerioToothRow> Upper,
    IReadOnlyList<PerioToothRow> Lower);
