namespace PelviTro.Domain.Billing;

/// <summary>
/// PartlyPaid sits between Issued and Paid as payments accumulate.
/// </summary>
public enum InvoiceStatus { Issued, PartlyPaid, Paid, Voided }
