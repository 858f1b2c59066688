namespace PelviTro.Domain.Billing;

/// <summary>
/// PartiallyPaid sits between Issued and FullyPaid as payments accumulate.
/// </summary>
public enum InvoiceStatus { Issued, PartiallyPaid, FullyPaid, Voided }
