using PelviTro.Desktop.Localization;

namespace PelviTro.Desktop;

/// <summary>Texts written inline as an English / other-language pair.</summary>
public static partial class UiStrings
{
    /// <summary><paramref name="en"/> when the interface is in English, otherwise <paramref name="other"/>.</summary>
    public static string Tr(string en, string other) =>
        LocalizationService.Instance.Culture == LocalizationService.English ? en : other;
}
