using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Inventory;

/// <summary>One received batch of a material at a location, consumed first-expiry-first-out.</summary>
public sealed class StockLot : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public Guid MaterialId { get; set; }

    public Guid? LocationId { get; set; }

    public string LotNumber { get; set; } = string.Empty;

    public DateOnly? Expiry { get; set; }

    public decimal QtyReceived { get; set; }

    public decimal QtyOnHand { get; set; }

    public decimal UnitCost { get; set; }

    public DateTimeOffset ReceivedAt { get; set; }

    public string? SupplierName { get; set; }

    public bool IsDepleted => QtyOnHand <= 0;

    /// <summary>Expired once the expiry day is before <paramref name="asOf"/>; a lot without expiry never expires.</summary>
    public bool IsExpired(DateOnly asOf) => Expiry is { } e && e < asOf;

    /// <summary>Not yet expired but expiring within <paramref name="days"/> days of <paramref name="asOf"/>.</summary>
    public bool IsExpiringSoon(DateOnly asOf, int days) => Expiry is { } e && e >= asOf && e <= asOf.AddDays(days);
}
