/*
 * Record with id, number text and decimal grand total; ProviderId defaults to null when omitted.
 */
namespace PelviTro.Application.Abstractions;

public sealed record InvoiceResult(Guid Id, string Number, decimal Grand, Guid? ProviderId = null);
