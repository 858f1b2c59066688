using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>One due recall: the patient, the due date and how many days it is overdue.</summary>
public sealed record RecallRowViewModel(string PatientName, string DueDisplay, string OverdueDisplay);

/// <summary>
/// The recalls due today (RecallsView): generates the due ones from the recall rules, sends their
/// reminders through the clinic's messaging, and shows the recall conversion.
/// </summary>
public partial class RecallsViewModel : ViewModelBase
{
    private readonly IRecallService _recalls;
    private readonly ILocalizationService _loc;
    private readonly TimeProvider _clock;
    private readonly bool _readOnly;
    private IReadOnlyList<DueRecall> _due = [];
    private RecallConversion _conversion = new(0, 0, 0, 0);

    public RecallsViewModel(IRecallService recalls, ILocalizationService loc, TimeProvider clock, bool readOnly = false)
    {
        _recalls = recalls;
        _readOnly = readOnly;
        _loc = loc;
        _clock = clock;
        _loc.CultureChanged += (_, _) => Show();
    }

    public ObservableCollection<RecallRowViewModel> Rows { get; } = new();

    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private string _conversionDisplay = string.Empty;
    [ObservableProperty] private string _conversionDetail = string.Empty;

    /// <summary>The last action's outcome; hidden while null.</summary>
    [ObservableProperty] private string? _message;

    /// <summary>Why the last action failed; hidden while null.</summary>
    [ObservableProperty] private string? _error;

    /// <summary>What an action reloads: this screen, or the Comms screen that holds it as its Recalls tab.</summary>
    public Func<Task>? Reload { get; set; }

    /// <summary>False under an expired licence: Generate due and Send reminders are not offered.</summary>
    public bool CanWrite => !_readOnly;

    private DateOnly Today => DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);

    /// <summary>Reconciles the recalls met by later bookings or visits, then reads the due ones and the conversion.</summary>
    public async Task LoadAsync()
    {
        await _recalls.ReconcileAsync(Today);
        _due = await _recalls.DueAsync(Today);
        _conversion = await _recalls.ConversionAsync();
        Show();
    }

    private void Show()
    {
        Rows.Clear();
        foreach (var r in _due)
            Rows.Add(new RecallRowViewModel(r.PatientName, r.DueOn.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                r.DaysOverdue == 0 ? _loc["Recalls.today"] : $"{r.DaysOverdue} {_loc["Recalls.overdue"]}"));
        IsEmpty = Rows.Count == 0;
        ConversionDisplay = $"{_loc["Recalls.conversion"]}: {Math.Round(_conversion.Rate * 100)}%";
        ConversionDetail = string.Format(_loc["Recalls.conversionDetail"], _conversion.Booked + _conversion.Converted, _conversion.Reminded);
    }

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private Task GenerateAsync() => RunAsync(async () => string.Format(_loc["Recalls.generated"], await _recalls.GenerateDueAsync(Today)));

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private Task RemindAsync() => RunAsync(async () => string.Format(_loc["Recalls.reminded"], await _recalls.SendRemindersAsync(Today)));

    /// <summary>Runs an action, shows its outcome and reloads; a failure shows why.</summary>
    private async Task RunAsync(Func<Task<string>> action)
    {
        try
        {
            (Message, Error) = (await action(), null);
            await (Reload ?? LoadAsync)();
        }
        catch (Exception ex)
        {
            (Message, Error) = (null, $"{_loc["Recalls.actionFailed"]}: {ex.GetBaseException().Message}");
        }
    }
}
