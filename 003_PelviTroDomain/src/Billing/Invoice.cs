using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Billing;

/// <summary>An issued invoice with its totals (computed by <see cref="CartCalculator"/>) and lines.</summary>
public sealed class Invoice : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public Guid? LocationId { get; set; }

    public Guid PatientId { get; set; }

    /// <summary>The clinician credited with the revenue, if known.</summary>
    public Guid? ProviderId { get; set; }

    /// <summary>Gap-free number, see <see cref="InvoiceNumber"/>.</summary>
    public string Number { get; set; } = string.Empty;

    public DateTimeOffset IssuedAt { get; set; }

    /// <summary>UTC issue day as a YYYYMMDD int, stamped from <see cref="IssuedAt"/> on save.</summary>
    public int IssuedYmd { get; set; }

    /// <summary>Sum of the line nets before the discount.</summary>
    public decimal Net { get; set; }

    public decimal Discount { get; set; }

    public decimal Vat8 { get; set; }

    public decimal Vat18 { get; set; }

    public decimal Grand { get; set; }

    public InvoiceStatus Status { get; set; }

    public List<InvoiceLine> Lines { get; set; } = new();
}
