namespace PelviTro.Domain.Billing;

/// <summary>One cart line as entered: unit price (gross or net per the pricing mode), quantity, tax.</summary>
public sealed record CartLine(decimal UnitPrice, int Quantity, TaxTreatment Tax);

/// <summary>Invoice totals: Net before discount, the discount, VAT per rate and the grand total.</summary>
public sealed record CartTotals(decimal Net, decimal Discount, decimal Vat8, decimal Vat18, decimal Grand);
