using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Desktop.Localization;
using PelviTro.Domain.Patients;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>The anamnesis form: conditions, current medications, smoking, ASA class, notes.</summary>
public sealed partial class MedicalHistoryEditorViewModel : ObservableObject
{
    readonly ILocalizationService _loc;
    readonly Guid _patientId;

    public MedicalHistoryEditorViewModel(ILocalizationService loc, Guid patientId, MedicalHistoryData? data)
    {
        _loc = loc;
        _patientId = patientId;
        // Conditions are stored as an int. With no data, no flag is set, so every box starts
        // unchecked. Set bits that have no catalog entry get no checkbox.
        var set = (MedicalConditions)(data?.Conditions ?? 0);
        foreach (var (flag, key) in MedicalConditionCatalog.All)
            Conditions.Add(new ConditionOption(flag, loc[key]) { IsChecked = set.HasFlag(flag) });
        // Each row gets Remove as its delete callback, so the row's own command takes it out of
        // Medications. The form has no field for Note, so each row's note is passed through
        // unchanged into Build.
        foreach (var m in data?.Medications ?? [])
            Medications.Add(new MedicationRow(m.Name, m.Dose, m.Note, Remove));
        // Without data, Smoking and Asa are 0 (unknown, not set). The values match the positions
        // in SmokingOptions (0..3) and AsaOptions (0..4), so a stored value outside those ranges
        // has no matching option.
        _smoking = data?.Smoking ?? 0;
        _asa = data?.Asa ?? 0;
        _notes = data?.Notes ?? "";
    }

    /// <summary>One condition checkbox.</summary>
    public sealed partial class ConditionOption(MedicalConditions flag, string label) : ObservableObject
    {
        public MedicalConditions Flag => flag;
        public string Label => label;
        [ObservableProperty] bool _isChecked;
    }

    /// <summary>One medication line of the form.</summary>
    public sealed partial class MedicationRow(string name, string? dose, string? note, Action<MedicationRow> remove) : ObservableObject
    {
        [ObservableProperty] string _name = name;
        [ObservableProperty] string _dose = dose ?? "";
        public string? Note => note;
        [RelayCommand] void Remove() => remove(this);
    }

    public ObservableCollection<ConditionOption> Conditions { get; } = [];
    public ObservableCollection<MedicationRow> Medications { get; } = [];

    /// <summary>0 unknown, 1 never, 2 former, 3 current.</summary>
    [ObservableProperty] int _smoking;
    /// <summary>0 not set, 1..4 ASA I..IV.</summary>
    [ObservableProperty] int _asa;
    [ObservableProperty] string _notes;

    /// <summary>
    /// The order must follow the Smoking codes 0 unknown, 1 never, 2 former, 3 current.
    /// </summary>
    public string[] SmokingOptions => [_loc["Anamnesis.smoke.unknown"], _loc["Anamnesis.smoke.never"],
        _loc["Anamnesis.smoke.former"], _loc["Anamnesis.smoke.current"]];
    public string[] AsaOptions => ["—", "ASA I", "ASA II", "ASA III", "ASA IV"];

    public string Title => _loc["Anamnesis.editTitle"];
    public string ConditionsLabel => _loc["Anamnesis.conditions"];
    public string MedicationsLabel => _loc["Anamnesis.medications"];
    public string AddMedicationLabel => _loc["Anamnesis.addMedication"];
    public string MedNameLabel => _loc["Anamnesis.medName"];
    public string MedDoseLabel => _loc["Anamnesis.medDose"];
    public string SmokingLabel => _loc["Anamnesis.smoking"];
    public string AsaLabel => _loc["Anamnesis.asa"];
    public string NotesLabel => _loc["Anamnesis.notes"];
    public string SaveLabel => _loc["Anamnesis.save"];
    public string CancelLabel => _loc["Anamnesis.cancel"];

    /// <summary>
    /// A new row starts blank. Build leaves it out unless a name is typed.
    /// </summary>
    [RelayCommand]
    void AddMedication() => Medications.Add(new MedicationRow("", null, null, Remove));

    void Remove(MedicationRow row) => Medications.Remove(row);

    /// <summary>The form as the data to save; medication lines without a name are left out.</summary>
    public MedicalHistoryData Build() => new(
        _patientId,
        (int)Conditions.Where(c => c.IsChecked).Aggregate(MedicalConditions.None, (a, c) => a | c.Flag),
        Smoking,
        Asa,
        string.IsNullOrWhiteSpace(Notes) ? null : Notes,
        Medications.Where(m => !string.IsNullOrWhiteSpace(m.Name))
            .Select(m => new PatientMedicationData(m.Name.Trim(), string.IsNullOrWhiteSpace(m.Dose) ? null : m.Dose.Trim(), m.Note))
            .ToList(),
        null,
        null);
}
