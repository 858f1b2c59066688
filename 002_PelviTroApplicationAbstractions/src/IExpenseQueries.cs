/*
 * Reads recent expense items; take defaults to 100.
 */
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

public interface IExpenseQueries
{
    Task<IReadOnlyList<ExpenseItem>> RecentAsync(int take = 100, CancellationToken ct = default);
}
