using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;

namespace PelviTro.Desktop.ViewModels;

/// <summary>A category the audit log filters by (the Audit.filter.* texts).</summary>
public sealed class AuditFilterOption(string key, ILocalizationService loc) : ObservableObject
{
    public string Key { get; } = key;
    /// <summary>
    /// Looked up on each get. Refresh raises the change so bindings re-read it in the new language.
    /// </summary>
    public string Label => loc[$"Audit.filter.{Key}"];
    public void Refresh() => OnPropertyChanged(nameof(Label));
}

/// <summary>The audit log: who did what and when, a page at a time, filtered by category.</summary>
public sealed partial class AuditViewModel : ViewModelBase
{
    public const int PageSize = 25;

    private readonly IAuditQueries _audit;
    private readonly ILocalizationService _loc;

    public AuditViewModel(IAuditQueries audit, ILocalizationService loc)
    {
        _audit = audit;
        _loc = loc;
        // The first filter, "all", is selected at start. The backing field is set directly, so
        // OnSelectedFilterChanged does not run and nothing loads from the constructor.
        Filters = new[] { "all", "auth", "billing", "clinical", "settings" }.Select(k => new AuditFilterOption(k, loc)).ToList();
        _selectedFilter = Filters[0];
        // Rows and page text are re-translated in place; the log is not queried again.
        _loc.CultureChanged += (_, _) =>
        {
            foreach (var f in Filters) f.Refresh();
            foreach (var r in Rows) r.Refresh();
            OnPropertyChanged(nameof(PageText));
        };
    }

    public IReadOnlyList<AuditFilterOption> Filters { get; }
    public ObservableCollection<AuditRowViewModel> Rows { get; } = new();

    [ObservableProperty] private AuditFilterOption _selectedFilter;

    /// <summary>Zero-based page shown.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageText))]
    [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand), nameof(NextPageCommand))]
    private int _page;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageCount), nameof(PageText), nameof(IsEmpty))]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private int _total;

    /// <summary>
    /// Ceiling division with at least one page: 0 rows give 1 page, 25 give 1, and 26 give 2.
    /// </summary>
    public int PageCount => Math.Max(1, (Total + PageSize - 1) / PageSize);
    /// <summary>
    /// Shown one-based: Page 0 of 3 pages passes 1 and 3 to the format.
    /// </summary>
    public string PageText => string.Format(_loc["Audit.pager.page"], Page + 1, PageCount);
    public bool IsEmpty => Total == 0;

    /// <summary>Loads <paramref name="page"/> of the selected category.</summary>
    public async Task LoadAsync(int page = 0)
    {
        var result = await _audit.PagedAsync(page, PageSize, SelectedFilter.Key);
        Rows.Clear();
        foreach (var item in result.Items) Rows.Add(new AuditRowViewModel(item, _loc));
        // Total is assigned first, so the clamp below uses the new result's page count.
        Total = result.Total;
        // The query clamps a page past the end to the last one.
        Page = Math.Min(page, PageCount - 1);
    }

    /// <summary>A new category starts again on its first page.</summary>
    partial void OnSelectedFilterChanged(AuditFilterOption value) => ReloadCommand.Execute(null);

    [RelayCommand]
    private Task ReloadAsync() => LoadAsync();

    private bool CanGoBack() => Page > 0;
    /// <summary>
    /// Re-evaluated when either Page or Total changes, because both attributes notify this command.
    /// </summary>
    private bool CanGoOn() => Page + 1 < PageCount;

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private Task PreviousPageAsync() => LoadAsync(Page - 1);

    [RelayCommand(CanExecute = nameof(CanGoOn))]
    private Task NextPageAsync() => LoadAsync(Page + 1);
}
