namespace PelviTro.Domain.Prescriptions;

/// <summary>A prescribed drug that interacts with a medication the patient already takes.</summary>
public sealed record MedicationInteraction(string Drug, string ExistingMedication, string Detail);

/// <summary>
/// Pure drug-vs-current-medication check on free text, like <see cref="AllergyMatch"/>: names are
/// normalized with <see cref="DrugText"/> and matched by substring against a short table of
/// well-known interactions relevant to dental prescribing.
/// </summary>
public static class MedicationInteractions
{
    private static readonly string[] Nsaids =
        ["ibuprofen", "brufen", "diclofenac", "voltaren", "naproxen", "ketoprofen", "ketorolac", "aspirin", "acetylsalicyl", "nimesulid", "meloxicam"];
    private static readonly string[] Anticoagulants =
        ["warfarin", "acenocoumarol", "sintrom", "rivaroxaban", "xarelto", "apixaban", "eliquis", "dabigatran", "pradaxa", "clopidogrel", "heparin"];
    private static readonly string[] AntihypertensivesRas =
        ["enalapril", "lisinopril", "ramipril", "captopril", "perindopril", "losartan", "valsartan", "irbesartan", "candesartan"];
    private static readonly string[] Statins = ["simvastatin", "atorvastatin", "lovastatin"];
    private static readonly string[] Macrolides = ["clarithromycin", "erythromycin"];
    private static readonly string[] Azoles = ["fluconazole", "miconazole", "ketoconazole"];
    private static readonly string[] Penicillins = ["amoxicillin", "penicillin", "augmentin", "ampicillin"];

    /// <summary>(drug fragments, current-medication fragments, what the combination risks).</summary>
    private static readonly (string[] Drug, string[] Existing, string Detail)[] Table =
    [
        (Nsaids, Anticoagulants, "NSAID with an anticoagulant/antiplatelet: raised bleeding risk."),
        (["metronidazole"], ["warfarin", "acenocoumarol", "sintrom"], "Metronidazole raises the INR of coumarin anticoagulants."),
        (Azoles, ["warfarin", "acenocoumarol", "sintrom"], "Azole antifungal raises the INR of coumarin anticoagulants."),
        (Macrolides, Statins, "Macrolide with a statin: risk of myopathy/rhabdomyolysis."),
        (Nsaids, ["methotrexate"], "NSAID with methotrexate: methotrexate toxicity."),
        (Penicillins, ["methotrexate"], "Penicillin with methotrexate: reduced methotrexate clearance."),
        (Nsaids, ["lithium"], "NSAID with lithium: raised lithium levels."),
        (Nsaids, AntihypertensivesRas, "NSAID with an ACE inhibitor/ARB: weaker blood-pressure control, renal risk."),
    ];

    /// <summary>
    /// Every (prescribed drug, current medication) pair that matches a table entry, in drug order;
    /// a pair is reported once, by its first matching entry. Blank names are skipped.
    /// </summary>
    public static IReadOnlyList<MedicationInteraction> Find(IEnumerable<string> drugNames, IEnumerable<string> currentMedications)
    {
        var current = currentMedications
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .Select(m => (Raw: m.Trim(), Norm: DrugText.Normalize(m)))
            .DistinctBy(m => m.Norm)
            .ToList();
        var hits = new List<MedicationInteraction>();
        if (current.Count == 0) return hits;
        foreach (var drug in drugNames)
        {
            if (string.IsNullOrWhiteSpace(drug)) continue;
            var d = DrugText.Normalize(drug);
            foreach (var (raw, norm) in current)
            {
                foreach (var (drugFragments, existingFragments, detail) in Table)
                {
                    if (!DrugText.ContainsAny(d, drugFragments) || !DrugText.ContainsAny(norm, existingFragments)) continue;
                    hits.Add(new MedicationInteraction(drug.Trim(), raw, detail));
                    break;
                }
            }
        }
        return hits;
    }
}
