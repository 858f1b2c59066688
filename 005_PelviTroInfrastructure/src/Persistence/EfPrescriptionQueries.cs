/*
 * Read-only prescription lookups that map EF Core entities to list and detail contracts. Queries
 * run without change tracking and load each prescription's items; the list methods also load every
 * patient into an Id-keyed dictionary, so names and codes are joined in memory. Sorting and the
 * take limit are applied after loading, newest issue date first with Id as tie-breaker. A missing
 * patient shows "—" rather than failing.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Patients;
using PelviTro.Domain.Prescriptions;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>EF Core implementation of <see cref="IPrescriptionQueries"/>.</summary>
public sealed class EfPrescriptionQueries : IPrescriptionQueries
{
    private readonly PelviTroDbContext _db;

    public EfPrescriptionQueries(PelviTroDbContext db) => _db = db;

    public async Task<IReadOnlyList<PrescriptionListItem>> RecentAsync(int take = 100, CancellationToken ct = default)
    {
        // Every prescription is read before ordering and trimming, so the take limit does not
        // reduce what is fetched; a take of zero or less gives an empty list.
        var rxs = await _db.Prescriptions.AsNoTracking().Include(p => p.Items).ToListAsync(ct);
        var byId = await PatientsById(ct);
        return rxs.OrderByDescending(r => r.IssuedOn).ThenByDescending(r => r.Id)
                  .Take(take)
                  .Select(r => ToListItem(r, byId)).ToList();
    }

    public async Task<IReadOnlyList<PrescriptionListItem>> ForPatientAsync(Guid patientId, CancellationToken ct = default)
    {
        // Only the patient filter runs in the database; ordering happens in memory and the result
        // has no size cap.
        var rxs = await _db.Prescriptions.AsNoTracking().Include(p => p.Items)
            .Where(p => p.PatientId == patientId).ToListAsync(ct);
        var byId = await PatientsById(ct);
        return rxs.OrderByDescending(r => r.IssuedOn).ThenByDescending(r => r.Id)
                  .Select(r => ToListItem(r, byId)).ToList();
    }

    public async Task<PrescriptionDetail?> GetAsync(Guid id, CancellationToken ct = default)
    {
        var r = await _db.Prescriptions.AsNoTracking().Include(p => p.Items)
            .FirstOrDefaultAsync(p => p.Id == id, ct);
        if (r is null) return null;

        // The patient is fetched separately; if absent, allergies come back null and name and code
        // become "—".
        var pt = await _db.Patients.AsNoTracking().FirstOrDefaultAsync(p => p.Id == r.PatientId, ct);

        // Status is passed as its integer value and lines follow LineNo order.
        return new PrescriptionDetail(
            r.Id, r.PatientId, pt?.FullName ?? "—", pt?.Code ?? "—", pt?.Allergies,
            r.PrescriberName, r.IssuedOn, r.Diagnosis, r.Notes, r.AllergyOverrideReason,
            (int)r.Status,
            r.Items.OrderBy(i => i.LineNo).Select(ToLine).ToList());
    }

    private async Task<Dictionary<Guid, Patient>> PatientsById(CancellationToken ct)
        => (await _db.Patients.AsNoTracking().ToListAsync(ct)).ToDictionary(p => p.Id);

    private static PrescriptionListItem ToListItem(Prescription r, IReadOnlyDictionary<Guid, Patient> byId)
    {
        byId.TryGetValue(r.PatientId, out var pt);
        var items = r.Items.OrderBy(i => i.LineNo).ToList();
        var first = items.FirstOrDefault();
        // With three items whose first drug is "X" this gives "X  +2", one item gives just "X",
        // and no items give "—".
        var drugs = first is null ? "—" : first.DrugName + (items.Count > 1 ? $"  +{items.Count - 1}" : string.Empty);
        return new PrescriptionListItem(
            r.Id, r.PatientId, pt?.FullName ?? "—", pt?.Code ?? "—",
            r.PrescriberName, r.IssuedOn, items.Count, drugs,
            r.AllergyOverrideReason is not null, (int)r.Status, r.VisitId);
    }

    private static PrescriptionLine ToLine(PrescriptionItem i)
        => new(i.DrugName, i.Dosage, i.Frequency, i.Duration, i.Quantity, i.Instructions);
}
