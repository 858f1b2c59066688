namespace PelviTro.Desktop.Localization;

/// <summary>Interface texts by key in the current culture (Albanian or English).</summary>
public interface ILocalizationService
{
    string this[string key] { get; }

    /// <summary>"sq" or "en".</summary>
    string Culture { get; }

    /// <summary>Raised after <see cref="SetCulture"/> changed the culture.</summary>
    event EventHandler? CultureChanged;

    void SetCulture(string culture);

    string ShortDate(DateTime date);

    string ShortDay(DayOfWeek day);
}
