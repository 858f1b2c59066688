using Microsoft.EntityFrameworkCore;
using PelviTro.Domain.Patients;
using PelviTro.Domain.Prescriptions;
using PelviTro.Application.Abstractions;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Receta mjeku — ruajtja e recetave, kontrolli i alergjive dhe i ndërveprimeve mes barnave.
///
/// Kur gjendet një konflikt dhe nuk është dhënë arsye, <b>receta nuk ruhet</b>: hidhet
/// (<see cref="AllergyConflictException"/> · <see cref="MedicationInteractionException"/>), me barnat në konflikt.
/// Vetëm kur mjeku jep një arsye të shkruar, receta ruhet <b>dhe</b> vendimi regjistrohet në auditim.
/// Roja është një pengesë, jo një rekomandim.
/// </summary>
public sealed class EfPrescriptionService : IPrescriptionService
{
    /// <summary>
    /// Audit writer is optional; when null, saves still happen but overrides and rule changes leave
    /// no audit record.
    /// </summary>
    private readonly PelviTroDbContext _db;
    private readonly IAuditWriter? _audit;
    public EfPrescriptionService(PelviTroDbContext db, IAuditWriter? audit = null) { _db = db; _audit = audit; }

    public async Task<IReadOnlyList<AllergyConflict>> CheckAllergiesAsync(Guid patientId, IReadOnlyList<string> drugNames, CancellationToken ct = default)
    {
        var patient = await _db.Patients.AsNoTracking().FirstOrDefaultAsync(p => p.Id == patientId, ct);
        // An unknown patient id yields a null patient here, so this advisory check reports no
        // conflicts instead of throwing.
        return ToConflicts(AllergyMatch.Find(patient?.Allergies, drugNames));
    }

    public async Task<Guid> CreateAsync(CreatePrescriptionInput input, CancellationToken ct = default)
    {
        // Tracked load, unlike the advisory check; a missing patient must stop the save.
        var patient = await _db.Patients.FirstOrDefaultAsync(p => p.Id == input.PatientId, ct)
            ?? throw new InvalidOperationException("Patient not found in the current clinic scope.");

        // Lines with blank drug names are dropped before anything else, so they neither count
        // toward the one-drug minimum nor get checked or saved.
        var lines = (input.Lines ?? Array.Empty<PrescriptionLine>()).Where(l => !string.IsNullOrWhiteSpace(l.DrugName)).ToList();
        if (lines.Count == 0) throw new InvalidOperationException("A prescription needs at least one drug.");

        var drugNames = lines.Select(l => l.DrugName).ToList();
        var overrideReason = string.IsNullOrWhiteSpace(input.AllergyOverrideReason) ? null : input.AllergyOverrideReason.Trim();

        // 1) Alergjitë — pa arsye të shkruar, një konflikt e ndalon ruajtjen.
        var conflicts = ToConflicts(AllergyMatch.Find(patient.Allergies, drugNames));
        // A single written reason covers both allergy and interaction conflicts; whitespace-only
        // reasons were turned into null above, so they never unlock the save.
        if (conflicts.Count > 0 && overrideReason is null)
            throw new AllergyConflictException(conflicts);

        // 2) Ndërveprimet mes barnave — e njëjta rojë, ndaj barnave që pacienti merr tashmë sipas historisë mjekësore.
        var takingNow = await _db.MedicalHistories.AsNoTracking()
            .Where(h => h.PatientId == input.PatientId)
            .SelectMany(h => h.Medications.Select(m => m.Name))
            .ToListAsync(ct);
        // Current medications are pulled from every medical-history entry of the patient, so the
        // list can hold duplicates.
        var interactions = MedicationInteractions.Find(drugNames, takingNow)
            .Select(i => new MedicationConflict(i.Drug, i.ExistingMedication, i.Detail)).ToList();
        // Runs only after the allergy guard, so with no reason an allergy conflict is reported
        // first and interactions are not shown.
        if (interactions.Count > 0 && overrideReason is null)
            throw new MedicationInteractionException(interactions);

        var rx = new Prescription
        {
            PatientId = input.PatientId, VisitId = input.VisitId,
            PrescriberName = string.IsNullOrWhiteSpace(input.PrescriberName) ? "—" : input.PrescriberName.Trim(),
            IssuedOn = input.IssuedOn,
            Diagnosis = Trim(input.Diagnosis), Notes = Trim(input.Notes),
            // Arsyeja ruhet vetëm kur ka pasur një konflikt për t'u anashkaluar.
            AllergyOverrideReason = (conflicts.Count > 0 || interactions.Count > 0) ? overrideReason : null,
            Status = PrescriptionStatus.Issued,
            Items = lines.Select((l, idx) => new PrescriptionItem
            {
                LineNo = idx, DrugName = l.DrugName.Trim(), Dosage = Trim(l.Dosage), Frequency = Trim(l.Frequency),
                Duration = Trim(l.Duration), Quantity = l.Quantity, Instructions = Trim(l.Instructions),
            }).ToList(),
        };
        // Items get LineNo 0, 1, 2 in the order of the filtered lines, so a skipped blank line
        // leaves no gap.
        _db.Prescriptions.Add(rx);
        // Audit runs after this save so rx.Id is the stored key; an audit failure leaves the
        // prescription already saved.
        await _db.SaveChangesAsync(ct);

        // Çdo anashkalim i rojës regjistrohet në auditim, me barnat dhe arsyen.
        if (overrideReason is not null && _audit is not null)
        {
            // Each conflict kind gets its own audit entry, so a prescription overriding both
            // writes two records with the same reason.
            if (conflicts.Count > 0)
            {
                // Distinct keeps a drug listed once even when it matches several allergies.
                var drugs = string.Join(", ", conflicts.Select(c => c.DrugName).Distinct());
                await _audit.WriteAsync("prescription.allergy.override", "Prescription", rx.Id.ToString(),
                    $"Prescribed {drugs} despite documented allergy for {patient.FullName}. Reason: {overrideReason}", ct);
            }
            if (interactions.Count > 0)
            {
                var drugs = string.Join(", ", interactions.Select(c => c.DrugName).Distinct());
                await _audit.WriteAsync("prescription.interaction.override", "Prescription", rx.Id.ToString(),
                    $"Prescribed {drugs} despite drug interaction for {patient.FullName}. Reason: {overrideReason}", ct);
            }
        }
        return rx.Id;
    }

    /// <summary>
    /// Kontroll këshillues, pa hedhje — kthen ndërveprimet e barnave që po jepen me barnat që pacienti merr tashmë,
    /// që mjeku t'i shohë para se të ruajë recetën.
    /// </summary>
    public async Task<IReadOnlyList<MedicationConflict>> CheckInteractionsAsync(Guid patientId, IReadOnlyList<string> drugNames, CancellationToken ct = default)
    {
        var takingNow = await _db.MedicalHistories.AsNoTracking().Where(h => h.PatientId == patientId)
            .SelectMany(h => h.Medications.Select(m => m.Name)).ToListAsync(ct);
        // Same lookup as the guarded save, but results are only returned, never thrown.
        return MedicationInteractions.Find(drugNames, takingNow)
            .Select(i => new MedicationConflict(i.Drug, i.ExistingMedication, i.Detail)).ToList();
    }

    private static IReadOnlyList<AllergyConflict> ToConflicts(IReadOnlyList<(string Drug, string Allergy)> hits) =>
        hits.Select(h => new AllergyConflict(h.Drug, h.Allergy)).ToList();

    private static string? Trim(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
