using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Merges a duplicate patient into the one kept: every clinic-owned row that names the duplicate
/// is re-pointed at the survivor, then the duplicate is tombstoned, all in one save.
/// </summary>
public sealed class EfPatientMergeService(PelviTroDbContext db) : IPatientMergeService
{
    public async Task MergeAsync(Guid keepId, Guid duplicateId, CancellationToken ct = default)
    {
        if (keepId == duplicateId) throw new InvalidOperationException("A patient can't be merged into itself.");
        var keep = await db.Patients.FirstOrDefaultAsync(p => p.Id == keepId, ct)
            ?? throw new InvalidOperationException("The patient to keep was not found.");
        var dup = await db.Patients.FirstOrDefaultAsync(p => p.Id == duplicateId, ct)
            ?? throw new InvalidOperationException("The duplicate patient was not found.");

        foreach (var x in await db.Appointments.Where(x => x.PatientId == duplicateId).ToListAsync(ct)) x.PatientId = keepId;
        foreach (var x in await db.ChartEntries.Where(x => x.PatientId == duplicateId).ToListAsync(ct)) x.PatientId = keepId;
        foreach (var x in await db.VisitDrafts.Where(x => x.PatientId == duplicateId).ToListAsync(ct)) x.PatientId = keepId;
        foreach (var x in await db.PerioExams.Where(x => x.PatientId == duplicateId).ToListAsync(ct)) x.PatientId = keepId;
        foreach (var x in await db.PatientFiles.Where(x => x.PatientId == duplicateId).ToListAsync(ct)) x.PatientId = keepId;
        foreach (var x in await db.LabCases.Where(x => x.PatientId == duplicateId).ToListAsync(ct)) x.PatientId = keepId;
        foreach (var x in await db.Invoices.Where(x => x.PatientId == duplicateId).ToListAsync(ct)) x.PatientId = keepId;
        foreach (var x in await db.Prescriptions.Where(x => x.PatientId == duplicateId).ToListAsync(ct)) x.PatientId = keepId;
        foreach (var x in await db.PatientRecalls.Where(x => x.PatientId == duplicateId).ToListAsync(ct)) x.PatientId = keepId;
        foreach (var x in await db.SentMessages.Where(x => x.PatientId == duplicateId).ToListAsync(ct)) x.PatientId = keepId;
        foreach (var x in await db.Waitlist.Where(x => x.PatientId == duplicateId).ToListAsync(ct)) x.PatientId = keepId;
        foreach (var x in await db.StockMovements.Where(x => x.PatientId == duplicateId).ToListAsync(ct)) x.PatientId = keepId;
        foreach (var x in await db.Patients.Where(x => x.GuardianPatientId == duplicateId).ToListAsync(ct))
            x.GuardianPatientId = x.Id == keepId ? null : keepId;

        // Opt-ins are unique per (patient, channel): the survivor's own choice wins.
        var keepChannels = await db.OptInStates.Where(o => o.PatientId == keepId).Select(o => o.Channel).ToListAsync(ct);
        foreach (var x in await db.OptInStates.Where(x => x.PatientId == duplicateId).ToListAsync(ct))
            if (!keepChannels.Contains(x.Channel)) x.PatientId = keepId;

        // One medical history per patient: the duplicate's moves over whole when the survivor has
        // none, otherwise its medications join the survivor's history.
        var dupHistory = await db.MedicalHistories.FirstOrDefaultAsync(h => h.PatientId == duplicateId, ct);
        if (dupHistory is not null)
        {
            var keepHistory = await db.MedicalHistories.FirstOrDefaultAsync(h => h.PatientId == keepId, ct);
            if (keepHistory is null) dupHistory.PatientId = keepId;
            else
                foreach (var m in await db.PatientMedications.Where(m => m.MedicalHistoryId == dupHistory.Id).ToListAsync(ct))
                    m.MedicalHistoryId = keepHistory.Id;
        }

        // The visits moved over, so the survivor's last visit is the later of the two.
        if (keep.LastVisit is null || dup.LastVisit > keep.LastVisit) keep.LastVisit = dup.LastVisit;

        db.Patients.Remove(dup);
        await db.SaveChangesAsync(ct);
    }
}
