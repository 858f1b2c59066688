using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

// Open (not-yet-invoiced) visit drafts per patient.
public interface IVisitDraftService
{
    // The open draft, or null when none.
    Task<VisitDraftData?> GetOpenAsync(Guid patientId, CancellationToken ct = default);

    // Save the patient's open draft.
    Task SaveAsync(Guid patientId, VisitDraftData data, CancellationToken ct = default);

    // The open draft's Id.
    Task<Guid> EnsureOpenAsync(Guid patientId, Guid? appointmentId = null, Guid? locationId = null, CancellationToken ct = default);

    // Close the draft, pointing it at the created invoice.
    Task CompleteAsync(Guid patientId, Guid invoiceId, CancellationToken ct = default);

    // Reopen the patient's most recent completed encounter.
    Task<string> ReopenAsync(Guid patientId, CancellationToken ct = default);

    // Completed encounters for a patient.
    Task<IReadOnlyList<VisitEncounter>> ListCompletedAsync(Guid patientId, CancellationToken ct = default);
}
