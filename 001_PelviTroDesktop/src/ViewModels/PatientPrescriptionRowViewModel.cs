using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>One saved prescription of the patient: print as PDF or open it.</summary>
public sealed partial class PatientPrescriptionRowViewModel(PrescriptionListItem p, ILocalizationService loc,
    Func<Guid, Task> print, Action<Guid> view)
{
    public Guid Id => p.Id;
    public string IssuedOn => p.IssuedOn.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public string Summary => p.Summary;
    public string PrescriberName => p.PrescriberName;
    /// <summary>
    /// The item count is placed into the localized pattern with invariant formatting.
    /// </summary>
    public string MedsText => string.Format(CultureInfo.InvariantCulture, loc["PatientProfile.rxCount"], p.ItemCount);
    public bool HadAllergyOverride => p.HadAllergyOverride;
    public string PrintLabel => loc["Perio.print"];
    public string ViewLabel => loc["PatientProfile.viewRx"];

    /// <summary>
    /// Printing is asynchronous and produces the PDF. Viewing only hands the id to the page.
    /// </summary>
    [RelayCommand]
    Task Print() => print(p.Id);

    [RelayCommand]
    void View() => view(p.Id);
}
