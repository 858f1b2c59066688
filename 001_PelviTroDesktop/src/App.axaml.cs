using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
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
            _session = DesktopServices.Provider.CreateScope();
            if (IsFirstRun()) ShowSetup();
            else ShowLogin();
        }
        base.OnFrameworkInitializationCompleted();
    }

    private IServiceProvider Services => _session!.ServiceProvider;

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
        var vm = new LoginViewModel(Services.GetRequiredService<IUserAuthenticator>(),
            Services.GetRequiredService<ILocalizationService>());
        vm.LoggedIn += user => _ = ShowShellAsync(user);
        SwitchTo(new LoginWindow { DataContext = vm });
    }

    private async Task ShowShellAsync(AuthenticatedUser user)
    {
        var locations = Services.GetRequiredService<LocationContext>();
        locations.SetLocations(await Services.GetRequiredService<ILocationService>().ListAsync());
        var vm = new ShellViewModel(user, Services.GetRequiredService<ILocalizationService>(),
            Services.GetRequiredService<IUserAccountService>(), locations);
        vm.SignedOut += ShowLogin;
        SwitchTo(new CompactShellWindow { DataContext = vm });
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
