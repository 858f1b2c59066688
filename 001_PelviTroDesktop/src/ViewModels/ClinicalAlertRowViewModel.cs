using PelviTro.Domain.Prescriptions;

namespace PelviTro.Desktop.ViewModels;

/// <summary>One clinical safety alert (allergy, interaction, condition red flag).</summary>
public sealed class ClinicalAlertRowViewModel(ClinicalAlert alert)
{
    public ClinicalAlert Alert => alert;
    public AlertSeverity Severity => alert.Severity;
    /// <summary>
    /// Only Critical counts; every other severity gives false.
    /// </summary>
    public bool IsCritical => alert.Severity == AlertSeverity.Critical;
    public string Code => alert.Code;
    public string Title => alert.Title;
    public string Detail => alert.Detail;
}
