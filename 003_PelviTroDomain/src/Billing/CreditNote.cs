using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Billing;

/// <summary>A credit against an issued invoice (the invoice itself is never changed).</summary>
public sealed class CreditNote : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public Guid InvoiceId { get; set; }

    public string Number { get; set; } = string.Empty;

    public decimal Amount { get; set; }

    public string Reason { get; set; } = string.Empty;

    public DateTimeOffset IssuedAt { get; set; }

    /// <summary>UTC issue day as a YYYYMMDD int, stamped from <see cref="IssuedAt"/> on save.</summary>
    public int IssuedYmd { get; set; }

    public string IssuedBy { get; set; } = string.Empty;
}
