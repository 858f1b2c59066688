using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Domain.Expenses;
using PelviTro.Infrastructure.Persistence.Expenses;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// XAML item ref: totals per expense category.
/// </summary>
public sealed class ExpenseCategoryCardViewModel
{
    /// <summary>Creates a category card.</summary>
    public ExpenseCategoryCardViewModel(string categoryName, string totalDisplay)
    {
        CategoryName = categoryName;
        TotalDisplay = totalDisplay;
    }

    /// <summary>The category's display label.</summary>
    public string CategoryName { get; }

    /// <summary>The grouped total as a display string.</summary>
    public string TotalDisplay { get; }
}

/// <summary>
/// XAML item ref: one row of the recent-expenses list.
/// </summary>
public sealed class ExpenseRowViewModel
{
    /// <summary>Creates an expense row.</summary>
    public ExpenseRowViewModel(
        string dateDisplay,
        string description,
        string categoryName,
        string? vendor,
        string amountDisplay)
    {
        DateDisplay = dateDisplay;
        Description = description;
        CategoryName = categoryName;
        Vendor = vendor;
        AmountDisplay = amountDisplay;
    }

    /// <summary>The date as a local display string (`yyyy-MM-dd`).</summary>
    public string DateDisplay { get; }

    /// <summary>The category's display label.</summary>
    public string CategoryName { get; }

    /// <summary>What the expense was for.</summary>
    public string Description { get; }

    /// <summary>The vendor/payee, or null when none was recorded.</summary>
    public string? Vendor { get; }

    /// <summary>The amount as a display string.</summary>
    public string AmountDisplay { get; }

    /// <summary>The vendor for display, with a placeholder when absent.</summary>
    public string VendorDisplay => Vendor ?? "—";

    /// <summary>True when a vendor was recorded.</summary>
    public bool HasVendor => !string.IsNullOrWhiteSpace(Vendor);
}

/// <summary>
/// View model for the Expenses tab. Read-only: per-category totals for
/// the active filter's range and a newest-first list of recent expenses.
/// Empty state when no expenses exist in the range.
/// </summary>
public partial class ExpensesViewModel : ViewModelBase
{
    [ObservableProperty] private bool _isEmpty;

    private string? _recentLabel;

    private string? _emptyText;

    /// <summary>
    /// Creates the Expenses view model with empty collections; real data
    /// arrives via <see cref="LoadAsync"/>.
    /// </summary>
    public ExpensesViewModel()
    {
        Categories = new ObservableCollection<ExpenseCategoryCardViewModel>();
        Recent = new ObservableCollection<ExpenseRowViewModel>();
        // IsEmpty starts false, so this text is not shown until a load finds no rows.
        EmptyText = "No expenses yet";
    }

    /// <summary>One card per non-empty expense category.</summary>
    public ObservableCollection<ExpenseCategoryCardViewModel> Categories { get; }

    /// <summary>The recent expenses, newest first.</summary>
    public ObservableCollection<ExpenseRowViewModel> Recent { get; }

    /// <summary>Header line: "<N> expense(s) in <range>".</summary>
    public string? RecentLabel
    {
        get => _recentLabel;
        // Only LoadAsync changes these. SetProperty raises a change only when the value differs.
        private set => SetProperty(ref _recentLabel, value);
    }

    /// <summary>Empty-state message, e.g. "No expenses yet" / "No expenses in this range".</summary>
    public string? EmptyText
    {
        get => _emptyText;
        private set => SetProperty(ref _emptyText, value);
    }

    /// <summary>
    /// Reloads the cards and list for <paramref name="filter"/>. Renders
    /// empty states when the database isn't ready or there are no expenses.
    /// </summary>
    public Task LoadAsync(ReportingFilter filter)
    {
        // Each query is paired with the callback that applies its result. Only the list callback
        // sets IsEmpty, the header and the empty text, so those follow the recent list, not the
        // category totals.
        return LoadCoreAsync(
            () => ExpenseReadQueries.ByCategoryAsync(filter),
            groups =>
            {
                // Clearing first makes a reload for a new filter replace the cards instead of
                // appending to them.
                Categories.Clear();
                foreach (var group in groups)
                {
                    // Amounts stay in minor units until Money formats them for display.
                    Categories.Add(new ExpenseCategoryCardViewModel(
                        group.Category.ToLabel(), Money(group.TotalMinorUnits)));
                }
            },
            () => ExpenseReadQueries.ListAsync(filter),
            rows =>
            {
                Recent.Clear();
                foreach (var row in rows)
                {
                    // Vendor is passed through as-is, null included. The row shows a dash for
                    // null, and HasVendor also hides a whitespace-only vendor.
                    Recent.Add(new ExpenseRowViewModel(
                        row.On.ToString("yyyy-MM-dd"),
                        row.Description,
                        row.Category.ToLabel(),
                        row.Vendor,
                        Money(row.AmountMinorUnits)));
                }

                // Both the column headers and the empty panel bind to this, so they always switch
                // together on Recent.Count.
                IsEmpty = Recent.Count == 0;
                // With 3 rows this reads "3 expense(s) in " followed by the range's display text.
                // It is set even when the list is empty.
                RecentLabel = $"{Recent.Count} expense(s) in {filter.Range.ToDisplay()}";
                // A blank search means the range itself has no expenses. Any search text means the
                // filter matched nothing. It is null whenever rows exist, because the empty panel
                // is hidden then.
                EmptyText = IsEmpty
                    ? string.IsNullOrWhiteSpace(filter.Search)
                        ? "No expenses in this range"
                        : "No expenses match this filter"
                    : null;
            });
    }
}
