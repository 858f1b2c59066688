namespace PelviTro.Shared.Contracts;

/// <summary>
/// One priced BOM line. <c>Qty</c> here is the AGGREGATE required qty for the line (in the
/// service's per-unit terms times the request qty). <c>UnitCost</c> is the material's cost
/// per <c>Unit</c>. <c>LineCost = Qty × UnitCost</c>, rounded to 2dp.
/// </summary>
public sealed record BomLineItem(
    Guid MaterialId,
    string MaterialName,
    string Unit,
    decimal Qty,
    decimal UnitCost)
{
    /// <summary>
    /// Midpoints round away from zero, so 1 × 0.125 gives 0.13, where the default banker's rounding
    /// would give 0.12.
    /// </summary>
    public decimal LineCost => Math.Round(Qty * UnitCost, 2, MidpointRounding.AwayFromZero);
}
