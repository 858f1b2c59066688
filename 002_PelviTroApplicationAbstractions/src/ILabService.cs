/*
 * Contract for lab cases: creating one for a patient with an optional vendor, moving it through
 * LabCaseStatus values, setting its cost and cancelling it.
 */
using PelviTro.Domain.Lab;

namespace PelviTro.Application.Abstractions;

// Methods return `LabCaseResult` — `Ok` OR a Dutch `Error` — rather than throw .
public interface ILabService
{
    Task<LabCaseResult> CreateAsync(Guid patientId, string description, string? vendor = null, CancellationToken cancellationToken = default);
    Task<LabCaseResult> AdvanceAsync(Guid caseId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Moves straight to a chosen status, whereas AdvanceAsync takes no target.
    /// </summary>
    Task<LabCaseResult> MoveToStatusAsync(Guid caseId, LabCaseStatus target, CancellationToken cancellationToken = default);
    Task<LabCaseResult> SetCostAsync(Guid caseId, decimal cost, CancellationToken cancellationToken = default);
    Task<LabCaseResult> CancelAsync(Guid caseId, CancellationToken cancellationToken = default);
}
