/*
 * Backs the patient list screen. It loads a bounded page of patients matching the search query
 * along with the total count, and wraps each patient in a row view model gated by permission flags
 * that are computed once in the constructor. The loaded page is sorted in memory. Query changes
 * trigger reloads, which are serialized through a one-slot semaphore. A duplicate scan replaces
 * the list with patients who share a national ID or phone digits and fills a keep/duplicate pair
 * for the merge service, while CSV import creates patients row by row and then reloads.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Domain.Access;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

public partial class PatientsViewModel : ViewModelBase
{
    // Bounded per-query list page. The footer counts the full total.
    private const int PageSize = 50;
    private readonly IPatientRepository _repo;
    private readonly ILocalizationService _loc;
    /// <summary>
    /// Optional; when it is null, MergeSelected returns without doing anything.
    /// </summary>
    private readonly IPatientMergeService? _merge;
    /// <summary>
    /// When this is null, ImportCsv returns at once.
    /// </summary>
    private readonly IFileOpenService? _fileOpen; // picks the CSV file to import

    public PatientsViewModel(IPatientRepository repo, IAccessPolicy policy, AccessSubject subject,
        AccessScope scope, ILocalizationService loc, IPatientMergeService? merge = null,
        IFileOpenService? fileOpen = null)
    {
        _repo = repo;
        _loc = loc;
        _merge = merge;
        _fileOpen = fileOpen;

        // Gate features at presentation.
        CanSeePii = policy.Can(subject, "patients.pii.read", scope);
        CanSeeFinancial = policy.Can(subject, "report.financial", scope);
        CanCreate = policy.Can(subject, "patients.write", scope);
        CanMerge = policy.Can(subject, "patients.merge", scope);

        _loc.CultureChanged += (_, _) => RaiseLabels();
        // Fire-and-forget: LoadAsync catches its own errors. Loaded stays false until the first
        // attempt finishes, so IsEmpty cannot show early.
        _ = LoadAsync();
    }

    public bool CanSeePii { get; }
    public bool CanSeeFinancial { get; }
    public bool CanCreate { get; }
    /// <summary>Gate for the duplicate scan and merge.</summary>
    public bool CanMerge { get; }
    /// <summary>Invoked to open a patient.</summary>
    public Action<Guid>? OnOpenPatient { get; set; }

    public void Open(Guid patientId) => OnOpenPatient?.Invoke(patientId);

    /// <summary>Invoked to start a new patient intake.</summary>
    public Action? OnNewPatient { get; set; }

    [RelayCommand]
    private void NewPatient() => OnNewPatient?.Invoke();

    // ---- Import (CSV): every parsed row is created; rows that fail are skipped.
    [RelayCommand]
    private async Task ImportCsv()
    {
        // Import needs both a file picker and the write permission.
        if (_fileOpen == null || !CanCreate) return;
        try
        {
            var file = await _fileOpen.OpenAsync("CSV", ["csv"]);
            if (file == null) return;
            // The file is decoded as UTF-8 before parsing; rows.Count is the parsed total used in
            // the status.
            var rows = PelviTro.Application.Imports.PatientCsvParser.Parse(Encoding.UTF8.GetString(file.Bytes));
            var imported = 0;
            foreach (var input in rows)
            {
                try
                {
                    // Rows are created one at a time, so a failure affects only that row. For
                    // example, if 10 rows are parsed and 2 throw, the status reports 8 of 10.
                    await _repo.CreateAsync(input);
                    imported++;
                }
                catch { /* skip the row, keep going */ }
            }
            ImportStatus = string.Format(_loc["Patients.imported"], imported, rows.Count);
            await LoadAsync();
        }
        catch
        {
            // Any failure in picking, parsing or reloading lands here. Rows already created before
            // the failure remain created.
            ImportStatus = _loc["Patients.importFailed"];
        }
    }

    // ---- Empty state.
    public bool IsEmpty => Loaded && Count == 0;
    /// <summary>
    /// The search prompt shows the trimmed query, and a whitespace-only query counts as no search.
    /// </summary>
    public string EmptyText => string.IsNullOrWhiteSpace(Query)
        ? _loc["Patients.empty"]
        : string.Format(_loc["Patients.emptySearch"], Query.Trim());
    public string NewButtonLabel => _loc["Patients.new"];
    public string ImportLabel => _loc["Patients.import"];
    public string ImportHint => _loc["Patients.importHint"];
    public string DedupeLabel => _loc["Patients.dedupe"];
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ImportStatusLabel))]
    private string _importStatus = "";
    [ObservableProperty] private string _mergeStatus = "";
    /// <summary>
    /// Kept current through the NotifyPropertyChangedFor on _importStatus.
    /// </summary>
    public string ImportStatusLabel => ImportStatus;

    // ---- Column sort: in memory over the loaded page.
    public ObservableCollection<PatientRowViewModel> Patients { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RecordsText), nameof(IsEmpty))]
    private int _count;

    /// <summary>
    /// Set true after every load attempt, including a failed one.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsEmpty))] private bool _loaded;

    // Bound two-way to the search box.
    [ObservableProperty] private string _query = string.Empty;

    // Localized hint under the footer count; empty when the list was not truncated.
    [ObservableProperty] private string _listCappedHint = "";
    /// <summary>
    /// Computed rather than generated, so OnListCappedHintChanged raises it by hand.
    /// </summary>
    public bool IsListCapped => !string.IsNullOrEmpty(ListCappedHint);
    /// <summary>
    /// Count holds the full matching total, not just the rows on the page.
    /// </summary>
    public string RecordsText => Count + " " + _loc["Patients.records"];
    /// <summary>
    /// Lets only one LoadAsync run at a time. A waiting call reads Query when it gets in, so the
    /// latest run uses the current search text.
    /// </summary>
    private readonly SemaphoreSlim _searchGate = new(1, 1);
    [ObservableProperty] private string? _sortKey;
    [ObservableProperty] private bool _sortDesc;

    // ---- Duplicate scan + merge: patients sharing a national ID or phone
    // digits are listed, and a chosen duplicate is merged into the keeper.
    [ObservableProperty] private bool _isDupesMode;
    [ObservableProperty] private PatientRowViewModel? _mergeKeep;
    [ObservableProperty] private PatientRowViewModel? _mergeDuplicate;

    // Labels next to the merge pickers — they follow a culture change.
    public string MergeKeepLabel => _loc["Merge.keep"];
    public string MergeDupLabel => _loc["Merge.duplicate"];
    public string MergeLabel => _loc["Merge.action"];

    [RelayCommand]
    private async Task FindDuplicates()
    {
        // The merge permission gates the whole surface.
        if (!CanMerge) return;
        try
        {
            var all = await _repo.NamesForDuplicateScanAsync();
            // Group by NationalId (non-empty) and by Phone digits.
            var duplicateIds = new HashSet<Guid>();
            // National IDs are trimmed and compared case-insensitively, so " ab12" and "AB12" fall
            // into one group; only groups of two or more count.
            foreach (var g in all.Where(p => !string.IsNullOrWhiteSpace(p.NationalId))
                         .GroupBy(p => p.NationalId.Trim(), StringComparer.OrdinalIgnoreCase)
                         .Where(g => g.Count() > 1))
                foreach (var p in g) duplicateIds.Add(p.Id);
            // Phones are reduced to digits, so "+1 (555) 010" and "1555010" match. The empty-key
            // check drops phones that contain no digits.
            foreach (var g in all.Where(p => !string.IsNullOrWhiteSpace(p.Phone))
                         .GroupBy(p => NormalizePhone(p.Phone!))
                         .Where(g => g.Key.Length > 0 && g.Count() > 1))
                foreach (var p in g) duplicateIds.Add(p.Id);

            // The HashSet ensures a patient who matches on both ID and phone is fetched only once.
            var candidates = await _repo.ByIdsAsync(duplicateIds);
            Patients.Clear();
            foreach (var p in candidates) Patients.Add(new PatientRowViewModel(p, CanSeePii, CanSeeFinancial));
            Count = Patients.Count;
            ListCappedHint = "";
            // Dupes mode needs at least two candidates; the first row becomes the default keeper
            // and the second the default duplicate.
            IsDupesMode = Patients.Count > 1;
            MergeKeep = Patients.FirstOrDefault();
            MergeDuplicate = Patients.Skip(1).FirstOrDefault();
            MergeStatus = "";
        }
        catch
        {
            // On failure the list is emptied; Loaded and the pickers are left as they were.
            Patients.Clear();
            Count = 0;
        }
    }

    [RelayCommand]
    private async Task MergeSelected()
    {
        // The merge service, permission and both picks are all required.
        if (_merge == null || !CanMerge || MergeKeep == null || MergeDuplicate == null) return;
        if (MergeKeep.Id == MergeDuplicate.Id)
        {
            MergeStatus = _loc["Merge.same"];
            return;
        }
        try
        {
            await _merge.MergeAsync(MergeKeep.Id, MergeDuplicate.Id);
            // The names are captured before the rescan, because the rescan replaces the rows the
            // pickers point to.
            var done = string.Format(_loc["Merge.done"], MergeDuplicate.FullName, MergeKeep.FullName);
            // Rescanning refreshes the list and picks a new default pair; it clears the status, so
            // the message is set after it.
            await FindDuplicates();
            MergeStatus = done;
        }
        catch
        {
            MergeStatus = _loc["Merge.failed"];
        }
    }

    private static string NormalizePhone(string phone) =>
        new(phone.Where(char.IsDigit).ToArray());

    [RelayCommand]
    private void SortBy(string key)
    {
        // Clicking the same column flips the direction. A new column starts ascending for name and
        // descending otherwise, so balance first shows the largest values.
        if (SortKey == key) SortDesc = !SortDesc;
        else { SortKey = key; SortDesc = key != "name"; }   // sensible first direction
        // The indicators are computed properties, so they are raised by hand for every column.
        foreach (var p in new[] { nameof(NameSortIndicator), nameof(LastVisitSortIndicator), nameof(BalanceSortIndicator) })
            OnPropertyChanged(p);
        ApplySort();
    }

    private void ApplySort()
    {
        // With no sort key or fewer than two rows there is nothing to reorder.
        if (SortKey == null || Patients.Count < 2) return;
        var ordered = SortKey switch
        {
            "name" => Patients.OrderBy(p => p.SortName, StringComparer.CurrentCultureIgnoreCase).ToList(),
            "lastVisit" => Patients.OrderBy(p => p.SortLastVisit).ToList(),
            "balance" => Patients.OrderBy(p => p.SortBalance).ToList(),
            _ => Patients.ToList()
        };
        // Descending order is the ascending result reversed, so equal keys also appear in reverse
        // order.
        if (SortDesc) ordered.Reverse();
        // The bound collection is cleared and refilled in place, since it is get-only.
        Patients.Clear();
        foreach (var p in ordered) Patients.Add(p);
    }

    public string NameSortIndicator => Indicator("name");
    public string LastVisitSortIndicator => Indicator("lastVisit");
    public string BalanceSortIndicator => Indicator("balance");

    /// <summary>
    /// Only the active column gets an arrow: ▼ for descending, ▲ for ascending.
    /// </summary>
    private string Indicator(string key) => SortKey == key ? (SortDesc ? " ▼" : " ▲") : "";

    partial void OnQueryChanged(string value)
    {
        IsDupesMode = false;                        // typing leaves the duplicate scan
        OnPropertyChanged(nameof(EmptyText));       // the prompt names the live query
        _ = LoadAsync();                            // sync fire → serialized async
    }
    partial void OnListCappedHintChanged(string value) => OnPropertyChanged(nameof(IsListCapped));
    public async Task LoadAsync()
    {
        await _searchGate.WaitAsync();
        try
        {
            // A blank or whitespace query is passed as null, meaning no filter.
            var q = string.IsNullOrWhiteSpace(Query) ? null : Query;
            // Page first, then the total count. PII and financial fields are
            // gated per row by the caller's permissions.
            var page = await _repo.SearchAsync(q, PageSize);
            // The total is fetched after the page, using the same filter.
            var total = await _repo.CountAsync(q);
            Patients.Clear();
            foreach (var p in page)
                Patients.Add(new PatientRowViewModel(p, CanSeePii, CanSeeFinancial));
            // The current sort is reapplied so a reload keeps the chosen column order.
            ApplySort();
            // Count never drops below the rows shown. With a total of 120 and a page of 50, Count
            // is 120 and the hint is formatted with 50 and 120.
            Count = Math.Max(total, page.Count);
            ListCappedHint = Count > page.Count
                ? string.Format(_loc["Patients.capped"], page.Count, Count) : "";
        }
        catch
        {
            Patients.Clear();
            Count = 0;
            ListCappedHint = "";
        }
        finally
        {
            Loaded = true;
            // Released in finally so a failed load does not block later searches.
            _searchGate.Release();
        }
    }

    /// <summary>
    /// Raised on culture change so bound labels re-read their localized text.
    /// </summary>
    private void RaiseLabels()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(NewButtonLabel));
        OnPropertyChanged(nameof(SearchPlaceholder));
        OnPropertyChanged(nameof(ColPatient));
        OnPropertyChanged(nameof(ColPhone));
        OnPropertyChanged(nameof(ColNationalId));
        OnPropertyChanged(nameof(ColLastVisit));
        OnPropertyChanged(nameof(MergeKeepLabel));
        OnPropertyChanged(nameof(MergeDupLabel));
        OnPropertyChanged(nameof(MergeLabel));
        OnPropertyChanged(nameof(ColBalance));
        OnPropertyChanged(nameof(ColAllergies));
        OnPropertyChanged(nameof(EmptyText));
    }

    public string Title => _loc["Nav.patients"];
    public string SearchPlaceholder => _loc["Patients.search"];
    public string ColPatient => _loc["Patients.col.patient"];
    public string ColPhone => _loc["Patients.col.phone"];
    public string ColNationalId => _loc["Patients.col.nid"];
    public string ColLastVisit => _loc["Patients.col.lastVisit"];
    public string ColBalance { get => _loc["Patients.col.balance"]; }
    public string ColAllergies { get => _loc["Patients.col.allergies"]; }
}
