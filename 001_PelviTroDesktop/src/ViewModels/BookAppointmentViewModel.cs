/*
 * A view model for a dialog that books one appointment. It lets the user pick an existing patient
 * or register a new one inline, and set date, time, duration, provider, procedure and location.
 * The constructor starts several fire-and-forget loads: patients plus the prefill, providers,
 * procedures, and clinic defaults. Property-changed hooks then keep free slots, conflict state and
 * duplicate state in step with the inputs. Saving is a staged command. A first click may stop to
 * show a duplicate-patient or overlap warning, and a later click with unchanged inputs goes ahead
 * and persists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Shared.Contracts;
using PelviTro.Desktop.Localization;

namespace PelviTro.Desktop.ViewModels;

/// <summary>Book an appointment — pick a patient, set date+time+duration.</summary>
public partial class BookAppointmentViewModel : ViewModelBase
{
    private readonly IAppointmentRepository _appointments;
    private readonly IPatientRepository _patients;
    private readonly ILocalizationService _loc;
    /// <summary>
    /// These nullable collaborators are optional constructor arguments. Each use checks for null or
    /// uses a null-conditional, so the dialog still works when the host supplies none of them.
    /// </summary>
    private readonly IUserQueries? _users;
    private readonly IServiceCatalogQueries? _serviceCatalog;
    private readonly PelviTro.Desktop.Composition.LicenseStateHolder? _license;
    private readonly PelviTro.Desktop.Composition.LocationContext? _locationContext;
    private readonly BookingPrefill? _prefill;
    /// <summary>
    /// Both stay null until the clinic settings give a parseable time, and while either is null
    /// IsOutsideHours reports false.
    /// </summary>
    private TimeOnly? _dayStart;
    private TimeOnly? _dayEnd;

    /// <summary>Multi-location: which location this booking is for.</summary>
    [ObservableProperty] private LocationItem? _selectedLocation;
    /// <summary>Shown only when there are ≥2 locations.</summary>
    public ObservableCollection<LocationItem> LocationOptions { get; } = new();
    /// <summary>
    /// This is computed from the collection count and has no change notification of its own, so
    /// InitLocations raises it by hand after filling the list.
    /// </summary>
    public bool ShowLocationPicker => LocationOptions.Count > 1;
    public string LocationLabel => _loc["Loc.location"];

    /// <summary>
    /// Copies the context's locations into the picker and preselects one. With no location context
    /// the list stays empty, SelectedLocation stays null, and the booking is saved without a
    /// location id.
    /// </summary>
    private void InitLocations()
    {
        if (_locationContext is null) return;
        foreach (var l in _locationContext.Locations) LocationOptions.Add(l);
        var target = _locationContext.CurrentLocationId ?? _locationContext.FirstLocationId;
        // Prefers the current location and falls back to the first location id. If neither matches
        // an option, it takes the first option, which is null when the list is empty.
        SelectedLocation = LocationOptions.FirstOrDefault(l => l.Id == target) ?? LocationOptions.FirstOrDefault();
        OnPropertyChanged(nameof(ShowLocationPicker));
    }

    /// <summary>
    /// Only positive minute values and parseable times override the built-in 30-minute duration,
    /// 15-minute slot and missing day hours. Any exception leaves everything as it was.
    /// </summary>
    private async Task LoadDefaultsAsync(IClinicSettingsService settings)
    {
        try
        {
            var s = await settings.GetAsync();
            // Assigning Duration runs OnDurationChanged, so a loaded default also clears any
            // conflict warning and starts a free-slot refresh.
            if (s.DefaultAppointmentMinutes > 0) Duration = s.DefaultAppointmentMinutes;
            if (s.SlotMinutes > 0) _slotMinutes = s.SlotMinutes;
            if (TimeOnly.TryParse(s.DayStart, CultureInfo.InvariantCulture, DateTimeStyles.None, out var ds)) _dayStart = ds;
            if (TimeOnly.TryParse(s.DayEnd,   CultureInfo.InvariantCulture, DateTimeStyles.None, out var de)) _dayEnd = de;
            // IsOutsideHours is computed from the day bounds just set, so bound controls must be
            // told to re-read it.
            OnPropertyChanged(nameof(IsOutsideHours));
        }
        catch { /* keep defaults */ }
    }

    // ---- Provider picker ------------------------------------------------
    public string ProviderLabel => _loc["BookAppt.provider"];
    /// <summary>"Any provider" (Id=null) plus every active dentist from the store.</summary>
    public ObservableCollection<ProviderOption> ProviderOptions { get; } = new();
    /// <summary>
    /// A null Id on the selected option, or no selection at all, is passed to the conflict and
    /// free-slot queries as no particular provider.
    /// </summary>
    [ObservableProperty] private ProviderOption? _selectedProvider;

    /// <summary>
    /// Rebuilds the list with a null-Id "any provider" entry first, followed by active users whose
    /// RoleKey equals "dentist" ignoring case. The prefill's provider is selected if it is in the
    /// list, and otherwise the first entry is selected.
    /// </summary>
    private async Task LoadProvidersAsync()
    {
        try
        {
            ProviderOptions.Clear();
            ProviderOptions.Add(new ProviderOption(null, _loc["BookAppt.anyProvider"]));
            if (_users is not null)
            {
                // If this listing throws, the lines that set SelectedProvider are skipped, so only
                // the "any provider" entry remains and nothing is selected.
                foreach (var u in await _users.ListAsync())
                    if (u.IsActive && string.Equals(u.RoleKey, "dentist", StringComparison.OrdinalIgnoreCase))
                        ProviderOptions.Add(new ProviderOption(u.Id, u.DisplayName));
            }
            Guid? providerId = _prefill?.ProviderId;
            var match = providerId is null ? null : System.Linq.Enumerable.FirstOrDefault(ProviderOptions, o => o.Id == providerId);
            // Setting the provider fires OnSelectedProviderChanged, which resets the conflict and
            // refreshes free slots.
            SelectedProvider = match ?? System.Linq.Enumerable.FirstOrDefault(ProviderOptions);
        }
        catch { /* keep just the "Any provider" option */ }
    }

    // ---- Procedure picker -----------------------------------------------
    public string ProcedureLabel => _loc["BookAppt.procedure"];
    /// <summary>"No procedure" plus the active catalog. Choosing one applies its duration + reason.</summary>
    public ObservableCollection<ProcedureOption> ProcedureOptions { get; } = new();
    [ObservableProperty] private ProcedureOption? _selectedProcedure;

    /// <summary>
    /// Rebuilds the list with a null-Id "no procedure" entry of 0 minutes, followed by the catalog
    /// rows returned for the true argument.
    /// </summary>
    private async Task LoadProceduresAsync()
    {
        try
        {
            ProcedureOptions.Clear();
            ProcedureOptions.Add(new ProcedureOption(null, _loc["BookAppt.noProcedure"], 0));
            if (_serviceCatalog is not null)
            {
                foreach (var row in await _serviceCatalog.ListAsync(true))
                    ProcedureOptions.Add(new ProcedureOption(row.Id, row.Name, row.DurationMinutes));
            }
            // Selecting the null-Id first entry makes OnSelectedProcedureChanged return at once,
            // so loading never changes Duration or Reason.
            SelectedProcedure = System.Linq.Enumerable.FirstOrDefault(ProcedureOptions);
        }
        catch { /* keep just the "No procedure" option */ }
    }

    /// <summary>Picking a catalog procedure (one with an Id) copies its duration into <see cref="Duration"/>
    /// and seeds <see cref="Reason"/> from its name — only when Reason is still empty, so it never
    /// clobbers what the user typed.</summary>
    partial void OnSelectedProcedureChanged(ProcedureOption? value)
    {
        // The pattern matches both a null value and an option whose Id is null.
        if (value is not { Id: not null }) return;
        // A zero or negative catalog duration keeps the current Duration. A positive one goes
        // through the Duration setter and so also refreshes free slots.
        if (value.DurationMinutes > 0) Duration = value.DurationMinutes;
        if (string.IsNullOrWhiteSpace(Reason)) Reason = value.Name;
    }

    // ---- Free-slots picker ------------------------------------------------
    public string FreeSlotsLabel => _loc["BookAppt.freeSlots"];
    public string NoFreeSlotsLabel => _loc["BookAppt.noFreeSlots"];
    /// <summary>Free start-times for the chosen provider+date+duration.</summary>
    public ObservableCollection<string> FreeSlots { get; } = new();
    [ObservableProperty] private bool _hasFreeSlots;
    /// <summary>True once a query has actually finished — so "no free slots" only shows after one ran.</summary>
    [ObservableProperty] private bool _freeSlotsChecked;
    /// <summary>
    /// This is derived from two flags without attribute notification, which is why
    /// RefreshFreeSlotsAsync raises it explicitly after changing them.
    /// </summary>
    public bool ShowNoFreeSlots => FreeSlotsChecked && !HasFreeSlots;

    [RelayCommand]
    private void PickSlot(string slot)
    {
        // Setting Time clears any conflict acknowledgement and re-evaluates IsOutsideHours. It
        // does not refresh the free-slot list.
        if (!string.IsNullOrWhiteSpace(slot)) Time = slot;
    }

    /// <summary>
    /// A counter that tags each free-slot query, so only the most recently started query may write
    /// its results.
    /// </summary>
    private int _freeSlotsVersion;

    private async Task RefreshFreeSlotsAsync()
    {
        // Example: a date change starts query 1, then a duration change starts query 2. When query
        // 1 returns, 1 is not equal to 2, so its slots are dropped.
        var version = ++_freeSlotsVersion;
        try
        {
            FreeSlots.Clear();
            FreeSlotsChecked = false;
            HasFreeSlots = false;
            OnPropertyChanged(nameof(ShowNoFreeSlots));
            // With an unparseable date or a non-positive duration, the list stays cleared and
            // FreeSlotsChecked stays false, so the "no free slots" text is not shown.
            if (!DateOnly.TryParse(Date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) || Duration <= 0)
                return;
            var slots = await _appointments.FindFreeSlotsAsync(SelectedProvider?.Id, d, Duration);
            if (version != _freeSlotsVersion) return;
            foreach (var t in slots)
                FreeSlots.Add(t.ToString("HH:mm", CultureInfo.InvariantCulture));
            HasFreeSlots = FreeSlots.Count > 0;
            FreeSlotsChecked = true;
            OnPropertyChanged(nameof(ShowNoFreeSlots));
        }
        catch
        {
            // A failed query that is no longer the latest leaves the newer query's state alone.
            // The latest one simply shows neither slots nor the empty message.
            if (version != _freeSlotsVersion) return;
            FreeSlotsChecked = false;
            OnPropertyChanged(nameof(ShowNoFreeSlots));
        }
    }

    /// <summary>Set by host to close.</summary>
    public Action? OnSaved { get; set; }
    /// <summary>Set by host on cancel.</summary>
    public Action? OnCancel { get; set; }

    /// <summary>Max patient rows fetched for the inline search.</summary>
    private const int PickerLimit = 20;

    /// <summary>
    /// Only the first three arguments are required. The loads below run concurrently and are not
    /// awaited, so the dialog opens before any of them finishes.
    /// </summary>
    public BookAppointmentViewModel(
        IAppointmentRepository appointments,
        IPatientRepository patients,
        ILocalizationService loc,
        IClinicSettingsService? settings = null,
        BookingPrefill? prefill = null,
        PelviTro.Desktop.Composition.LicenseStateHolder? license = null,
        PelviTro.Desktop.Composition.LocationContext? locationContext = null,
        IUserQueries? users = null,
        IServiceCatalogQueries? serviceCatalog = null)
    {
        _appointments = appointments;
        _patients = patients;
        _loc = loc;
        _users = users;
        _serviceCatalog = serviceCatalog;
        _license = license;
        _locationContext = locationContext;
        _prefill = prefill;
        // Culture switches re-raise every localized label so bound text re-reads the localization
        // service.
        _loc.CultureChanged += (_, _) => RaiseLabels();
        InitLocations();
        // Defaults are optional — without them, just the hard-coded 30/09:00 and 15-min snap stand.
        _ = LoadPatientsAsync();
        _ = LoadProvidersAsync();
        _ = LoadProceduresAsync();
        if (settings is not null) _ = LoadDefaultsAsync(settings);
    }

    /// <summary>
    /// Changing the selection re-evaluates CanSave and the Save command, and switches the view
    /// between the search box and the selected name.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave), nameof(HasSelection), nameof(ShowSearch), nameof(SelectedName))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private Shared.Contracts.PatientListItem? _selectedPatient;
    /// <summary>
    /// Every keystroke starts a new search through OnPatientQueryChanged.
    /// </summary>
    [ObservableProperty] private string _patientQuery = "";
    public ObservableCollection<Shared.Contracts.PatientListItem> Results { get; } = new();
    /// <summary>
    /// True only when a non-blank query returned nothing, so an empty box never shows "no match".
    /// </summary>
    [ObservableProperty] private bool _isPickerEmpty;

    /// <summary>Patient kind: false = pick an existing patient, true = register a new one inline.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave), nameof(ShowSearch))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isNewPatient;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanSave))] [NotifyCanExecuteChangedFor(nameof(SaveCommand))] private string _newFirstName = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanSave))] [NotifyCanExecuteChangedFor(nameof(SaveCommand))] private string _newLastName = "";
    [ObservableProperty] private string _newPhone = "";
    // Date defaults to today (UTC).
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanSave))] [NotifyCanExecuteChangedFor(nameof(SaveCommand))] private string _date = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanSave))] [NotifyCanExecuteChangedFor(nameof(SaveCommand))] private string _time = "09:00";
    [ObservableProperty] private int _duration = 30;
    [ObservableProperty] private string _reason = string.Empty;
    [ObservableProperty] private bool _saveFailed;
    // ---- inline conflict warning (overlaps override) --------------------
    private bool _conflictAck; // true after the user saved once over a conflict — next Save persists

    /// <summary>
    /// A non-empty value both shows the warning and switches the save button text to "save anyway".
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasConflictWarning), nameof(SaveLabel))]
    private string _conflictWarning = "";

    public bool HasConflictWarning => !string.IsNullOrEmpty(ConflictWarning);

    // ---- "looks like an existing patient" warning (registration only) ----
    public ObservableCollection<Shared.Contracts.PatientListItem> DuplicateMatches { get; } = new();
    public bool HasDuplicateMatches => DuplicateMatches.Count > 0;
    /// <summary>
    /// This is set on the second save click while a duplicate warning is showing. Any edit to the
    /// new patient's name or phone clears it.
    /// </summary>
    private bool _dupAck;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SaveLabel))]
    private bool _hasDuplicateWarning;
    public string DuplicateTitle => _loc["Dup.title"];

    partial void OnPatientQueryChanged(string value) => _ = RefreshResultsAsync(value);
    partial void OnNewFirstNameChanged(string value) => ResetDuplicate();
    partial void OnNewLastNameChanged(string value)  => ResetDuplicate();
    partial void OnNewPhoneChanged(string value)     => ResetDuplicate();
    /// <summary>
    /// Date, duration and provider changes all alter which slots are free and whether an overlap
    /// exists, so each one clears the conflict state and re-queries slots.
    /// </summary>
    partial void OnDateChanged(string value)     { ResetConflict(); _ = RefreshFreeSlotsAsync(); }
    /// <summary>
    /// A time change affects overlap but not the list of free slots, so only the conflict state and
    /// the hours warning are updated.
    /// </summary>
    partial void OnTimeChanged(string value)     { ResetConflict(); OnPropertyChanged(nameof(IsOutsideHours)); }
    partial void OnDurationChanged(int value)    { ResetConflict(); _ = RefreshFreeSlotsAsync(); }
    partial void OnSelectedProviderChanged(ProviderOption? value) { ResetConflict(); _ = RefreshFreeSlotsAsync(); }
    /// <summary>
    /// Clearing the text also clears HasConflictWarning, so the next save runs a fresh conflict
    /// probe.
    /// </summary>
    private void ResetConflict() { _conflictAck = false; ConflictWarning = ""; }
    private void ResetDuplicate()
    {
        _dupAck = false;
        // HasDuplicateMatches is computed from the collection count, so it is raised by hand after
        // clearing.
        HasDuplicateWarning = false; DuplicateMatches.Clear(); OnPropertyChanged(nameof(HasDuplicateMatches));
    }

    /// <summary>When the dentist chose to use an existing-patient match.</summary>
    [RelayCommand]
    private void UseExistingPatient(Shared.Contracts.PatientListItem p)
    {
        // Selects the suggested patient and leaves registration mode. Clearing the warning means a
        // later save will not carry a stale duplicate acknowledgement.
        SelectedPatient = p;
        IsNewPatient = false;
        ResetDuplicate();
    }

    /// <summary>Select an existing patient from the picker.</summary>
    [RelayCommand]
    private void PickPatient(Shared.Contracts.PatientListItem p) => SelectedPatient = p;

    /// <summary>Clear the selection and let the dentist search again.</summary>
    [RelayCommand]
    private void ClearSelection()
    {
        SelectedPatient = null;
        IsNewPatient = false;
    }

    /// <summary>Switch to inline new-patient registration.</summary>
    [RelayCommand]
    private void StartNewPatient()
    {
        IsNewPatient = true;
        SelectedPatient = null;
        // Carries the typed search text into the first-name field, but only when the field is
        // still blank, so a name already entered is not overwritten.
        if (!string.IsNullOrWhiteSpace(PatientQuery) && string.IsNullOrWhiteSpace(NewFirstName))
        {
            NewFirstName = PatientQuery.Trim();
        }
    }

    /// <summary>Leave new-patient mode — back to the live search list.</summary>
    [RelayCommand]
    private void BackToSearch() => IsNewPatient = false;

    /// <summary>Quick duration ±: nudge by one slot, floored at one slot. Resets any conflict ack.</summary>
    private int _slotMinutes = 15;

    [RelayCommand]
    private void IncreaseDuration() => Duration += _slotMinutes;

    [RelayCommand]
    private void DecreaseDuration() => Duration = Math.Max(_slotMinutes, Duration - _slotMinutes);

    private async Task RefreshResultsAsync(string query)
    {
        try
        {
            var q = (query ?? "").Trim();
            // A blank query is sent as null. At most PickerLimit rows are requested, and only the
            // first 8 of them are displayed below.
            var all = await _patients.SearchAsync(string.IsNullOrWhiteSpace(q) ? null : q, PickerLimit);
            Results.Clear();
            foreach (var p in all.Take(8))
                Results.Add(p);
            IsPickerEmpty = Results.Count == 0 && q.Length > 0;
        }
        catch { /* keep going */ }
    }

    /// <summary>True when the chosen Time falls outside the clinic's configured day hours (soft warn).</summary>
    public bool IsOutsideHours
    {
        get
        {
            // Unknown day bounds or an unparseable time give no warning, so this is only a soft
            // hint.
            if (_dayStart is null || _dayEnd is null) return false;
            if (!TimeOnly.TryParse(Time, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)) return false;
            // Both bounds are inclusive. With a 08:00–17:00 day, a time of 17:00 is inside and
            // 17:15 is outside.
            return t < _dayStart.Value || t > _dayEnd.Value;
        }
    }
    public string OutsideHoursLabel => _loc["Book.outsideHours"];
    public string UseExistingLabel => _loc["Dup.useExisting"];
    /// <summary>
    /// When both warnings could apply, the conflict text wins over the duplicate text.
    /// </summary>
    public string SaveLabel =>
        HasConflictWarning ? _loc["Book.saveAnyway"]
        : HasDuplicateWarning ? _loc["Dup.createAnyway"]
        : _loc["BookAppt.save"];

    /// <summary>
    /// Requires a parseable date and time. A new patient also needs a non-blank first and last
    /// name, while an existing patient must be selected. Writes must not be blocked by the license,
    /// and an absent license holder counts as not blocking.
    /// </summary>
    public bool CanSave =>
        DateOnly.TryParse(Date, CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
        && TimeOnly.TryParse(Time, CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
        && (IsNewPatient ? NewFirstName.Trim().Length > 0 && NewLastName.Trim().Length > 0 : SelectedPatient is not null)
        && _license?.BlocksWrites != true;
    public string Title => _loc["BookAppt.title"];
    public string PatientLabel => _loc["BookAppt.patient"];
    public string DateLabel => _loc["BookAppt.date"];
    public string TimeLabel => _loc["BookAppt.time"];
    public string DurationLabel => _loc["BookAppt.duration"];
    public string ReasonLabel => _loc["BookAppt.reason"];
    public string CancelLabel => _loc["BookAppt.cancel"];
    public bool HasSelection => SelectedPatient is not null;
    public bool ShowSearch => SelectedPatient is null && !IsNewPatient;
    public string SelectedName => SelectedPatient?.FullName ?? "";
    public string SearchPlaceholder => _loc["BookAppt.searchPh"];
    public string NewPatientLabel => _loc["BookAppt.newPatient"];
    public string BackToSearchLabel => _loc["BookAppt.backToSearch"];
    public string ChangeLabel => _loc["Visit.changePatient"];
    public string FirstNameLabel => _loc["PatientForm.first"];
    public string LastNameLabel => _loc["PatientForm.last"];
    public string PhoneLabel => _loc["PatientForm.phone"];
    public string PickEmptyLabel => _loc["BookAppt.noMatch"];

    private async Task LoadPatientsAsync()
    {
        try
        {
            await RefreshResultsAsync("");
            await ApplyPrefillAsync();
        }
        catch { /* best-effort */ }
    }

    /// <summary>Deep-link from patient detail/today: preselect that patient. If the id doesn't
    /// resolve (stale, other clinic, deleted) fall back to registering them by parsed name+phone.</summary>
    private async Task ApplyPrefillAsync()
    {
        // Without a prefill this does nothing. A patient id that resolves selects that patient and
        // stops here.
        if (_prefill is null) return;
        if (_prefill.PatientId is { } pid)
        {
            var p = await _patients.GetAsync(pid);
            if (p is not null) { SelectedPatient = p; return; }
        }
        // Fallback: route the parsed name/phone through the existing register-new path so the
        // receptionist keeps typing continuity (the dentist can still search before saving).
        var nm = _prefill.Name?.Trim() ?? "";
        // Splits at the first space only. "X Y Z" gives first name "X" and last name "Y Z", and an
        // empty name leaves both fields blank.
        var parts = nm.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        NewFirstName = parts.Length > 0 ? parts[0] : nm;
        NewLastName = parts.Length > 1 ? parts[1] : "";
        NewPhone = _prefill.Phone?.Trim() ?? "";
        IsNewPatient = true;
    }

    /// <summary>
    /// For a new patient, a full pass can take three clicks. The first shows duplicate matches, the
    /// second acknowledges them and then shows an overlap, and the third acknowledges the overlap
    /// and saves. Changing the relevant inputs in between clears the acknowledgement again.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        SaveFailed = false;
        // The license is checked again at click time, so a block that took effect after the button
        // was enabled still stops the save and shows it as failed.
        if (_license?.BlocksWrites == true) { SaveFailed = true; return; }
        if (!DateOnly.TryParse(Date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return;
        if (!TimeOnly.TryParse(Time, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)) return;
        // The picked date and time are combined with a zero offset, so 14:30 is stored as 14:30
        // UTC.
        var start = new DateTimeOffset(d.ToDateTime(t), TimeSpan.Zero);

        // ---- duplicate-registration guard (registration only, never blocks selecting an existing patient) ----
        if (IsNewPatient && !_dupAck)
        {
            if (HasDuplicateWarning)
            {
                _dupAck = true; // second click proceeds below
            }
            else
            {
                // If the similarity lookup throws, it is treated as no matches so the booking can
                // continue. Only the first 3 matches are shown.
                IReadOnlyList<Shared.Contracts.PatientListItem> matches = Array.Empty<Shared.Contracts.PatientListItem>();
                try { matches = await _patients.FindSimilarAsync(NewFirstName.Trim(), NewLastName.Trim(), NewPhone.Trim()); }
                catch { /* check is best-effort */ matches = Array.Empty<Shared.Contracts.PatientListItem>(); }
                if (matches.Count > 0)
                {
                    DuplicateMatches.Clear();
                    foreach (var m in matches.Take(3)) DuplicateMatches.Add(m);
                    OnPropertyChanged(nameof(HasDuplicateMatches));
                    HasDuplicateWarning = true;
                    return; // hold the save until the dentist decides
                }
            }
        }

        // ---- inline conflict pre-check (overlap override) ----
        if (!_conflictAck)
        {
            if (HasConflictWarning)
            {
                _conflictAck = true; // second click proceeds to save below
            }
            else
            {
                Shared.Contracts.AppointmentConflict? conflict = null;
                // A null result, or a failed probe, lets the save continue on this click.
                try { conflict = await _appointments.FindConflictAsync(start, Duration, SelectedProvider?.Id); }
                catch { /* check is best-effort: a failed probe must not block booking */ }
                if (conflict is not null)
                {
                    // The localized template receives the other patient's name and that
                    // appointment's start as UTC HH:mm.
                    ConflictWarning = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        _loc["Book.conflict"], conflict.PatientName, conflict.Start.UtcDateTime.ToString("HH:mm", CultureInfo.InvariantCulture));
                    return; // hold the save until the dentist decides
                }
            }
        }

        try
        {
            Guid pid;
            if (IsNewPatient)
            {
                // The new patient is created first so its id can be given to the appointment.
                // Phone is trimmed and may be empty.
                pid = await _patients.CreateAsync(new CreatePatientInput(
                    NewFirstName.Trim(), NewLastName.Trim(), NewPhone.Trim(), null, null, null));
            }
            else if (SelectedPatient is not null)
            {
                pid = SelectedPatient.Id;
            }
            else return;
            // A blank reason is stored as null. The location and provider ids are null when
            // nothing is selected.
            await _appointments.CreateAsync(pid, start, Duration,
                string.IsNullOrWhiteSpace(Reason) ? null : Reason.Trim(),
                SelectedLocation?.Id, SelectedProvider?.Id);
            // The host's close callback runs only after both creates succeed. Any exception
            // instead sets SaveFailed and keeps the dialog open.
            OnSaved?.Invoke();
        }
        catch { SaveFailed = true; }
    }

    [RelayCommand]
    private void Cancel() => OnCancel?.Invoke();

    /// <summary>
    /// Re-raises every localized label, including SaveLabel, so text bound to the old culture is
    /// refreshed.
    /// </summary>
    private void RaiseLabels()
    {
        foreach (var p in new[] { nameof(Title), nameof(PatientLabel), nameof(DateLabel),
                                  nameof(TimeLabel), nameof(DurationLabel), nameof(ReasonLabel),
                                  nameof(SaveLabel), nameof(CancelLabel),
                                  nameof(SearchPlaceholder), nameof(NewPatientLabel),
                                  nameof(BackToSearchLabel), nameof(ChangeLabel),
                                  nameof(FirstNameLabel), nameof(LastNameLabel), nameof(PhoneLabel),
                                  nameof(PickEmptyLabel), nameof(SaveLabel),
                                  nameof(DuplicateTitle), nameof(UseExistingLabel), nameof(OutsideHoursLabel),
                                  nameof(LocationLabel), nameof(ProviderLabel),
                                  nameof(ProcedureLabel), nameof(FreeSlotsLabel), nameof(NoFreeSlotsLabel) })
            OnPropertyChanged(p);
    }
}
