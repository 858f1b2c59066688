using PelviTro.Domain.Patients;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Dev/demo seed: medical screenings with medications for the first demo patients, so the
/// clinical alerts have something to show. Runs after the patient seed; a patient that is not
/// there is skipped. Idempotent — does nothing once any medical history exists.
/// </summary>
public static class MedicalHistorySeed
{
    public static void Seed(PelviTroDbContext db)
    {
        if (db.MedicalHistories.Any()) return;

        // (patient code seq, conditions, smoking, ASA, notes, medications as name/dose)
        (int Seq, MedicalConditions Conditions, SmokingStatus Smoking, AsaClass Asa, string? Notes, (string Name, string Dose)[] Meds)[] plan =
        [
            (1, MedicalConditions.Asthma, SmokingStatus.Never, AsaClass.II, "Alergji ndaj penicilinës.", [("Salbutamol", "100 mcg sipas nevojës")]),
            (2, MedicalConditions.Hypertension | MedicalConditions.DiabetesControlled, SmokingStatus.Former, AsaClass.II, null,
                [("Amlodipinë", "5 mg në ditë"), ("Metforminë", "850 mg dy herë në ditë")]),
            (3, MedicalConditions.None, SmokingStatus.Never, AsaClass.I, null, []),
            (5, MedicalConditions.CardiacDisease | MedicalConditions.Anticoagulated, SmokingStatus.Current, AsaClass.III,
                "Konsultohu me kardiologun para nxjerrjeve.", [("Varfarinë", "5 mg në ditë")]),
        ];

        var recorded = DateTimeOffset.UtcNow.AddDays(-30);
        foreach (var (seq, conditions, smoking, asa, notes, meds) in plan)
        {
            var patient = db.Patients.FirstOrDefault(p => p.Code == PatientCode.From(seq));
            if (patient is null) continue;
            var history = new MedicalHistory
            {
                PatientId = patient.Id,
                Conditions = conditions,
                Smoking = smoking,
                Asa = asa,
                Notes = notes,
                RecordedAt = recorded,
                ReviewedBy = "Dr. Teuta Morina",
            };
            foreach (var (name, dose) in meds)
                history.Medications.Add(new PatientMedication { MedicalHistoryId = history.Id, Name = name, Dose = dose });
            db.MedicalHistories.Add(history);
        }
        db.SaveChanges();
    }
}
