using PelviTro.Domain.Patients;
using PelviTro.Domain.Prescriptions;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Idempotent, realistic demo eprescriptions (only when the table is empty). Issued-on dates are seeded
/// RELATIVE to "now" and never before the 1st of the current month, so the current-month KPI, trend
/// and top-drugs stay non-empty regardless of the absolute date the demo runs on.
/// Depends on: <see cref="PatientSeed"/>.
/// </summary>
public static class PrescriptionSeed
{
    /// <summary>
    /// Creates up to four prescriptions. Each one is skipped if its patient is missing, and the
    /// table is left untouched if it already has rows.
    /// </summary>
    public static void Seed(PelviTroDbContext db)
    {
        if (db.Prescriptions.Any()) return;

        // Patients are loaded once, and every lookup below filters this list in memory.
        var patients = db.Patients.ToList();
        if (patients.Count == 0) return;

        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        // The 1st of the current month is the lower bound for every issued date, so all seeded
        // dates stay within this month.
        var monthStart = new DateOnly(today.Year, today.Month, 1);
        var prescriber = "Dr. Vjosa Bytyçi";          // Albanian demo persona
        var rxs = new List<Prescription>();

        // Vlora — irreversible pulpitis on 36 (3 days ago)
        var vlora = Patient("Vlora", patients);
        // Each prescription depends on its patient existing. A missing patient drops only that one
        // prescription.
        if (vlora is not null)
            rxs.Add(new Prescription
            {
                PatientId = vlora.Id, PrescriberName = prescriber, IssuedOn = Rel(3, today, monthStart),
                Diagnosis = "Pulpit i pakthyeshëm · dhëmbi 36",
                Items =
                {
                    new PrescriptionItem { DrugName = "Amoxicillin", Dosage = "500 mg", Frequency = "1 tabletë ×3/ditë", Duration = "7 ditë", Quantity = 21, Instructions = "Pas ngrënies" },
                    new PrescriptionItem { DrugName = "Ibuprofen",    Dosage = "400 mg", Frequency = "sipas nevojës", Duration = "maks. 3/ditë", Instructions = "Për dhimbje" },
                },
            });

        // Driton — post-extraction analgesia (6 days ago)
        var driton = Patient("Driton", patients);
        if (driton is not null)
            rxs.Add(new Prescription
            {
                PatientId = driton.Id, PrescriberName = prescriber, IssuedOn = Rel(6, today, monthStart),
                Diagnosis = "Post-ekstraksion · dhëmbi 46", Notes = "Shpëlarje me ujë të kripur pas 24 orësh.",
                Items =
                {
                    new PrescriptionItem { DrugName = "Paracetamol", Dosage = "1 g", Frequency = "×3/ditë", Duration = "5 ditë" },
                    new PrescriptionItem { DrugName = "Klorheksidinë 0.2%", Dosage = "shpëlarje", Frequency = "×2/ditë", Duration = "7 ditë", Instructions = "Mos gëlltit" },
                },
            });

        // Elira — pericoronitis on 38 (9 days ago)
        var elira = Patient("Elira", patients);
        if (elira is not null)
            rxs.Add(new Prescription
            {
                PatientId = elira.Id, PrescriberName = prescriber, IssuedOn = Rel(9, today, monthStart),
                Diagnosis = "Perikoronit · dhëmbi 38",
                Items =
                {
                    new PrescriptionItem { DrugName = "Metronidazole", Dosage = "400 mg", Frequency = "×3/ditë", Duration = "5 ditë", Quantity = 15, Instructions = "Pa alkool" },
                },
            });

        // Arta — amoxicillin despite her recorded penicillin allergy, with an override reason (12 days ago).
        var arta = Patient("Arta", patients);
        // Goes through the first patient with this first name. With duplicate names, which record
        // gets the prescription depends on row order.
        if (arta is not null)
            rxs.Add(new Prescription
            {
                PatientId = arta.Id, PrescriberName = prescriber, IssuedOn = Rel(12, today, monthStart),
                Diagnosis = "Abses periapikal · dhëmbi 26",
                AllergyOverrideReason = "Reaksion i lehtë historik (skuqje); përfitimi tejkalon rrezikun, pacientja u këshillua dhe pranoi.",
                Items =
                {
                    new PrescriptionItem { DrugName = "Amoxicillin", Dosage = "500 mg", Frequency = "1 tabletë ×3/ditë", Duration = "7 ditë", Quantity = 21, Instructions = "Ndalo nëse shfaqet urtikarie" },
                },
            });

        // Nothing to save when none of the target patients exist.
        if (rxs.Count == 0) return;

        // Child LineNo: 0..n-1 (reads ORDER BY LineNo).
        foreach (var rx in rxs)
            for (var i = 0; i < rx.Items.Count; i++) rx.Items[i].LineNo = i;

        // Items are saved through the prescriptions' Items collections in the same call.
        db.Prescriptions.AddRange(rxs);
        db.SaveChanges();
    }

    /// <summary>Patient by first name from the seeded roster, or null if not present — callers null-check.</summary>
    private static Patient? Patient(string first, List<Patient> all) => all.FirstOrDefault(p => p.FirstName == first);

    /// <summary>"<paramref name="daysAgo"/> days before today", floored at the 1st of the current month so the
    /// current-month KPI / trend / top-drugs are guaranteed non-empty.</summary>
    private static DateOnly Rel(int daysAgo, DateOnly today, DateOnly monthStart)
    {
        // For example, on the 5th, 12 days ago falls in the previous month, so it is clamped to
        // the 1st. Several prescriptions can share that date early in a month.
        var d = today.AddDays(-daysAgo);
        return d < monthStart ? monthStart : d;
    }
}
