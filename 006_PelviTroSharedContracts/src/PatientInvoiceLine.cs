namespace PelviTro.Shared.Contracts;

/// <summary>Compact invoice row surfaced in the patient-detail block.
/// <c>Credited</c> / <c>Refunded</c> are the credit-note and refund totals scoped to the invoice — so the UI can draw the 'دائن' / 'مسترد' flags on the كشف حساب المريض row.
/// <c>Outstanding = Grand - Paid - Credited</c>.</summary>
public sealed record PatientInvoiceLine(Guid Id, string Number, DateTimeOffset IssuedAt, decimal Grand, decimal Paid,
    string Status, decimal Credited = 0m, decimal Refunded = 0m, decimal Outstanding = 0m);
