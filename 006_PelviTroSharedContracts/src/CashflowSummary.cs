namespace PelviTro.Shared.Contracts;

/// <summary>Aggregated cashflow with incoming and outgoing rows and their totals.</summary>
public sealed record CashflowSummary(
    IReadOnlyList<CashflowInRow> In,
    IReadOnlyList<CashflowOutRow> Out,
    decimal TotalIn,
    decimal TotalOut,
    decimal Net);
