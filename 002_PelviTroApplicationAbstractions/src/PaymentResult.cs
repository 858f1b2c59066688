/*
 * Record pairing decimal paid total and remaining amount with an InvoiceStatus; equality compares
 * all members.
 */
using PelviTro.Domain.Billing;

namespace PelviTro.Application.Abstractions;

public sealed record PaymentResult(decimal PaidTotal, InvoiceStatus Status, decimal Remaining);
