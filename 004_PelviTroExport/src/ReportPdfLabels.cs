namespace PelviTro.Export;

/// <summary>
/// Every user-facing string on the Export PDF report, supplied by the caller.
/// Keeping the PDF generator label-free lets the same document layout render in any language.
/// </summary>
public sealed record ReportPdfLabels(
    string Title,
    string Range,
    string SalesBook,
    string ArAging,
    string Total,
    string Generated,
    string ColNumber,
    string ColIssued,
    string ColPatient,
    string ColGrand,
    string ColOutstanding,
    string ColDays,
    string ColNet,
    string ColVat8,
    string ColVat18,
    string ColExempt = "Exempt",
    string Productivity = "Provider productivity",
    string ColProvider = "Provider",
    string ColProduction = "Production",
    string ColCollected = "Collected",
    string ColVisits = "Visits",
    string ColAvg = "Avg / visit");
