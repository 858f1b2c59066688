using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application;
using PelviTro.Desktop;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Scheduling;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using PelviTro.Tests.Money;
using Xunit;

namespace PelviTro.Tests.Screens;

public class DashboardScreenTests
{
    [Fact]
    public async Task Dashboard_shows_the_months_figures_and_a_widgets_rows_for_the_chosen_location()
    {
        using var w = new MoneyWorld();
        var ana = w.Dentist("Dr. Ana Ruiz");
        var arta = w.Patient("Arta", "Krasniqi");
        // Dated November 2025, unpaid, so it falls in the over-90 bucket and outside this month's
        // production.
        await w.IssueAsync(w.Patient("Bes", "Hoxha"), 50m, at: new DateTimeOffset(2025, 11, 3, 10, 0, 0, TimeSpan.Zero));
        var invoice = await w.IssueAsync(arta, 100m, provider: ana);
        await w.Payments.PayAsync(invoice.Id, 60m, PaymentMethod.Cash);
        // Monday 9 March a no-show, Tuesday 10 March a completed visit.
        w.Db.Appointments.Add(new Appointment { PatientId = arta, ProviderId = ana, Start = MoneyWorld.Today.AddDays(-1), DurationMinutes = 30, Status = AppointmentStatus.NoShow });
        w.Db.Appointments.Add(new Appointment { PatientId = arta, ProviderId = ana, Start = MoneyWorld.Today, DurationMinutes = 60, Status = AppointmentStatus.Completed });
        w.Db.SaveChanges();
        var services = new ServiceCollection();
        DesktopServices.Register(services);
        services.AddSingleton(new DbContextOptionsBuilder<PelviTroDbContext>().UseSqlite($"Data Source={w.T.Path}").Options);
        // The same clock as the world, so the dashboard's "this month" and "today" match the
        // seeded data.
        services.AddSingleton<TimeProvider>(w.Clock);
        using var sp = services.BuildServiceProvider();
        sp.GetRequiredService<ClinicContext>().CurrentClinicId = w.T.Clinic.CurrentClinicId;
        using var scope = sp.CreateScope();
        var loc = LocalizationService.Instance;
        string Money(decimal v) => MoneyFormatter.Current.Format(v);

        var vm = App.CreateDashboard(scope.ServiceProvider);
        await vm.LoadAsync();

        // Production 100 this month, 60 collected, and one no-show out of two appointments =
        // 50.0%.
        Assert.Equal((Money(100m), Money(60m), "50.0%"), (vm.Production, vm.Collected, vm.NoShowRate));
        // Outstanding 50 + (100 − 60) = 90, of which the 50 is over 90 days.
        Assert.Equal((Money(90m), string.Format(loc["Dashboard.arOver90"], Money(50m))), (vm.OutstandingAr, vm.ArOver90));
        // The last bar is today, Tuesday.
        Assert.Equal((loc.ShortDay(DayOfWeek.Tuesday), Money(100m)), (vm.Production7d[^1].Label, vm.Production7d[^1].Value));
        // Only the completed 60-minute visit counts toward load. The no-show's 30 minutes do not.
        Assert.Equal(("Dr. Ana Ruiz", $"60 min · 1 {loc["Dashboard.appts"]}"), (Assert.Single(vm.DoctorLoads).Label, vm.DoctorLoads[0].Value));
        Assert.Equal("Dr. Ana Ruiz", Assert.Single(vm.ProviderRevenues).Label);
        Assert.Contains($"{loc["Dashboard.margin"]} {Money(100m)}", vm.ProviderRevenues[0].Value);
        Assert.Equal((loc["Drill.m.Cash"], Money(60m)), (Assert.Single(vm.CollectedByMethod).Label, vm.CollectedByMethod[0].Value));
        Assert.Equal(Money(100m), vm.DailyProduction[^1].Value);
        Assert.False(vm.NoRevenue || vm.NoProduction || vm.NoPayments);

        await vm.OpenDrillCommand.ExecuteAsync(DashboardDrill.ArAging);
        Assert.Equal(loc["Drill.title.4"], vm.DrillTitle);
        // The two debts: 50 from November and the 40 left on this month's invoice.
        Assert.Equal(new[] { new DrillRow("Bes Hoxha", Money(50m)), new DrillRow("Arta Krasniqi", Money(40m)) }, vm.DrillRows);
        await vm.OpenDrillCommand.ExecuteAsync(DashboardDrill.NoShowsByWeekday);
        Assert.Equal(new DrillRow("Monday", "1"), Assert.Single(vm.DrillRows));
        vm.CloseDrillCommand.Execute(null);
        Assert.False(vm.IsDrillOpen);

        // Another location holds none of it.
        scope.ServiceProvider.GetRequiredService<LocationContext>().SetCurrent(Guid.NewGuid());
        await vm.LoadAsync();
        Assert.Equal((Money(0m), Money(0m)), (vm.Production, vm.Collected));
        Assert.True(vm.NoPayments && vm.NoProduction && vm.NoProviderRevenue);
    }
}
