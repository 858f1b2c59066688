/*
 * Stores tooth-chart entries by appending them, and reads back the entries recorded for one
 * patient.
 */
using PelviTro.Domain.Charting;

namespace PelviTro.Application.Abstractions;

public interface IChartRepository
{
    Task AppendAsync(ToothChartEntry entry, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ToothChartEntry>> GetForPatientAsync(Guid patientId, CancellationToken cancellationToken = default);
}
