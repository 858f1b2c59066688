using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;
using PelviTro.Domain.Recalls;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using Xunit;

namespace PelviTro.Tests.Screens;

/// <summary>Audit log and notifications, created as App creates them.</summary>
public sealed class AuditNotificationsScreenTests : IDisposable
{
    /// <summary>
    /// Each test gets its own database file, which Dispose removes after the scope and provider are
    /// gone.
    /// </summary>
    private readonly TestDb _db = new();
    private readonly ServiceProvider _sp;
    private readonly IServiceScope _scope;
    private readonly AuthenticatedUser _user = new(Guid.NewGuid(), "drita", "Drita", "owner", Guid.NewGuid(), false);

    public AuditNotificationsScreenTests()
    {
        var services = new ServiceCollection();
        DesktopServices.Register(services);
        // Registered after DesktopServices.Register, so as the last registration it is the one
        // resolved, pointing every context at this test's file.
        services.AddSingleton(new DbContextOptionsBuilder<PelviTroDbContext>().UseSqlite($"Data Source={_db.Path}").Options);
        _sp = services.BuildServiceProvider();
        // Set before the scope is created, so services resolved in the scope work for the user's
        // clinic.
        _sp.GetRequiredService<ClinicContext>().CurrentClinicId = _user.ClinicId;
        _scope = _sp.CreateScope();
    }

    public void Dispose()
    {
        // Reverse order of creation: the scope and provider let go of their contexts before the
        // database file is disposed.
        _scope.Dispose();
        _sp.Dispose();
        _db.Dispose();
    }

    private T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    [Fact]
    public async Task Audit_log_pages_and_filters_by_category()
    {
        var audit = Get<IAuditWriter>();
        // The 27 payments plus one role grant make 28 entries. A second page of 3 rows means the
        // first page holds 25.
        for (var i = 0; i < 27; i++) await audit.WriteAsync("payment.recorded", "Payment", $"{i}", $"Pagesë {i}");
        await audit.WriteAsync("role.granted", "User", "u1", "Roli u dha");
        var vm = App.CreateAudit(_scope.ServiceProvider);
        await vm.LoadAsync();

        Assert.Equal(28, vm.Total);
        Assert.Equal(AuditViewModel.PageSize, vm.Rows.Count);
        // Newest first: the role grant, written last, heads the first page.
        Assert.Equal("Roli u dha", vm.Rows[0].Summary);
        Assert.False(vm.PreviousPageCommand.CanExecute(null));
        await vm.NextPageCommand.ExecuteAsync(null);
        Assert.Equal(3, vm.Rows.Count);
        Assert.Equal(string.Format(LocalizationService.Instance["Audit.pager.page"], 2, 2), vm.PageText);
        Assert.False(vm.NextPageCommand.CanExecute(null));

        vm.SelectedFilter = vm.Filters.Single(f => f.Key == "auth");
        // Changing the filter starts a reload. Awaiting its task keeps the asserts from running
        // ahead of it, and the reload goes back to the first page.
        await vm.ReloadCommand.ExecutionTask!;
        Assert.Equal(0, vm.Page);
        Assert.Equal(LocalizationService.Instance["Audit.action.role.granted"], Assert.Single(vm.Rows).ActionLabel);
        vm.SelectedFilter = vm.Filters.Single(f => f.Key == "settings");
        await vm.ReloadCommand.ExecutionTask!;
        Assert.True(vm.IsEmpty);
    }

    [Fact]
    public async Task Due_recall_and_low_stock_show_and_a_recall_opens_its_patient_whose_prescription_and_visit_open()
    {
        var patientId = await Get<IPatientRepository>().CreateAsync(new CreatePatientInput("Arta", "Krasniqi", "044 111", null, null, null));
        var rule = await Get<IRecallRuleService>().AddAsync("Kontroll", 6);
        var db = Get<PelviTroDbContext>();
        // Local date, so a recall due three days back is overdue whatever the time zone.
        var today = DateOnly.FromDateTime(DateTime.Now);
        db.PatientRecalls.Add(new PatientRecall { PatientId = patientId, RuleId = rule, LastVisit = today.AddMonths(-6), DueOn = today.AddDays(-3), Status = RecallStatus.Due });
        await db.SaveChangesAsync();
        await Get<IInventoryService>().CreateMaterialAsync("Kompozit A2", "K-A2", "copë", 5, 2, 10);
        await Get<IPrescriptionService>().CreateAsync(new CreatePrescriptionInput(patientId, "Dr. Arben", today, "Pulpitis", null, null,
            [new PrescriptionLine("Ibuprofen", "400 mg", null, null, 10, null)]));

        // Built directly so the test can read ActivePage after each navigation.
        var shell = new ShellViewModel(_user, LocalizationService.Instance, null!, new LocationContext());
        var vm = App.CreateNotifications(_scope.ServiceProvider, shell);
        await vm.RefreshAsync();

        Assert.True(vm.HasAny);
        // Two new items: the low-stock material and the overdue recall.
        Assert.Equal(string.Format(LocalizationService.Instance["Ntf.new"], 2), vm.NewCountText);
        var stock = Assert.Single(vm.Groups[0].Rows);
        Assert.Contains("Kompozit A2", stock.Text);
        // A stock row has nothing to open. Only the recall row navigates.
        Assert.False(stock.HasOpen);
        var recall = Assert.Single(vm.Groups[1].Rows);
        Assert.Equal("Recall overdue: Arta Krasniqi", recall.Text);

        recall.OpenCommand!.Execute(null);
        var profile = Assert.IsType<PatientProfileViewModel>(shell.ActivePage);
        await PatientProfileScreenTests.Until(() => profile.HasData && profile.HasPrescriptions);
        profile.Prescriptions[0].ViewCommand.Execute(null);
        Assert.IsType<PrescriptionViewModel>(shell.ActivePage);
        profile.StartVisitCommand.Execute(null);
        Assert.IsType<VisitViewModel>(shell.ActivePage);
        // Back from the profile returns to the notifications page it was opened from.
        profile.OnBack!();
        Assert.Same(vm, shell.ActivePage);
    }
}
