namespace PelviTro.Shared.Contracts;

/// <summary>
/// One line on the Expenses report. Mirrors
/// <c>Expense</c> minus the audit fields; the client renders one row per
/// item and reduces over <see cref="Amount"/> per bucket. The
/// <see cref="Category"/> int keeps the wire shape forward-compatible with
/// new <c>ExpenseCategory</c> values landing without a contract change.
/// </summary>
public sealed record ExpenseItem(
    DateOnly Date,
    int Category,
    string CategoryLabel,
    string Description,
    decimal Amount,
    string? VendorName);
