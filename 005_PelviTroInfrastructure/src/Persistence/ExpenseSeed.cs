/*
 * Fills an empty expense ledger with eight sample rows, one or more per category, all dated inside
 * the current UTC month, and saves them in a single call. Rent falls on the month's first day. The
 * other rows step back from today and are clamped to that first day.
 */
using PelviTro.Domain.Expenses;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Dev/demo seed for the expense ledger. Drops an idempotent set of
/// current-month expenses across each category.
/// </summary>
public static class ExpenseSeed
{
    public static void Seed(PelviTroDbContext db)
    {
        // Any existing expense, seeded or entered by a user, skips the whole seed, so repeated
        // runs add nothing.
        if (db.Expenses.Any()) return;
        // The month is taken from the UTC date, which can differ from the local date near
        // midnight.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var monthStart = new DateOnly(today.Year, today.Month, 1);
        // On the 5th, Recent(12) would fall in the previous month and becomes the 1st. On the
        // 20th, it gives the 8th.
        DateOnly Recent(int daysAgo) =>
            // Keep the seed inside the current month so the home summary shows
            // a sensible total early in the month.
            today.AddDays(-daysAgo) is var d && d < monthStart ? monthStart : d;

        db.Expenses.AddRange(
            new Expense { Date = monthStart, Category = ExpenseCategory.Rent,
                Description = "Qiraja mujore e klinikës", Amount = 1200.00m,
                VendorName = "Prona Center" },
            new Expense { Date = Recent(12), Category = ExpenseCategory.Salaries,
                Description = "Pagat e stafit", Amount = 3800.00m },
            new Expense { Date = Recent(10), Category = ExpenseCategory.Supplies,
                Description = "Materiale konsumi dentar", Amount = 640.50m,
                VendorName = "DentalDepo" },
            new Expense { Date = Recent(8), Category = ExpenseCategory.Supplies,
                Description = "Doreza dhe maska", Amount = 215.75m,
                VendorName = "MediShop" },
            new Expense { Date = Recent(6), Category = ExpenseCategory.Utilities,
                Description = "Rryma dhe uji", Amount = 180.25m,
                VendorName = "KEDS" },
            new Expense { Date = Recent(4), Category = ExpenseCategory.Lab,
                Description = "Punime laboratorike", Amount = 520.00m,
                VendorName = "Lab Prima" },
            new Expense { Date = Recent(2), Category = ExpenseCategory.Marketing,
                Description = "Reklamë në rrjete sociale", Amount = 150.00m },
            new Expense { Date = Recent(0), Category = ExpenseCategory.Maintenance,
                Description = "Mirëmbajtje pajisjesh", Amount = 95.40m });

        // All eight rows are inserted by this one save.
        db.SaveChanges();
    }
}
