/*
 * Stores periodontal exams for a patient and reads them back as PerioExamData records. SaveAsync
 * always adds a row stamped with the injected clock's UTC time, then writes an audit entry if an
 * audit writer was supplied. GetLatestAsync and HistoryAsync load all of a patient's exams and
 * sort them newest first in memory. GetAsync looks an exam up by its id, and Map builds the
 * returned data from a row.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Clinical;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// EF Core implementation of <see cref="IPerioExamService"/>. Persisting a periodontal exam
/// writes an audit entry. Each exam is a NEW record; none are overwritten.
/// </summary>
public sealed class EfPerioExamService : IPerioExamService
{
    private readonly PelviTroDbContext _db;
    private readonly TimeProvider _clock;
    private readonly IAuditWriter? _audit;

    public EfPerioExamService(PelviTroDbContext db, TimeProvider clock, IAuditWriter? audit = null) { _db = db; _clock = clock; _audit = audit; }

    public async Task SaveAsync(Guid patientId, string payloadJson, Guid? visitDraftId, CancellationToken ct = default)
    {
        // A null payload is stored as an empty string, and RecordedAt comes from the injected
        // TimeProvider, not the system clock.
        var exam = new PerioExam
        {
            PatientId = patientId,
            RecordedAt = _clock.GetUtcNow(),
            VisitDraftId = visitDraftId,
            Payload = payloadJson ?? string.Empty,
        };
        _db.PerioExams.Add(exam);
        await _db.SaveChangesAsync(ct);
        // The audit entry is written only after SaveChangesAsync returns, so a failed save leaves
        // no audit record.
        if (_audit is not null)
            await _audit.WriteAsync("perio.recorded", nameof(PerioExam), exam.Id.ToString(), "Ekzaminimi periodontal u regjistrua", ct);
    }

    public async Task<PerioExamData?> GetLatestAsync(Guid patientId, CancellationToken ct = default)
    {
        // Only the patient filter runs in the database; ordering by RecordedAt happens in memory
        // after every matching row is loaded. Among rows with equal timestamps, the first one
        // loaded is returned.
        var row = (await _db.PerioExams.AsNoTracking()
                .Where(e => e.PatientId == patientId).ToListAsync(ct))
            .OrderByDescending(e => e.RecordedAt).FirstOrDefault();
        return row is null ? null : Map(row);
    }

    public async Task<PerioExamData?> GetAsync(Guid examId, CancellationToken ct = default)
    {
        // Returns null when no exam has this id.
        var row = await _db.PerioExams.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == examId, ct);
        return row is null ? null : Map(row);
    }

    public async Task<IReadOnlyList<PerioExamHistoryItem>> HistoryAsync(Guid patientId, CancellationToken ct = default)
        => (await _db.PerioExams.AsNoTracking()
                .Where(e => e.PatientId == patientId).ToListAsync(ct))
           .OrderByDescending(e => e.RecordedAt)
           .Select(e => new PerioExamHistoryItem(e.Id, e.RecordedAt)).ToList();

    private static PerioExamData Map(PerioExam e) =>
        new(e.Id, e.RecordedAt, e.VisitDraftId, e.Payload);
}
