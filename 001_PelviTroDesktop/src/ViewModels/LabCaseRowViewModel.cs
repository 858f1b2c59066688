using CommunityToolkit.Mvvm.ComponentModel;
using PelviTro.Application;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>One lab case of the list: patient, work, vendor, status (its Lab.status.N text) and cost.</summary>
public sealed partial class LabCaseRowViewModel(LabCaseListItem item, ILocalizationService loc) : ObservableObject
{
    public LabCaseListItem Item => item;
    public string Patient => item.PatientName;
    public string Description => item.Description;
    public string Vendor => item.Vendor ?? "—";
    public string Cost => item.Cost is decimal cost ? MoneyFormatter.Current.Format(cost) : "—";

    /// <summary>The status as stored; an advance sets the new one.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLabel))]
    private int _status = item.Status;

    public string StatusLabel => loc[$"Lab.status.{Status}"];

    /// <summary>Re-raises the status text after a language switch.</summary>
    public void Refresh() => OnPropertyChanged(nameof(StatusLabel));
}
