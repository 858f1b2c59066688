using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// The new-prescription form: the patient (fixed, or picked), the drug lines, and the allergy and
/// interaction checks on the drug names; a conflict asks for the written reason the save needs.
/// </summary>
public partial class PrescriptionFormViewModel : ViewModelBase
{
    private readonly IPrescriptionService _service;
    private readonly IPatientRepository _patients;
    private readonly ILocalizationService _loc;
    private readonly bool _readOnly;

    public PrescriptionFormViewModel(IPrescriptionService service, IPatientRepository patients, ILocalizationService loc,
        string prescriber, DateOnly date, Guid? patientId, bool readOnly = false)
    {
        _service = service; _patients = patients; _loc = loc; _readOnly = readOnly;
        IsPatientFixed = patientId is not null;
        // A blank prescriber name falls back to the localized placeholder.
        Prescriber = string.IsNullOrWhiteSpace(prescriber) ? loc["PrescriptionForm.prescriberFallback"] : prescriber;
        Date = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The form opens with one empty drug line.
        AddItem();
        // An empty property name refreshes every binding, so all labels follow a language change.
        _loc.CultureChanged += (_, _) => OnPropertyChanged(string.Empty);
        // The load is started from the constructor and kept so a caller can await it.
        InitialLoad = LoadAsync(patientId);
    }

    /// <summary>The picker's first results, or the fixed patient.</summary>
    internal Task InitialLoad { get; }

    public Action? OnSaved { get; set; }
    public Action? OnCancel { get; set; }

    public ObservableCollection<PatientListItem> Results { get; } = new();
    public ObservableCollection<PrescriptionItemViewModel> Items { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(ShowSearch), nameof(SelectedName), nameof(CanChangePatient))]
    private PatientListItem? selectedPatient;
    [ObservableProperty] private string patientQuery = "";
    [ObservableProperty] private string date;
    /// <summary>The signed-in user, shown and not typed.</summary>
    public string Prescriber { get; }
    [ObservableProperty] private string diagnosis = "";
    [ObservableProperty] private string notes = "";
    [ObservableProperty] private string overrideReason = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAllergyWarning), nameof(NeedsReason))]
    private string allergyWarning = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInteractionWarning), nameof(NeedsReason))]
    private string interactionWarning = "";
    [ObservableProperty] private bool saveFailed;

    /// <summary>Opened from a profile or a visit: the patient can't be changed.</summary>
    public bool IsPatientFixed { get; }
    public bool HasSelection => SelectedPatient is not null;
    public bool ShowSearch => SelectedPatient is null;
    public bool CanChangePatient => HasSelection && !IsPatientFixed;
    public string SelectedName => SelectedPatient?.FullName ?? "";
    public bool HasAllergyWarning => AllergyWarning.Length > 0;
    public bool HasInteractionWarning => InteractionWarning.Length > 0;
    /// <summary>A conflict is saved only with a written reason.</summary>
    public bool NeedsReason => HasAllergyWarning || HasInteractionWarning;
    /// <summary>False under an expired licence: Save is not offered.</summary>
    public bool CanSave => !_readOnly;

    public string Title => _loc["PrescriptionForm.title"];
    public string PatientLabel => _loc["PrescriptionForm.patient"];
    public string PatientPlaceholder => _loc["PrescriptionForm.patientPlaceholder"];
    public string ChangeLabel => _loc["Visit.changePatient"];
    public string DateLabel => _loc["PrescriptionForm.date"];
    public string PrescriberLabel => _loc["PrescriptionForm.prescriber"];
    public string DiagnosisLabel => _loc["PrescriptionForm.diagnosis"];
    public string NotesLabel => _loc["PrescriptionForm.notes"];
    public string MedsLabel => _loc["PrescriptionForm.meds"];
    public string AddItemLabel => _loc["PrescriptionForm.addItem"];
    public string OverrideLabel => _loc["PrescriptionForm.overrideLabel"];
    public string OverridePlaceholder => _loc["PrescriptionForm.overridePlaceholder"];
    public string SaveLabel => _loc["PrescriptionForm.save"];
    public string CancelLabel => _loc["PrescriptionForm.cancel"];
    public string SaveFailedLabel => _loc["PrescriptionForm.saveFailed"];
    public string DrugLabel => _loc["PrescriptionForm.drug"];
    public string DosageLabel => _loc["PrescriptionForm.dosage"];
    public string FrequencyLabel => _loc["PrescriptionForm.frequency"];
    public string DurationLabel => _loc["PrescriptionForm.duration"];
    public string QuantityLabel => _loc["PrescriptionForm.quantity"];
    public string InstructionsLabel => _loc["PrescriptionForm.instructions"];

    private async Task LoadAsync(Guid? patientId)
    {
        try
        {
            // Setting the fixed patient raises OnSelectedPatientChanged, which runs the checks. If
            // the load fails, no patient is selected.
            if (patientId is Guid id) SelectedPatient = await _patients.GetAsync(id);
            else await SearchAsync("");
        }
        catch
        {
        }
    }

    private async Task SearchAsync(string query)
    {
        try
        {
            // A blank query is sent as null, and at most 8 patients come back.
            var rows = await _patients.SearchAsync(string.IsNullOrWhiteSpace(query) ? null : query.Trim(), limit: 8);
            // Results are replaced only after the fetch returns, so a failed search keeps the
            // previous list.
            Results.Clear();
            foreach (var r in rows) Results.Add(r);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each change of the query text starts a search that is not awaited.
    /// </summary>
    partial void OnPatientQueryChanged(string value) => _ = SearchAsync(value);

    /// <summary>
    /// Picking, changing or clearing the patient re-runs the checks; clearing empties both
    /// warnings.
    /// </summary>
    partial void OnSelectedPatientChanged(PatientListItem? value) => _ = CheckAsync();

    [RelayCommand]
    private void PickPatient(PatientListItem p) => SelectedPatient = p;

    [RelayCommand]
    private void ClearSelection() => SelectedPatient = null;

    /// <summary>
    /// Every line reports its drug-name changes back here, so editing any line re-runs the checks.
    /// </summary>
    [RelayCommand]
    private void AddItem() => Items.Add(new PrescriptionItemViewModel(() => _ = CheckAsync()));

    /// <summary>
    /// Names are trimmed and blank lines are dropped; duplicates stay in.
    /// </summary>
    private List<string> DrugNames() =>
        Items.Select(i => i.Drug.Trim()).Where(d => d.Length > 0).ToList();

    /// <summary>Shows the drugs that conflict with the patient's allergies or current medications.</summary>
    private async Task CheckAsync()
    {
        try
        {
            // With no patient or no named drug there is nothing to check, so any old warnings are
            // cleared.
            if (SelectedPatient is not { } patient || DrugNames() is not { Count: > 0 } drugs)
            {
                AllergyWarning = InteractionWarning = "";
                return;
            }
            var allergies = await _service.CheckAllergiesAsync(patient.Id, drugs);
            var interactions = await _service.CheckInteractionsAsync(patient.Id, drugs);
            // Distinct names each drug once, even when it matches several allergies or
            // interactions.
            AllergyWarning = allergies.Count == 0 ? ""
                : string.Format(_loc["PrescriptionForm.allergyWarn"], string.Join(", ", allergies.Select(c => c.DrugName).Distinct()));
            InteractionWarning = interactions.Count == 0 ? ""
                : string.Format(_loc["PrescriptionForm.interactionWarn"], string.Join(", ", interactions.Select(c => c.DrugName).Distinct()));
        }
        catch
        {
        }
    }

    /// <summary>
    /// CanSave rests on a readonly field, so the command's state never changes and is never
    /// re-queried.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        SaveFailed = false;
        try
        {
            // The checks run again first so the warnings match the lines being saved. The form
            // itself does not stop a save when NeedsReason is true.
            await CheckAsync();
            // ParseExact needs a four-digit year and a two-digit month and day. Any other shape
            // throws and shows the save failure.
            await _service.CreateAsync(new CreatePrescriptionInput(SelectedPatient!.Id, Prescriber,
                DateOnly.ParseExact(Date.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture), Diagnosis, Notes, OverrideReason,
                Items.Select(i => i.ToLine()).ToList()));
            OnSaved?.Invoke();
        }
        catch
        {
            // A missing patient or drug, a bad date, or a conflict without a reason.
            SaveFailed = true;
        }
    }

    [RelayCommand]
    private void Cancel() => OnCancel?.Invoke();
}

/// <summary>One drug line of the form; a changed drug name re-runs the checks.</summary>
public partial class PrescriptionItemViewModel(Action drugChanged) : ViewModelBase
{
    [ObservableProperty] private string drug = "";
    [ObservableProperty] private string dosage = "";
    [ObservableProperty] private string frequency = "";
    [ObservableProperty] private string duration = "";
    [ObservableProperty] private string quantity = "";
    [ObservableProperty] private string instructions = "";

    /// <summary>
    /// Only the drug name re-runs the checks. In ToLine, NumberStyles.None takes bare digits only:
    /// "20" gives 20, while "-2", "+2" or "1,000" give no quantity.
    /// </summary>
    partial void OnDrugChanged(string value) => drugChanged();

    /// <summary>The line as saved; a quantity that is not a whole number is left out.</summary>
    public PrescriptionLine ToLine() => new(Drug, Dosage, Frequency, Duration,
        int.TryParse(Quantity.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var q) ? q : null, Instructions);
}
