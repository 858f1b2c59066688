using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Globalization;
using PelviTro.Application;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Domain.Expenses;
using PelviTro.Shared.Contracts;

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

/// <summary>A category the new-expense form offers.</summary>
public sealed record ExpenseCategoryOption(ExpenseCategory Value, string Label);

/// <summary>Display labels of <see cref="ExpenseCategory"/> (the Expense.cat.N texts).</summary>
public static class ExpenseCategoryLabels
{
    /// <summary>The localized label; the member name where no text exists.</summary>
    public static string ToLabel(this ExpenseCategory category)
    {
        var key = $"Expense.cat.{(int)category}";
        var text = LocalizationService.Instance[key];
        return text == key ? category.ToString() : text;
    }
}

/// <summary>
/// View model for the Expenses tab: per-category totals for
/// the active filter's range and a newest-first list of recent expenses,
/// and the form that records a new one.
/// Empty state when no expenses exist in the range.
/// </summary>
public partial class ExpensesViewModel : ViewModelBase
{
    private readonly IExpenseService _expenses;
    private readonly IExpenseQueries _queries;
    private ReportingFilter? _filter;

    [ObservableProperty] private bool _isEmpty;

    private string? _recentLabel;

    private string? _emptyText;

    /// <summary>
    /// Creates the Expenses view model with empty collections; real data
    /// arrives via <see cref="LoadAsync"/>.
    /// </summary>
    public ExpensesViewModel(IExpenseService expenses, IExpenseQueries queries)
    {
        _expenses = expenses;
        _queries = queries;
        CategoryOptions = Enum.GetValues<ExpenseCategory>().Select(c => new ExpenseCategoryOption(c, c.ToLabel())).ToList();
        _newCategory = CategoryOptions[0];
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
        _filter = filter;
        // Each query is paired with the callback that applies its result. Only the list callback
        // sets IsEmpty, the header and the empty text, so those follow the recent list, not the
        // category totals.
        return LoadCoreAsync(
            () => _expenses.TotalsByCategoryAsync(filter.Range.From, filter.Range.To),
            groups =>
            {
                // Clearing first makes a reload for a new filter replace the cards instead of
                // appending to them.
                Categories.Clear();
                foreach (var group in groups)
                {
                    // Amounts stay in minor units until Money formats them for display.
                    Categories.Add(new ExpenseCategoryCardViewModel(
                        ((ExpenseCategory)group.Category).ToLabel(), Money(group.Total)));
                }
            },
            () => ListAsync(filter),
            rows =>
            {
                Recent.Clear();
                foreach (var row in rows)
                {
                    // Vendor is passed through as-is, null included. The row shows a dash for
                    // null, and HasVendor also hides a whitespace-only vendor.
                    Recent.Add(new ExpenseRowViewModel(
                        row.Date.ToString("yyyy-MM-dd"),
                        row.Description,
                        ((ExpenseCategory)row.Category).ToLabel(),
                        row.VendorName,
                        Money(row.Amount)));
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

    /// <summary>The recent expenses inside the filter's range (and matching its search text).</summary>
    private async Task<IReadOnlyList<ExpenseItem>> ListAsync(ReportingFilter filter) =>
        (await _queries.RecentAsync())
            .Where(e => e.Date >= filter.Range.From && e.Date <= filter.Range.To)
            .Where(e => string.IsNullOrWhiteSpace(filter.Search)
                        || e.Description.Contains(filter.Search, StringComparison.OrdinalIgnoreCase)
                        || (e.VendorName?.Contains(filter.Search, StringComparison.OrdinalIgnoreCase) ?? false))
            .ToList();

    /// <summary>Runs both queries, then applies each result; an unready database leaves the empty state.</summary>
    private static async Task LoadCoreAsync<TA, TB>(Func<Task<TA>> queryA, Action<TA> applyA, Func<Task<TB>> queryB, Action<TB> applyB)
    {
        TA a;
        TB b;
        try
        {
            a = await queryA();
            b = await queryB();
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
            return;
        }
        applyA(a);
        applyB(b);
    }

    private static string Money(decimal amount) => MoneyFormatter.Current.Format(amount);

    /// <summary>The categories the form offers.</summary>
    public IReadOnlyList<ExpenseCategoryOption> CategoryOptions { get; }

    /// <summary>True while the new-expense form shows.</summary>
    [ObservableProperty] private bool _isFormOpen;

    [ObservableProperty] private DateTime? _newDate = DateTime.Today;
    [ObservableProperty] private ExpenseCategoryOption _newCategory;
    [ObservableProperty] private string _newDescription = string.Empty;
    [ObservableProperty] private string _newAmount = string.Empty;
    [ObservableProperty] private string? _newVendor;

    /// <summary>The reason the last expense was refused; hidden while null.</summary>
    [ObservableProperty] private string? _message;

    [RelayCommand]
    private void ToggleForm() => IsFormOpen = !IsFormOpen;

    /// <summary>Records the form's expense (cash, so it leaves the till) and reloads the cards and list; a refused one shows its reason.</summary>
    [RelayCommand]
    private async Task SaveExpenseAsync()
    {
        if (!decimal.TryParse(NewAmount.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount)) return;
        Message = null;
        try
        {
            await _expenses.RecordAsync(DateOnly.FromDateTime(NewDate ?? DateTime.Today), NewCategory.Value,
                NewDescription.Trim(), amount, string.IsNullOrWhiteSpace(NewVendor) ? null : NewVendor.Trim());
        }
        catch (Exception ex) when (ex is InvalidOperationException or Microsoft.EntityFrameworkCore.DbUpdateException)
        {
            Message = ex.GetBaseException().Message;
            return;
        }
        NewDescription = string.Empty;
        NewAmount = string.Empty;
        NewVendor = null;
        IsFormOpen = false;
        if (_filter is not null) await LoadAsync(_filter);
    }
}
