using PelviTro.Domain.Billing;

namespace PelviTro.Application.Abstractions;

/// <summary>Result returned when a refund is registered or finalized.</summary>
public sealed record RefundResult(Guid Id, decimal Amount, PaymentMethod Method);
