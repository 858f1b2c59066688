namespace PelviTro.Application.Imports;

/// <summary>
/// One row from a materials catalog CSV.
/// </summary>
public sealed record MaterialCsvRow(
    string Sku,
    string Name,
    string? Unit,
    decimal Qty,
    decimal ReorderLevel,
    decimal UnitCost);
