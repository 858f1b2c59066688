using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Inventory;

/// <summary>A material quantity one unit of a catalog service uses (bill of materials).</summary>
public sealed class BomLine : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public Guid ServiceCatalogItemId { get; set; }

    public Guid MaterialId { get; set; }

    public decimal Qty { get; set; }
}
