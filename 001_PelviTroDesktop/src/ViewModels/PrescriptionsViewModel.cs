using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>The Prescriptions row: the recent prescriptions; a row opens one, "+ New prescription" opens the form.</summary>
public partial class PrescriptionsViewModel : ViewModelBase
{
    private readonly IPrescriptionQueries _queries;
    private readonly ILocalizationService _loc;

    public PrescriptionsViewModel(IPrescriptionQueries queries, ILocalizationService loc, bool canPrescribe)
    {
        _queries = queries; _loc = loc; CanPrescribe = canPrescribe;
        _loc.CultureChanged += (_, _) => OnPropertyChanged(string.Empty);
    }

    /// <summary>Opens the new-prescription form; wired by the host.</summary>
    public Action? OnNew { get; set; }
    /// <summary>Opens a prescription by id; wired by the host.</summary>
    public Action<Guid>? OnOpen { get; set; }

    /// <summary>The signed-in user may write prescriptions.</summary>
    public bool CanPrescribe { get; }
    public ObservableCollection<PrescriptionRowViewModel> Rows { get; } = new();
    [ObservableProperty] private bool isEmpty;

    public string Title => _loc["Prescriptions.title"];
    public string Subtitle => _loc["Prescriptions.subtitle"];
    public string AddLabel => _loc["Prescriptions.add"];
    public string RecentLabel => _loc["Prescriptions.recent"];
    public string EmptyLabel => _loc["Prescriptions.empty"];
    public string ColPatient => _loc["Prescriptions.col.patient"];
    public string ColMeds => _loc["Prescriptions.col.meds"];
    public string ColPrescriber => _loc["Prescriptions.col.prescriber"];
    public string ColDate => _loc["Prescriptions.col.date"];

    public async Task LoadAsync()
    {
        var list = await _queries.RecentAsync();
        Rows.Clear();
        foreach (var p in list) Rows.Add(new PrescriptionRowViewModel(p, _loc));
        IsEmpty = Rows.Count == 0;
    }

    [RelayCommand]
    private void New() => OnNew?.Invoke();

    [RelayCommand]
    private void Open(PrescriptionRowViewModel? row)
    {
        if (row is not null) OnOpen?.Invoke(row.Item.Id);
    }
}

/// <summary>A prescription in the list, with its date and item count in words.</summary>
public sealed class PrescriptionRowViewModel(PrescriptionListItem item, ILocalizationService loc)
{
    public PrescriptionListItem Item => item;
    public string IssuedOn => item.IssuedOn.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public string ItemCountText => string.Format(CultureInfo.InvariantCulture, loc["Prescriptions.itemCount"], item.ItemCount);
    public string OverrideBadge => loc["Prescriptions.overrideBadge"];
}
