using System;
using System.Collections.Generic;

namespace PelviTro.Shared.Contracts;

/// <summary>One issued credit note (an adjustment that lowered an invoice due).</summary>
public sealed record PatientCreditNoteLine(
    Guid Id,
    string Number,
    DateTimeOffset IssuedAt,
    string InvoiceNumber,
    decimal Amount,
    string Reason);

/// <summary>One money-out refund recorded against a patient's invoice.</summary>
public sealed record PatientRefundLine(
    Guid Id,
    DateTimeOffset RefundedAt,
    string InvoiceNumber,
    decimal Amount,
    string Method,
    string Reason);

/// <summary>
/// Credit notes + refunds for one patient, read-only.
/// </summary>
public sealed record CreditActivity(
    IReadOnlyList<PatientCreditNoteLine> CreditNotes,
    IReadOnlyList<PatientRefundLine> Refunds);
