using System.Text;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;
using PelviTro.Desktop.Views;
using PelviTro.Domain.Billing;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using PelviTro.Tests.Desktop;
using PelviTro.Tests.Money;
using Xunit;

namespace PelviTro.Tests.Screens;

/// <summary>
/// These tests build the reports screen over a MoneyWorld's file and clock, so invoices issued
/// through the world appear on the screen.
/// </summary>
public class ReportsScreenTests
{
    /// <summary>The program's services on the world's file and clock, signed in to its clinic.</summary>
    private static ServiceProvider Services(MoneyWorld w)
    {
        var services = new ServiceCollection();
        DesktopServices.Register(services);
        // The options point at the world's SQLite file, so the screen reads what the world wrote.
        services.AddSingleton(new DbContextOptionsBuilder<PelviTroDbContext>().UseSqlite($"Data Source={w.T.Path}").Options);
        // The world's clock drives dates and aging. The real time is never used.
        services.AddSingleton<TimeProvider>(w.Clock);
        var sp = services.BuildServiceProvider();
        // Queries run per clinic, so the world's clinic is set on the shared context.
        sp.GetRequiredService<ClinicContext>().CurrentClinicId = w.T.Clinic.CurrentClinicId;
        return sp;
    }

    /// <summary>The screen as App.CreateReports builds it.</summary>
    private static ReportsViewModel Screen(MoneyWorld w, IServiceScope scope, LocalizationService loc, TestFiles files)
    {
        var s = scope.ServiceProvider;
        // This mirrors App.CreateReports but with test files and both void and period close
        // granted. The range is all of March 2026.
        return new ReportsViewModel(s.GetRequiredService<IReportingService>(), s.GetRequiredService<ICashflowQueries>(),
            s.GetRequiredService<IPeriodLockService>(), s.GetRequiredService<IInvoiceService>(),
            s.GetRequiredService<ICreditNoteService>(), files, s.GetRequiredService<IClinicSettingsService>(), loc,
            w.Clock, new LocationContext(), canVoidInvoice: true, canClosePeriod: true)
        { From = new DateTime(2026, 3, 1), To = new DateTime(2026, 3, 31) };
    }

    [Fact]
    public async Task Sales_book_lists_the_range_and_aging_holds_every_unpaid_invoice()
    {
        using var w = new MoneyWorld();
        var ana = w.Patient("Ana", "Krasniqi");
        // Invoices number in issue order: this February one takes 0001 and the March one 0002.
        // Only 0002 falls in the range.
        await w.IssueAsync(ana, 40m, at: new DateTimeOffset(2026, 2, 20, 10, 0, 0, TimeSpan.Zero));
        await w.IssueAsync(ana, 50m, at: new DateTimeOffset(2026, 3, 5, 10, 0, 0, TimeSpan.Zero));
        using var sp = Services(w);
        using var scope = sp.CreateScope();
        var loc = new LocalizationService();
        var vm = Screen(w, scope, loc, new TestFiles());

        await vm.GenerateCommand.ExecuteAsync(null);

        Assert.Equal(new[] { ("INV-PR-2026-0002", "Ana Krasniqi") }, vm.SalesBook.Select(r => (r.Number, r.PatientName)));
        // Aging runs as of the range's last day, so it holds both invoices.
        var aged = Assert.Single(vm.ArAging);
        Assert.Equal("Ana Krasniqi", aged.PatientName);
        // Aging covers both unpaid invoices: 40 + 50 = 90.00.
        Assert.EndsWith("90.00", aged.OutstandingDisplay);
    }

    [Fact]
    public async Task Void_is_refused_on_a_paid_invoice_and_a_credit_note_joins_the_book()
    {
        using var w = new MoneyWorld();
        var ana = w.Patient("Ana", "Krasniqi");
        var paid = await w.IssueAsync(ana, 50m, at: new DateTimeOffset(2026, 3, 5, 10, 0, 0, TimeSpan.Zero));
        await w.IssueAsync(ana, 30m, at: new DateTimeOffset(2026, 3, 6, 10, 0, 0, TimeSpan.Zero));
        // The first invoice is paid in full, which blocks its void. The 30 invoice stays unpaid.
        await w.Payments.PayAsync(paid.Id, 50m, PaymentMethod.Cash);
        using var sp = Services(w);
        using var scope = sp.CreateScope();
        var loc = new LocalizationService();
        var vm = Screen(w, scope, loc, new TestFiles());
        await vm.GenerateCommand.ExecuteAsync(null);

        vm.SalesBook[0].VoidReason = "gabim";
        // A refused void leaves both rows in the book.
        await vm.SalesBook[0].ConfirmVoidCommand.ExecuteAsync(null);
        Assert.Equal(loc["Invoice.voidBlockedPaid"], vm.ExportMessage);
        Assert.Equal(2, vm.SalesBook.Count);

        vm.SalesBook[1].VoidReason = "gabim";
        // The unpaid invoice voids, and a voided invoice leaves the sales book.
        await vm.SalesBook[1].ConfirmVoidCommand.ExecuteAsync(null);
        Assert.Equal((loc["Invoice.voided"], 1), (vm.ExportMessage, vm.SalesBook.Count));

        vm.SalesBook[0].CreditAmount = "20";
        // A credit note of 20 joins the book right after its invoice. The note itself offers no
        // correction.
        await vm.SalesBook[0].ConfirmCreditCommand.ExecuteAsync(null);
        Assert.Equal(loc["Credit.issued"], vm.ExportMessage);
        Assert.Equal(new[] { false, true }, vm.SalesBook.Select(r => r.IsCreditNote));
        Assert.False(vm.SalesBook[1].CanCorrect);

        // The refund is confirmed only with an amount.
        vm.SalesBook[0].ToggleRefundCommand.Execute(null);
        // The confirm button's enabled state is bound to the refund amount. A headless window
        // checks that binding on the real view.
        HeadlessUi.Run(() =>
        {
            var window = new Window { Content = new ReportsView { DataContext = vm } };
            window.Show();
            // Pending layout jobs run first, so the button exists in the visual tree.
            Dispatcher.UIThread.RunJobs();
            var confirm = window.GetVisualDescendants().OfType<Button>().Single(b => b.Command == vm.SalesBook[0].ConfirmRefundCommand);
            Assert.False(confirm.IsEnabled);
            vm.SalesBook[0].RefundAmount = "10";
            Assert.True(confirm.IsEnabled);
            window.Close();
        });
    }

    [Fact]
    public async Task Void_and_credit_note_in_a_closed_month_show_the_service_reason()
    {
        using var w = new MoneyWorld();
        await w.IssueAsync(w.Patient("Ana", "Krasniqi"), 50m, at: new DateTimeOffset(2026, 3, 5, 10, 0, 0, TimeSpan.Zero));
        using var sp = Services(w);
        using var scope = sp.CreateScope();
        var vm = Screen(w, scope, new LocalizationService(), new TestFiles());
        await vm.GenerateCommand.ExecuteAsync(null);
        // The first period month is March 2026, the month holding the invoice.
        await vm.PeriodMonths[0].CloseCommand.ExecuteAsync(null);

        vm.SalesBook[0].VoidReason = "gabim";
        await vm.SalesBook[0].ConfirmVoidCommand.ExecuteAsync(null);
        // The text is the period service's own message, not a localized one, for both void and
        // credit.
        Assert.Equal("Period 2026-03 is closed.", vm.ExportMessage);
        vm.SalesBook[0].CreditAmount = "20";
        await vm.SalesBook[0].ConfirmCreditCommand.ExecuteAsync(null);
        Assert.Equal("Period 2026-03 is closed.", vm.ExportMessage);
    }

    [Fact]
    public async Task Exports_save_a_pdf_and_a_csv_of_the_range()
    {
        using var w = new MoneyWorld();
        await w.IssueAsync(w.Patient("Besa", "Gashi"), 50m, at: new DateTimeOffset(2026, 3, 5, 10, 0, 0, TimeSpan.Zero));
        using var sp = Services(w);
        using var scope = sp.CreateScope();
        var loc = new LocalizationService();
        var files = new TestFiles();
        var vm = Screen(w, scope, loc, files);

        await vm.ExportPdfCommand.ExecuteAsync(null);
        await vm.ExportCsvCommand.ExecuteAsync(null);

        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(files.Saved.Single(f => f.Extension == "pdf").Content, 0, 4));
        var csv = Encoding.UTF8.GetString(files.Saved.Single(f => f.Extension == "csv").Content);
        Assert.Contains("INV-PR-2026-0001,05 Mar 2026,Besa Gashi", csv);
        Assert.Equal(string.Format(loc["Reports.exportSaved"], "Report-20260301-20260331.csv"), vm.ExportMessage);
    }

    [Fact]
    public async Task A_month_closes_with_its_note_and_reopens()
    {
        using var w = new MoneyWorld();
        using var sp = Services(w);
        using var scope = sp.CreateScope();
        var loc = new LocalizationService();
        var vm = Screen(w, scope, loc, new TestFiles());
        await vm.GenerateCommand.ExecuteAsync(null);
        // Twelve months are offered even with no invoices.
        Assert.Equal(12, vm.PeriodMonths.Count);

        // The note is stored trimmed.
        vm.PeriodMonths[0].Note = "  deklaruar  ";
        await vm.PeriodMonths[0].CloseCommand.ExecuteAsync(null);
        Assert.True(vm.PeriodMonths[0].IsLocked);
        Assert.Equal(loc["Period.closedOk"], vm.PeriodMessage);
        var locked = Assert.Single(await scope.ServiceProvider.GetRequiredService<IPeriodLockService>().ListAsync());
        Assert.Equal("deklaruar", locked.Note);
        var ana = w.Patient("Ana", "Krasniqi");
        // The world's default issue date falls in the closed month, so issuing throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.IssueAsync(ana, 10m));

        await vm.PeriodMonths[0].ReopenCommand.ExecuteAsync(null);
        Assert.True(vm.PeriodMonths[0].IsOpen);
        Assert.Equal(loc["Period.reopenedOk"], vm.PeriodMessage);
        // The refused invoice took no number.
        Assert.Equal("INV-PR-2026-0001", (await w.IssueAsync(ana, 10m)).Number);
    }

    [Fact]
    public async Task Under_an_expired_licence_a_sales_book_row_offers_no_correction_and_a_month_no_close()
    {
        using var w = new MoneyWorld();
        await w.IssueAsync(w.Patient("Ana", "Krasniqi"), 50m, at: new DateTimeOffset(2026, 3, 5, 10, 0, 0, TimeSpan.Zero));
        using var sp = Services(w);
        using var scope = sp.CreateScope();
        // The licence is set on the provider-wide holder before the screen is created. The screen
        // reads it from there.
        sp.GetRequiredService<LicenseStateHolder>().Set(new LicenseSnapshot(LicenseStatus.Expired, null, null, null));
        // App.CreateReports loads on its own, so the test polls until both lists are filled.
        var vm = App.CreateReports(scope.ServiceProvider,
            new AuthenticatedUser(Guid.NewGuid(), "owner", "Owner", "owner", w.T.Clinic.CurrentClinicId!.Value, false));
        await PatientProfileScreenTests.Until(() => vm.SalesBook.Count == 1 && vm.PeriodMonths.Count == 12);

        // An expired licence takes away void, correction and close, even for the owner.
        Assert.Equal((false, false, false), (vm.SalesBook[0].CanVoid, vm.SalesBook[0].CanCorrect, vm.PeriodMonths[0].CanClose));
    }
}
