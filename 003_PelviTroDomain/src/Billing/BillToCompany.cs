using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Billing;

/// <summary>A company (employer, insurer) that invoices can be billed to.</summary>
public sealed class BillToCompany : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? FiscalNumber { get; set; }

    public string? VatNumber { get; set; }

    public string? Nui { get; set; }

    public int SortOrder { get; set; }
}
