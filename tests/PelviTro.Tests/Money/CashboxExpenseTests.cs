using PelviTro.Domain.Billing;
using PelviTro.Domain.Cashbox;
using PelviTro.Domain.Expenses;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using Xunit;

namespace PelviTro.Tests.Money;

public class CashboxExpenseTests
{
    [Fact]
    public async Task Open_cash_in_out_x_read_and_z_close_numbering()
    {
        using var w = new MoneyWorld(regime: null);
        var till = await w.Cashbox.OpenAsync(100m);
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Cashbox.OpenAsync(0m));
        await w.Cashbox.AddMovementAsync(till.Id, CashMovementKind.In, 50m, "kusur");
        await w.Cashbox.AddMovementAsync(till.Id, CashMovementKind.Out, 20m, "furnizime");
        var inv = await w.IssueAsync(w.Patient("Ana", "Krasniqi"), 30m);
        await w.Payments.PayAsync(inv.Id, 30m, PaymentMethod.Cash);

        var x = await new EfCashboxQueries(w.Db).CurrentAsync();
        Assert.Equal((true, 30m, 50m, 20m, 160m), (x.HasOpenSession, x.CashPayments, x.MovementsIn, x.MovementsOut, x.Expected));

        var z = await w.Cashbox.ZCloseAsync(till.Id, 155m);
        Assert.Equal(("Z-2026-0001", 160m, -5m), (z.ZNumber, z.Expected, z.Variance));
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Cashbox.AddMovementAsync(till.Id, CashMovementKind.In, 1m, "vonë"));
        Assert.False((await new EfCashboxQueries(w.Db).CurrentAsync()).HasOpenSession);

        var next = await w.Cashbox.OpenAsync(0m);
        Assert.Equal("Z-2026-0002", (await w.Cashbox.ZCloseAsync(next.Id, 0m)).ZNumber);
    }

    [Fact]
    public async Task Expenses_total_per_category_and_cash_ones_leave_the_till()
    {
        using var w = new MoneyWorld(regime: null);
        var expenses = new EfExpenseService(w.Db, w.Clock, periodLocks: w.Locks, cashbox: w.Cashbox);
        var day = new DateOnly(2026, 3, 10);
        await expenses.RecordAsync(day, ExpenseCategory.Rent, "Qira", 500m, "Pronari", method: PaymentMethod.BankTransfer);
        await expenses.RecordAsync(day, ExpenseCategory.Supplies, "Doreza", 12.50m);
        await expenses.RecordAsync(day.AddDays(-1), ExpenseCategory.Supplies, "Maska", 7.50m);
        await expenses.RecordAsync(day.AddMonths(-1), ExpenseCategory.Supplies, "Jashtë", 99m);

        var totals = await expenses.TotalsByCategoryAsync(new DateOnly(2026, 3, 1), day);
        Assert.Equal(new[] { new CategoryTotal((int)ExpenseCategory.Rent, 500m), new CategoryTotal((int)ExpenseCategory.Supplies, 20m) }, totals);
        Assert.Equal(4, (await new EfExpenseQueries(w.Db).RecentAsync()).Count);
        // Only the three cash expenses came out of the (self-opened) till.
        Assert.Equal(119m, (await new EfCashboxQueries(w.Db).CurrentAsync()).MovementsOut);
        var flow = await new EfCashflowQueries(w.Db).ForRangeAsync(new DateOnly(2026, 3, 1), day);
        Assert.Equal((0m, 520m, -520m), (flow.TotalIn, flow.TotalOut, flow.Net));
    }
}
