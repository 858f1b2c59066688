using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Inventory;

/// <summary>A ledger row of the stock: receipt, consumption, adjustment or sale.</summary>
public sealed class StockMovement : Entity, IClinicOwned
{
    /// <summary>
    /// The owning clinic, as required by IClinicOwned.
    /// </summary>
    public Guid ClinicId { get; set; }

    public Guid MaterialId { get; set; }

    public DateTimeOffset At { get; set; }

    public MovementKind Kind { get; set; }

    public decimal Qty { get; set; }

    /// <summary>Null for adjustments.</summary>
    public decimal? UnitCost { get; set; }

    /// <summary>
    /// The links below are all optional and stay null when a movement has no such context.
    /// </summary>
    public Guid? StockLotId { get; set; }

    public Guid? LocationId { get; set; }

    public Guid? ServiceCatalogItemId { get; set; }

    public Guid? ProviderId { get; set; }

    public Guid? VisitId { get; set; }

    public Guid? PatientId { get; set; }
}
