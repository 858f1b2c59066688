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
using PelviTro.Domain.Access;
using PelviTro.Domain.Identity;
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
    private AuthenticatedUser? _user;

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
        _user = user;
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
        "visit" => CreateVisit(Services, _user!, null),
        _ => null,
    };

    /// <summary>The visit workspace, for a patient when one is given, else with the patient picker.</summary>
    internal static VisitViewModel CreateVisit(IServiceProvider sp, AuthenticatedUser user, Guid? patientId)
    {
        var (policy, subject, scope) = Access(sp, user);
        return new VisitViewModel(
            sp.GetRequiredService<IPatientRepository>(), sp.GetRequiredService<IInvoiceService>(),
            sp.GetRequiredService<IPaymentService>(), sp.GetRequiredService<IChartRepository>(),
            sp.GetRequiredService<IVisitDraftService>(), sp.GetRequiredService<IServiceCatalogQueries>(),
            sp.GetRequiredService<INoteTemplateService>(), sp.GetRequiredService<IPatientFileService>(),
            sp.GetRequiredService<IFileOpenService>(), policy, subject, scope,
            sp.GetRequiredService<ILocalizationService>(),
            sp.GetService<IInvoiceQueries>(), sp.GetService<IClinicSettingsService>(),
            sp.GetService<IFileSaveService>(), sp.GetService<ILabService>(), patientId,
            sp.GetService<LicenseStateHolder>(), sp.GetService<IInvoiceTemplateService>(),
            sp.GetService<IPerioExamService>(), sp.GetService<IMedicalHistoryService>(),
            sp.GetService<IBillOfMaterialsService>(), null,
            sp.GetRequiredService<LocationContext>().CurrentLocationId, sp.GetService<DensityContext>());
    }

    /// <summary>
    /// The signed-in user's access: their role at their clinic, the role's permissions from the
    /// custom roles (the owner holds every desk permission), capped by the licensed modules.
    /// </summary>
    internal static (IAccessPolicy, AccessSubject, AccessScope) Access(IServiceProvider sp, AuthenticatedUser user)
    {
        var roles = sp.GetRequiredService<ICustomRolePermissions>();
        var policy = new AccessPolicy(sp.GetRequiredService<MutableModuleEntitlement>(),
            role => role == EfSetupService.OwnerRole ? Permissions.All.ToHashSet() : roles.PermissionsFor(role),
            sp.GetRequiredService<TimeProvider>());
        var scope = new AccessScope(ScopeKind.Clinic, null, user.ClinicId);
        return (policy, new AccessSubject([], [new RoleAssignment(user.RoleKey, scope)]), scope);
    }

    /// <summary>Offers a generated PDF to the user: saved where they choose.</summary>
    public async Task PrintPreviewAsync(string fileName, byte[] pdf)
        => await Services.GetRequiredService<IFileSaveService>()
            .SaveAsync(Path.GetFileNameWithoutExtension(fileName), "pdf", "PDF", pdf);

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
