namespace PelviTro.Shared.Contracts;

/// <summary>Servis xərc/marjin sətri.</summary>
public sealed record ServiceCogsItem(
    Guid ServiceCatalogItemId, string ServiceName, decimal Production,
    decimal Cogs, decimal Margin, decimal? MarginPct, int BomLineCount);

/// <summary>Sərf-materialın lot partiya sətri.</summary>
public sealed record StockLotItem(
    Guid Id, Guid MaterialId, string MaterialName, string LotNumber,
    DateOnly? Expiry, decimal QtyOnHand, decimal QtyReceived, decimal UnitCost,
    string? Supplier, bool IsExpired, bool IsExpiringSoon, int? DaysToExpiry);

/// <summary>Lot geri-çağırma xəstə sətri.</summary>
public sealed record LotRecallItem(
    Guid MovementId, DateTimeOffset At, decimal Qty,
    Guid? PatientId, string? PatientName, Guid? VisitId);
