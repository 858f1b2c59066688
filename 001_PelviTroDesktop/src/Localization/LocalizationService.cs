using System.ComponentModel;

namespace PelviTro.Desktop.Localization;

/// <summary>
/// Runtime Shqip/English localization (plan §9, BRD §25). A small dictionary lookup obtained
/// from DI. Untranslated keys fall back to English, then to the key itself, so a missing
/// string shows its key rather than breaking layout.
/// </summary>
public sealed partial class LocalizationService : ILocalizationService, INotifyPropertyChanged
{
    public const string Albanian = "sq";
    public const string English = "en";

    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler? CultureChanged;

    public string Culture { get; private set; } = Albanian;

    public string this[string key]
    {
        get
        {
            // English skips the Albanian table, and a key missing from both comes back unchanged.
            if (Culture == Albanian && Sq.TryGetValue(key, out var sq))
            {
                return sq;
            }
            return En.GetValueOrDefault(key, key);
        }
    }

    public string ShortDate(DateTime date)
    {
        var sq = Culture == Albanian;
        // DayOfWeek casts Sunday to 0, so both day arrays must list Sunday first.
        var day = (sq ? DaysSq : DaysEn)[(int)date.DayOfWeek];
        var month = (sq ? MonthsSq : MonthsEn)[date.Month - 1];
        return $"{day} {date.Day} {month}";
    }

    public string ShortDay(DayOfWeek day) => (Culture == Albanian ? DaysSq : DaysEn)[(int)day];

    public string ShortDayMonth(DateOnly date) =>
        $"{date.Day} {(Culture == Albanian ? MonthsSq : MonthsEn)[date.Month - 1]}";

    /// <summary>
    /// Clamping turns an out-of-range month into the nearest valid one: 0 gives January, 13 gives
    /// December.
    /// </summary>
    public string ShortMonth(int month) =>
        (Culture == Albanian ? MonthsSq : MonthsEn)[Math.Clamp(month, 1, 12) - 1];

    public void SetCulture(string culture)
    {
        // Unknown codes are ignored: the culture stays and no events fire.
        if (culture is not (Albanian or English))
        {
            return;
        }
        if (culture == Culture)
        {
            return;
        }
        // Culture is set before any event fires, so handlers already read the new language.
        Culture = culture;
        // "Item[]" refreshes the indexer: bound UI re-reads every string without each binding
        // needing to reference the culture property.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Culture)));
        // Screens that render computed, non-bound text subscribe here and repaint explicitly
        // (plan §9 runtime language switch).
        CultureChanged?.Invoke(this, EventArgs.Empty);
    }
}
