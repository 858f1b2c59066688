using PelviTro.Domain.Patients;

namespace PelviTro.Domain.Prescriptions;

/// <summary>
/// Red-flag engine over a patient's medical history: allergen cross-check of the current and
/// planned medications, planned drug vs current medication interactions, and conditions that
/// matter for the planned procedure.
/// </summary>
public static class MedicalAlertEngine
{
    /// <summary>Every alert for the history; <paramref name="plannedDrugs"/> may be null.</summary>
    public static IReadOnlyList<ClinicalAlert> Evaluate(MedicalHistory history, string? allergies,
        PlannedProcedure procedure, IEnumerable<string>? plannedDrugs)
    {
        var alerts = new List<ClinicalAlert>();
        var current = history.Medications.Select(m => m.Name).ToList();
        // A null plannedDrugs counts as no planned drugs, leaving only current medications for the
        // allergy check.
        var planned = plannedDrugs?.ToList() ?? [];

        // Both current and planned drugs are matched against the allergy text, and every match is
        // Critical.
        foreach (var (drug, matchedBy) in AllergyMatch.Find(allergies, current.Concat(planned)))
            alerts.Add(new ClinicalAlert(AlertSeverity.Critical, "allergy",
                $"Allergy: {matchedBy}", $"{drug} conflicts with the recorded allergy \"{matchedBy}\"."));

        // Interactions are checked only between planned and current drugs, never within either
        // list.
        foreach (var hit in MedicationInteractions.Find(planned, current))
            alerts.Add(new ClinicalAlert(AlertSeverity.Warning, "interaction",
                $"{hit.Drug} + {hit.ExistingMedication}", hit.Detail));

        var c = history.Conditions;
        // Scaling counts for the bleeding and endocarditis checks but not for the osteonecrosis
        // check below.
        var bleeds = procedure is PlannedProcedure.Scaling or PlannedProcedure.Extraction
            or PlannedProcedure.Surgery or PlannedProcedure.Implant;
        // Any flag in the mask is enough, and having both flags still gives one alert.
        if (bleeds && (c & (MedicalConditions.BleedingDisorder | MedicalConditions.Anticoagulated)) != 0)
            alerts.Add(new ClinicalAlert(AlertSeverity.Warning, "bleeding",
                "Bleeding risk", "Bleeding disorder or anticoagulation: check INR / haemostasis before the procedure."));
        if (bleeds && (c & (MedicalConditions.CardiacDisease | MedicalConditions.ProstheticValve | MedicalConditions.RecentStent)) != 0)
            alerts.Add(new ClinicalAlert(AlertSeverity.Critical, "endocarditis",
                "Endocarditis prophylaxis", "Cardiac risk condition: consider antibiotic prophylaxis before the procedure."));
        if (procedure is PlannedProcedure.Extraction or PlannedProcedure.Surgery or PlannedProcedure.Implant
            && (c & MedicalConditions.Antiresorptive) != 0)
            alerts.Add(new ClinicalAlert(AlertSeverity.Warning, "mronj",
                "MRONJ risk", "Antiresorptive therapy: risk of osteonecrosis of the jaw after bone surgery."));
        return alerts;
    }
}
