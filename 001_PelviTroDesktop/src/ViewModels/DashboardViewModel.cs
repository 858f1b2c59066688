using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>One bar of a dashboard chart: its label, its figure and its widths in pixels.</summary>
/// <param name="Width">The bar's length; a second part (<paramref name="RestWidth"/>) follows it.</param>
public sealed record DashboardBarViewModel(string Label, string Value, double Width, double RestWidth = 0);

/// <summary>
/// The dashboard of the session's location: the month's headline figures, the last 7 days,
/// booked time and revenue per doctor, collections by method, the months and the 30-day trend;
/// a widget opens the rows behind it.
/// </summary>
public sealed partial class DashboardViewModel : ViewModelBase
{
    /// <summary>The length of the longest bar.</summary>
    private const double BarLength = 240;

    /// <summary>The height of the highest column of the 30-day trend.</summary>
    public const double ColumnHeight = 90;

    private readonly IDashboardQueries _queries;
    private readonly ILocalizationService _loc;
    private readonly TimeProvider _clock;
    private readonly LocationContext _locations;
    private DashboardStats? _stats;
    private DashboardCharts? _charts;
    private IReadOnlyList<DrillRow> _drill = [];
    /// <summary>
    /// The latest load, so a drill-down can wait for it. It starts completed, so a drill opened
    /// before any load does not wait.
    /// </summary>
    private Task _load = Task.CompletedTask;

    public DashboardViewModel(IDashboardQueries queries, ILocalizationService loc, TimeProvider clock, LocationContext locations)
    {
        _queries = queries;
        _loc = loc;
        _clock = clock;
        _locations = locations;
        _loc.CultureChanged += (_, _) => Show();
    }

    private DateOnly Today => DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);

    [ObservableProperty] private string _production = "";
    [ObservableProperty] private string? _productionDelta;
    [ObservableProperty] private string _collected = "";
    [ObservableProperty] private string? _collectedDelta;
    [ObservableProperty] private string _noShowRate = "";
    [ObservableProperty] private string? _noShowDelta;
    [ObservableProperty] private string _utilization = "";
    [ObservableProperty] private string? _utilizationDelta;
    [ObservableProperty] private string _outstandingAr = "";
    [ObservableProperty] private string _arOver90 = "";
    [ObservableProperty] private string _methodsTotal = "";
    [ObservableProperty] private string _trendSummary = "";
    [ObservableProperty] private bool _noProviderRevenue;
    [ObservableProperty] private bool _noPayments;
    [ObservableProperty] private bool _noRevenue;
    [ObservableProperty] private bool _noProduction;

    public ObservableCollection<DashboardBarViewModel> Production7d { get; } = new();
    public ObservableCollection<DashboardBarViewModel> DoctorLoads { get; } = new();
    public ObservableCollection<DashboardBarViewModel> ProviderRevenues { get; } = new();
    public ObservableCollection<DashboardBarViewModel> CollectedByMethod { get; } = new();
    public ObservableCollection<DashboardBarViewModel> MonthlyRevenue { get; } = new();
    public ObservableCollection<DashboardBarViewModel> DailyProduction { get; } = new();

    /// <summary>Reads the figures and the charts of the session's location as of today.</summary>
    public Task LoadAsync() => _load = LoadCoreAsync();

    private async Task LoadCoreAsync()
    {
        var location = _locations.CurrentLocationId;
        _stats = await _queries.GetAsync(Today, location);
        _charts = await _queries.ChartsAsync(Today, location);
        Show();
    }

    private static string Money(decimal v) => MoneyFormatter.Current.Format(v);

    private static string Number(decimal v) => v.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>A change as an arrow and its size: "▲ 12.5%" for a percentage, "▼ 2.0" for points.</summary>
    private static string? Delta(decimal? change, string unit = "%") =>
        change is { } c ? $"{(c < 0 ? "▼" : "▲")} {Number(Math.Abs(c))}{unit}" : null;

    private static double Length(decimal value, decimal max, double length = BarLength) =>
        value <= 0 || max <= 0 ? 0 : (double)(value / max) * length;

    private string MethodLabel(string method) => _loc[$"Drill.m.{method}"];

    private void Show()
    {
        // Does nothing until both the figures and the charts are read, so a culture change before
        // the first load is a no-op.
        if (_stats is not { } s || _charts is not { } c) return;
        Production = Money(s.Production);
        ProductionDelta = Delta(s.ProductionDeltaPct);
        Collected = Money(s.Collected);
        CollectedDelta = Delta(s.CollectedDeltaPct);
        NoShowRate = Number(s.NoShowRate) + "%";
        NoShowDelta = Delta(s.NoShowDeltaPct, "");
        // An unknown utilization shows a dash.
        Utilization = s.Utilization is { } u ? $"{u}%" : "—";
        UtilizationDelta = Delta(s.UtilizationDeltaPct, "");
        OutstandingAr = Money(s.OutstandingAr);
        ArOver90 = string.Format(CultureInfo.InvariantCulture, _loc["Dashboard.arOver90"], Money(s.ArOver90));

        // DefaultIfEmpty makes an empty series give a maximum of 0 instead of throwing, and every
        // bar then has length 0.
        var dayMax = s.Production7d.Select(d => d.Value).DefaultIfEmpty().Max();
        Fill(Production7d, s.Production7d.Select(d => new DashboardBarViewModel(_loc.ShortDay(d.Dow), Money(d.Value), Length(d.Value, dayMax))));
        var minutesMax = s.DoctorLoads.Select(d => d.Minutes).DefaultIfEmpty().Max();
        Fill(DoctorLoads, s.DoctorLoads.Select(d => new DashboardBarViewModel(d.Doctor,
            $"{d.Minutes} min · {d.Appointments} {_loc["Dashboard.appts"]}", Length(d.Minutes, minutesMax))));
        var providerMax = s.ProviderRevenues.Select(p => p.Production).DefaultIfEmpty().Max();
        Fill(ProviderRevenues, s.ProviderRevenues.Select(p => new DashboardBarViewModel(p.Provider,
            $"{Money(p.Production)} · {_loc["Dashboard.collectedShort"]} {Money(p.Collected)} · {_loc["Dashboard.margin"]} {Money(p.Margin)} · {p.Visits} {_loc["Dashboard.visits"]}",
            Length(p.Production, providerMax))));
        NoProviderRevenue = s.ProviderRevenues.Count == 0;

        var methodMax = c.CollectedByMethod.Select(m => m.Amount).DefaultIfEmpty().Max();
        Fill(CollectedByMethod, c.CollectedByMethod.Select(m => new DashboardBarViewModel(MethodLabel(m.Method), Money(m.Amount), Length(m.Amount, methodMax))));
        MethodsTotal = $"{_loc["Dashboard.chartTotal"]}: {Money(c.CollectedTotal)}";
        NoPayments = c.CollectedByMethod.Count == 0;

        // A month's bar is its production: the collected part, then the part still outstanding.
        var monthMax = c.MonthlyRevenue.Select(m => Math.Max(m.Production, m.Collected)).DefaultIfEmpty().Max();
        Fill(MonthlyRevenue, c.MonthlyRevenue.Select(m => new DashboardBarViewModel(
            $"{m.Year}-{m.Month:00}",
            $"{_loc["Dashboard.production"]} {Money(m.Production)} · {_loc["Dashboard.legend.collected"]} {Money(m.Collected)} · {_loc["Dashboard.legend.refunded"]} {Money(m.Refunded)}",
            Length(Math.Min(m.Collected, m.Production), monthMax), Length(m.Production - Math.Max(m.Collected, 0), monthMax))));
        // True for an empty list too, since All holds over no months.
        NoRevenue = c.MonthlyRevenue.All(m => m.Production == 0 && m.Collected == 0 && m.Refunded == 0);

        var trendMax = c.DailyProduction.Select(p => p.Value).DefaultIfEmpty().Max();
        Fill(DailyProduction, c.DailyProduction.Select(p => new DashboardBarViewModel(
            p.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Money(p.Value), Length(p.Value, trendMax, ColumnHeight))));
        TrendSummary = $"{_loc["Dashboard.chartTotal"]}: {Money(c.DailyProduction.Sum(p => p.Value))} · {_loc["Dashboard.chartPeak"]}: {Money(trendMax)}";
        // True for an empty trend as well.
        NoProduction = c.DailyProduction.All(p => p.Value == 0);

        // The open drill-down's title and method labels follow a culture change.
        DrillTitle = DrillKind is { } kind ? _loc[$"Drill.title.{(int)kind}"] : "";
        ShowDrillRows();
    }

    private static void Fill(ObservableCollection<DashboardBarViewModel> bars, IEnumerable<DashboardBarViewModel> items)
    {
        bars.Clear();
        foreach (var bar in items) bars.Add(bar);
    }

    // ---- drill-down ------------------------------------------------------

    /// <summary>The drill-down shown, or null when none is open.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDrillOpen))] private DashboardDrill? _drillKind;
    [ObservableProperty] private string _drillTitle = "";

    public bool IsDrillOpen => DrillKind is not null;

    /// <summary>The rows behind the widget; payment methods in the language chosen.</summary>
    public ObservableCollection<DrillRow> DrillRows { get; } = new();

    /// <summary>Opens the rows behind a widget, for the same location and day as the figures.</summary>
    [RelayCommand]
    private async Task OpenDrillAsync(DashboardDrill kind)
    {
        // Waits for the running load so the drill does not open ahead of its figures. A failed
        // load rethrows here. The location and day are read again below.
        await _load;
        _drill = await _queries.DrillAsync(Today, kind, _locations.CurrentLocationId);
        DrillKind = kind;
        DrillTitle = _loc[$"Drill.title.{(int)kind}"];
        ShowDrillRows();
    }

    private void ShowDrillRows()
    {
        DrillRows.Clear();
        foreach (var row in _drill)
            DrillRows.Add(DrillKind == DashboardDrill.CollectedByMethod ? row with { Label = MethodLabel(row.Label) } : row);
    }

    [RelayCommand]
    private void CloseDrill()
    {
        DrillKind = null;
        // Cleared along with the kind, so a later Show (as on a culture change) does not refill
        // the rows.
        _drill = [];
        DrillRows.Clear();
    }
}
