using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Billing;

/// <summary>The running number of a (series, year); LastNumber is the concurrency token.</summary>
public sealed class InvoiceNumberCounter : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public string Series { get; set; } = string.Empty;

    public string Prefix { get; set; } = string.Empty;

    public Guid? LocationId { get; set; }

    public int Year { get; set; }

    public int LastNumber { get; set; }
}
