namespace PelviTro.Infrastructure.Persistence;

using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Lab;
using PelviTro.Domain.Recalls;
using PelviTro.Domain.Scheduling;

/// <summary>GDPR services: a patient can see (Art. 15) and take (Art. 20) the data the
/// clinic holds on them, and can demand erasure (Art. 17). Anonymisation keeps the clinical
/// record but strips its identity; erasure removes the clinical record while fiscal
/// documents are retained. None of this is reversible.</summary>
public sealed class EfGdprService : IGdprService
{
    private readonly PelviTroDbContext _db;
    private readonly IAuditWriter _audit;
    public EfGdprService(PelviTroDbContext db, IAuditWriter audit) { _db = db; _audit = audit; }

    /// <summary>Everything the clinic holds on one patient (or all patients when
    /// null), in a plain structure — Art. 15 access and Art. 20 portability share it.
    /// The export itself is audited.</summary>
    public async Task<string> ExportJsonAsync(Guid? patientId, CancellationToken ct = default)
    {
        // A null patientId matches every patient, so the export then covers the whole clinic and
        // the subject reads "all".
        var patients = await _db.Patients.AsNoTracking()
            .Where(p => patientId == null || p.Id == patientId).ToListAsync(ct);
        var ids = patients.Select(p => p.Id).ToHashSet();
        // Whole tables are loaded and then filtered in memory against the id set, so memory and
        // time grow with the clinic's total data, not with one patient's.
        var appointments = (await _db.Appointments.AsNoTracking().ToListAsync(ct))
            .Where(a => ids.Contains(a.PatientId));
        var chart = (await _db.ChartEntries.AsNoTracking().ToListAsync(ct))
            .Where(c => ids.Contains(c.PatientId));
        var prescriptions = (await _db.Prescriptions.AsNoTracking().Include(p => p.Items).ToListAsync(ct))
            .Where(p => ids.Contains(p.PatientId));
        // Invoices are materialised as a list because their ids drive the payment filter below;
        // payments carry no patient id and are reached only through their invoice.
        var invoices = (await _db.Invoices.AsNoTracking().Include(i => i.Lines).ToListAsync(ct))
            .Where(i => ids.Contains(i.PatientId)).ToList();
        var invoiceIds = invoices.Select(i => i.Id).ToHashSet();
        var payments = (await _db.Payments.AsNoTracking().ToListAsync(ct))
            .Where(p => invoiceIds.Contains(p.InvoiceId));

        // Enums are written as names rather than numbers so the export stays readable to the
        // patient without the code's enum definitions.
        var export = new
        {
            subject = patientId?.ToString() ?? "all",
            patients = patients.Select(p => new
            {
                p.Id, p.Code, p.FirstName, p.LastName, p.DateOfBirth, Gender = p.Gender.ToString(),
                p.Phone, p.Email, p.NationalId, p.Allergies, p.Notes, Status = p.Status.ToString(),
            }),
            appointments = appointments.Select(a => new
            {
                a.PatientId, a.Start, a.DurationMinutes, Status = a.Status.ToString(), a.Reason,
            }),
            chartEntries = chart.Select(c => new
            {
                c.PatientId, c.Fdi, Condition = c.Condition.ToString(), c.Surfaces, c.Sequence,
            }),
            prescriptions = prescriptions.Select(p => new
            {
                p.PatientId, p.IssuedOn, p.PrescriberName, p.Diagnosis,
                items = p.Items.Select(i => new { i.DrugName, i.Dosage, i.Frequency, i.Duration, i.Instructions }),
            }),
            invoices = invoices.Select(i => new
            {
                i.PatientId, i.Number, i.IssuedAt, i.Grand, Status = i.Status.ToString(),
                lines = i.Lines.Select(l => new { l.Description, l.Quantity, l.UnitPrice }),
            }),
            payments = payments.Select(p => new { p.InvoiceId, p.Amount, p.PaidAt }),
        };
        // With a patient id but no matching patient, the export is empty and the audit names the
        // raw id instead of a person.
        var subject = patientId.HasValue ? patients.FirstOrDefault()?.FullName ?? patientId.ToString() : "all patients";
        await _audit.WriteAsync("gdpr.export", "Patient", patientId?.ToString() ?? "all",
            $"GDPR data export (Art. 15/20) — {subject}", ct);
        // Serialisation happens after the audit write, so an export that fails while serialising
        // still leaves an audit entry.
        return JsonSerializer.Serialize(export, Json);
    }

    /// <summary>Anonymise (Art. 17): identity fields replaced with neutral values and the
    /// patient archived; the treatment record itself remains, minus every identifying
    /// attribute. Irreversible identity removal.</summary>
    public async Task AnonymizeAsync(Guid patientId, string reason, CancellationToken ct = default)
    {
        var p = await _db.Patients.FirstOrDefaultAsync(x => x.Id == patientId, ct)
            ?? throw new InvalidOperationException("Unknown patient.");
        // Phone is set to an empty string while the other fields become null, presumably because
        // Phone does not accept null.
        p.FirstName = "Pacient"; p.LastName = "Anonimizuar";
        p.Phone = ""; p.Email = null; p.NationalId = null; p.Allergies = null; p.Notes = null;
        p.DateOfBirth = null; p.Status = Domain.Patients.PatientStatus.Archived;
        // The search key is rebuilt so the old name can no longer be found through search after
        // the identity change.
        p.RefreshSearchKey();
        await _db.SaveChangesAsync(ct);
        // The audit runs only after the save succeeds; if the save throws, nothing is audited and
        // no change is stored.
        await _audit.WriteAsync("gdpr.anonymize", "Patient", patientId.ToString(),
            $"Anonymized patient (GDPR Art. 17) — {reason}", ct);
    }

    /// <summary>Erase (Art. 17): treatment chart, prescriptions, appointments, recalls,
    /// lab cases and waitlist entries are removed for real and the identity fields are
    /// blanked; invoices and payments are left untouched.</summary>
    public async Task EraseAsync(Guid patientId, string reason, CancellationToken ct = default)
    {
        var p = await _db.Patients.FirstOrDefaultAsync(x => x.Id == patientId, ct)
            ?? throw new InvalidOperationException("Unknown patient.");
        // The removals are only queued here; they take effect in the single SaveChangesAsync
        // below, together with the identity blanking.
        _db.HardRemoveRange(_db.ChartEntries.Where(c => c.PatientId == patientId));
        _db.HardRemoveRange(_db.Prescriptions.Where(x => x.PatientId == patientId));
        _db.HardRemoveRange(_db.Appointments.Where(a => a.PatientId == patientId));
        _db.HardRemoveRange(_db.PatientRecalls.Where(r => r.PatientId == patientId));
        _db.HardRemoveRange(_db.LabCases.Where(l => l.PatientId == patientId));
        _db.HardRemoveRange(_db.Waitlist.Where(w => w.PatientId == patientId));
        // The patient row itself is kept because the retained invoices still reference it by
        // PatientId.
        p.FirstName = "Pacient"; p.LastName = "Fshirë";
        p.Phone = ""; p.Email = null; p.NationalId = null; p.Allergies = null; p.Notes = null;
        p.DateOfBirth = null; p.Status = Domain.Patients.PatientStatus.Archived;
        p.RefreshSearchKey();
        await _db.SaveChangesAsync(ct);
        await _audit.WriteAsync("gdpr.erase", "Patient", patientId.ToString(),
            $"Erased clinical record (GDPR Art. 17; fiscal documents retained) — {reason}", ct);
    }

    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { WriteIndented = true };
}
