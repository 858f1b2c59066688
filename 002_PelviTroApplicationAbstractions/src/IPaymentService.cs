/*
 * Records a payment of an amount against one invoice, by payment method.
 */
using PelviTro.Domain.Billing;

namespace PelviTro.Application.Abstractions;

public interface IPaymentService
{
    Task<PaymentResult> PayAsync(Guid invoiceId, decimal amount, PaymentMethod method, CancellationToken cancellationToken = default);
}
