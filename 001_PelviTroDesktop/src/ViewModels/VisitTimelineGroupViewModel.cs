using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Desktop.Localization;

namespace PelviTro.Desktop.ViewModels;

/// <summary>One day of the patient timeline: the visit (note, location, chart changes) and the
/// invoices, prescriptions and files filed under that day.</summary>
public sealed partial class VisitTimelineGroupViewModel(DateTime day, ILocalizationService loc,
    Action<VisitTimelineGroupViewModel> openDetail)
{
    public DateTime Day { get; } = day.Date;
    public string DayLabel => loc.ShortDate(Day) + " " + Day.Year.ToString(CultureInfo.InvariantCulture);

    public ObservableCollection<PatientInvoiceRowViewModel> Invoices { get; } = [];
    public ObservableCollection<PatientPrescriptionRowViewModel> Prescriptions { get; } = [];
    public ObservableCollection<PatientFileRowViewModel> Files { get; } = [];
    public IReadOnlyList<string> ChartChanges { get; private set; } = [];

    /// <summary>True when a completed visit falls on this day.</summary>
    public bool IsVisit { get; private set; }
    public string Title => IsVisit ? loc["PatientProfile.visitTitle"] : "";
    public string Note { get; private set; } = "";
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);
    public string Location { get; private set; } = "";
    public bool HasLocation => !string.IsNullOrWhiteSpace(Location);
    public bool HasChartChanges => ChartChanges.Count > 0;
    public bool HasInvoices => Invoices.Count > 0;
    public bool HasPrescriptions => Prescriptions.Count > 0;
    public bool HasFiles => Files.Count > 0;
    /// <summary>Counts line, e.g. "2 chart change(s) · 1 invoice(s)"; set by <see cref="Finish"/>.</summary>
    public string Summary { get; private set; } = "";

    public string ChartChangesLabel => loc["PatientProfile.chartChanges"];
    public string ClinicalNoteLabel => loc["PatientProfile.clinicalNote"];

    /// <summary>Notes of several visits on one day are joined.</summary>
    public void SetNote(string? note)
    {
        IsVisit = true;
        if (string.IsNullOrWhiteSpace(note)) return;
        Note = HasNote ? Note + "\n" + note.Trim() : note.Trim();
    }

    public void SetLocation(string? name)
    {
        IsVisit = true;
        if (!string.IsNullOrWhiteSpace(name)) Location = name;
    }

    public void SetChartChanges(IReadOnlyList<string> lines) => ChartChanges = ChartChanges.Concat(lines).ToList();

    /// <summary>Builds the counts line once every item of the day is in.</summary>
    public void Finish()
    {
        var parts = new List<string>();
        void Add(int n, string key) { if (n > 0) parts.Add(string.Format(CultureInfo.InvariantCulture, loc[key], n)); }
        Add(ChartChanges.Count, "PatientProfile.tl.chart");
        Add(Invoices.Count, "PatientProfile.tl.invoices");
        Add(Prescriptions.Count, "PatientProfile.tl.rx");
        Add(Files.Count, "PatientProfile.tl.files");
        Summary = string.Join(" · ", parts);
    }

    [RelayCommand]
    void OpenDetail() => openDetail(this);
}
