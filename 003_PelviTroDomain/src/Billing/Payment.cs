using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Billing;

/// <summary>Money received against an invoice; cash payments point at the till session.</summary>
public sealed class Payment : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public Guid InvoiceId { get; set; }

    public decimal Amount { get; set; }

    public PaymentMethod Method { get; set; }

    public DateTimeOffset PaidAt { get; set; }

    /// <summary>UTC settlement day as a YYYYMMDD int, stamped from <see cref="PaidAt"/> on save.</summary>
    public int PaidYmd { get; set; }

    /// <summary>The cashbox session the payment was posted into, if any.</summary>
    public Guid? SessionId { get; set; }
}
