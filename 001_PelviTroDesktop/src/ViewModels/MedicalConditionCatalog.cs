using PelviTro.Desktop.Localization;
using PelviTro.Domain.Patients;

namespace PelviTro.Desktop.ViewModels;

/// <summary>The medical-condition flags with their localization keys, in display order.</summary>
public static class MedicalConditionCatalog
{
    /// <summary>
    /// This order is the display order of both the editor checkboxes and ActiveLabels. A
    /// MedicalConditions flag left out here is never shown, and a saved flag left out is lost when
    /// the editor saves, because Build only rebuilds the checked flags. Each Flag must be nonzero,
    /// since HasFlag of zero is always true.
    /// </summary>
    public static readonly IReadOnlyList<(MedicalConditions Flag, string Key)> All =
    [
        (MedicalConditions.CardiacDisease, "Med.cond.cardiac"),
        (MedicalConditions.ProstheticValve, "Med.cond.valve"),
        (MedicalConditions.RecentStent, "Med.cond.stent"),
        (MedicalConditions.Hypertension, "Med.cond.hypertension"),
        (MedicalConditions.DiabetesControlled, "Med.cond.diabetesControlled"),
        (MedicalConditions.DiabetesUncontrolled, "Med.cond.diabetesUncontrolled"),
        (MedicalConditions.BleedingDisorder, "Med.cond.bleeding"),
        (MedicalConditions.Anticoagulated, "Med.cond.anticoagulated"),
        (MedicalConditions.HepaticImpairment, "Med.cond.hepatic"),
        (MedicalConditions.RenalImpairment, "Med.cond.renal"),
        (MedicalConditions.Immunosuppression, "Med.cond.immuno"),
        (MedicalConditions.Epilepsy, "Med.cond.epilepsy"),
        (MedicalConditions.Asthma, "Med.cond.asthma"),
        (MedicalConditions.Osteoporosis, "Med.cond.osteoporosis"),
        (MedicalConditions.Antiresorptive, "Med.cond.antiresorptive"),
        (MedicalConditions.Pregnancy, "Med.cond.pregnancy"),
        (MedicalConditions.Breastfeeding, "Med.cond.breastfeeding"),
    ];

    /// <summary>Localized labels of the flags set in <paramref name="conditions"/>.</summary>
    public static IEnumerable<string> ActiveLabels(MedicalConditions conditions, ILocalizationService loc) =>
        All.Where(c => conditions.HasFlag(c.Flag)).Select(c => loc[c.Key]);
}
