namespace PelviTro.Application.Abstractions;

/// <summary>The numbers behind a closed Z-report.</summary>
public sealed record CashboxCloseResult(string ZNumber, decimal Expected, decimal Counted, decimal Variance);
