/*
 * View models for pick lists and visit file groups. Patient rows and category chips hand
 * themselves to an owner-supplied callback when their Pick command runs. A record pairs a priced
 * service with its display text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application;
using PelviTro.Domain.Billing;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

public sealed class VisitFileGroupViewModel
{
    public VisitFileGroupViewModel(string header, IEnumerable<PatientFileRowViewModel> files)
    {
        Header = header;
        // Copies the sequence into a list once, so reading Files never re-runs the source query.
        Files = files.ToList();
    }

    public string Header { get; }
    public IReadOnlyList<PatientFileRowViewModel> Files { get; }
}

public sealed partial class PatientPickViewModel : ViewModelBase
{
    private readonly Action<PatientPickViewModel> _onPick;

    public PatientPickViewModel(PatientListItem p, Action<PatientPickViewModel> onPick)
    {
        _onPick = onPick;
        Id = p.Id;
        Name = p.FullName;
        // Shows the code and phone joined by a middle dot, for example "P-12 · 555".
        Meta = p.Code + " · " + p.Phone;
        HasAllergies = !string.IsNullOrWhiteSpace(p.Allergies);
        // Only a positive balance is formatted; zero or a credit shows as an empty string.
        Balance = p.Balance > 0 ? MoneyFormatter.Current.Format(p.Balance) : "";
    }

    public Guid Id { get; }
    public string Name { get; }
    public string Meta { get; }
    public string Balance { get; }
    public bool HasAllergies { get; }
    /// <summary>
    /// Gives the upper-cased first character, or "?" when the name is empty.
    /// </summary>
    public string Initial => Name.Length > 0 ? Name.Substring(0, 1).ToUpperInvariant() : "?";

    [RelayCommand]
    private void Pick() => _onPick(this);
}

public sealed partial class CategoryChipViewModel : ViewModelBase
{
    private readonly Action<CategoryChipViewModel> _onPick;

    public CategoryChipViewModel(string key, string label, Action<CategoryChipViewModel> onPick)
    {
        Key = key;
        Label = label;
        _onPick = onPick;
    }

    public string Key { get; }
    public string Label { get; }

    /// <summary>
    /// The chip never changes IsOn itself; the generated property raises change notification for
    /// whoever sets it.
    /// </summary>
    [ObservableProperty]
    private bool _isOn;

    [RelayCommand]
    private void Pick() => _onPick(this);
}

public sealed record ServiceOption(
    string Name,
    decimal Price,
    TaxTreatment Tax,
    string Category = "",
    Guid? Id = null,
    bool ToothScoped = false)
{
    /// <summary>
    /// Appends the price through the current formatter, for example a name and a price of 40 giving
    /// "name · " plus the formatted 40.
    /// </summary>
    public string Display => Name + " · " + MoneyFormatter.Current.Format(Price);
}
