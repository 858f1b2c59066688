/*
 * Issues an invoice for a patient from line inputs, one discount and an optional location, and
 * voids an invoice with a reason.
 */
using PelviTro.Domain.Billing;

namespace PelviTro.Application.Abstractions;

public interface IInvoiceService
{
    Task<InvoiceResult> IssueAsync(
        Guid patientId,
        IReadOnlyList<InvoiceLineInput> lines,
        Discount discount,
        Guid? locationId = null,
        CancellationToken cancellationToken = default);

    Task VoidAsync(Guid invoiceId, string reason, CancellationToken cancellationToken = default);
}
