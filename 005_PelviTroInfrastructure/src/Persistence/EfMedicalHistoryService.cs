/*
 * Reads and upserts one medical-history row per patient, keyed by PatientId, together with its
 * medication list. GetAsync loads the row untracked with its medications and maps it to the
 * contract through ToData. SaveAsync either creates the row or updates it in place, removes its
 * existing medications and re-adds those from the input, saves once, and then writes an audit
 * entry when an audit writer is supplied.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Common;
using PelviTro.Domain.Patients;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>EF-backed read/write of a patient's structured medical history.</summary>
public sealed class EfMedicalHistoryService : IMedicalHistoryService
{
    private readonly PelviTroDbContext _db;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Optional; when null, saves go through without any audit entry.
    /// </summary>
    private readonly IAuditWriter? _audit;

    public EfMedicalHistoryService(PelviTroDbContext db, TimeProvider clock, IAuditWriter? audit = null)
    {
        _db = db;
        _clock = clock;
        _audit = audit;
    }

    public async Task<MedicalHistoryData?> GetAsync(Guid patientId, CancellationToken ct = default)
    {
        var row = await _db.MedicalHistories.AsNoTracking()
            .Include(h => h.Medications)
            .FirstOrDefaultAsync(h => h.PatientId == patientId, ct);
        // A patient with no recorded history yields null rather than an empty record.
        return row is null ? null : ToData(row);
    }

    public async Task SaveAsync(MedicalHistoryData input, string reviewedBy, CancellationToken ct = default)
    {
        var row = await _db.MedicalHistories.FirstOrDefaultAsync(h => h.PatientId == input.PatientId, ct);
        // Captured before the row is created, so the audit action and wording can tell a first
        // recording from a later review.
        var isNew = row is null;
        if (row is null)
        {
            row = new MedicalHistory { PatientId = input.PatientId };
            _db.MedicalHistories.Add(row);
        }
        else
        {
            // Replace the medication list wholesale.
            var old = await _db.PatientMedications.Where(m => m.MedicalHistoryId == row.Id).ToListAsync(ct);
            _db.HardRemoveRange(old);
        }

        // The contract carries plain integers; these casts map them onto the enums with no range
        // check.
        row.Conditions = (MedicalConditions)input.Conditions;
        row.Smoking = (SmokingStatus)input.Smoking;
        row.Asa = (AsaClass)input.Asa;
        row.Notes = string.IsNullOrWhiteSpace(input.Notes) ? null : input.Notes.Trim();
        row.RecordedAt = _clock.GetUtcNow();
        // A blank reviewer is stored as a dash rather than null or empty.
        row.ReviewedBy = string.IsNullOrWhiteSpace(reviewedBy) ? "—" : reviewedBy.Trim();

        foreach (var m in input.Medications ?? Array.Empty<PatientMedicationData>())
        {
            // Entries with a blank name are dropped, so an input list made only of blank names
            // leaves the history with no medications.
            if (string.IsNullOrWhiteSpace(m.Name)) continue;
            _db.PatientMedications.Add(new PatientMedication
            {
                MedicalHistoryId = row.Id,
                Name = m.Name.Trim(),
                Dose = string.IsNullOrWhiteSpace(m.Dose) ? null : m.Dose.Trim(),
                Note = string.IsNullOrWhiteSpace(m.Note) ? null : m.Note.Trim(),
            });
        }

        // The row, the removals and the new medications are all saved in this one call, and the
        // audit write happens only after it succeeds.
        await _db.SaveChangesAsync(ct);
        // Disease + medications are safety-critical.
        if (_audit is not null)
        {
            await _audit.WriteAsync(
                isNew ? "medicalhistory.record" : "medicalhistory.update",
                nameof(MedicalHistory), row.Id.ToString(),
                $"Medical history {(isNew ? "recorded" : "reviewed")} (conditions={(int)row.Conditions}, meds={row.Medications.Count}).", ct);
        }
    }

    private static MedicalHistoryData ToData(MedicalHistory row) => new(
        PatientId: row.PatientId,
        Conditions: (int)row.Conditions,
        Smoking: (int)row.Smoking,
        Asa: (int)row.Asa,
        Notes: row.Notes,
        Medications: row.Medications
            .Select(m => new PatientMedicationData(m.Name, m.Dose, m.Note)).ToList(),
        RecordedAt: row.RecordedAt,
        ReviewedBy: row.ReviewedBy);
}
