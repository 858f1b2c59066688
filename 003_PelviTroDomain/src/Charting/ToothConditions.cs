/*
 * Classifies ToothCondition values with three pattern-matching predicates; any value not listed
 * returns false.
 */
namespace PelviTro.Domain.Charting;

/// <summary>
/// Tooth-level helpers.
/// </summary>
public static class ToothConditions
{
    /// <summary>
    /// Filling and Sealant are not listed, so they return false here, although IsBillableTreatment
    /// accepts them.
    /// </summary>
    public static bool IsWhole(ToothCondition c) => c is
        ToothCondition.Crown or ToothCondition.Implant or ToothCondition.Missing
        or ToothCondition.RootCanal or ToothCondition.Bridge or ToothCondition.Pontic
        or ToothCondition.Veneer or ToothCondition.ToExtract or ToothCondition.Extracted
        or ToothCondition.RetainedRoot or ToothCondition.PostAndCore or ToothCondition.Denture
        or ToothCondition.Impacted or ToothCondition.Watch;
    /// <summary>
    /// Bridge and Pontic are also accepted by IsWhole and IsBillableTreatment.
    /// </summary>
    public static bool IsBridgeUnit(ToothCondition c) => c is ToothCondition.Bridge or ToothCondition.Pontic;

    /// <summary>Conditions that document a completed treatment.</summary>
    public static bool IsBillableTreatment(ToothCondition c) => c is
        ToothCondition.Filling or ToothCondition.Crown or ToothCondition.Implant or ToothCondition.Sealant
        or ToothCondition.RootCanal or ToothCondition.Bridge or ToothCondition.Pontic or ToothCondition.Veneer
        or ToothCondition.Extracted or ToothCondition.PostAndCore or ToothCondition.Denture;
}
