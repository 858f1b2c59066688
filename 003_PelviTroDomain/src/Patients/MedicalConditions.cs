namespace PelviTro.Domain.Patients;

/// <summary>
/// Clinically significant systemic conditions and medication/device flags that shape treatment decisions. A
/// flags set so a patient can carry several — a cardiac condition plus a cardiac stent, or diabetes plus
/// hypertension. The anticoagulated/anti-resorptive flags feed the MRONJ-risk flag on the care plan.
/// </summary>
[Flags]
public enum MedicalConditions
{
    // The first three are firm infective-endocarditis (IE) prophylaxis triggers (ESC 2023, 2025 addendum).
    None = 0,
    /// <summary>
    /// Each flag is its own bit so several combine; values must never be renumbered once stored.
    /// </summary>
    CardiacDisease = 1 << 0,
    ProstheticValve = 1 << 1,
    RecentStent = 1 << 2,
    Hypertension = 1 << 3,
    DiabetesControlled = 1 << 4,
    /// <summary>
    /// Controlled and uncontrolled diabetes are separate bits, so both can be set at once.
    /// </summary>
    DiabetesUncontrolled = 1 << 5,
    BleedingDisorder = 1 << 6,
    Anticoagulated = 1 << 7,
    HepaticImpairment = 1 << 8,
    RenalImpairment = 1 << 9,
    Immunosuppression = 1 << 10,
    Epilepsy = 1 << 11,
    Asthma = 1 << 12,
    Osteoporosis = 1 << 13,
    Antiresorptive = 1 << 14,
    Pregnancy = 1 << 15,
    Breastfeeding = 1 << 16,
}
