namespace PelviTro.Shared.Contracts;

/// <summary>
/// A service line for BOM costing. Carries the service id and how many of that service will be
/// performed — the BOM is scaled by this so the preview's totals match what the consume-on-complete
/// guard will actually deduct. One entry per patient service record (the repository aggregates the
/// cost across records).
/// </summary>
public sealed record BomServiceQty(Guid ServiceCatalogItemId, int Qty);
