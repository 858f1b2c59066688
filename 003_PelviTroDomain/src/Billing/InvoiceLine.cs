using PelviTro.Domain.Common;

namespace PelviTro.Domain.Billing;

/// <summary>One snapshot line of an <see cref="Invoice"/>; UnitPrice is the net (ex-VAT) price.</summary>
public sealed class InvoiceLine : Entity
{
    public Guid InvoiceId { get; set; }

    public int LineNo { get; set; }

    public string Description { get; set; } = string.Empty;

    public decimal UnitPrice { get; set; }

    public int Quantity { get; set; }

    public TaxTreatment Tax { get; set; }
}
