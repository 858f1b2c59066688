using PelviTro.Shared.Contracts;
using PelviTro.Domain.Clinical;

namespace PelviTro.Application.Abstractions;

// The patient's document archive: attach, list, and link a file to an FDI tooth.
public interface IPatientFileService
{
    // Every file attached to the patient.
    Task<IReadOnlyList<PatientFileItem>> ListAsync(Guid patientId, CancellationToken ct = default);

    // Files linked to a single FDI tooth.
    Task<IReadOnlyList<PatientFileItem>> ListByToothAsync(Guid patientId, string fdi, CancellationToken ct = default);

    // Store the file and record the archive row (link included). Returns the new file id.
    Task<Guid> AttachAsync(Guid patientId, string fileName, byte[] bytes,
        Guid? visitId = null, string? fdi = null, PatientFileKind? kind = null,
        CancellationToken ct = default);

    // Set/clear the FDI tooth and kind on an existing file.
    Task UpdateLinkAsync(Guid fileId, string? fdi, PatientFileKind kind, CancellationToken ct = default);

    // Persist the X-ray annotation JSON for the file.
    Task SaveAnnotationsAsync(Guid fileId, string? annotationsJson, CancellationToken ct = default);
}
