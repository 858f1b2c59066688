/*
 * Reads expense rows read-only through EF Core and maps the newest into ExpenseItem contracts for
 * IExpenseQueries callers.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

public sealed class EfExpenseQueries : IExpenseQueries
{
    private readonly PelviTroDbContext _db;
    public EfExpenseQueries(PelviTroDbContext db) { _db = db; }

    public async Task<IReadOnlyList<ExpenseItem>> RecentAsync(int take = 100, CancellationToken ct = default)
    {
        // Every expense row is loaded first, so sorting and limiting below run in memory rather
        // than in the database.
        var rows = await _db.Expenses.AsNoTracking()
            .ToListAsync(ct);

        // Newest dates come first, then at most take items, so a take of zero or less gives an
        // empty list; Category is sent as both its number and its enum name.
        return rows
            .OrderByDescending(e => e.Date)
            .Take(take)
            .Select(e => new ExpenseItem(
            Date: e.Date,
            Category: (int)e.Category,
            CategoryLabel: e.Category.ToString(),
            Description: e.Description,
            Amount: e.Amount,
            VendorName: e.VendorName)).ToList();
    }
}
