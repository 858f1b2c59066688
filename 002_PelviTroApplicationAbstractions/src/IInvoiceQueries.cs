/*
 * Loads receipt data for one invoice; the result may be null.
 */
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

public interface IInvoiceQueries
{
    Task<InvoiceReceiptData?> GetReceiptAsync(Guid invoiceId, CancellationToken ct = default);
}
