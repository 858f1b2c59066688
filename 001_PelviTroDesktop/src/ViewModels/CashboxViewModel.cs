using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PelviTro.Application;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Domain.Cashbox;
using PelviTro.Export;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>One movement line of the open session.</summary>
public sealed record CashMovementRowViewModel(string TimeDisplay, string TypeDisplay, string Reason, string AmountDisplay);

/// <summary>
/// The till (CashboxView): open a session with its float, cash in / out, X-read as PDF, Z-close
/// against the counted total. Opening and cash in / out are offered with <c>canMove</c>, Z-close with
/// <c>canZClose</c>; the X-read and the lists always.
/// </summary>
public partial class CashboxViewModel : ViewModelBase
{
    private readonly ICashboxService _cashbox;
    private readonly ICashboxQueries _queries;
    private readonly IClinicSettingsService _settings;
    private readonly IFileSaveService _files;
    private readonly ILocalizationService _loc;
    private readonly TimeProvider _clock;
    private readonly Guid? _locationId;
    /// <summary>
    /// The last loaded summary. Cash in / out and Z-close act on its session id, so a movement or
    /// close needs a LoadAsync first.
    /// </summary>
    private CashboxSummary? _summary;

    public CashboxViewModel(ICashboxService cashbox, ICashboxQueries queries, IClinicSettingsService settings,
        IFileSaveService files, ILocalizationService loc, TimeProvider clock, Guid? locationId = null,
        bool canMove = true, bool canZClose = true)
    {
        _cashbox = cashbox;
        _queries = queries;
        _settings = settings;
        _files = files;
        _loc = loc;
        _clock = clock;
        _locationId = locationId;
        CanMove = canMove;
        CanZClose = canZClose;
    }

    public bool CanMove { get; }
    public bool CanZClose { get; }

    public ObservableCollection<CashMovementRowViewModel> Movements { get; } = new();

    [ObservableProperty] private bool _hasOpenSession;
    [ObservableProperty] private string _openedAtDisplay = string.Empty;
    [ObservableProperty] private string _openingFloatDisplay = string.Empty;
    [ObservableProperty] private string _cashPaymentsDisplay = string.Empty;
    [ObservableProperty] private string _movementsInDisplay = string.Empty;
    [ObservableProperty] private string _movementsOutDisplay = string.Empty;
    [ObservableProperty] private string _expectedDisplay = string.Empty;

    [ObservableProperty] private string _openingFloatText = string.Empty;
    [ObservableProperty] private string _amountText = string.Empty;
    [ObservableProperty] private string _reasonText = string.Empty;
    [ObservableProperty] private string _countedText = string.Empty;

    /// <summary>The last outcome (Z-number and variance, saved file) or error; hidden while null.</summary>
    [ObservableProperty] private string? _message;

    /// <summary>Reads the open session (if any) of this location.</summary>
    public async Task LoadAsync()
    {
        var s = await _queries.CurrentAsync(_locationId);
        _summary = s;
        HasOpenSession = s.HasOpenSession;
        // Shown in local time with a fixed pattern that does not follow the UI culture.
        OpenedAtDisplay = s.HasOpenSession ? s.OpenedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) : string.Empty;
        OpeningFloatDisplay = Money(s.OpeningFloat);
        CashPaymentsDisplay = Money(s.CashPayments);
        MovementsInDisplay = Money(s.MovementsIn);
        MovementsOutDisplay = Money(s.MovementsOut);
        ExpectedDisplay = Money(s.Expected);
        Movements.Clear();
        foreach (var m in s.Movements)
        {
            var paidIn = m.Kind == (int)CashMovementKind.In;
            Movements.Add(new CashMovementRowViewModel(m.At.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture),
                _loc[paidIn ? "Cashbox.cashIn" : "Cashbox.cashOut"], m.Reason, (paidIn ? "+" : "-") + Money(m.Amount)));
        }
    }

    [RelayCommand(CanExecute = nameof(CanMove))]
    private Task OpenTillAsync() => RunAsync(async () =>
    {
        // An empty or unreadable float opens the till with 0. The text is cleared only on success,
        // so a refused open keeps it for correction.
        await _cashbox.OpenAsync(Parse(OpeningFloatText) ?? 0m, _locationId);
        OpeningFloatText = string.Empty;
    });

    [RelayCommand(CanExecute = nameof(CanMove))]
    private Task CashInAsync() => MoveAsync(CashMovementKind.In);

    [RelayCommand(CanExecute = nameof(CanMove))]
    private Task CashOutAsync() => MoveAsync(CashMovementKind.Out);

    private Task MoveAsync(CashMovementKind kind) => RunAsync(async () =>
    {
        // Without an open session or a parsable amount, nothing is sent and only the generic
        // failure text is shown. The reason is trimmed.
        if (_summary is not { HasOpenSession: true } s || Parse(AmountText) is not { } amount)
        {
            Message = _loc["Cashbox.actionFailed"];
            return;
        }
        await _cashbox.AddMovementAsync(s.SessionId, kind, amount, ReasonText.Trim());
        AmountText = string.Empty;
        ReasonText = string.Empty;
    });

    /// <summary>The X-read of the open session as PDF, through the save dialog.</summary>
    [RelayCommand]
    private Task XReadAsync() => RunAsync(async () =>
    {
        // Reloaded first so the PDF has the latest movements. With no open session nothing is
        // saved and no message is shown.
        await LoadAsync();
        if (_summary is not { HasOpenSession: true } s) return;
        var clinic = await _settings.GetAsync();
        var labels = new CashboxXReadLabels(_loc["Cashbox.xreadTitle"], _loc["Cashbox.sessionOpen"],
            _loc["Cashbox.openingFloat"], _loc["Cashbox.cashCollected"], _loc["Cashbox.out"],
            _loc["Cashbox.expectedInDrawer"], _loc["Cashbox.movements"], _loc["Cashbox.colTime"],
            _loc["Cashbox.colType"], _loc["Cashbox.colReason"], _loc["Cashbox.colAmount"],
            _loc["Cashbox.cashIn"], _loc["Cashbox.cashOut"]);
        var at = _clock.GetLocalNow();
        var pdf = CashboxXReadDocument.BuildPdf(s, clinic.DisplayName, clinic.Address, labels, at);
        // Named with the local date and time to the minute. A cancelled dialog gives null and
        // leaves Message cleared.
        var path = await _files.SaveAsync($"X-{at:yyyyMMdd-HHmm}.pdf", "pdf", "PDF", pdf);
        if (path is not null) Message = path;
    });

    /// <summary>Closes the open session against the counted total; shows the Z-number and variance.</summary>
    [RelayCommand(CanExecute = nameof(CanZClose))]
    private Task ZCloseAsync() => RunAsync(async () =>
    {
        // The count is checked before the session, so a missing count gets its own message even
        // when no session is loaded.
        if (Parse(CountedText) is not { } counted)
        {
            Message = _loc["Cashbox.countRequired"];
            return;
        }
        if (_summary is not { HasOpenSession: true } s) return;
        var z = await _cashbox.ZCloseAsync(s.SessionId, counted);
        CountedText = string.Empty;
        // The variance is formatted with its sign, so both an overage and a shortfall are visible.
        Message = z.ZNumber + " · " + string.Format(_loc["Cashbox.variance"], MoneyFormatter.Current.FormatSigned(z.Variance));
    });

    /// <summary>Runs an action, shows a refused one with the service's reason, and reloads.</summary>
    private async Task RunAsync(Func<Task> action)
    {
        // Cleared first so an earlier outcome does not linger. Only these two exception types are
        // shown; any other propagates and skips the reload.
        Message = null;
        try
        {
            await action();
        }
        catch (Exception ex) when (ex is InvalidOperationException or DbUpdateException)
        {
            // The innermost exception's message, so a database error shows its root cause.
            Message = ex.GetBaseException().Message;
        }
        // Reloads after success and after a refusal, so the view shows the stored state.
        await LoadAsync();
    }

    private static decimal? Parse(string text) =>
        decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;

    private static string Money(decimal v) => MoneyFormatter.Current.Format(v);
}
