using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Desktop.Localization;
using PelviTro.Domain.Charting;

namespace PelviTro.Desktop.ViewModels;

/// <summary>One tooth of the odontogram: its FDI number, painted with its top condition.</summary>
public sealed partial class ToothTileViewModel : ViewModelBase
{
    private readonly Action<ToothTileViewModel> _click;
    private readonly ILocalizationService? _loc;

    public ToothTileViewModel(string fdi, ToothProjection? state, Action<ToothTileViewModel> click,
        ILocalizationService? loc = null)
    {
        Fdi = fdi;
        _click = click;
        _loc = loc;
        // Construction and repaint both go through Apply, so State and every derived property are
        // set the same way.
        Apply(state);
    }

    public string Fdi { get; }

    /// <summary>The tooth's standing entries, or null when nothing is charted.</summary>
    public ToothProjection? State { get; private set; }

    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// No projection, or one with no top condition, counts as None and paints white through
    /// ColorFor's default.
    /// </summary>
    public ToothCondition Condition => State?.Top ?? ToothCondition.None;
    /// <summary>
    /// A new brush is made on every read; Apply raises Fill so that bindings read it again.
    /// </summary>
    public IBrush Fill => new SolidColorBrush(ColorFor(Condition));
    public bool HasPlan => State is { Planned.Count: > 0 };
    public ToothDetailViewModel Detail => new(Fdi,
        Names(State?.Existing), Names(State?.Planned), Names(State?.Completed), _loc);

    /// <summary>Repaints the tile from a new projection.</summary>
    public void Apply(ToothProjection? state)
    {
        State = state;
        // State is set before any notice goes out, since every derived property reads it.
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(Condition));
        OnPropertyChanged(nameof(Fill));
        OnPropertyChanged(nameof(HasPlan));
        OnPropertyChanged(nameof(Detail));
    }

    [RelayCommand]
    private void Click() => _click(this);

    /// <summary>
    /// A null list gives an empty one; without localization the enum names are shown.
    /// </summary>
    private IReadOnlyList<string> Names(IReadOnlyList<ToothChartEntry>? entries)
        => entries?.Select(e => _loc is null ? e.Condition.ToString() : _loc[VisitViewModel.CondKey(e.Condition)])
               .ToList() ?? [];

    /// <summary>The paint of each condition; the condition tools use the same swatches.</summary>
    public static Color ColorFor(ToothCondition? c) => c switch
    {
        ToothCondition.Caries or ToothCondition.Fracture => Color.Parse("#D92D20"),
        ToothCondition.Filling or ToothCondition.Sealant => Color.Parse("#2E90FA"),
        ToothCondition.Crown or ToothCondition.Veneer or ToothCondition.PostAndCore => Color.Parse("#E0A96D"),
        ToothCondition.Bridge or ToothCondition.Pontic or ToothCondition.Denture => Color.Parse("#7C6BD6"),
        ToothCondition.Implant => Color.Parse("#6FAE8F"),
        ToothCondition.RootCanal => Color.Parse("#E07B39"),
        ToothCondition.Missing or ToothCondition.Extracted => Color.Parse("#8C96A3"),
        ToothCondition.ToExtract or ToothCondition.RetainedRoot or ToothCondition.Impacted => Color.Parse("#B42318"),
        ToothCondition.Wear or ToothCondition.Watch => Color.Parse("#F79009"),
        _ => Color.Parse("#FFFFFF"),
    };
}
