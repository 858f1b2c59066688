using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using Xunit;

namespace PelviTro.Tests.Screens;

/// <summary>The onboarding wizard as App builds it, on a clinic just set up, in a real SQLite file.</summary>
public sealed class OnboardingScreenTests : IDisposable
{
    private readonly TestDb _db = new();
    /// <summary>
    /// A GUID in the folder name gives each test instance its own secret store, so tests running
    /// side by side never share files. Dispose deletes the folder.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"pelvitro-onb-{Guid.NewGuid():N}")).FullName;
    private readonly ServiceProvider _sp;
    private int _finished;

    public OnboardingScreenTests()
    {
        var services = new ServiceCollection();
        DesktopServices.Register(services);
        services.AddSingleton(new DbContextOptionsBuilder<PelviTroDbContext>().UseSqlite($"Data Source={_db.Path}").Options);
        services.AddSingleton<ISecretStore>(new FileSecretStore(_dir));
        services.AddSingleton<ILocalizationService>(new LocalizationService());
        _sp = services.BuildServiceProvider();
        using var scope = _sp.CreateScope();
        // Setup runs here, before any test opens the wizard. A constructor cannot await, so it
        // blocks on the task.
        scope.ServiceProvider.GetRequiredService<ISetupService>().CompleteAsync(new SetupRequest(Guid.Empty, "Klinika", "Klinika SHPK",
            "Adresa", "", "EUR", "Owner", "owner", "owner-pass-1", false)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Each call builds a new scope, so checks read through a different context from the one the
    /// wizard saves with.
    /// </summary>
    private T Get<T>() where T : notnull => _sp.CreateScope().ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// The finish callback only counts calls. _finished stays 0 while every Finish attempt is
    /// refused.
    /// </summary>
    private Task<OnboardingViewModel> OpenAsync() => App.CreateOnboardingAsync(_sp.CreateScope().ServiceProvider, () => _finished++);

    [Fact]
    public async Task Walking_the_steps_and_finishing_saves_the_clinic_adds_the_team_and_ends_onboarding()
    {
        // Setup leaves onboarding due; the wizard starts from the saved settings.
        Assert.False((await Get<IClinicStateStore>().GetAsync()).OnboardingComplete);
        var vm = await OpenAsync();
        Assert.Equal(("Klinika", "Klinika SHPK"), (vm.ClinicName, vm.AccountHolder));

        // A whitespace-only name counts as empty, so Next stays on step 1.
        vm.ClinicName = " ";
        vm.NextCommand.Execute(null);
        Assert.True(vm.IsStep1);
        vm.ClinicName = "Klinika Dentare";
        vm.NextCommand.Execute(null);
        Assert.True(vm.IsStep2);
        (vm.BankName, vm.Iban) = ("Raiffeisen", "AL47 2121 1009 0000 0002 3569 8741");
        vm.NextCommand.Execute(null);
        Assert.True(vm.IsStep3);
        vm.AddMemberCommand.Execute(null);
        (vm.Team[0].DisplayName, vm.Team[0].Phone, vm.Team[0].Pin) = ("Arta Krasniqi", "044111222", "2468");
        await vm.FinishCommand.ExecuteAsync(null);

        Assert.Equal(1, _finished);
        var saved = await Get<IClinicSettingsService>().GetAsync();
        Assert.Equal(("Klinika Dentare", "Raiffeisen", "AL47 2121 1009 0000 0002 3569 8741"), (saved.DisplayName, saved.Bank, saved.Iban));
        var member = await Get<IUserAuthenticator>().AuthenticateAsync("044111222", "2468");
        // The role left at its default is saved with the key "dentist".
        Assert.Equal(("Arta Krasniqi", "dentist"), (member?.DisplayName, member?.RoleKey));
        Assert.True((await Get<IClinicStateStore>().GetAsync()).OnboardingComplete);
    }

    [Fact]
    public async Task An_incomplete_member_or_a_taken_login_stops_the_finish_and_onboarding_stays_due()
    {
        var vm = await OpenAsync();
        vm.NextCommand.Execute(null);
        vm.NextCommand.Execute(null);
        vm.AddMemberCommand.Execute(null);
        vm.Team[0].DisplayName = "Besa";
        // The row has a name but no phone or PIN. It gets a row error and Finish stops there.
        await vm.FinishCommand.ExecuteAsync(null);
        Assert.NotNull(vm.Team[0].RowError);

        // The owner's username is taken: the error shows and nothing is marked complete.
        (vm.Team[0].Phone, vm.Team[0].Pin, vm.Team[0].Role) = ("owner", "1357", TeamRole.Admin);
        await vm.FinishCommand.ExecuteAsync(null);
        Assert.Null(vm.Team[0].RowError);
        Assert.NotNull(vm.LoginError);
        Assert.Equal(0, _finished);
        Assert.False((await Get<IClinicStateStore>().GetAsync()).OnboardingComplete);
        vm.Team[0].Phone = "044333444";
        await vm.FinishCommand.ExecuteAsync(null);
        // A successful finish calls the callback once and empties the team list.
        Assert.Equal((1, 0), (_finished, vm.Team.Count));
        // After finishing, Back still moves from step 3 to step 2.
        vm.BackCommand.Execute(null);
        Assert.True(vm.IsStep2);
    }

    public void Dispose()
    {
        _sp.Dispose();
        _db.Dispose();
        // An IOException from a file still held open is ignored, so cleanup cannot fail the test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}
