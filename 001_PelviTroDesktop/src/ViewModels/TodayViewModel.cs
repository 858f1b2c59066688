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

/// <summary>One appointment of the day board with its time and status chip.</summary>
public sealed record TodayRowViewModel(TodayAppointment Appointment, string TimeDisplay, string StatusDisplay);

/// <summary>One patient of the waiting room with what they came for and what they owe.</summary>
public sealed record WaitingRowViewModel(TodayWaiting Patient, string Detail, string BalanceDisplay);

/// <summary>One blocked stretch of the day.</summary>
public sealed record BlockRowViewModel(string TimeDisplay, string Text);

/// <summary>One appointment of the calendar list.</summary>
public sealed record CalendarRowViewModel(CalendarAppointment Appointment, string DayDisplay, string TimeDisplay,
    string DoctorName, string StatusDisplay);

/// <summary>A choice of a picker: its value (null for "any") and its text.</summary>
public sealed record TodayOption(int? Value, string Label);

/// <summary>A doctor of the calendar's filter; unticking one hides their appointments.</summary>
public sealed partial class DoctorFilterViewModel(CalendarProvider provider, Action changed) : ObservableObject
{
    public CalendarProvider Provider { get; } = provider;

    [ObservableProperty] private bool _isSelected = true;

    partial void OnIsSelectedChanged(bool value) => changed();
}

/// <summary>
/// The Today row (TodayView): the day board (schedule with its status actions, counts, waiting room,
/// blocked time), the reschedule panel, the calendar list, the waitlist and the block-time form.
/// Times are read and typed as UTC wall-clock, as the booking form stores them.
/// </summary>
public partial class TodayViewModel : ViewModelBase
{
    private readonly ITodayQueries _today;
    private readonly ICalendarQueries _calendar;
    private readonly IWaitlistService _waitlist;
    private readonly IScheduleBlockService _blocks;
    private readonly IAppointmentRepository _appointments;
    private readonly ILocalizationService _loc;
    private readonly LocationContext _locations;
    private readonly DateOnly _day;
    private readonly bool _readOnly;
    private IReadOnlyList<CalendarAppointment> _week = [];

    public TodayViewModel(ITodayQueries today, ICalendarQueries calendar, IWaitlistService waitlist,
        IScheduleBlockService blocks, IAppointmentRepository appointments, ILocalizationService loc,
        LocationContext locations, TimeProvider clock, bool readOnly = false)
    {
        _today = today;
        _calendar = calendar;
        _waitlist = waitlist;
        _blocks = blocks;
        _appointments = appointments;
        _loc = loc;
        _locations = locations;
        _readOnly = readOnly;
        _day = DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);
        _calendarDay = _day;
        FillOptions();
        _loc.CultureChanged += (_, _) =>
        {
            FillOptions();
            OnPropertyChanged(nameof(RescheduleSaveLabel));
            _ = LoadAsync();
        };
    }

    /// <summary>"+ Appointment": the host opens the booking form.</summary>
    public Action? OnBook { get; set; }
    /// <summary>Start visit / Open visit: the host opens the visit screen for the patient.</summary>
    public Action<Guid>? OnStartVisit { get; set; }
    /// <summary>Open profile: the host opens the patient's profile.</summary>
    public Action<Guid>? OnOpenPatient { get; set; }
    /// <summary>The waitlist's Book: the host opens the booking form for the entry.</summary>
    public Action<WaitlistItem>? OnBookWaitlist { get; set; }

    /// <summary>False under an expired licence or without schedule.write: the board's and the waitlist's write actions are not offered.</summary>
    public bool CanWrite => !_readOnly;

    // ---- day board ---------------------------------------------------------

    public ObservableCollection<TodayRowViewModel> Schedule { get; } = new();
    public ObservableCollection<WaitingRowViewModel> Waiting { get; } = new();
    public ObservableCollection<BlockRowViewModel> Blocks { get; } = new();
    [ObservableProperty] private int _booked;
    [ObservableProperty] private int _inTreatment;
    [ObservableProperty] private int _waitingCount;
    [ObservableProperty] private int _done;
    [ObservableProperty] private int _noShow;
    [ObservableProperty] private bool _isScheduleEmpty;

    /// <summary>Reads the board, the day's blocks, the waitlist and the calendar.</summary>
    public async Task LoadAsync()
    {
        var board = await _today.BoardAsync(_day, _locations.CurrentLocationId);
        Schedule.Clear();
        foreach (var a in board.Schedule)
            Schedule.Add(new TodayRowViewModel(a, Time(a.Start), _loc[$"Appt.status.{a.Status}"]));
        Waiting.Clear();
        foreach (var w in board.Waiting)
            Waiting.Add(new WaitingRowViewModel(w, w.Detail.Length > 0 ? w.Detail : _loc["Today.waitingDefault"],
                MoneyFormatter.Current.Format(w.Balance)));
        (Booked, InTreatment, WaitingCount, Done, NoShow) = (board.Booked, board.InTreatment, board.WaitingCount, board.Done, board.NoShow);
        IsScheduleEmpty = Schedule.Count == 0;

        Blocks.Clear();
        foreach (var b in await _blocks.ForDayAsync(_day))
            Blocks.Add(new BlockRowViewModel(Time(b.Start) + "–" + Time(b.Start.AddMinutes(b.DurationMinutes)),
                string.Join(" · ", new[] { _loc["Block.blocked"], _loc[$"Block.reason.{b.Reason}"], b.Note }
                    .Where(s => !string.IsNullOrWhiteSpace(s)))));

        await LoadWaitlistAsync();
        await LoadCalendarAsync();
    }

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private void Book() => OnBook?.Invoke();

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private Task CheckInAsync(TodayRowViewModel row) => SetStatusAsync(row, 2);

    /// <summary>Puts the patient in the chair and opens their visit.</summary>
    [RelayCommand(CanExecute = nameof(CanWrite))]
    private async Task StartVisitAsync(TodayRowViewModel row)
    {
        await _appointments.SetStatusAsync(row.Appointment.Id, 3);
        OnStartVisit?.Invoke(row.Appointment.PatientId);
    }

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private Task MarkDoneAsync(TodayRowViewModel row) => SetStatusAsync(row, 4);

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private Task MarkNoShowAsync(TodayRowViewModel row) => SetStatusAsync(row, 5);

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private Task CancelAppointmentAsync(TodayRowViewModel row) => SetStatusAsync(row, 6);

    [RelayCommand]
    private void OpenPatient(TodayRowViewModel row) => OnOpenPatient?.Invoke(row.Appointment.PatientId);

    private async Task SetStatusAsync(TodayRowViewModel row, int status)
    {
        await _appointments.SetStatusAsync(row.Appointment.Id, status);
        await LoadAsync();
    }

    // ---- reschedule --------------------------------------------------------

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsRescheduling))] private TodayRowViewModel? _rescheduleRow;
    [ObservableProperty] private string _rescheduleDate = string.Empty;
    [ObservableProperty] private string _rescheduleTime = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasConflict), nameof(RescheduleSaveLabel))]
    private string _conflictWarning = string.Empty;
    /// <summary>A date or time that doesn't parse; hidden while null.</summary>
    [ObservableProperty] private string? _rescheduleError;

    public bool IsRescheduling => RescheduleRow is not null;
    public bool HasConflict => ConflictWarning.Length > 0;
    /// <summary>After a clash the same button saves over it.</summary>
    public string RescheduleSaveLabel => _loc[HasConflict ? "Resched.saveAnyway" : "Resched.save"];

    partial void OnRescheduleDateChanged(string value) => ConflictWarning = string.Empty;
    partial void OnRescheduleTimeChanged(string value) => ConflictWarning = string.Empty;

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private void Reschedule(TodayRowViewModel row)
    {
        RescheduleRow = row;
        RescheduleDate = row.Appointment.Start.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        RescheduleTime = Time(row.Appointment.Start);
        (ConflictWarning, RescheduleError) = (string.Empty, null);
    }

    [RelayCommand]
    private void CancelReschedule() => (RescheduleRow, ConflictWarning, RescheduleError) = (null, string.Empty, null);

    /// <summary>
    /// Moves the appointment; a clash with the same doctor is shown first, and a second save over
    /// the shown clash moves it anyway. A date or time that doesn't parse is refused.
    /// </summary>
    [RelayCommand]
    private async Task SaveRescheduleAsync()
    {
        if (RescheduleRow is not { } row) return;
        if (!DateOnly.TryParse(RescheduleDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            || !TimeOnly.TryParse(RescheduleTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
        {
            RescheduleError = _loc["Block.badTime"];
            return;
        }
        RescheduleError = null;
        var start = new DateTimeOffset(d.ToDateTime(t), TimeSpan.Zero);
        if (!HasConflict)
        {
            // The board row carries neither the doctor nor the length; the week's entry has both.
            var booked = (await _calendar.WeekAsync(Monday(_day))).First(a => a.Id == row.Appointment.Id);
            var conflict = await _appointments.FindConflictAsync(start, booked.DurationMinutes, booked.ProviderId, booked.Id);
            if (conflict is not null)
            {
                ConflictWarning = string.Format(CultureInfo.CurrentCulture, _loc["Resched.conflict"], conflict.PatientName, Time(conflict.Start));
                return;
            }
        }
        await _appointments.RescheduleAsync(row.Appointment.Id, start);
        RescheduleRow = null;
        ConflictWarning = string.Empty;
        await LoadAsync();
    }

    // ---- calendar ----------------------------------------------------------

    public ObservableCollection<CalendarRowViewModel> CalendarRows { get; } = new();
    public ObservableCollection<DoctorFilterViewModel> Doctors { get; } = new();
    public ObservableCollection<TodayOption> StatusOptions { get; } = new();
    [ObservableProperty] private TodayOption? _selectedStatus;
    [ObservableProperty] private bool _isCalendar;
    [ObservableProperty] private bool _isWeek = true;
    [ObservableProperty] private DateOnly _calendarDay;
    [ObservableProperty] private string _periodDisplay = string.Empty;
    [ObservableProperty] private bool _noDoctorChosen;

    partial void OnSelectedStatusChanged(TodayOption? value) => FilterCalendar();

    [RelayCommand] private void ShowList() => IsCalendar = false;
    [RelayCommand] private void ShowCalendar() => IsCalendar = true;
    [RelayCommand] private Task DayViewAsync() => MoveCalendarAsync(false, CalendarDay);
    [RelayCommand] private Task WeekViewAsync() => MoveCalendarAsync(true, CalendarDay);
    [RelayCommand] private Task GoTodayAsync() => MoveCalendarAsync(false, _day);
    [RelayCommand] private Task ThisWeekAsync() => MoveCalendarAsync(true, _day);
    [RelayCommand] private Task PreviousAsync() => MoveCalendarAsync(IsWeek, CalendarDay.AddDays(IsWeek ? -7 : -1));
    [RelayCommand] private Task NextAsync() => MoveCalendarAsync(IsWeek, CalendarDay.AddDays(IsWeek ? 7 : 1));

    /// <summary>visit.read: the calendar's Open visit is offered.</summary>
    public bool CanOpenVisit { get; init; }

    [RelayCommand(CanExecute = nameof(CanOpenVisit))]
    private void OpenVisit(CalendarRowViewModel row) => OnStartVisit?.Invoke(row.Appointment.PatientId);

    private async Task MoveCalendarAsync(bool week, DateOnly day)
    {
        (IsWeek, CalendarDay) = (week, day);
        await LoadCalendarAsync();
    }

    private async Task LoadCalendarAsync()
    {
        _week = await _calendar.WeekAsync(Monday(CalendarDay), _locations.CurrentLocationId);
        if (Doctors.Count == 0)
            foreach (var p in await _calendar.ProvidersAsync())
                Doctors.Add(new DoctorFilterViewModel(p, FilterCalendar));
        var monday = Monday(CalendarDay);
        PeriodDisplay = IsWeek ? $"{monday:dd.MM} – {monday.AddDays(6):dd.MM.yyyy}" : $"{CalendarDay:dd.MM.yyyy}";
        FilterCalendar();
    }

    /// <summary>
    /// The shown day or week, of the ticked doctors and the chosen status. An appointment with no
    /// doctor shows whichever doctors are ticked; with none ticked the list asks for one.
    /// </summary>
    private void FilterCalendar()
    {
        CalendarRows.Clear();
        var chosen = Doctors.Where(d => d.IsSelected).ToDictionary(d => d.Provider.Id, d => d.Provider.Name);
        NoDoctorChosen = Doctors.Count > 0 && chosen.Count == 0;
        if (NoDoctorChosen) return;
        foreach (var a in _week)
        {
            if (!IsWeek && DateOnly.FromDateTime(a.Start.UtcDateTime) != CalendarDay) continue;
            if (a.ProviderId is { } doctor && Doctors.Count > 0 && !chosen.ContainsKey(doctor)) continue;
            if (SelectedStatus?.Value is { } status && a.Status != status) continue;
            CalendarRows.Add(new CalendarRowViewModel(a, $"{_loc.ShortDay(a.Start.UtcDateTime.DayOfWeek)} {a.Start.UtcDateTime:dd.MM}",
                Time(a.Start), a.ProviderId is { } id ? chosen.GetValueOrDefault(id, "—") : "—", _loc[$"Appt.status.{a.Status}"]));
        }
    }

    // ---- waitlist ----------------------------------------------------------

    public ObservableCollection<WaitlistItem> Waitlist { get; } = new();
    [ObservableProperty] private string _standbyDisplay = string.Empty;
    [ObservableProperty] private bool _isWaitlistEmpty;

    private async Task LoadWaitlistAsync()
    {
        Waitlist.Clear();
        foreach (var w in await _waitlist.ListAsync()) Waitlist.Add(w);
        StandbyDisplay = $"{Waitlist.Count} {_loc["Waitlist.standbyCount"]}";
        IsWaitlistEmpty = Waitlist.Count == 0;
    }

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private async Task SeatAsync(WaitlistItem item)
    {
        await _waitlist.SeatAsync(item.Id);
        await LoadWaitlistAsync();
    }

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private void BookWaitlist(WaitlistItem item) => OnBookWaitlist?.Invoke(item);

    // ---- block time --------------------------------------------------------

    public ObservableCollection<TodayOption> ReasonOptions { get; } = new();
    [ObservableProperty] private bool _isBlockFormOpen;
    [ObservableProperty] private string _blockStart = string.Empty;
    [ObservableProperty] private decimal? _blockMinutes = 60;
    [ObservableProperty] private TodayOption? _blockReason;
    [ObservableProperty] private string _blockNote = string.Empty;
    [ObservableProperty] private string? _blockError;

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private void OpenBlockForm() => (IsBlockFormOpen, BlockError) = (true, null);

    [RelayCommand]
    private void CancelBlock() => IsBlockFormOpen = false;

    /// <summary>Blocks the stretch of today; a start that is no time of day is refused.</summary>
    [RelayCommand]
    private async Task SaveBlockAsync()
    {
        if (!TimeOnly.TryParse(BlockStart.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var start))
        {
            BlockError = _loc["Block.badTime"];
            return;
        }
        await _blocks.BlockAsync(_day, start, (int)(BlockMinutes ?? 60), BlockReason?.Value ?? 0, BlockNote.Trim());
        (IsBlockFormOpen, BlockError, BlockStart, BlockNote) = (false, null, string.Empty, string.Empty);
        await LoadAsync();
    }

    // ---- helpers -----------------------------------------------------------

    /// <summary>The status and reason pickers in the current language, keeping their choices.</summary>
    private void FillOptions()
    {
        var status = SelectedStatus?.Value;
        var reason = BlockReason?.Value ?? 0;
        StatusOptions.Clear();
        StatusOptions.Add(new TodayOption(null, _loc["Cal.anyStatus"]));
        for (var s = 0; s <= 6; s++) StatusOptions.Add(new TodayOption(s, _loc[$"Appt.status.{s}"]));
        ReasonOptions.Clear();
        for (var r = 0; r <= 2; r++) ReasonOptions.Add(new TodayOption(r, _loc[$"Block.reason.{r}"]));
        SelectedStatus = StatusOptions.First(o => o.Value == status);
        BlockReason = ReasonOptions[reason];
    }

    private static DateOnly Monday(DateOnly day) => day.AddDays(-(((int)day.DayOfWeek + 6) % 7));

    private static string Time(DateTimeOffset at) => at.UtcDateTime.ToString("HH:mm", CultureInfo.InvariantCulture);
}
