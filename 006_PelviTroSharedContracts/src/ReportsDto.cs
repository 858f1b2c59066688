namespace PelviTro.Shared.Contracts;

/// <summary>Servis xərc/marjin sətri (2.5).</summary>
public sealed record ServiceCogsItem(
    Guid ServiceCatalogItemId, string ServiceName, decimal Production,
    decimal Cogs, decimal Margin, decimal? MarginPct, int BomLineCount);

/// <summary>Sərf-materialın lot partiya sətri (2.3).</summary>
public sealed record StockLotItem(
    Guid Id, Guid MaterialId, string MaterialName, string LotNumber,
    DateOnly? Expiry, decimal QtyOnHand, decimal QtyReceived, decimal UnitCost,
    string? Supplier, bool IsExpired, bool IsExpiringSoon, int? DaysToExpiry);

/// <summary>Lot geri-çağırma xəstə sətri (2.4).</summary>
public sealed record LotRecallItem(
    Guid MovementId, DateTimeOffset At, decimal Qty,
    Guid? PatientId, string? PatientName, Guid? VisitId);
