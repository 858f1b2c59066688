/*
 * Drives the new lab case form: a patient picker fed by repository search, a required work
 * description, an optional vendor and cost, and Save and Cancel hand-offs to the caller. The
 * constructor starts the initial load, which fills the picker and then applies the preselected
 * patient if one was given. Each edit of the query starts a new search without awaiting it. Saving
 * creates the case first, then records a cost only when the cost text parses as a positive number.
 * Load and search failures are swallowed, while a save failure sets SaveFailed.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>Dental lab case — new-case form.</summary>
public partial class LabCaseFormViewModel : ViewModelBase
{
    private readonly ILabService _service;
    private readonly IPatientRepository _patients;
    private readonly ILocalizationService _loc;
    private readonly Guid? _preselect;
    private readonly bool _readOnly;
    private const int PickerLimit = 20;

    public ObservableCollection<PatientListItem> Results { get; } = new();
    /// <summary>
    /// Selecting or clearing a patient toggles HasSelection and its complement ShowSearch, which
    /// switch the view between the picker and the chosen name, and re-evaluates whether Save can
    /// run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave), nameof(HasSelection), nameof(ShowSearch), nameof(SelectedName))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private PatientListItem? selectedPatient;
    [ObservableProperty] private string patientQuery = "";
    [ObservableProperty] private bool isPickerEmpty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string work = string.Empty;
    [ObservableProperty] private string vendorName = string.Empty;
    [ObservableProperty] private string costText = string.Empty;
    [ObservableProperty] private bool saveFailed;

    public LabCaseFormViewModel(ILabService service, IPatientRepository patients,
        ILocalizationService loc, Guid? preselectPatientId = null, bool readOnly = false)
    {
        _service = service; _patients = patients; _loc = loc;
        _preselect = preselectPatientId; _readOnly = readOnly;
        // Re-raises every label property so bound text follows a language switch without
        // rebuilding the form.
        _loc.CultureChanged += (_, _) => RaiseLabels();
        // Kept as a task so code in the same assembly can await the picker and the preselection
        // being ready.
        InitialLoad = LoadAsync();
    }

    /// <summary>Initial load: picker results and the preselected patient. Failures are swallowed and leave an empty picker.</summary>
    internal Task InitialLoad { get; }

    /// <summary>Post-create hand-off to the caller.</summary>
    public Action? OnSaved { get; set; }
    public Action? OnCancel { get; set; }

    public bool HasSelection => SelectedPatient is not null;
    public bool ShowSearch => SelectedPatient is null;
    public string SelectedName => SelectedPatient?.FullName ?? "";

    // ---- local patient-picker search ----
    private async Task RefreshResultsAsync(string query)
    {
        try
        {
            // A null or whitespace query is sent to the repository as null rather than as an empty
            // string.
            var q = (query ?? "").Trim();
            var rows = await _patients.SearchAsync(string.IsNullOrWhiteSpace(q) ? null : q, limit: PickerLimit);
            Results.Clear();
            // The repository is asked for up to PickerLimit (20) rows, but only the first 8 are
            // shown.
            foreach (var r in rows.Take(8)) Results.Add(r);
            // The no-match hint appears only for a non-empty query, so a blank search over an
            // empty patient list shows no hint.
            IsPickerEmpty = Results.Count == 0 && q.Length > 0;
        }
        catch
        {
        }
    }

    [RelayCommand]
    private void PickPatient(PatientListItem p) => SelectedPatient = p;

    /// <summary>Returns to the picker to choose another patient.</summary>
    [RelayCommand]
    private void ClearSelection() => SelectedPatient = null;

    /// <summary>
    /// Read-only mode blocks saving even when a patient and a work description are present.
    /// </summary>
    public bool CanSave => SelectedPatient is not null && !string.IsNullOrWhiteSpace(Work) && !_readOnly;

    // labels
    public string Title => _loc["LabForm.title"];
    public string PatientLabel => _loc["LabForm.patient"];
    public string WorkLabel => _loc["LabForm.work"];
    public string VendorLabel => _loc["LabForm.vendor"];
    public string CostLabel => _loc["LabForm.cost"];
    public string SaveLabel => _loc["LabForm.save"];
    public string CancelLabel => _loc["LabForm.cancel"];
    public string SearchPlaceholder => _loc["BookAppt.searchPh"];
    public string ChangeLabel => _loc["Visit.changePatient"];
    public string PickEmptyLabel => _loc["Picker.noMatch"];

    private async Task LoadAsync()
    {
        try
        {
            await RefreshResultsAsync("");
            // The preselection runs after the first search. If the id is not found, no patient is
            // selected and the picker stays visible.
            if (_preselect is Guid id)
            {
                var pre = await _patients.GetAsync(id);
                if (pre is not null) SelectedPatient = pre;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The task is discarded; RefreshResultsAsync catches its own errors.
    /// </summary>
    partial void OnPatientQueryChanged(string value) => _ = RefreshResultsAsync(value);

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        SaveFailed = false;
        // Guards the direct call even though the command's CanExecute already requires a patient.
        if (SelectedPatient is null) return;
        try
        {
            // The work text is trimmed, and a blank vendor is stored as null.
            var res = await _service.CreateAsync(SelectedPatient.Id, Work.Trim(),
                string.IsNullOrWhiteSpace(VendorName) ? null : VendorName.Trim());
            // Parsing uses the invariant culture, so "1,250.50" becomes 1250.50. Zero, negative or
            // unparseable text skips the cost call.
            if (decimal.TryParse(CostText.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var cost) && cost > 0)
                await _service.SetCostAsync(res.Id, cost);
            // Reached only after creation, and any cost call, succeeded.
            OnSaved?.Invoke();
        }
        catch
        {
            SaveFailed = true;
        }
    }

    [RelayCommand]
    private void Cancel() => OnCancel?.Invoke();

    /// <summary>
    /// A new label property must be added to this list, or it will not refresh when the culture
    /// changes.
    /// </summary>
    private void RaiseLabels()
    {
        foreach (var p in new[] { nameof(Title), nameof(PatientLabel), nameof(WorkLabel), nameof(VendorLabel),
            nameof(CostLabel), nameof(SaveLabel), nameof(CancelLabel), nameof(SearchPlaceholder),
            nameof(ChangeLabel), nameof(PickEmptyLabel) })
            OnPropertyChanged(p);
    }
}
