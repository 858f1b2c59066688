using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;
using PelviTro.Desktop.Views;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using PelviTro.Tests.Sync;
using Xunit;

namespace PelviTro.Tests.Desktop;

/// <summary>One headless Avalonia session (App with its resources) for every UI test.</summary>
internal static class HeadlessUi
{
    /// <summary>
    /// Lazy starts the session on the first Run only, and every later Run reuses it, so the App and
    /// its resources load once per test process.
    /// </summary>
    private static readonly Lazy<HeadlessUnitTestSession> Session = new(() => HeadlessUnitTestSession.StartNew(typeof(App)));

    /// <summary>
    /// Dispatch runs the action on the session's UI thread. GetAwaiter().GetResult() blocks the
    /// test thread until it finishes and rethrows a failed assertion as itself, not wrapped.
    /// </summary>
    public static void Run(Action action) => Session.Value.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();
}

public class StartScreensTests
{
    /// <summary>
    /// Defaults to the owner role with no forced password change. Each call makes a fresh user id
    /// and clinic id.
    /// </summary>
    private static AuthenticatedUser User(string role = "owner", bool mustChange = false) =>
        new(Guid.NewGuid(), "drita", "Drita Hoxha", role, Guid.NewGuid(), mustChange);

    [Fact]
    public async Task Setup_wizard_does_not_pass_the_licence_step_without_an_accepted_licence_and_shows_the_refusal_as_an_error()
    {
        using var t = new TestDb();
        using var sp = DesktopTestServices.On(t.Path);
        using var scope = sp.CreateScope();
        var loc = new LocalizationService();
        // Setup and settings are reached only after the licence step.
        var vm = new SetupWizardViewModel(null!, scope.ServiceProvider.GetRequiredService<ILicenseService>(),
            scope.ServiceProvider.GetRequiredService<ILicenseState>(), null!, loc, TimeProvider.System);

        // Two Next calls take the wizard from its first step to the licence step, which the next
        // assert pins down.
        await vm.NextCommand.ExecuteAsync(null);
        await vm.NextCommand.ExecuteAsync(null);
        Assert.True(vm.IsLicenseStep);
        // With no licence accepted, Next stays on the licence step and reports the refusal through
        // Error.
        await vm.NextCommand.ExecuteAsync(null);
        Assert.Equal(loc["Setup.lic.required"], vm.Error);

        // The licence service refuses this grouped code on a fresh database. That refusal goes to
        // LicenseMessage, not Error, and Next still does not advance.
        vm.ActivationCode = "ABCD-EFGH-JKMN-PQRS";
        await vm.ActivateCommand.ExecuteAsync(null);
        Assert.False(vm.LicenseAccepted);
        Assert.Equal(loc["Setup.lic.invalid"], vm.LicenseMessage);
        await vm.NextCommand.ExecuteAsync(null);
        Assert.True(vm.IsLicenseStep);
        // The refusal shows in the error colour.
        HeadlessUi.Run(() =>
        {
            // The window is built after the view model has reached its refused state, so the
            // bindings show the refusal on first layout.
            var window = new SetupWizardWindow { DataContext = vm };
            window.Show();
            // RunJobs flushes the pending layout and binding work, so the visual tree is filled
            // before it is searched.
            Dispatcher.UIThread.RunJobs();
            // The brush comes from the application's resources, so Assert.Same checks that the
            // view uses that resource instance, not merely the same colour.
            Assert.True(Avalonia.Application.Current!.TryGetResource("Brush.Danger", null, out var danger));
            var shown = Assert.Single(window.GetVisualDescendants().OfType<TextBlock>(),
                tb => tb.IsEffectivelyVisible && tb.Text == loc["Setup.lic.invalid"]);
            Assert.Same(danger, shown.Foreground);
            window.Close();
        });
    }

    [Fact]
    public async Task Setup_wizard_join_mode_tests_the_clinic_server_and_joins_only_after_the_licence_step()
    {
        using var server = new TestDb();
        // The server database gets its clinic id before the server starts on it.
        var clinicId = server.Clinic.CurrentClinicId = Guid.NewGuid();
        await using var stand = await ClinicServerSyncTests.StartWithOwnerAsync(server, clinicId.Value);
        using var t = new TestDb();
        using var sp = DesktopTestServices.On(t.Path);
        using var scope = sp.CreateScope();
        var loc = scope.ServiceProvider.GetRequiredService<ILocalizationService>();
        // Unlike the licence test, this wizard comes from the app's own factory, with real
        // services behind every dependency.
        var vm = App.CreateSetupWizard(scope.ServiceProvider);

        await vm.NextCommand.ExecuteAsync(null);
        vm.IsLanMode = true;
        vm.JoinAddress = stand.BaseAddress.ToString();
        vm.JoinUsername = "owner";
        vm.JoinPassword = "wrong-pass";
        // A wrong password only yields the bad-credentials message; testing the connection joins
        // nothing.
        await vm.TestConnectionCommand.ExecuteAsync(null);
        Assert.Equal(loc["Setup.lan.badCreds"], vm.JoinMessage);
        vm.JoinPassword = ClinicServerSyncTests.Password;
        await vm.TestConnectionCommand.ExecuteAsync(null);
        Assert.Equal(loc["Setup.lan.okReady"], vm.JoinMessage);

        // The join step follows the licence step, which no licence made here passes: nothing is joined.
        await vm.NextCommand.ExecuteAsync(null);
        // A second Next reaches the licence step and a third is refused there, so the join step is
        // never reached.
        await vm.NextCommand.ExecuteAsync(null);
        Assert.Equal((true, false, loc["Setup.lic.required"]), (vm.IsLicenseStep, vm.IsJoinStep, vm.Error));
        Assert.True(SetupState.IsFirstRun(scope.ServiceProvider.GetRequiredService<PelviTroDbContext>()));
        // An empty Url means no sync connection was stored.
        Assert.Equal("", (await scope.ServiceProvider.GetRequiredService<IClinicStateStore>().GetSyncConnectionAsync()).Url);
    }

    [Fact]
    public async Task Shell_shows_a_custom_roles_own_name_and_the_rows_of_its_permissions_and_its_today_board_offers_no_check_in()
    {
        using var t = new TestDb();
        using var sp = DesktopTestServices.On(t.Path);
        using var scope = sp.CreateScope();
        var services = scope.ServiceProvider;
        // Completing setup gives the clinic whose id the user below is bound to.
        var setup = await services.GetRequiredService<ISetupService>().CompleteAsync(new SetupRequest(Guid.Empty,
            "Klinika", "", "", "", "EUR", "Owner", "owner", "owner-pass-1", false));
        // The returned key is used as the user's role, so the shell sees the role only through
        // these three permissions.
        var key = await services.GetRequiredService<ICustomRoleService>()
            .CreateAsync("Front desk", ["patients.read", "prescription.write", "schedule.read"], null!);
        var user = User(key) with { ClinicId = setup.ClinicId };

        // Only the "today" row gets a real page; every other row's factory returns null.
        var shell = await App.CreateShellAsync(services, user, row => row.Id == "today" ? App.CreateToday(services, user, _ => { }) : null);
        Assert.Equal("Front desk", shell.RoleLabel);
        // The full visible list and its order are asserted, so any row these permissions newly
        // reach changes this expectation.
        Assert.Equal(["today", "patients", "prescriptions", "recalls", "platform"],
            shell.Sections.Where(s => s.IsVisible).SelectMany(s => s.Items).Where(i => i.IsVisible).Select(i => i.Id));
        // The section holding the cashbox row is hidden as a whole, not only that row.
        Assert.False(shell.Sections.Single(s => s.Items.Any(i => i.Id == "cashbox")).IsVisible);
        var board = Assert.IsType<TodayViewModel>(shell.ActivePage);
        // None of the role's permissions covers check-in, so the board's command stays disabled.
        Assert.False(board.CheckInCommand.CanExecute(null));
    }

    [Fact]
    public void Shell_lists_its_sections_opens_a_row_and_follows_the_language()
    {
        var loc = new LocalizationService();
        var shell = new ShellViewModel(User(), loc, null!, new LocationContext());

        Assert.Equal(new[] { "Section.clinical", "Section.finance", "Section.growth", "Section.workspace", "Section.addons" }
            .Select(k => loc[k]), shell.Sections.Select(s => s.Header));
        var lab = shell.Sections.SelectMany(s => s.Items).Single(i => i.Id == "lab");
        lab.SelectCommand.Execute(null);
        Assert.True(lab.IsActive);
        Assert.Equal(loc["Nav.lab"], Assert.IsType<PlaceholderScreenViewModel>(shell.ActivePage).Title);

        // The label in the service's starting culture. After switching to English it must differ,
        // which shows the row re-reads its label on a language change.
        var albanian = lab.Label;
        shell.SetLanguageCommand.Execute(LocalizationService.English);
        Assert.Equal(loc["Nav.lab"], lab.Label);
        Assert.NotEqual(albanian, lab.Label);
    }

    [Fact]
    public void Password_gate_keeps_pages_closed_and_only_the_owner_gets_all_locations()
    {
        var loc = new LocalizationService();
        // A user who must change the password gets no page at start.
        var gated = new ShellViewModel(User(mustChange: true), loc, null!, new LocationContext());
        Assert.Null(gated.ActivePage);
        // Selecting any row leaves the page closed while the gate holds.
        gated.Sections[0].Items[1].SelectCommand.Execute(null);
        Assert.Null(gated.ActivePage);

        var locations = new LocationContext();
        locations.SetLocations([new LocationItem(Guid.NewGuid(), "Tirana", null, 3, null), new LocationItem(Guid.NewGuid(), "Durrës", null, 2, null)]);
        var owner = new ShellViewModel(User(), loc, null!, locations);
        var staff = new ShellViewModel(User("assistant"), loc, null!, locations);
        // The owner's menu starts with a null entry for all locations, then one entry per location
        // in list order.
        Assert.Equal([null, locations.Locations[0].Id, locations.Locations[1].Id], owner.LocationMenu.Select(m => m.LocationId));
        // Staff get only the two real locations, with no all-locations entry.
        Assert.Equal(2, staff.LocationMenu.Count);
        // Both shells share one LocationContext, so the owner's choice shows up as the staff
        // shell's current location.
        owner.LocationMenu[2].SelectCommand.Execute(null);
        Assert.Equal(locations.Locations[1].Id, locations.CurrentLocationId);
        Assert.Equal("Durrës", staff.CurrentLocationName);
    }

    [Fact]
    public void App_and_the_start_windows_open_with_their_resources()
    {
        HeadlessUi.Run(() =>
        {
            var app = Assert.IsType<App>(Avalonia.Application.Current);
            // Each window's background is compared with this brush by reference.
            Assert.True(app.TryGetResource("Brush.Canvas", null, out var canvas));
            var loc = new LocalizationService();

            var login = new LoginWindow { DataContext = new LoginViewModel(null!, loc) };
            var wizard = new SetupWizardWindow
            {
                DataContext = new SetupWizardViewModel(null!, null!, null!, null!, loc, TimeProvider.System),
            };
            var shell = new CompactShellWindow { DataContext = new ShellViewModel(User(), loc, null!, new LocationContext()) };
            // Each window is paired with a localized text its view must show once shown.
            foreach (var (window, text) in new (Window, string)[]
                     { (login, loc["Login.username"]), (wizard, loc["Setup.s0"]), (shell, loc["Nav.today"]) })
            {
                window.Show();
                Dispatcher.UIThread.RunJobs();
                Assert.Same(canvas, window.Background);
                Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), tb => tb.Text == text);
                // The shell's page host shows the opened row's screen.
                if (window == shell) Assert.NotEmpty(shell.GetVisualDescendants().OfType<PlaceholderScreenView>());
                window.Close();
            }
        });
    }
}
