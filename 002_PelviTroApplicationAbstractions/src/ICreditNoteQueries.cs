using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

/// <summary>
/// Reads credit-note receipts and a patient's credit activity.
/// </summary>
public interface ICreditNoteQueries
{
    /// <summary>Credit-note receipt data, or null if it doesn't exist in the caller's clinic.</summary>
    Task<CreditNoteReceiptData?> GetReceiptAsync(Guid creditNoteId, CancellationToken ct = default);

    /// <summary>The patient's credit notes (newest-first, with doc-references) + refunds — the Stornos tab.</summary>
    Task<CreditActivity> ForPatientAsync(Guid patientId, CancellationToken ct = default);
}
