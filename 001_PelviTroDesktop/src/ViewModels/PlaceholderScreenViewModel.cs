/*
 * Shows a localized title for a given key plus a shared coming-soon text, and raises change
 * notifications for both when the localization service reports a culture change, so bound views
 * re-read the translated strings.
 */
using PelviTro.Desktop.Localization;

namespace PelviTro.Desktop.ViewModels;

/// <summary>Placeholder page for a row that has no screen of its own.</summary>
public sealed class PlaceholderScreenViewModel : ViewModelBase
{
    private readonly ILocalizationService _loc;
    private readonly string _titleKey;
    public PlaceholderScreenViewModel(string titleKey, ILocalizationService loc)
    {
        _titleKey = titleKey; _loc = loc;
        _loc.CultureChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(ComingSoon));
        };
    }
    public string Title => _loc[_titleKey];
    public string ComingSoon => _loc["Screen.comingSoon"];
}
