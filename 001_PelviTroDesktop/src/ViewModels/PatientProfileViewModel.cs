/*
 * Backs the patient profile page. It shows a header with identity, balance and family links, a
 * medical-history card with clinical alerts, and editable notes. It also shows tabbed billing,
 * prescription, document and perio lists, plus a day-by-day timeline that merges visits, invoices,
 * prescriptions and files. The constructor starts each loader without awaiting it, so sections
 * fill in independently, and every loader catches its own errors. Commands that change data check
 * a permission flag and their optional service, call that service, then re-run the loaders whose
 * data changed. Navigation goes through Action properties the host sets, and PDF exports go
 * through the file-save service and report back through ExportMessage.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Clinical;
using PelviTro.Domain.Patients;

namespace PelviTro.Desktop.ViewModels;

public partial class PatientProfileViewModel : ViewModelBase
{
    /// <summary>
    /// Profile snapshot source, used twice: by LoadAsync for the header and billing rows, and by
    /// RebuildTimelineAsync for the invoice lines it places on the timeline.
    /// </summary>
    readonly IPatientProfileQueries _queries;
    readonly IInvoiceQueries _invoiceQueries;
    /// <summary>
    /// Taken from MoneyFormatter.Current once, when the view model is built, and used for the
    /// balance text and the payment confirmation.
    /// </summary>
    readonly IMoneyFormatter _money = MoneyFormatter.Current;
    /// <summary>
    /// The nullable services are null when the host does not supply them. Each loader and relay
    /// command that depends on one returns early in that case, so its section simply stays empty.
    /// </summary>
    readonly IPrescriptionQueries? _prescriptions;
    readonly IMedicalHistoryService? _medHistory;
    /// <summary>
    /// Passed along with every medical-history save; the constructor replaces a blank value with a
    /// dash.
    /// </summary>
    readonly string _reviewerName;
    readonly IPerioExamService? _perioExams;
    readonly IVisitDraftService? _visitDrafts;
    readonly IPatientRepository? _patients;
    readonly IChartRepository? _chart;
    readonly IFileSaveService _fileSave;
    readonly IClinicSettingsService _clinicSettings;
    readonly IInvoiceTemplateService? _invoiceTemplate;
    readonly IPaymentService? _payments;
    readonly IInvoiceService? _invoices;
    readonly ICreditNoteService? _creditNotes;
    readonly ICreditNoteQueries? _creditNoteQueries;
    /// <summary>
    /// The single patient that every query and command in this view model targets; it never changes
    /// after construction.
    /// </summary>
    readonly Guid _patientId;
    readonly ILocalizationService _loc;
    /// <summary>
    /// Permission flags fixed at construction. _canSeeFinancial drives ShowBalance and the billing
    /// rows. _canTakePayment gates TakePaymentAsync. _canEditPatient gates notes, attachments, the
    /// medical editor and CanEdit. _canVoidInvoice gates voids, credit notes and refunds.
    /// </summary>
    readonly bool _canSeeFinancial;
    readonly bool _canTakePayment;
    readonly bool _canEditPatient;
    readonly bool _canVoidInvoice;

    /// <summary>The patient's medical history, or null if none on record.</summary>
    PelviTro.Shared.Contracts.MedicalHistoryData? _medicalData;

    /// <summary>True when this patient has a recorded medical history.</summary>
    [ObservableProperty]
    bool _hasMedicalHistory;

    /// <summary>True when there is at least one active condition to show.</summary>
    [ObservableProperty]
    bool _hasActiveConditions;

    /// <summary>True when there is at least one active medication to show.</summary>
    [ObservableProperty]
    bool _hasMedications;

    /// <summary>True when there is at least one clinical alert to show.</summary>
    [ObservableProperty]
    bool _hasMedicalAlerts;

    /// <summary>True when there are free-text medical notes to show.</summary>
    [ObservableProperty]
    bool _hasMedicalNotes;

    /// <summary>
    /// ReloadMedicalHistoryAsync clears all three collections before refilling them, so repeated
    /// reloads never duplicate rows.
    /// </summary>
    public ObservableCollection<string> ActiveConditions { get; } = [];
    public ObservableCollection<string> CurrentMedications { get; } = [];
    public ObservableCollection<ClinicalAlertRowViewModel> MedicalAlerts { get; } = [];

    /// <summary>Localized labels for the medical-history card.</summary>
    public string MedicalHistoryLabel => _loc["Anamnesis.title"];
    /// <summary>
    /// Each label reads _loc on every get, so it shows the current culture once a PropertyChanged
    /// is raised for it.
    /// </summary>
    public string MedicalConditionsLabel => _loc["Anamnesis.conditions"];
    public string MedicalMedicationsLabel => _loc["Anamnesis.medications"];
    public string MedicalSmokingLabel => _loc["Anamnesis.smoking"];
    public string MedicalAsaLabel => _loc["Anamnesis.asa"];
    public string MedicalReviewLabel => _loc["Anamnesis.review"];
    public string MedicalNoneLabel => _loc["Anamnesis.none"];
    public string MedicalNotReviewedLabel => _loc["Anamnesis.notReviewed"];

    /// <summary>The patient's recorded allergies — feeds the allergen cross-check alert.</summary>
    string? _patientAllergies;

    /// <summary>Localized "smoking" status text ("Non-smoker" / "Former smoker" / "Current smoker").</summary>
    [ObservableProperty]
    string _smokingText = "";

    /// <summary>Localized ASA classification text ("ASA I" … "ASA IV").</summary>
    [ObservableProperty]
    string _asaText = "";

    /// <summary>Free-text medical notes (surgical history, red-flag answers …).</summary>
    [ObservableProperty]
    string _medicalNotes = "";

    /// <summary>"Last reviewed" stamp — the date and who recorded this history.</summary>
    [ObservableProperty]
    string _lastReviewedText = "";

    /// <summary>
    /// Non-null exactly while the medical-history editor is open. Opening creates a fresh editor;
    /// cancelling or a successful save sets it back to null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMedicalEditorOpen))]
    MedicalHistoryEditorViewModel? _medicalEditor;

    /// <summary>Whether the editor drawer is open over this page.</summary>
    public bool IsMedicalEditorOpen => MedicalEditor is not null;

    /// <summary>Open the modal form. Needs patient edit permission.</summary>
    [RelayCommand]
    void OpenMedicalEditor()
    {
        // Needs both edit permission and the medical-history service; without either the command
        // does nothing and no editor appears.
        if (!_canEditPatient || _medHistory is null) return;
        // Seeds the form from the last loaded history; when the patient has none, _medicalData is
        // null and the editor receives null.
        MedicalEditor = new MedicalHistoryEditorViewModel(_loc, _patientId, _medicalData);
    }

    /// <summary>Close the modal form without saving.</summary>
    [RelayCommand]
    void CloseMedicalEditor() => MedicalEditor = null;

    /// <summary>Save the open form, close it, and refresh the anamnesis card.</summary>
    [RelayCommand]
    async Task SaveMedicalHistory()
    {
        // Nothing to save unless an editor is open, besides the same permission and service checks
        // as opening.
        if (!_canEditPatient || _medHistory is null || MedicalEditor is null) return;
        try
        {
            // The editor builds the record to store, and the reviewer name from construction is
            // sent with it.
            await _medHistory.SaveAsync(MedicalEditor.Build(), _reviewerName);
            // The editor closes only after SaveAsync returns. If the save throws, the catch runs
            // with the editor still open, so the entered values remain on screen.
            MedicalEditor = null;
            // Re-reading refreshes the card, the alerts and the last-reviewed stamp from what is
            // now stored.
            await ReloadMedicalHistoryAsync();
            // Feedback reuses NotesStatus, the same status text the notes card shows.
            NotesStatus = _loc["Settings.saved"];
        }
        catch
        {
            NotesStatus = _loc["Settings.saveFailed"];
        }
    }

    /// <summary>
    /// Selected record tab key. The four Is…Tab properties compare it with "timeline", "billing",
    /// "rx" and "files", so any other string leaves all four false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTimelineTab), nameof(IsBillingTab), nameof(IsRxTab), nameof(IsFilesTab))]
    string _recordTab = "timeline";

    /// <summary>True when the Timeline tab is selected.</summary>
    public bool IsTimelineTab => RecordTab == "timeline";
    /// <summary>True when the Billing tab is selected.</summary>
    public bool IsBillingTab => RecordTab == "billing";
    /// <summary>True when the Prescriptions tab is selected.</summary>
    public bool IsRxTab => RecordTab == "rx";
    /// <summary>True when the Documents tab is selected.</summary>
    public bool IsFilesTab => RecordTab == "files";

    /// <summary>Localized tab labels.</summary>
    public string TabTimelineLabel => _loc["PatientProfile.tab.timeline"];
    /// <summary>Localized "Billing" tab label.</summary>
    public string TabBillingLabel => _loc["PatientProfile.invoices"];
    /// <summary>Localized "Prescriptions" tab label.</summary>
    public string TabRxLabel => _loc["PatientProfile.prescriptions"];
    /// <summary>Localized "Documents" tab label.</summary>
    public string TabFilesLabel => _loc["PatientProfile.docs"];

    /// <summary>Switch the patient-record tab (timeline / billing / rx / files).</summary>
    [RelayCommand]
    void SelectRecordTab(string tab) => RecordTab = tab;

    /// <summary>Persistent clinical notes.</summary>
    [ObservableProperty]
    string _patientNotes = "";

    /// <summary>"Notes saved" feedback.</summary>
    [ObservableProperty]
    string _notesStatus = "";

    /// <summary>Localized notes-card labels.</summary>
    public string NotesLabel => _loc["PatientProfile.notes"];
    /// <summary>Notes-box placeholder.</summary>
    public string NotesPlaceholder => _loc["PatientProfile.notesPh"];
    /// <summary>"Save notes" button label.</summary>
    public string SaveNotesLabel => _loc["PatientProfile.saveNotes"];

    /// <summary>Save the notes.</summary>
    [RelayCommand]
    async Task SaveNotes()
    {
        // Requires edit permission and the patient repository; otherwise the command returns with
        // no status message.
        if (!_canEditPatient || _patients is null) return;
        try
        {
            // Sends PatientNotes exactly as it stands in the text box.
            await _patients.SetNotesAsync(_patientId, PatientNotes);
            NotesStatus = _loc["Settings.saved"];
        }
        catch
        {
            NotesStatus = _loc["Settings.saveFailed"];
        }
    }

    /// <summary>Whether this session may change the patient (edit the notes).</summary>
    public bool CanEditPatient => _canEditPatient;

    /// <summary>Injected action that opens a visit's saved record.</summary>
    public Action<VisitTimelineGroupViewModel>? OnOpenVisitRecord { get; set; }

    /// <summary>Open the visit's read-only record (header · Rx · files · chart changes).</summary>
    [RelayCommand]
    void OpenVisitDetail(VisitTimelineGroupViewModel g) => OnOpenVisitRecord?.Invoke(g);

    /// <summary>Localized empty/labels for the timeline.</summary>
    public string NoTimelineLabel => _loc["PatientProfile.noTimeline"];
    /// <summary>Localized "chart changes" and "clinical notes" subsection labels.</summary>
    public string ChartChangesLabel => _loc["PatientProfile.chartChanges"];
    public string ClinicalNoteLabel => _loc["PatientProfile.clinicalNote"];

    /// <summary>Rebuild the unified day-by-day timeline from visits, invoices, prescriptions, and files.</summary>
    async Task RebuildTimelineAsync()
    {
        // Every source is gathered before Timeline is touched, so an exception anywhere in loading
        // leaves the previously shown timeline in place.
        try
        {
            // The profile is fetched here separately from LoadAsync; a null profile just means no
            // invoice lines.
            var profile = await _queries.GetAsync(_patientId);
            var invoices = profile?.Invoices ?? Array.Empty<PelviTro.Shared.Contracts.PatientInvoiceLine>();
            // An absent optional service contributes an empty array, so the merge below runs the
            // same way with or without it.
            var rx = _prescriptions is null
                ? Array.Empty<PelviTro.Shared.Contracts.PrescriptionListItem>()
                : await _prescriptions.ForPatientAsync(_patientId);
            var files = _patientFiles is null
                ? Array.Empty<PelviTro.Shared.Contracts.PatientFileItem>()
                : await _patientFiles.ListAsync(_patientId);
            var visits = _visitDrafts is null
                ? Array.Empty<PelviTro.Shared.Contracts.VisitEncounter>()
                : await _visitDrafts.ListCompletedAsync(_patientId);
            // Indexes chart entries by the visit that produced them. Entries with no VisitId are
            // skipped because they cannot be tied to a visit's day.
            var chartByVisit = new Dictionary<Guid, List<PelviTro.Domain.Charting.ToothChartEntry>>();
            if (_chart is not null)
            {
                var chart = await _chart.GetForPatientAsync(_patientId);
                foreach (var ce in chart)
                {
                    if (ce.VisitId is not { } vid) continue;
                    // Creates the visit's list the first time its id appears, then appends to it.
                    if (!chartByVisit.TryGetValue(vid, out var list))
                        chartByVisit[vid] = list = new List<PelviTro.Domain.Charting.ToothChartEntry>();
                    list.Add(ce);
                }
            }

            // Groups are keyed by local calendar day as yyyy-MM-dd, so everything on one day lands
            // in one group. The two extra maps remember each visit's day, by visit id and by
            // linked invoice id, so related items join their visit's day rather than their own
            // date.
            var groups = new Dictionary<string, VisitTimelineGroupViewModel>();
            var visitDayByVisit = new Dictionary<Guid, string>();
            var visitDayByInvoice = new Dictionary<Guid, string>();
            foreach (var v in visits)
            {
                // Completion time is converted to local time before the day is taken, so a visit
                // late in the evening is filed under its local date.
                var d = v.CompletedAt.ToLocalTime().DateTime;
                var g = GetGroup(d, groups);
                // Visits go first because only they carry notes, location and chart changes. Two
                // visits on the same day share one group and both apply their setters to it.
                g.SetNote(v.Notes);
                g.SetLocation(v.LocationName);
                visitDayByVisit[v.Id] = Day(d);
                // Records the day for an invoice created from this visit, so that invoice is later
                // filed here even if it was issued on another date.
                if (v.InvoiceId is { } iid) visitDayByInvoice[iid] = Day(d);
                // Chart entries for this visit become summary lines; see FormatChartChanges for
                // the format.
                if (chartByVisit.TryGetValue(v.Id, out var ce)) g.SetChartChanges(FormatChartChanges(ce));
            }

            foreach (var iv in invoices)
            {
                // Example: an invoice linked to a visit completed on day A but issued on day B is
                // filed under A. An unlinked invoice uses its own local issue date.
                var dayKey = visitDayByInvoice.TryGetValue(iv.Id, out var vd) ? vd
                             : Day(iv.IssuedAt.ToLocalTime().DateTime);
                if (!groups.TryGetValue(dayKey, out var g))
                    g = groups[dayKey] = new VisitTimelineGroupViewModel(DateTime.Parse(dayKey, System.Globalization.CultureInfo.InvariantCulture), _loc, OpenVisitDetail);
                // Timeline invoice rows receive only the receipt export callback, not the payment
                // and correction callbacks the billing tab rows get in LoadAsync.
                g.Invoices.Add(new PatientInvoiceRowViewModel(iv, ExportReceipt, _loc));
            }

            foreach (var prx in rx)
            {
                // A prescription joins its visit's day when that visit is among the completed
                // ones. Otherwise its IssuedOn date is used at midnight, with no time-zone
                // conversion because it carries no time.
                var key = prx.VisitId is { } vid && visitDayByVisit.TryGetValue(vid, out var vd)
                    ? vd : Day(prx.IssuedOn.ToDateTime(TimeOnly.MinValue));
                if (!groups.TryGetValue(key, out var g))
                    g = groups[key] = new VisitTimelineGroupViewModel(DateTime.Parse(key, System.Globalization.CultureInfo.InvariantCulture), _loc, OpenVisitDetail);
                g.Prescriptions.Add(new PatientPrescriptionRowViewModel(prx, _loc, PrintRxAsync, ViewRx));
            }

            foreach (var f in files)
            {
                // Files follow the same rule, falling back to the local date they were added.
                var key = f.VisitId is { } vid && visitDayByVisit.TryGetValue(vid, out var vd)
                    ? vd : Day(f.AddedAt.ToLocalTime().DateTime);
                if (!groups.TryGetValue(key, out var g))
                    g = groups[key] = new VisitTimelineGroupViewModel(DateTime.Parse(key, System.Globalization.CultureInfo.InvariantCulture), _loc, OpenVisitDetail);
                // File rows report export outcomes through ExportMessage and open the shared file
                // viewer.
                g.Files.Add(new PatientFileRowViewModel(f, _loc, s => ExportMessage = s, OpenFileViewer));
            }

            // Timeline is replaced in one pass, only after all sources loaded successfully.
            Timeline.Clear();
            // Newest day first. Finish runs on each group once every item for that day has been
            // added to it.
            foreach (var g in groups.Values.OrderByDescending(x => x.Day))
            {
                g.Finish();
                Timeline.Add(g);
            }
            // Drives the timeline's empty-state label.
            HasTimeline = Timeline.Count > 0;
        }
        catch
        {
            // leave timeline as-is
        }
    }

    /// <summary>
    /// Invariant formatting keeps keys identical whatever the UI culture, which is what lets
    /// DateTime.Parse with the invariant culture read them back.
    /// </summary>
    static string Day(DateTime d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the day's group, creating it on first use. Unlike the inline creation in
    /// RebuildTimelineAsync, a group created here is given the visit's full local time rather than
    /// midnight.
    /// </summary>
    VisitTimelineGroupViewModel GetGroup(DateTime day, Dictionary<string, VisitTimelineGroupViewModel> groups)
    {
        var key = Day(day);
        if (!groups.TryGetValue(key, out var g))
            groups[key] = g = new VisitTimelineGroupViewModel(day, _loc, OpenVisitDetail);
        return g;
    }

    /// <summary>
    /// Projects the entries into a per-tooth state and writes one line per tooth. A whole-tooth
    /// condition gives "FDI · condition"; otherwise there is one line per condition listing its
    /// surfaces as letters. Example: tooth 16 with Mesial and Distal both in condition C, and
    /// Buccal in condition K, gives "16 · C · MD" and "16 · K · B", in the order the surfaces
    /// enumerate.
    /// </summary>
    static IReadOnlyList<string> FormatChartChanges(IEnumerable<PelviTro.Domain.Charting.ToothChartEntry> entries)
    {
        var snapshot = PelviTro.Domain.Charting.OdontogramProjection.ProjectDetailed(entries);
        var lines = new List<string>();
        // Ordering by Fdi keeps the lines in a stable per-tooth order.
        foreach (var state in snapshot.Values.OrderBy(x => x.Fdi))
        {
            if (state.IsWhole)
            {
                lines.Add($"{state.Fdi} · {state.WholeCondition}");
                continue;
            }
            // Grouping by condition puts all surfaces that share a condition on one line.
            foreach (var grp in state.Surfaces.GroupBy(kv => kv.Value.Condition))
            {
                // Any surface other than the four named ones is written as O.
                var faces = string.Concat(grp.Select(kv => kv.Key switch
                {
                    PelviTro.Domain.Charting.ToothSurface.Mesial => "M",
                    PelviTro.Domain.Charting.ToothSurface.Distal => "D",
                    PelviTro.Domain.Charting.ToothSurface.Buccal => "B",
                    PelviTro.Domain.Charting.ToothSurface.Lingual => "L",
                    _ => "O",
                }));
                lines.Add($"{state.Fdi} · {grp.Key} · {faces}");
            }
        }
        return lines;
    }

    /// <summary>Localized section label.</summary>
    public string PrescriptionsLabel => _loc["PatientProfile.prescriptions"];
    /// <summary>Localized empty label when no prescriptions exist.</summary>
    public string NoPrescriptionsLabel => _loc["PatientProfile.noRx"];

    /// <summary>
    /// Refreshes the Prescriptions tab. This is independent of the timeline, which queries
    /// prescriptions separately.
    /// </summary>
    async Task ReloadPrescriptionsAsync()
    {
        if (_prescriptions is null) return;
        try
        {
            var list = await _prescriptions.ForPatientAsync(_patientId);
            Prescriptions.Clear();
            foreach (var p in list)
                Prescriptions.Add(new PatientPrescriptionRowViewModel(p, _loc, PrintRxAsync, ViewRx));
            HasPrescriptions = Prescriptions.Count > 0;
        }
        catch
        {
            // leave as is
        }
    }

    /// <summary>
    /// Fetches the prescription and renders it with PrescriptionViewModel's PDF builder. It is
    /// offered for saving as Rx-&lt;patient code&gt;-&lt;issue date as yyyyMMdd&gt;.pdf. A missing
    /// prescription ends quietly, and a null path from SaveAsync leaves ExportMessage unchanged.
    /// </summary>
    async Task PrintRxAsync(Guid rxId)
    {
        if (_prescriptions is null) return;
        try
        {
            var detail = await _prescriptions.GetAsync(rxId);
            if (detail is null) return;
            var pdf = await PrescriptionViewModel.BuildPdfAsync(detail, _clinicSettings, _loc);
            var saved = await _fileSave.SaveAsync($"Rx-{detail.PatientCode}-{detail.IssuedOn:yyyyMMdd}", "pdf", "PDF", pdf);
            // Receipt.saved is a format string that takes the saved file's name without its
            // folder.
            if (saved is not null) ExportMessage = string.Format(System.Globalization.CultureInfo.InvariantCulture, _loc["Receipt.saved"], Path.GetFileName(saved));
        }
        catch
        {
            ExportMessage = _loc["Receipt.failed"];
        }
    }

    // --- Perio console: the patient's BPE/recession history ---

    /// <summary>Localized section label.</summary>
    public string PerioHistoryLabel => _loc["Perio.history"];
    /// <summary>Localized empty label when no exams are recorded.</summary>
    public string NoPerioHistoryLabel => _loc["Perio.historyEmpty"];

    /// <summary>
    /// Refreshes the perio exam list; each row prints itself through PrintPerioExamAsync.
    /// </summary>
    async Task ReloadPerioAsync()
    {
        if (_perioExams is null) return;
        try
        {
            var list = await _perioExams.HistoryAsync(_patientId);
            PerioHistory.Clear();
            foreach (var e in list)
                PerioHistory.Add(new PerioExamRowViewModel(e, _loc, PrintPerioExamAsync));
            HasPerioHistory = PerioHistory.Count > 0;
        }
        catch
        {
            // leave as is
        }
    }

    /// <summary>
    /// Builds the perio chart PDF from the exam payload, the clinic header and the shared captions
    /// from PerioLabels, dated by the exam's recorded time.
    /// </summary>
    async Task PrintPerioExamAsync(Guid examId)
    {
        if (_perioExams is null) return;
        try
        {
            var exam = await _perioExams.GetAsync(examId);
            if (exam is null) return;
            var (clinicName, clinicLine) = await ClinicHeader.ResolveAsync(_clinicSettings);
            var labels = PerioLabels(_loc);
            var pdf = PelviTro.Export.PerioChartDocument.BuildPdf(
                PerioExamPrintMapper.Build(exam.Payload, FullName), clinicName, clinicLine, labels, exam.RecordedAt);
            // Spaces in the patient's name become hyphens for the file name; if LoadAsync has not
            // filled FullName yet, the slug is empty.
            var slug = FullName.Replace(" ", "-");
            var saved = await _fileSave.SaveAsync($"Perio-{slug}-{exam.RecordedAt:yyyyMMdd}", "pdf", "PDF", pdf);
            if (saved is not null)
                ExportMessage = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    _loc["Receipt.saved"], Path.GetFileName(saved));
        }
        catch
        {
            ExportMessage = _loc["Receipt.failed"];
        }
    }

    // --- Documents (X-rays / photos / scans) ---

    /// <summary>Localized section label.</summary>
    public string DocsLabel => _loc["Docs.title"];
    /// <summary>Localized attach-button label.</summary>
    public string DocsAttachLabel => _loc["Files.attach"];
    /// <summary>Localized empty-state label.</summary>
    public string DocsEmptyLabel => _loc["Files.empty"];

    /// <summary>
    /// Called by a tooth chip. It records the chosen FDI code (empty means all teeth), marks only
    /// the matching chip active, and re-filters the visible list.
    /// </summary>
    void SelectToothFilter(string fdi)
    {
        _toothFilter = fdi;
        foreach (var f in ToothFilters)
            f.IsActive = f.Fdi == fdi;
        ApplyDocFilter();
    }

    [ObservableProperty]
    bool _hasDocuments;

    [ObservableProperty]
    bool _hasToothFilters;

    /// <summary>
    /// Non-null exactly while the file viewer is open; IsFileViewerOpen follows it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFileViewerOpen))]
    PatientFileViewerViewModel? _selectedFileViewer;

    /// <summary>True when the universal viewer is open.</summary>
    public bool IsFileViewerOpen => SelectedFileViewer is not null;

    /// <summary>Pick a local file via the OS file picker and attach it to the patient (X-ray/photo/scan).</summary>
    [RelayCommand]
    async Task AttachDocument()
    {
        // Needs edit permission plus both the file service and the file picker.
        if (!_canEditPatient || _patientFiles is null || _fileOpen is null) return;
        try
        {
            // The picker is limited to these extensions; a null result means nothing was chosen,
            // so the method returns.
            var picked = await _fileOpen.OpenAsync(
                "Files",
                new[] { "jpg", "jpeg", "png", "pdf", "dcm", "rvg", "stl", "doc", "docx" });
            if (picked is null) return;
            // Stores the picked bytes under the picked name, then reloads the documents list and
            // tooth chips. The timeline is not rebuilt by this command.
            await _patientFiles.AttachAsync(_patientId, picked.Name, picked.Bytes);
            await ReloadDocsAsync();
        }
        catch
        {
            // leave the list as-is
        }
    }

    /// <summary>Reload the patient's documents and rebuild the per-tooth filter chips.</summary>
    async Task ReloadDocsAsync()
    {
        if (_patientFiles is null) return;
        try
        {
            // _allDocs keeps the full list, while Documents holds only the filtered view that
            // ApplyDocFilter builds from it.
            var list = await _patientFiles.ListAsync(_patientId);
            _allDocs.Clear();
            _allDocs.AddRange(list);
            // Distinct tooth codes found on at least one file, sorted ordinally; for two-digit FDI
            // codes such as 16 and 21 that matches numeric order.
            var teeth = list
                .Where(f => !string.IsNullOrWhiteSpace(f.Fdi))
                .Select(f => f.Fdi)
                .Distinct()
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToList();
            ToothFilters.Clear();
            // The first chip has an empty code and means all teeth; it is active when no tooth is
            // selected.
            ToothFilters.Add(new ToothFilterViewModel("", _loc["Imaging.allTeeth"], SelectToothFilter) { IsActive = _toothFilter == "" });
            foreach (var fdi in teeth)
                ToothFilters.Add(new ToothFilterViewModel(fdi, string.Format(_loc["Imaging.tooth"], fdi), SelectToothFilter) { IsActive = _toothFilter == fdi });
            HasToothFilters = teeth.Count > 0;
            // With no tooth-tagged files the filter falls back to all teeth; otherwise the current
            // selection is kept across reloads.
            if (teeth.Count == 0) _toothFilter = "";
            ApplyDocFilter();
        }
        catch
        {
            // leave the list as-is
        }
    }

    /// <summary>Show only the documents matching the selected tooth (all when none is selected).</summary>
    void ApplyDocFilter()
    {
        Documents.Clear();
        // An empty filter shows every document; otherwise only files whose Fdi equals the selected
        // code exactly are shown.
        foreach (var f in _allDocs.Where(d => _toothFilter == "" || d.Fdi == _toothFilter))
            Documents.Add(new PatientFileRowViewModel(f, _loc, s => ExportMessage = s, OpenFileViewer));
        HasDocuments = Documents.Count > 0;
    }

    /// <summary>Close the universal viewer.</summary>
    [RelayCommand]
    void CloseFileViewer() => SelectedFileViewer = null;

    /// <summary>
    /// Opens the viewer for one file. The callback passed in reloads both the documents list and
    /// the timeline, since a file appears in both. OnClose clears SelectedFileViewer, which closes
    /// the viewer.
    /// </summary>
    void OpenFileViewer(PelviTro.Shared.Contracts.PatientFileItem item)
    {
        var vm = new PatientFileViewerViewModel(item, _loc, _patientFiles!, _canEditPatient, async () =>
        {
            await ReloadDocsAsync();
            await RebuildTimelineAsync();
        });
        vm.OnClose = () => SelectedFileViewer = null;
        SelectedFileViewer = vm;
    }

    // --- Family: household plan members + guardian/dependent links ---

    /// <summary>When false the balance block is blank (e.g. reception).</summary>
    public bool ShowBalance => _canSeeFinancial;
    /// <summary>Go back to the patient directory.</summary>
    public Action? OnBack { get; set; }
    /// <summary>Open the edit form for this patient.</summary>
    public Action? OnEdit { get; set; }
    /// <summary>Open another patient's profile — family links.</summary>
    public Action<Guid>? OnOpenMember { get; set; }
    /// <summary>True when the family card has anything to show.</summary>
    public bool HasFamilyCard => HasHousehold || HasGuardian || HasDependents;
    /// <summary>Localized group headers.</summary>
    public string FamilyLabel => _loc["Patient.familyCard"];
    public string HouseholdLabel => _loc["Patient.household"];
    public string GuardianLabel => _loc["Patient.guardian"];
    public string DependentsLabel => _loc["Patient.dependents"];

    /// <summary>Open the guardian's own full profile.</summary>
    [RelayCommand]
    void OpenGuardian() { if (_guardianId is { } gid) OnOpenMember?.Invoke(gid); }

    /// <summary>Open the new-prescription form for this patient.</summary>
    public Action? OnWritePrescription { get; set; }
    /// <summary>Open a read-only prescription view by id.</summary>
    public Action<Guid>? OnViewPrescription { get; set; }

    /// <summary>Go to this prescription's detail view by id.</summary>
    void ViewRx(Guid rxId) => OnViewPrescription?.Invoke(rxId);
    /// <summary>Open a new treatment session for this patient.</summary>
    public Action? OnStartVisit { get; set; }

    [ObservableProperty]
    bool _canPrescribe;

    /// <summary>
    /// Becomes true only after LoadAsync fills the header, and CanEdit follows it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEdit))]
    bool _hasData;

    /// <summary>
    /// True when the profile was not found or its query threw.
    /// </summary>
    [ObservableProperty]
    bool _loadFailed;

    [ObservableProperty]
    bool _hasInvoices;

    /// <summary>
    /// True only for a positive balance.
    /// </summary>
    [ObservableProperty]
    bool _balanceOwed;

    /// <summary>Whether this patient's profile has any loaded data (for the Edit gate).</summary>
    public bool CanEdit => HasData && CanEditPatient;
    /// <summary>Localized header + card labels.</summary>
    public string BalanceLabel => _loc["PatientProfile.balance"];
    public string InvoicesLabel => _loc["PatientProfile.invoices"];
    public string PhoneLabel => _loc["PatientProfile.phone"];
    public string DobLabel => _loc["PatientProfile.dob"];
    public string NoInvoicesLabel => _loc["PatientProfile.noInvoices"];
    public string BackLabel => _loc["PatientProfile.back"];
    public string EditLabel => _loc["PatientProfile.edit"];
    public string StartVisitLabel => _loc["PatientProfile.startVisit"];
    public string WritePrescriptionLabel => _loc["PatientProfile.writeRx"];

    /// <summary>This patient's invoices.</summary>
    public ObservableCollection<PatientInvoiceRowViewModel> Invoices { get; } = [];

    public string ColNumber => _loc["Reports.col.number"];
    public string ColIssued => _loc["Reports.col.issued"];
    public string ColGrand => _loc["Reports.col.grand"];
    public string ColPaid => _loc["Visit.paid"];
    public string ColStatus => _loc["Inventory.col.status"];

    [ObservableProperty]
    string _fullName = "";

    [ObservableProperty]
    string _initials = "";

    [ObservableProperty]
    string _code = "";

    /// <summary>
    /// Placeholder shown until LoadAsync supplies the real value.
    /// </summary>
    [ObservableProperty]
    string _phone = "—";

    [ObservableProperty]
    string _birthDate = "—";

    /// <summary>
    /// Initial text shown before the first load; LoadAsync replaces it with the money formatter's
    /// output.
    /// </summary>
    [ObservableProperty]
    string _balance = "€0.00";

    [ObservableProperty]
    string _exportMessage = "";

    /// <summary>Issued credit notes for this patient — the customer's ledger.</summary>
    public ObservableCollection<CreditNoteRowViewModel> CreditNotes { get; } = [];

    /// <summary>Refunds issued against this patient's invoices.</summary>
    public ObservableCollection<RefundRowViewModel> Refunds { get; } = [];

    /// <summary>
    /// True when either credit notes or refunds exist for this patient.
    /// </summary>
    [ObservableProperty]
    bool _hasCorrections;

    /// <summary>Unified day-by-day patient timeline (visits, invoices, prescriptions, files).</summary>
    public ObservableCollection<VisitTimelineGroupViewModel> Timeline { get; } = [];

    [ObservableProperty]
    bool _hasTimeline;

    /// <summary>Every saved prescription for this patient.</summary>
    public ObservableCollection<PatientPrescriptionRowViewModel> Prescriptions { get; } = [];

    [ObservableProperty]
    bool _hasPrescriptions;

    /// <summary>Perio console: this patient's recorded periodontal exams (BPE vs recession).</summary>
    public ObservableCollection<PerioExamRowViewModel> PerioHistory { get; } = [];

    [ObservableProperty]
    bool _hasPerioHistory;

    /// <summary>Documents (X-rays / photos / scans) attached to this patient.</summary>
    public ObservableCollection<PatientFileRowViewModel> Documents { get; } = [];

    /// <summary>
    /// _allDocs holds every attached file, and _toothFilter is the selected FDI code, empty for all
    /// teeth.
    /// </summary>
    readonly IPatientFileService? _patientFiles;
    readonly IFileOpenService? _fileOpen;
    readonly List<PelviTro.Shared.Contracts.PatientFileItem> _allDocs = [];
    public ObservableCollection<ToothFilterViewModel> ToothFilters { get; } = [];
    string _toothFilter = "";

    /// <summary>Household plan members (same household as this patient).</summary>
    public ObservableCollection<FamilyMemberRowViewModel> FamilyMembers { get; } = [];
    /// <summary>This patient's dependents.</summary>
    public ObservableCollection<FamilyMemberRowViewModel> Dependents { get; } = [];

    [ObservableProperty]
    string _householdName = "";
    [ObservableProperty]
    string _guardianName = "";
    /// <summary>
    /// Read by OpenGuardian; null when the patient has no guardian.
    /// </summary>
    Guid? _guardianId;
    /// <summary>
    /// Each of these three flags notifies HasFamilyCard, which is true when any one of them is.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFamilyCard))]
    bool _hasHousehold;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFamilyCard))]
    bool _hasGuardian;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFamilyCard))]
    bool _hasDependents;

    /// <summary>
    /// Stores the services and flags and subscribes to culture changes. It then starts every loader
    /// without awaiting, so construction returns at once and each section fills in as its own load
    /// completes.
    /// </summary>
    public PatientProfileViewModel(
        IPatientProfileQueries queries,
        IInvoiceQueries invoiceQueries,
        IFileSaveService fileSave,
        IClinicSettingsService clinicSettings,
        Guid patientId,
        ILocalizationService loc,
        bool canSeeFinancial = true,
        IPatientFileService? patientFiles = null,
        IFileOpenService? fileOpen = null,
        IPrescriptionQueries? prescriptions = null,
        IVisitDraftService? visitDrafts = null,
        IPatientRepository? patients = null,
        IChartRepository? chart = null,
        IPaymentService? payments = null,
        bool canTakePayment = false,
        bool canEditPatient = true,
        IInvoiceService? invoices = null,
        bool canVoidInvoice = false,
        IInvoiceTemplateService? invoiceTemplate = null,
        ICreditNoteService? creditNotes = null,
        ICreditNoteQueries? creditNoteQueries = null,
        IPerioExamService? perioExams = null,
        IMedicalHistoryService? medicalHistory = null,
        string reviewerName = "—")
    {
        _medHistory = medicalHistory;
        // A blank reviewer name is stored as a dash.
        _reviewerName = string.IsNullOrWhiteSpace(reviewerName) ? "—" : reviewerName;
        _perioExams = perioExams;
        _invoiceTemplate = invoiceTemplate;
        _creditNotes = creditNotes;
        _creditNoteQueries = creditNoteQueries;
        _visitDrafts = visitDrafts;
        _patients = patients;
        _chart = chart;
        _queries = queries;
        _invoiceQueries = invoiceQueries;
        _prescriptions = prescriptions;
        _fileSave = fileSave;
        _clinicSettings = clinicSettings;
        _payments = payments;
        _invoices = invoices;
        _patientId = patientId;
        _loc = loc;
        _canSeeFinancial = canSeeFinancial;
        _canTakePayment = canTakePayment;
        _canEditPatient = canEditPatient;
        _canVoidInvoice = canVoidInvoice;
        _patientFiles = patientFiles;
        _fileOpen = fileOpen;
        // On a culture change, RaiseLabels re-notifies the listed label properties so bindings
        // re-read their text.
        _loc.CultureChanged += (_, _) => RaiseLabels();
        // Each task is discarded. Every loader wraps its work in try/catch, so none of them ends
        // in an unobserved fault.
        _ = LoadAsync();
        _ = ReloadDocsAsync();
        _ = ReloadPrescriptionsAsync();
        _ = ReloadPerioAsync();
        _ = RebuildTimelineAsync();
        _ = ReloadCorrectionsAsync();
        _ = ReloadMedicalHistoryAsync();
    }

    /// <summary>Fetch the patient's anamnesis and refresh the "Medical history" card.</summary>
    async Task ReloadMedicalHistoryAsync()
    {
        // Without the history service the card keeps its initial empty state.
        if (_medHistory is null) return;
        try
        {
            PelviTro.Shared.Contracts.PatientListItem? p = null;
            if (_patients is not null)
            {
                // Allergies come from the patient record, not the history, and are read only when
                // the repository is present; they feed the allergen check further down.
                p = await _patients.GetAsync(_patientId);
                _patientAllergies = p?.Allergies;
            }
            // Cached so OpenMedicalEditor can seed the form from it.
            _medicalData = await _medHistory.GetAsync(_patientId);
            var l = _loc;

            // Cleared before the null check, so a patient with no history shows empty lists.
            ActiveConditions.Clear();
            CurrentMedications.Clear();
            MedicalAlerts.Clear();

            // With no history every flag goes false, the texts are blanked and the stamp reads as
            // not reviewed.
            if (_medicalData is null)
            {
                HasMedicalHistory = false;
                HasActiveConditions = false;
                HasMedications = false;
                HasMedicalAlerts = false;
                HasMedicalNotes = false;
                SmokingText = "";
                AsaText = "";
                LastReviewedText = l["Anamnesis.notReviewed"];
                return;
            }

            // The stored integer is cast to the domain conditions enum, and the catalog turns it
            // into localized labels for the active conditions.
            foreach (var label in MedicalConditionCatalog.ActiveLabels(
                         (PelviTro.Domain.Patients.MedicalConditions)_medicalData.Conditions, l))
                ActiveConditions.Add(label);
            HasActiveConditions = ActiveConditions.Count > 0;

            foreach (var m in _medicalData.Medications)
                CurrentMedications.Add(string.IsNullOrWhiteSpace(m.Dose) ? m.Name : m.Name + " · " + m.Dose);
            HasMedications = CurrentMedications.Count > 0;

            // Smoking codes 1, 2 and 3 map to never, former and current; any other value,
            // including 0, uses the unknown text.
            SmokingText = l[_medicalData.Smoking switch
            {
                1 => "Anamnesis.smoke.never",
                2 => "Anamnesis.smoke.former",
                3 => "Anamnesis.smoke.current",
                _ => "Anamnesis.smoke.unknown",
            }];
            // ASA 1 to 4 become Roman numerals and anything else shows a dash; these strings are
            // not localized.
            AsaText = _medicalData.Asa switch
            {
                1 => "ASA I", 2 => "ASA II", 3 => "ASA III", 4 => "ASA IV", _ => "—",
            };

            MedicalNotes = _medicalData.Notes ?? "";
            HasMedicalNotes = !string.IsNullOrWhiteSpace(MedicalNotes);
            // With a recorded time, the stamp shows the local date as yyyy-MM-dd and the reviewer,
            // or a dash when no reviewer is stored. Without a recorded time it reads as not
            // reviewed.
            LastReviewedText = _medicalData.RecordedAt is { } at
                ? string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    l["Anamnesis.lastReviewed"],
                    at.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    _medicalData.ReviewedBy ?? "—")
                : l["Anamnesis.notReviewed"];

            // Red-flag engine: medication/condition cross-check + allergen cross-check.
            foreach (var alert in PelviTro.Domain.Prescriptions.MedicalAlertEngine
                         .Evaluate(ToDomain(_medicalData!), _patientAllergies,
                                   default(PelviTro.Domain.Prescriptions.PlannedProcedure), null))
                MedicalAlerts.Add(new ClinicalAlertRowViewModel(alert));
            // Alerts come from the domain history and the patient's allergies, with a default
            // planned procedure and null as the final argument.
            HasMedicalAlerts = MedicalAlerts.Count > 0;

            // Set last, so the card is flagged as present only after every step above has
            // succeeded.
            HasMedicalHistory = true;
        }
        catch
        {
            // leave the anamnesis card untouched on error
        }
    }

    /// <summary>
    /// This maps the stored numbers straight onto the domain enums and copies medications. Notes
    /// and review fields are not carried over.
    /// </summary>
    /// <summary>The perio chart's captions, shared by the profile's and the visit's printouts.</summary>
    internal static PelviTro.Export.PerioChartLabels PerioLabels(ILocalizationService loc) =>
        new PelviTro.Export.PerioChartLabels(
            loc["Visit.perio.docTitle"], loc["Receipt.date"],
            loc["Visit.perio.col.tooth"], loc["Visit.perio.col.buccal"], loc["Visit.perio.col.lingual"],
            loc["Visit.perio.col.rec"], "CAL", loc["Visit.perio.col.mob"], loc["Visit.perio.col.furc"],
            loc["Visit.perio.upper"], loc["Visit.perio.lower"], loc["Visit.perio.mean"],
            loc["Visit.perio.bop"], loc["Visit.perio.deep"], loc["Visit.perio.mob"], loc["Visit.perio.furc"],
            loc["Visit.perio.notProbed"]);

    /// <summary>
    /// Casts the stored integers straight to the domain enums, so any number passes through
    /// unchanged even if it matches no named member. Medications are copied item by item into new
    /// domain objects. Used by the alert evaluation above.
    /// </summary>
    internal static PelviTro.Domain.Patients.MedicalHistory ToDomain(PelviTro.Shared.Contracts.MedicalHistoryData data)
    {
        var h = new PelviTro.Domain.Patients.MedicalHistory
        {
            PatientId = data.PatientId,
            Conditions = (PelviTro.Domain.Patients.MedicalConditions)data.Conditions,
            Smoking = (PelviTro.Domain.Patients.SmokingStatus)data.Smoking,
            Asa = (PelviTro.Domain.Patients.AsaClass)data.Asa,
        };
        foreach (var m in data.Medications)
            h.Medications.Add(new PelviTro.Domain.Patients.PatientMedication { Name = m.Name, Dose = m.Dose });
        return h;
    }

    [RelayCommand]
    void Back() => OnBack?.Invoke();

    [RelayCommand]
    void Edit() => OnEdit?.Invoke();

    /// <summary>
    /// Handed to each family member row so choosing one opens that patient's profile.
    /// </summary>
    void OpenMember(Guid id) => OnOpenMember?.Invoke(id);

    [RelayCommand]
    void WritePrescription() => OnWritePrescription?.Invoke();

    [RelayCommand]
    void StartVisit() => OnStartVisit?.Invoke();

    /// <summary>
    /// Voids the invoice, then reloads the header and invoices and rebuilds the timeline before
    /// confirming. An InvalidOperationException is turned into a refusal message by
    /// CorrectionsShared; any other failure shows the generic void-failed text.
    /// </summary>
    async Task VoidInvoiceAsync(Guid invoiceId, string reason)
    {
        if (!_canVoidInvoice || _invoices is null) return;
        try
        {
            await _invoices.VoidAsync(invoiceId, reason);
            await LoadAsync();
            await RebuildTimelineAsync();
            ExportMessage = _loc["Invoice.voided"];
        }
        catch (InvalidOperationException ex)
        {
            ExportMessage = CorrectionsShared.VoidRefusal(ex, _loc);
        }
        catch
        {
            ExportMessage = _loc["Invoice.voidFailed"];
        }
    }

    /// <summary>Section header for the corrections ledger.</summary>
    public string CorrectionsLabel => _loc["Credit.history"];

    /// <summary>
    /// Rebuilds both ledger lists from one query. HasCorrections is true when either list has rows,
    /// and a failure leaves both lists as they were.
    /// </summary>
    async Task ReloadCorrectionsAsync()
    {
        if (_creditNoteQueries is null) return;
        try
        {
            var activity = await _creditNoteQueries.ForPatientAsync(_patientId);
            CreditNotes.Clear();
            foreach (var cn in activity.CreditNotes)
                CreditNotes.Add(new CreditNoteRowViewModel(cn, _loc, ExportCreditNote));
            Refunds.Clear();
            foreach (var r in activity.Refunds)
                Refunds.Add(new RefundRowViewModel(r, _loc));
            HasCorrections = CreditNotes.Count > 0 || Refunds.Count > 0;
        }
        catch
        {
            // leave the ledger as it was
        }
    }

    /// <summary>
    /// Gated on the void permission, as refunds are. After issuing, it reloads the profile, the
    /// corrections ledger and the timeline in that order, then confirms. An
    /// InvalidOperationException's own message is shown as-is.
    /// </summary>
    async Task IssueCreditNoteAsync(Guid invoiceId, decimal amount, string? reason)
    {
        if (!_canVoidInvoice || _creditNotes is null) return;
        try
        {
            await _creditNotes.IssueCreditNoteAsync(invoiceId, amount, reason);
            await LoadAsync();
            await ReloadCorrectionsAsync();
            await RebuildTimelineAsync();
            ExportMessage = _loc["Credit.issued"];
        }
        catch (InvalidOperationException ex)
        {
            ExportMessage = ex.Message;
        }
        catch
        {
            ExportMessage = _loc["Credit.failed"];
        }
    }

    /// <summary>
    /// Same flow as issuing a credit note, with the payment method forwarded to the refund.
    /// </summary>
    async Task RefundAsync(Guid invoiceId, decimal amount, PaymentMethod method, string? reason)
    {
        if (!_canVoidInvoice || _creditNotes is null) return;
        try
        {
            await _creditNotes.RefundAsync(invoiceId, amount, method, reason);
            await LoadAsync();
            await ReloadCorrectionsAsync();
            await RebuildTimelineAsync();
            ExportMessage = _loc["Refund.issued"];
        }
        catch (InvalidOperationException ex)
        {
            ExportMessage = ex.Message;
        }
        catch
        {
            ExportMessage = _loc["Refund.failed"];
        }
    }

    /// <summary>
    /// Renders the credit note PDF with the clinic header and localized labels, then offers it as
    /// CreditNote-&lt;number&gt;.pdf. A missing note ends quietly.
    /// </summary>
    async Task ExportCreditNote(Guid creditNoteId)
    {
        if (_creditNoteQueries is null) return;
        try
        {
            var data = await _creditNoteQueries.GetReceiptAsync(creditNoteId);
            if (data is null) return;
            var (clinicName, clinicLine) = await ClinicHeader.ResolveAsync(_clinicSettings);
            var labels = new PelviTro.Export.CreditNoteLabels(
                _loc["Credit.docTitle"], _loc["Credit.docFor"], _loc["Credit.docDate"],
                _loc["Credit.againstInvoice"], _loc["Credit.reason"], _loc["Credit.amount"],
                _loc["Credit.issuedBy"], _loc["Credit.docNote"]);
            var pdf = PelviTro.Export.CreditNoteDocument.BuildPdf(data, clinicName, clinicLine, labels);
            var saved = await _fileSave.SaveAsync($"CreditNote-{data.Number}", "pdf", "PDF", pdf);
            if (saved is not null) ExportMessage = string.Format(System.Globalization.CultureInfo.InvariantCulture, _loc["Receipt.saved"], Path.GetFileName(saved));
        }
        catch
        {
            ExportMessage = _loc["Receipt.failed"];
        }
    }

    /// <summary>
    /// Requires payment permission and the payment service. On success the balance, billing rows
    /// and timeline are refreshed, and the confirmation embeds the amount formatted by the money
    /// formatter, for example 50 becomes the formatter's text for 50.
    /// </summary>
    async Task TakePaymentAsync(Guid invoiceId, decimal amount, PaymentMethod method)
    {
        if (!_canTakePayment || _payments is null) return;
        try
        {
            await _payments.PayAsync(invoiceId, amount, method);
            await LoadAsync();
            await RebuildTimelineAsync();
            ExportMessage = string.Format(System.Globalization.CultureInfo.InvariantCulture, _loc["PatientProfile.paySuccess"], _money.Format(amount));
        }
        catch
        {
            ExportMessage = _loc["PatientProfile.payFailed"];
        }
    }

    /// <summary>
    /// Builds the receipt PDF from the receipt data, the clinic header, the labels, and the
    /// resolved invoice design, bank details and VAT switch, then offers it as
    /// Receipt-&lt;number&gt;.pdf. Three labels are passed as fixed strings rather than looked up
    /// in _loc.
    /// </summary>
    async Task ExportReceipt(Guid invoiceId)
    {
        try
        {
            var data = await _invoiceQueries.GetReceiptAsync(invoiceId);
            if (data is null) return;
            var (clinicName, clinicLine) = await ClinicHeader.ResolveAsync(_clinicSettings);
            var labels = new PelviTro.Export.InvoiceReceiptLabels(
                _loc["Receipt.title"], _loc["Receipt.for"], _loc["Receipt.billTo"], _loc["Receipt.date"],
                _loc["Receipt.col.item"], _loc["Receipt.col.qty"], _loc["Receipt.col.unit"], _loc["Receipt.col.total"],
                _loc["Receipt.subtotal"], _loc["Receipt.discount"], _loc["Receipt.vat"], _loc["Receipt.grand"],
                _loc["Receipt.paid"], _loc["Receipt.balance"], _loc["Receipt.thanks"],
                _loc["Receipt.col.vat"], _loc["Receipt.bank"], _loc["Receipt.stamp"],
                "Credit", "Refund", _loc["Receipt.exempt"], "NUI", _loc["Receipt.exVatNote"]);
            var (design, banks, vatEnabled) = await InvoiceDesignResolver.ResolveInvoiceDesignAsync(_invoiceTemplate, _clinicSettings);
            var pdf = PelviTro.Export.InvoiceReceiptDocument.BuildPdf(data, clinicName, clinicLine, labels, design, banks, vatEnabled);
            var saved = await _fileSave.SaveAsync($"Receipt-{data.Number}", "pdf", "PDF", pdf);
            if (saved is not null)
                ExportMessage = string.Format(System.Globalization.CultureInfo.InvariantCulture, _loc["Receipt.saved"], Path.GetFileName(saved));
        }
        catch
        {
            ExportMessage = _loc["Receipt.failed"];
        }
    }

    /// <summary>
    /// Raises PropertyChanged for each named label so bound text re-reads _loc; a label outside
    /// this list is not refreshed on a culture change.
    /// </summary>
    void RaiseLabels()
    {
        foreach (var p in new[] { "BalanceLabel", "InvoicesLabel", "PhoneLabel", "DobLabel",
            "NoInvoicesLabel", "BackLabel", "EditLabel", "WritePrescriptionLabel", "StartVisitLabel",
            "ColNumber", "ColIssued", "ColGrand", "ColPaid", "ColStatus",
            "DocsLabel", "DocsAttachLabel", "DocsEmptyLabel",
            "TabTimelineLabel", "TabBillingLabel", "TabRxLabel", "TabFilesLabel",
            "NoTimelineLabel", "NotesLabel", "NotesPlaceholder", "SaveNotesLabel",
            "ChartChangesLabel", "ClinicalNoteLabel",
            "PrescriptionsLabel", "NoPrescriptionsLabel", "CorrectionsLabel","FamilyLabel", "HouseholdLabel", "GuardianLabel", "DependentsLabel" })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Public so the host can reload on demand. A missing profile or any exception sets HasData
    /// false and LoadFailed true and leaves the header fields as they were. On success the header,
    /// billing rows and family card are rebuilt and the two flags flip.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            var profile = await _queries.GetAsync(_patientId);
            if (profile is null)
            {
                HasData = false;
                LoadFailed = true;
                return;
            }
            FullName = profile.FullName;
            Initials = InitialsFrom(profile.FullName);
            Code = profile.Code;
            // A blank phone shows a dash.
            Phone = string.IsNullOrWhiteSpace(profile.Phone) ? "—" : profile.Phone;
            // Invariant yyyy-MM-dd regardless of UI culture; a missing date shows a dash.
            BirthDate = profile.BirthDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "—";
            Balance = _money.Format(profile.Balance);
            // Zero or a negative balance leaves BalanceOwed false.
            BalanceOwed = profile.Balance > 0m;
            PatientNotes = profile.Notes;
            Invoices.Clear();
            foreach (var line in profile.Invoices)
                Invoices.Add(new PatientInvoiceRowViewModel(line, ExportReceipt, _loc, TakePaymentAsync, _canTakePayment, _canSeeFinancial, VoidInvoiceAsync, _canVoidInvoice, _creditNotes is null ? null : IssueCreditNoteAsync, _creditNotes is null ? null : RefundAsync, _canVoidInvoice && _creditNotes is not null));
            HasInvoices = Invoices.Count > 0;

            // Family / guardianship card.
            HouseholdName = profile.HouseholdName ?? "";
            // The household counts only when its name is not blank.
            HasHousehold = !string.IsNullOrWhiteSpace(profile.HouseholdName);
            FamilyMembers.Clear();
            // A null member list is treated as empty.
            foreach (var m in profile.HouseholdMembers ?? [])
                FamilyMembers.Add(new FamilyMemberRowViewModel(m, OpenMember));
            _guardianId = profile.GuardianId;
            GuardianName = profile.GuardianName ?? "";
            // A guardian shows only when there is both an id and a non-blank name.
            HasGuardian = profile.GuardianId is not null && !string.IsNullOrWhiteSpace(profile.GuardianName);
            Dependents.Clear();
            foreach (var d in profile.Dependents ?? [])
                Dependents.Add(new FamilyMemberRowViewModel(d, OpenMember));
            HasDependents = Dependents.Count > 0;
            LoadFailed = false;
            HasData = true;
        }
        catch
        {
            HasData = false;
            LoadFailed = true;
        }
    }

    /// <summary>
    /// Takes the first letters of the first and last words, upper-cased. Example: "ab cd ef" splits
    /// into three words and gives "AE". A blank name gives an empty string.
    /// </summary>
    static string InitialsFrom(string fullName)
    {
        var parts = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "";
        var first = parts[0][0];
        // With one word there is no last initial; the space placeholder is removed by Trim, so
        // "ab" gives "A".
        var last = parts.Length > 1 ? parts[^1][0] : ' ';
        return $"{char.ToUpperInvariant(first)}{char.ToUpperInvariant(last)}".Trim();
    }
}
