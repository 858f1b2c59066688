using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Billing;

/// <summary>Money paid back on an overpaid invoice.</summary>
public sealed class Refund : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public Guid InvoiceId { get; set; }

    public decimal Amount { get; set; }

    public PaymentMethod Method { get; set; }

    public string Reason { get; set; } = string.Empty;

    public DateTimeOffset RefundedAt { get; set; }

    /// <summary>UTC refund day as a YYYYMMDD int, stamped from <see cref="RefundedAt"/> on save.</summary>
    public int RefundedYmd { get; set; }

    public string IssuedBy { get; set; } = string.Empty;
}
