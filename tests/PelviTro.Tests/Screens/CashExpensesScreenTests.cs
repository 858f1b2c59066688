using System.Text;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;
using PelviTro.Desktop.Views;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Expenses;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using PelviTro.Tests.Desktop;
using Xunit;

namespace PelviTro.Tests.Screens;

public class CashExpensesScreenTests
{
    /// <summary>The scope of one signed-in clinic on a real SQLite file.</summary>
    private static IServiceScope Clinic(TestDb t, out ServiceProvider sp)
    {
        sp = DesktopTestServices.On(t.Path);
        // A new clinic, set before the scope is created so the scope's services use it.
        sp.GetRequiredService<ClinicContext>().CurrentClinicId = Guid.NewGuid();
        return sp.CreateScope();
    }

    private static CashboxViewModel Cashbox(IServiceProvider s, IFileSaveService files) =>
        new(s.GetRequiredService<ICashboxService>(), s.GetRequiredService<ICashboxQueries>(),
            s.GetRequiredService<IClinicSettingsService>(), files, s.GetRequiredService<ILocalizationService>(),
            s.GetRequiredService<TimeProvider>());

    private static ExpensesViewModel Expenses(IServiceProvider s) =>
        new(s.GetRequiredService<IExpenseService>(), s.GetRequiredService<IExpenseQueries>());

    [Fact]
    public async Task Cashbox_opens_takes_cash_in_and_out_prints_the_x_read_and_z_closes()
    {
        using var t = new TestDb();
        using var scope = Clinic(t, out var sp);
        // Declared after the scope, so the scope is disposed first and the provider after it.
        using var _ = sp;
        var s = scope.ServiceProvider;
        var files = new TestFiles();
        var vm = Cashbox(s, files);
        await vm.LoadAsync();
        Assert.False(vm.HasOpenSession);

        vm.OpeningFloatText = "100";
        await vm.OpenTillCommand.ExecuteAsync(null);
        // A second till is refused while one is open; a cash payment goes into the drawer.
        await vm.OpenTillCommand.ExecuteAsync(null);
        Assert.StartsWith("A cashbox session is already open", vm.Message);
        var invoice = await s.GetRequiredService<IInvoiceService>().IssueAsync(await s.GetRequiredService<IPatientRepository>()
            .CreateAsync(new CreatePatientInput("Ana", "Krasniqi", null, null, null, null)), [new InvoiceLineInput("Mbushje", 30m, 1, TaxTreatment.Exempt)], Discount.None);
        await s.GetRequiredService<IPaymentService>().PayAsync(invoice.Id, 30m, PaymentMethod.Cash);
        (vm.AmountText, vm.ReasonText) = ("50", "kusur");
        await vm.CashInCommand.ExecuteAsync(null);
        (vm.AmountText, vm.ReasonText) = ("20,00", "furnizime");
        await vm.CashOutCommand.ExecuteAsync(null);
        // Worked numbers: 100 float + 30 cash payment + 50 in − 20 out = 160. Only the two manual
        // entries are movements.
        Assert.Equal(("€160.00", 2), (vm.ExpectedDisplay, vm.Movements.Count));

        await vm.XReadCommand.ExecuteAsync(null);
        // Read as Latin1 so each PDF byte maps to one char. The amounts carry the currency sign as
        // the escape written in the matched strings.
        var pdf = Encoding.Latin1.GetString(Assert.Single(files.Saved).Content);
        foreach (var shown in new[] { "(\\200100.00) Tj", "(\\200160.00) Tj", "(kusur) Tj", "(furnizime) Tj" })
            Assert.Contains(shown, pdf);

        vm.CountedText = "155";
        await vm.ZCloseCommand.ExecuteAsync(null);
        Assert.False(vm.HasOpenSession);
        // Counted 155 against 160 expected gives −€5.00. The first Z number of the year ends in
        // 0001.
        Assert.Matches(@"^Z-\d{4}-0001 · .*-€5\.00$", vm.Message);
        await vm.OpenTillCommand.ExecuteAsync(null);
        vm.CountedText = "0";
        await vm.ZCloseCommand.ExecuteAsync(null);
        // The sequence carries on to 0002 for the next close.
        Assert.Matches(@"^Z-\d{4}-0002 ", vm.Message);
    }

    [Fact]
    public async Task Cashbox_refuses_a_z_close_without_count_and_a_movement_without_amount()
    {
        using var t = new TestDb();
        using var scope = Clinic(t, out var sp);
        using var _ = sp;
        var loc = scope.ServiceProvider.GetRequiredService<ILocalizationService>();
        var vm = Cashbox(scope.ServiceProvider, new TestFiles());
        await vm.OpenTillCommand.ExecuteAsync(null);

        vm.AmountText = "abc";
        // An unparseable amount gives the generic failure and records no movement.
        await vm.CashInCommand.ExecuteAsync(null);
        Assert.Equal((loc["Cashbox.actionFailed"], 0), (vm.Message, vm.Movements.Count));
        // No counted amount: the close is refused and the session stays open.
        await vm.ZCloseCommand.ExecuteAsync(null);
        Assert.Equal(loc["Cashbox.countRequired"], vm.Message);
        Assert.True(vm.HasOpenSession);
    }

    [Fact]
    public async Task Cashbox_shows_the_reason_a_cash_in_is_refused_in_a_closed_month()
    {
        using var t = new TestDb();
        using var scope = Clinic(t, out var sp);
        using var _ = sp;
        var vm = Cashbox(scope.ServiceProvider, new TestFiles());
        await vm.OpenTillCommand.ExecuteAsync(null);
        var now = scope.ServiceProvider.GetRequiredService<TimeProvider>().GetUtcNow();
        // Closes the month the clock is in now, so the cash-in below falls inside it.
        await scope.ServiceProvider.GetRequiredService<IPeriodLockService>().CloseAsync(now.Year, now.Month, null);

        (vm.AmountText, vm.ReasonText) = ("50", "kusur");
        await vm.CashInCommand.ExecuteAsync(null);
        // The service's refusal reason is shown, and no movement is recorded.
        Assert.Equal(($"Period {now:yyyy-MM} is closed.", 0), (vm.Message, vm.Movements.Count));
    }

    [Fact]
    public async Task Expenses_shows_the_refusal_of_a_closed_month_and_leaves_nothing_pending()
    {
        using var t = new TestDb();
        using var scope = Clinic(t, out var sp);
        using var _ = sp;
        var now = scope.ServiceProvider.GetRequiredService<TimeProvider>().GetUtcNow();
        var periods = scope.ServiceProvider.GetRequiredService<IPeriodLockService>();
        await periods.CloseAsync(now.Year, now.Month, null);
        var vm = Expenses(scope.ServiceProvider);

        (vm.NewDescription, vm.NewAmount) = ("Doreza", "12.50");
        await vm.SaveExpenseCommand.ExecuteAsync(null);
        Assert.Equal($"Period {now:yyyy-MM} is closed.", vm.Message);
        HeadlessUi.Run(() =>
        {
            var window = new Window { Content = new ExpensesView { DataContext = vm } };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            Assert.True(Avalonia.Application.Current!.TryGetResource("Brush.Danger", null, out var danger));
            // The refusal is drawn with the theme's danger brush.
            Assert.Same(danger, window.GetVisualDescendants().OfType<TextBlock>().Single(tb => tb.Text == vm.Message).Foreground);
            window.Close();
        });

        // The next save of the session (reopening the month) writes no expense.
        await periods.ReopenAsync(now.Year, now.Month);
        Assert.Empty(await scope.ServiceProvider.GetRequiredService<IExpenseQueries>().RecentAsync());
    }

    [Fact]
    public async Task Expenses_records_one_and_totals_only_the_month_per_category()
    {
        using var t = new TestDb();
        using var scope = Clinic(t, out var sp);
        using var _ = sp;
        var march = new DateOnly(2026, 3, 10);
        await scope.ServiceProvider.GetRequiredService<IExpenseService>()
            .RecordAsync(march.AddMonths(-1), ExpenseCategory.Supplies, "Shkurt", 99m, method: PaymentMethod.BankTransfer);
        var vm = Expenses(scope.ServiceProvider);
        await vm.LoadAsync(new ReportingFilter(DateRange.MonthOf(march)));
        Assert.True(vm.IsEmpty);

        vm.NewDate = march.ToDateTime(TimeOnly.MinValue);
        vm.NewCategory = vm.CategoryOptions.Single(o => o.Value == ExpenseCategory.Supplies);
        (vm.NewDescription, vm.NewAmount, vm.NewVendor) = ("Doreza", "12.50", "Depo");
        await vm.SaveExpenseCommand.ExecuteAsync(null);

        var card = Assert.Single(vm.Categories);
        Assert.Equal((ExpenseCategory.Supplies.ToLabel(), "€12.50"), (card.CategoryName, card.TotalDisplay));
        var row = Assert.Single(vm.Recent);
        Assert.Equal(("2026-03-10", "Doreza", "Depo"), (row.DateDisplay, row.Description, row.VendorDisplay));
        // The label spans the whole month of the filter: 1 March to 31 March.
        Assert.Equal("1 expense(s) in 2026-03-01 – 2026-03-31", vm.RecentLabel);
        // Only the cash expense leaves the (self-opened) till; the month's cash flow counts it out.
        Assert.Equal(12.50m, (await scope.ServiceProvider.GetRequiredService<ICashboxQueries>().CurrentAsync()).MovementsOut);
        Assert.Equal(12.50m, (await scope.ServiceProvider.GetRequiredService<ICashflowQueries>()
            .ForRangeAsync(new DateOnly(2026, 3, 1), new DateOnly(2026, 3, 31))).TotalOut);
    }
}
