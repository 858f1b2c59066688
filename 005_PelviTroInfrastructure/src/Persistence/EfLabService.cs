/*
 * Runs lab cases through a status workflow, taking the transition rules from LabWorkflow and
 * persisting each change with one SaveChangesAsync per call. Each operation except create loads
 * the case by id with FirstAsync, which throws when no case matches. It then changes the status,
 * SentAt or cost, saves, and returns the same projection through ToResult. Create, advance and
 * move also write an audit entry after the save, when an audit writer was injected. SentAt comes
 * from the injected TimeProvider whenever a case reaches Sent.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Lab;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Lab-case workflow service: create, advance along the kanban, cost, cancel. The advance/move rules
/// live in <see cref="LabWorkflow"/> (pure domain); this service persists the result.
/// </summary>
public sealed class EfLabService : ILabService
{
    private readonly PelviTroDbContext _db;
    private readonly TimeProvider _clock;
    private readonly IAuditWriter? _audit;

    public EfLabService(PelviTroDbContext db, TimeProvider clock, IAuditWriter? audit = null)
    {
        _db = db;
        _clock = clock;
        _audit = audit;
    }

    public async Task<LabCaseResult> CreateAsync(
        Guid patientId, string description, string? vendor = null, CancellationToken cancellationToken = default)
    {
        var labCase = new LabCase
        {
            PatientId = patientId,
            Description = description,
            Vendor = vendor,
            Status = LabCaseStatus.Draft,
        };
        _db.LabCases.Add(labCase);
        // The audit entry is written only after this save completes, so a failed save leaves no
        // audit record.
        await _db.SaveChangesAsync(cancellationToken);
        if (_audit is not null)
            await _audit.WriteAsync("lab.created", nameof(LabCase), labCase.Id.ToString(),
                $"Rast i ri laboratori: {description}" + (vendor is null ? "" : $" ({vendor})"), cancellationToken);
        return ToResult(labCase);
    }

    public async Task<LabCaseResult> AdvanceAsync(Guid caseId, CancellationToken cancellationToken = default)
    {
        var labCase = await _db.LabCases.FirstAsync(c => c.Id == caseId, cancellationToken);
        // A null from LabWorkflow.Next marks a terminal status; the null-coalescing throw stops
        // the call before any change is saved.
        var next = LabWorkflow.Next(labCase.Status)
            ?? throw new InvalidOperationException(
                $"Lab case {caseId} is in terminal status {labCase.Status} and cannot be advanced.");

        labCase.Status = next;
        // Advancing into Sent overwrites SentAt every time, unlike MoveToStatusAsync, which stamps
        // it only while it is still null.
        if (next == LabCaseStatus.Sent)
        {
            labCase.SentAt = _clock.GetUtcNow();
        }

        await _db.SaveChangesAsync(cancellationToken);
        if (_audit is not null)
            await _audit.WriteAsync("lab.advanced", nameof(LabCase), labCase.Id.ToString(),
                $"Rasti i laboratorit kaloi në {next}", cancellationToken);
        return ToResult(labCase);
    }

    public async Task<LabCaseResult> MoveToStatusAsync(
        Guid caseId, LabCaseStatus target, CancellationToken cancellationToken = default)
    {
        var labCase = await _db.LabCases.FirstAsync(c => c.Id == caseId, cancellationToken);
        // Returning early skips both the save and the audit write, so repeated drops of a card add
        // nothing to the audit trail.
        if (labCase.Status == target || !LabWorkflow.CanMoveTo(labCase.Status, target))
            return ToResult(labCase);     // no-op move or illegal transition — the kanban refire stays idempotent

        labCase.Status = target;
        // Stamp SentAt when the case first reaches Sent — keeps the «dërguar» timestamp meaningful under drag-and-drop.
        if (target == LabCaseStatus.Sent && labCase.SentAt is null)
        {
            labCase.SentAt = _clock.GetUtcNow();
        }

        await _db.SaveChangesAsync(cancellationToken);
        if (_audit is not null)
            await _audit.WriteAsync("lab.moved", nameof(LabCase), labCase.Id.ToString(),
                $"Rasti i laboratorit u zhvendos në {target}", cancellationToken);
        return ToResult(labCase);
    }

    public async Task<LabCaseResult> SetCostAsync(
        Guid caseId, decimal cost, CancellationToken cancellationToken = default)
    {
        var labCase = await _db.LabCases.FirstAsync(c => c.Id == caseId, cancellationToken);
        // Rounds half away from zero to cents: 12.345 becomes 12.35 and -12.345 becomes -12.35.
        labCase.Cost = Math.Round(cost, 2, MidpointRounding.AwayFromZero);
        await _db.SaveChangesAsync(cancellationToken);
        return ToResult(labCase);
    }

    public async Task<LabCaseResult> CancelAsync(Guid caseId, CancellationToken cancellationToken = default)
    {
        var labCase = await _db.LabCases.FirstAsync(c => c.Id == caseId, cancellationToken);
        // Sets Cancelled from any current status without consulting LabWorkflow, so cancelling an
        // already cancelled case saves again without an error.
        labCase.Status = LabCaseStatus.Cancelled;
        await _db.SaveChangesAsync(cancellationToken);
        return ToResult(labCase);
    }

    /// <summary>
    /// Projects only id, status, cost and SentAt; the description, vendor and patient are not
    /// returned.
    /// </summary>
    private static LabCaseResult ToResult(LabCase c) => new(c.Id, c.Status, c.Cost, c.SentAt);
}
