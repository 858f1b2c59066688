using PelviTro.Domain.Billing;
using PelviTro.Domain.Expenses;
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

/// <summary>
/// Records expenses and totals them by category.
/// </summary>
public interface IExpenseService
{
    /// <summary>
    /// Records an itemised expense in the caller's clinic. <paramref name="method"/> (Bar /
    /// EC-Karte / Überweisung) attributes the outflow to the correct cash-or-bank pool;
    /// defaults to <see cref="PaymentMethod.Cash"/>.
    /// </summary>
    Task<Guid> RecordAsync(DateOnly date, ExpenseCategory category, string description, decimal amount,
        string? vendorName = null, CancellationToken cancellationToken = default, PaymentMethod method = PaymentMethod.Cash);

    /// <summary>
    /// Totals expenses per category over the date range.
    /// </summary>
    Task<IReadOnlyList<CategoryTotal>> TotalsByCategoryAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken = default);
}
