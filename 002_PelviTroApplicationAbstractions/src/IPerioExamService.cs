using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

// Persists the full periodontal chart as one JSON snapshot per exam.
public interface IPerioExamService
{
    // Save a new exam for the patient.
    Task SaveAsync(Guid patientId, string payloadJson, Guid? visitDraftId, CancellationToken ct = default);
    // Most recent exam for the patient, or null.
    Task<PerioExamData?> GetLatestAsync(Guid patientId, CancellationToken ct = default);
    // A specific exam.
    Task<PerioExamData?> GetAsync(Guid examId, CancellationToken ct = default);
    // Exam history (for the patient history view).
    Task<IReadOnlyList<PerioExamHistoryItem>> HistoryAsync(Guid patientId, CancellationToken ct = default);
}
