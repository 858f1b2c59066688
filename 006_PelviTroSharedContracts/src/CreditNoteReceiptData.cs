/*
 * Holds one issued credit note's identity, timing, invoice, patient, reason, amounts and issuer as
 * a single positional record.
 */
using System;

namespace PelviTro.Shared.Contracts;

public sealed record CreditNoteReceiptData(
    Guid Id,
    string Number,
    DateTimeOffset IssuedAt,
    string InvoiceNumber,
    string PatientName,
    string PatientCode,
    string Reason,
    decimal Amount,
    decimal InvoiceGrand,
    string IssuedBy);
