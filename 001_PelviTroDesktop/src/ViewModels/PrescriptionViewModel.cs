using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>A saved prescription, read-only, with its PDF export.</summary>
public partial class PrescriptionViewModel : ViewModelBase
{
    private readonly IPrescriptionQueries _queries;
    private readonly IFileSaveService _fileSave;
    private readonly IClinicSettingsService _clinicSettings;
    private readonly ILocalizationService _loc;

    public PrescriptionViewModel(IPrescriptionQueries queries, IFileSaveService fileSave,
        IClinicSettingsService clinicSettings, ILocalizationService loc)
    {
        _queries = queries; _fileSave = fileSave; _clinicSettings = clinicSettings; _loc = loc;
        // An empty property name refreshes every binding, including the localized quantity text
        // inside Lines.
        _loc.CultureChanged += (_, _) => OnPropertyChanged(string.Empty);
    }

    public Action? OnBack { get; set; }

    /// <summary>
    /// Lines is in this list so the drug rows rebuild when a prescription loads. With no detail
    /// they are an empty sequence.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDetail), nameof(IssuedOn), nameof(PatientLine), nameof(HasAllergies),
        nameof(HasDiagnosis), nameof(HasNotes), nameof(HasOverride), nameof(Lines))]
    private PrescriptionDetail? detail;
    [ObservableProperty] private string exportMessage = "";

    public bool HasDetail => Detail is not null;
    /// <summary>
    /// The issued date uses a fixed invariant format, whatever the UI language.
    /// </summary>
    public string IssuedOn => Detail?.IssuedOn.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
    public string PatientLine => Detail is null ? "" : $"{Detail.PatientName}  ({Detail.PatientCode})";
    public bool HasAllergies => !string.IsNullOrWhiteSpace(Detail?.PatientAllergies);
    public bool HasDiagnosis => !string.IsNullOrWhiteSpace(Detail?.Diagnosis);
    public bool HasNotes => !string.IsNullOrWhiteSpace(Detail?.Notes);
    public bool HasOverride => !string.IsNullOrWhiteSpace(Detail?.AllergyOverrideReason);
    /// <summary>Each drug with its filled details, as the PDF prints them.</summary>
    public IEnumerable<PrescriptionLineRow> Lines => Detail?.Lines.Select(l => new PrescriptionLineRow(l.DrugName,
        string.Join("  ·  ", new[] { l.Dosage, l.Frequency, l.Duration,
            l.Quantity is int q ? string.Format(CultureInfo.InvariantCulture, _loc["PrescriptionDoc.qty"], q) : null, l.Instructions }
            .Where(x => !string.IsNullOrWhiteSpace(x))))) ?? [];

    public string Title => _loc["PrescriptionDoc.title"];
    public string ForLabel => _loc["PrescriptionDoc.for"];
    public string AllergyLabel => _loc["PrescriptionDoc.allergy"];
    public string DiagnosisLabel => _loc["PrescriptionDoc.diagnosis"];
    public string NotesLabel => _loc["PrescriptionDoc.notes"];
    public string OverrideLabel => _loc["PrescriptionDoc.override"];
    public string PrescriberLabel => _loc["PrescriptionDoc.prescriber"];
    public string BackLabel => _loc["PrescriptionDoc.back"];
    public string PrintHint => _loc["PrescriptionDoc.printHint"];
    public string ExportLabel => _loc["PrescriptionDoc.exportPdf"];

    /// <summary>
    /// A null result leaves HasDetail false, and export then does nothing.
    /// </summary>
    public async Task LoadAsync(Guid id) => Detail = await _queries.GetAsync(id);

    [RelayCommand]
    private void Back() => OnBack?.Invoke();

    /// <summary>The prescription's PDF, saved where the user chooses.</summary>
    [RelayCommand]
    private async Task ExportPdfAsync()
    {
        if (Detail is not { } d) return;
        try
        {
            var pdf = await BuildPdfAsync(d, _clinicSettings, _loc);
            // The name joins the patient code and the issue day, so code P-17 gives "Rx-P-17-"
            // followed by yyyyMMdd, with the pdf extension.
            var saved = await _fileSave.SaveAsync($"Rx-{d.PatientCode}-{d.IssuedOn:yyyyMMdd}", "pdf", "PDF", pdf);
            // A null path means the dialog was cancelled. No message is shown, and any earlier one
            // stays.
            if (saved is not null) ExportMessage = string.Format(CultureInfo.InvariantCulture, _loc["PrescriptionDoc.exportSaved"], Path.GetFileName(saved));
        }
        catch
        {
            ExportMessage = _loc["PrescriptionDoc.exportFailed"];
        }
    }

    /// <summary>The prescription's PDF under the clinic's header, with the current language's labels.</summary>
    internal static async Task<byte[]> BuildPdfAsync(PrescriptionDetail detail, IClinicSettingsService clinicSettings, ILocalizationService loc)
    {
        // The method is static so the PDF can be built without a loaded view model. The clinic
        // header is read at build time, so a changed clinic setting shows on the next export.
        var (clinicName, clinicLine) = await ClinicHeader.ResolveAsync(clinicSettings);
        // The labels come from the current language when the PDF is built. They are positional and
        // must keep PrescriptionPdfLabels' order.
        var labels = new PelviTro.Export.PrescriptionPdfLabels(
            loc["PrescriptionDoc.title"], loc["PrescriptionDoc.for"],
            loc["PrescriptionDoc.allergy"], loc["PrescriptionDoc.diagnosis"],
            loc["PrescriptionDoc.notes"], loc["PrescriptionDoc.override"],
            loc["PrescriptionDoc.signature"], loc["PrescriptionDoc.qty"]);
        return PelviTro.Export.PrescriptionDocument.BuildPdf(detail, clinicName, clinicLine, labels);
    }
}

/// <summary>A drug of the prescription and its details on one line.</summary>
public sealed record PrescriptionLineRow(string Drug, string Details);
