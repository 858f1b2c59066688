using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;
using PelviTro.Desktop.Views;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop;

/// <summary>
/// Starts with the setup wizard when the database has no users yet, otherwise with the login;
/// a successful login opens the shell, signing out returns to the login.
/// </summary>
public partial class App : Avalonia.Application
{
    private IClassicDesktopStyleApplicationLifetime? _desktop;
    private IServiceScope? _session;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _desktop = desktop;
            // The program ends when the window currently set as main closes; switching windows
            // sets the new one as main before closing the old one.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            desktop.Exit += (_, _) => _session?.Dispose();
            SingleInstance.Activated += () => Dispatcher.UIThread.Post(BringForward);
            NewSession();
            if (IsFirstRun()) ShowSetup();
            else ShowLogin();
        }
        base.OnFrameworkInitializationCompleted();
    }

    private IServiceProvider Services => _session!.ServiceProvider;

    /// <summary>Each window works on its own scope (its own PelviTroDbContext).</summary>
    private void NewSession()
    {
        _session?.Dispose();
        _session = DesktopServices.Provider.CreateScope();
    }

    private bool IsFirstRun() => SetupState.IsFirstRun(Services.GetRequiredService<PelviTroDbContext>());

    private void ShowSetup()
    {
        var vm = new SetupWizardViewModel(
            Services.GetRequiredService<ISetupService>(),
            Services.GetRequiredService<ILicenseService>(),
            Services.GetRequiredService<ILicenseState>(),
            Services.GetRequiredService<IClinicSettingsService>(),
            Services.GetRequiredService<ILocalizationService>(),
            Services.GetRequiredService<TimeProvider>(),
            Services.GetService<IFileOpenService>());
        var window = new SetupWizardWindow { DataContext = vm };
        vm.Completed += _ => ShowLogin();
        SwitchTo(window);
    }

    private void ShowLogin()
    {
        SignOutSession();
        NewSession();
        var vm = new LoginViewModel(Services.GetRequiredService<IUserAuthenticator>(),
            Services.GetRequiredService<ILocalizationService>());
        vm.LoggedIn += user => _ = ShowShellAsync(user);
        SwitchTo(new LoginWindow { DataContext = vm });
    }

    private async Task ShowShellAsync(AuthenticatedUser user)
    {
        // The clinic filter, the audit actor and the current user follow the signed-in user.
        DesktopServices.Provider.GetRequiredService<ClinicContext>().CurrentClinicId = user.ClinicId;
        DesktopServices.Provider.GetRequiredService<AuditActor>().Set(user.DisplayName);
        DesktopServices.Provider.GetRequiredService<CurrentUser>().Set(user.UserId);
        NewSession();
        var settings = Services.GetRequiredService<IClinicSettingsService>();
        await Services.GetRequiredService<LicenseStateHolder>().RefreshAsync(settings,
            Services.GetRequiredService<ILicenseState>(), Services.GetRequiredService<TimeProvider>().GetUtcNow());
        _ = new MoneyFormatter((await settings.GetAsync()).Currency);
        var locations = Services.GetRequiredService<LocationContext>();
        locations.SetLocations(await Services.GetRequiredService<ILocationService>().ListAsync());
        var vm = new ShellViewModel(user, Services.GetRequiredService<ILocalizationService>(),
            Services.GetRequiredService<IUserAccountService>(), locations, CreateScreen);
        vm.SignedOut += ShowLogin;
        SwitchTo(new CompactShellWindow { DataContext = vm });
    }

    /// <summary>
    /// The screen a nav row opens, from the session's services; null (the placeholder screen) where
    /// the row's screen is not in the build yet.
    /// </summary>
    private object? CreateScreen(NavItemViewModel item) => item.Id switch
    {
        "settings" => OpenSettings(),
        _ => null,
    };

    private SettingsViewModel OpenSettings()
    {
        // No shell part follows module switches yet, so nothing needs telling.
        var vm = CreateSettings(Services, () => { });
        vm.LoadCommand.Execute(null);
        return vm;
    }

    /// <summary>
    /// The settings screen on <paramref name="services"/>. Keygen activation uses a registered
    /// <see cref="KeygenLicenseCoordinator"/>; without one (no verify key) it refuses.
    /// </summary>
    internal static SettingsViewModel CreateSettings(IServiceProvider services, Action onModulesChanged) => new(
        services.GetRequiredService<IClinicSettingsService>(), services.GetRequiredService<IInvoiceTemplateService>(),
        services.GetRequiredService<IUserQueries>(), services.GetRequiredService<IUserManagementService>(),
        services.GetRequiredService<ICustomRoleService>(), services.GetRequiredService<IServiceCatalogQueries>(),
        services.GetRequiredService<IServiceCatalogService>(), services.GetRequiredService<IModuleSettingsService>(),
        onModulesChanged, services.GetRequiredService<ILocalizationService>(), services.GetRequiredService<IBackupService>(),
        services.GetRequiredService<IGdprService>(), services.GetRequiredService<ILocationService>(),
        services.GetRequiredService<INoteTemplateService>(), services.GetRequiredService<IRecallRuleService>(),
        services.GetRequiredService<IClinicStateStore>(), services.GetRequiredService<ISyncPusher>(),
        services.GetService<IUpdateService>(), services.GetRequiredService<IPatientRepository>(),
        services.GetRequiredService<IFileSaveService>(), services.GetRequiredService<IFileOpenService>(),
        services.GetRequiredService<ILicenseService>(), services.GetRequiredService<ILicenseState>(),
        services.GetRequiredService<LicenseStateHolder>(),
        services.GetService<KeygenLicenseCoordinator>() ?? new KeygenLicenseCoordinator(
            services.GetRequiredService<ISecretStore>(), null, 0, services.GetRequiredService<TimeProvider>()),
        services.GetRequiredService<DensityContext>(), services.GetRequiredService<IMessageSender>(),
        services.GetRequiredService<ClinicContext>().CurrentClinicId ?? Guid.Empty,
        services.GetRequiredService<CurrentUser>().UserId ?? Guid.Empty);

    /// <summary>Forgets the signed-in user: no clinic rows are visible until the next sign-in.</summary>
    private static void SignOutSession()
    {
        DesktopServices.Provider.GetRequiredService<ClinicContext>().CurrentClinicId = null;
        DesktopServices.Provider.GetRequiredService<CurrentUser>().Clear();
    }

    /// <summary>Shows <paramref name="window"/> as the main window and closes the previous one.</summary>
    private void SwitchTo(Window window)
    {
        var previous = _desktop!.MainWindow;
        _desktop.MainWindow = window;
        window.Show();
        previous?.Close();
    }

    /// <summary>A second launch signalled this instance: bring its window to the front.</summary>
    private void BringForward()
    {
        if (_desktop?.MainWindow is not { } window) return;
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Show();
        window.Activate();
    }
}
