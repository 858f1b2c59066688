/*
 * Data-protection actions: a JSON export (patient id optional), plus anonymising or erasing a
 * patient with a stated reason.
 */
namespace PelviTro.Application.Abstractions;

public interface IGdprService
{
    Task<string> ExportJsonAsync(Guid? patientId, CancellationToken ct = default);
    Task AnonymizeAsync(Guid patientId, string reason, CancellationToken ct = default);
    Task EraseAsync(Guid patientId, string reason, CancellationToken ct = default);
}
