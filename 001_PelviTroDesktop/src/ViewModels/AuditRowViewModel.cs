using System.Globalization;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>One audit ledger row: an act grouped by locale-translated, action-aware category.</summary>
public sealed class AuditRowViewModel : ObservableObject
{
    private readonly AuditItem _a;
    private readonly ILocalizationService _loc;

    public AuditRowViewModel(AuditItem a, ILocalizationService loc)
    {
        _a = a;
        _loc = loc;
        // Colours depend only on the action's prefix, not on language, so they are built once here
        // and Refresh leaves them alone.
        var (color, tint, border) = Palette(Prefix(a.Action));
        DotBrush = Brush(color);
        ChipFg = Brush(color);
        ChipBg = Brush(tint);
        ChipBorder = Brush(border);
    }

    /// <summary>Locale-translated, action-aware category. Resolved live so the binding
    /// retranslates on a language switch without rebuilding rows.</summary>
    public string ActionLabel => _loc[$"Audit.action.{_a.Action}"];

    public string Entity => _a.EntityType;
    public string Summary => _a.Summary;
    public string Actor => _a.Actor;
    /// <summary>
    /// Invariant culture keeps the timestamp format fixed whatever language or system culture is
    /// active.
    /// </summary>
    public string When => _a.At.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    public IBrush DotBrush { get; }
    public IBrush ChipFg { get; }
    public IBrush ChipBg { get; }
    public IBrush ChipBorder { get; }

    /// <summary>Re-raises the action label after a language switch (bindings re-read the
    /// active language); the colors are language-neutral and set at construction.</summary>
    public void Refresh() => OnPropertyChanged(nameof(ActionLabel));

    private static string Prefix(string action)
    {
        // Only the text before the first dot picks the palette, so "invoice.void" yields
        // "invoice". With no dot, or a dot at index 0, the whole action is returned and will
        // usually fall to the grey default.
        var dot = action.IndexOf('.');
        return dot > 0 ? action[..dot] : action;
    }

    /// <summary>Accent colors per subject area.</summary>
    private static (string Color, string Tint, string Border) Palette(string prefix) => prefix switch
    {
        "invoice" => ("#3257B0", "#EEF3FE", "#CFDCFB"),
        "payment" => ("#2F8F5B", "#E7F6EE", "#C3E7D1"),
        "patient" => ("#0E7C82", "#E1F5F5", "#BEE6E4"),
        "cashbox" => ("#8A6100", "#FFF6E6", "#F0D6A2"),
        "role" => ("#6B3FA0", "#F2ECFB", "#DBC9F2"),
        "appointment" => ("#4B4BB5", "#EEEEFB", "#D2D2F3"),
        "inventory" => ("#5B6673", "#EEF1F4", "#D5DEE2"),
        "lab" => ("#077C89", "#E2F5F7", "#BFE4DD"),
        _ => ("#7A8694", "#EEF1F4", "#D2E2E4"),
    };

    private static IBrush Brush(string hex) => new SolidColorBrush(Color.Parse(hex));
}
