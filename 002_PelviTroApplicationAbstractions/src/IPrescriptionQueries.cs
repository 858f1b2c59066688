/*
 * Reads prescriptions as the most recent ones, those for one patient, or a single detail.
 */
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

public interface IPrescriptionQueries
{
    Task<IReadOnlyList<PrescriptionListItem>> RecentAsync(int take = 100, CancellationToken ct = default);
    Task<IReadOnlyList<PrescriptionListItem>> ForPatientAsync(Guid patientId, CancellationToken ct = default);
    /// <summary>
    /// The detail is nullable, so callers must handle a missing prescription.
    /// </summary>
    Task<PrescriptionDetail?> GetAsync(Guid id, CancellationToken ct = default);
}
