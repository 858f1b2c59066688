/*
 * Reads and saves a patient's medical history; the read may return null, and saving records the
 * reviewer.
 */
using PelviTro.Shared.Contracts;
namespace PelviTro.Application.Abstractions;

public interface IMedicalHistoryService
{
    Task<MedicalHistoryData?> GetAsync(Guid patientId, CancellationToken ct = default);
    Task SaveAsync(MedicalHistoryData input, string reviewedBy, CancellationToken ct = default);
}
