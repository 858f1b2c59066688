using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

/// <summary>
/// Letterhead and payment details for printed documents.
/// </summary>
public interface IInvoiceTemplateService
{
    /// <summary>Company letterhead + payment details for the invoice/receipt templates.</summary>
    Task<InvoiceTemplateData> GetAsync(CancellationToken ct = default);
    /// <summary>
    /// The whole template is replaced when saving.
    /// </summary>
    Task SaveAsync(InvoiceTemplateData data, CancellationToken ct = default);
}
