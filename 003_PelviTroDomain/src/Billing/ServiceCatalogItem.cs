using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Billing;

/// <summary>A billable service of the clinic's price list.</summary>
public sealed class ServiceCatalogItem : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Code { get; set; } = string.Empty;

    public decimal Price { get; set; }

    public TaxTreatment Tax { get; set; }

    public bool IsActive { get; set; } = true;

    public int SortOrder { get; set; }

    public string Category { get; set; } = string.Empty;

    /// <summary>Default chair time in minutes; 0 means not set.</summary>
    public int DurationMinutes { get; set; }

    /// <summary>True when the service is charted on a tooth.</summary>
    public bool ToothScoped { get; set; }
}
