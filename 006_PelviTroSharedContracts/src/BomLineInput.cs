namespace PelviTro.Shared.Contracts;

/// <summary>Caller-supplied BOM line for <c>preview_bom_cost</c>.</summary>
public sealed record BomLineInput(Guid MaterialId, decimal Qty);
