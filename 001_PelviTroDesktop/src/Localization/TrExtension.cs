using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace PelviTro.Desktop.Localization;

/// <summary>
/// <c>{loc:Tr Key}</c>: a binding to the localized text of <see cref="Key"/>, so the text follows
/// the language switch.
/// </summary>
public sealed class TrExtension(string key) : MarkupExtension
{
    public string Key { get; set; } = key;

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding($"[{Key}]") { Source = LocalizationService.Instance, Mode = BindingMode.OneWay };
}
