using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>One plan in the tenant detail's plan picker and the new-tenant wizard.</summary>
public sealed partial class PlanRowViewModel : ObservableObject
{
    private readonly ILocalizationService _loc;

    public PlanRowViewModel(PlanItem item, ILocalizationService loc)
    {
        Item = item;
        _loc = loc;
    }

    public PlanItem Item { get; }
    public string Key => Item.Key;
    public string DisplayName => Item.DisplayName;
    /// <summary>False for the tenant's current plan.</summary>
    [ObservableProperty] private bool _isSelectable = true;
    /// <summary>The plan waiting for confirmation.</summary>
    [ObservableProperty] private bool _isChosen;

    public string PriceText => "€" + Item.MonthlyPrice.ToString("#,##0", CultureInfo.InvariantCulture) + " / " + _loc["Pwz.permonth"];

    public string LimitsText => string.Format(_loc["Pwz.limits"], Item.MaxClinics, Item.MaxUsers);

    public void Refresh()
    {
        OnPropertyChanged(nameof(PriceText));
        OnPropertyChanged(nameof(LimitsText));
    }
}
