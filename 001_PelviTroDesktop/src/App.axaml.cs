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
using PelviTro.Infrastructure.Messaging;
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
    private ShellViewModel? _shell;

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
            StartAutoSync(desktop);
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
        var vm = CreateSetupWizard(Services);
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
        await BackupIfDueAsync(Services);
        _ = new MoneyFormatter((await settings.GetAsync()).Currency);
        var locations = Services.GetRequiredService<LocationContext>();
        locations.SetLocations(await Services.GetRequiredService<ILocationService>().ListAsync());
        var vm = await CreateShellAsync(Services, user, CreateScreen);
        _shell = vm;
        vm.SignedOut += ShowLogin;
        await OpenOnboardingIfDueAsync(vm, user);
        SwitchTo(new CompactShellWindow { DataContext = vm });
    }

    /// <summary>
    /// The shell for the signed-in user, working in the user's default branch (all locations when
    /// none); a custom role shows under its own name.
    /// </summary>
    internal static async Task<ShellViewModel> CreateShellAsync(IServiceProvider services, AuthenticatedUser user,
        Func<NavItemViewModel, object?> screens)
    {
        services.GetRequiredService<LocationContext>().SetCurrent(await services.GetRequiredService<IUserQueries>().HomeLocationAsync(user.UserId));
        var custom = (await services.GetRequiredService<ICustomRoleService>().ListAsync()).FirstOrDefault(r => r.RoleKey == user.RoleKey);
        return new ShellViewModel(user, services.GetRequiredService<ILocalizationService>(),
            services.GetRequiredService<IUserAccountService>(), services.GetRequiredService<LocationContext>(), screens, custom?.Name,
            SessionCan(services, user));
    }

    /// <summary>
    /// The screen a nav row opens, from the session's services; null (the placeholder screen) where
    /// the row has no screen of its own.
    /// </summary>
    private object? CreateScreen(NavItemViewModel item)
    {
        // A platform sign-in lends the audit actor to the platform user; every other row acts as the clinic user.
        if (item.Id != "platform") DesktopServices.Provider.GetRequiredService<AuditActor>().Set(_user!.DisplayName);
        return CreateClinicScreen(item);
    }

    private object? CreateClinicScreen(NavItemViewModel item) => item.Id switch
    {
        "patients" => CreatePatients(Services, _user!, ShowPage),
        "reports" => CreateReports(Services, _user!),
        "inventory" => OpenInventory(),
        "today" => Loaded(CreateToday(Services, _user!, ShowPage), vm => _ = vm.LoadAsync()),
        "lab" => CreateLab(Services, _user!, ShowPage),
        "cashbox" => CashboxScreen(),
        "expenses" => ExpensesScreen(),
        "settings" => OpenSettings(),
        "visit" => OfferPrescription(Services, _user!, CreateVisit(Services, _user!, null), ShowPage),
        "audit" => Loaded(CreateAudit(Services), vm => vm.ReloadCommand.Execute(null)),
        "notifications" => Loaded(CreateNotifications(Services, _shell!), vm => _ = vm.RefreshAsync()),
        "platform" => CreatePlatformSignIn(Services, ShowPage),
        "dashboard" => Loaded(CreateDashboard(Services), vm => _ = vm.LoadAsync()),
        "recalls" => Loaded(CreateRecalls(Services), vm => _ = vm.LoadAsync()),
        "comms" => Loaded(CreateComms(Services), vm => _ = vm.LoadAsync()),
        "prescriptions" => CreatePrescriptions(Services, _user!, ShowPage),
        _ => null,
    };

    /// <summary>Starts <paramref name="load"/> on a new screen and returns the screen.</summary>
    private static T Loaded<T>(T screen, Action<T> load)
    {
        load(screen);
        return screen;
    }

    /// <summary>The audit log, unloaded: the caller loads it.</summary>
    internal static AuditViewModel CreateAudit(IServiceProvider services) =>
        new(services.GetRequiredService<IAuditQueries>(), services.GetRequiredService<ILocalizationService>());

    /// <summary>The notification inbox, unloaded: the caller loads it; a row with a patient opens the profile, whose back returns here.</summary>
    internal static NotificationsViewModel CreateNotifications(IServiceProvider services, ShellViewModel shell)
    {
        NotificationsViewModel? inbox = null;
        inbox = new NotificationsViewModel(services.GetRequiredService<INotificationQueries>(), shell,
            id => OpenPatient(services, shell.User, id, () => shell.ActivePage = inbox, page => shell.ActivePage = page));
        return inbox;
    }

    /// <summary>The visit workspace, for a patient when one is given, else with the patient picker.</summary>
    internal static VisitViewModel CreateVisit(IServiceProvider sp, AuthenticatedUser user, Guid? patientId)
    {
        var (policy, subject, scope) = SessionAccess(sp, user);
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

    /// <summary>Offers a generated PDF to the user: saved where they choose.</summary>
    public async Task PrintPreviewAsync(string fileName, byte[] pdf)
        => await Services.GetRequiredService<IFileSaveService>()
            .SaveAsync(Path.GetFileNameWithoutExtension(fileName), "pdf", "PDF", pdf);

    private SettingsViewModel OpenSettings()
    {
        // No shell part follows module switches, so nothing needs telling.
        var vm = CreateSettings(Services, () => { }, _user!);
        vm.LoadCommand.Execute(null);
        return vm;
    }

    /// <summary>
    /// The settings screen on <paramref name="services"/>. Keygen activation uses a registered
    /// <see cref="KeygenLicenseCoordinator"/>; without one (no verify key) it refuses. Team &amp; Access
    /// follows <paramref name="user"/>'s permissions.
    /// </summary>
    internal static SettingsViewModel CreateSettings(IServiceProvider services, Action onModulesChanged, AuthenticatedUser user)
    {
        var can = SessionCan(services, user);
        return new(
            services.GetRequiredService<IClinicSettingsService>(), services.GetRequiredService<IInvoiceTemplateService>(),
            services.GetRequiredService<IUserQueries>(), services.GetRequiredService<IUserManagementService>(),
            services.GetRequiredService<ICustomRoleService>(), services.GetRequiredService<IServiceCatalogQueries>(),
            services.GetRequiredService<IServiceCatalogService>(), services.GetRequiredService<IBillToCompanyService>(),
            services.GetRequiredService<IModuleSettingsService>(),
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
            services.GetRequiredService<DensityContext>(), new SmtpMessageSender(services.GetRequiredService<ICommsProviderConfig>(),
                services.GetRequiredService<ISmtpTransport>()),
            services.GetRequiredService<ClinicContext>().CurrentClinicId ?? Guid.Empty,
            services.GetRequiredService<CurrentUser>().UserId ?? Guid.Empty)
        {
            Sync = services.GetRequiredService<ClinicSync>(),
            CanManageUsers = can("settings.users"),
            CanManageRoles = can("settings.roles.manage"),
        };
    }

    /// <summary>
    /// The patient profile, from the session's services; <see cref="OpenPatient"/> wires its callbacks.
    /// </summary>
    internal static PatientProfileViewModel CreatePatientProfile(IServiceProvider services, AuthenticatedUser user, Guid patientId)
    {
        var writes = SessionWrites(services, user);
        return new PatientProfileViewModel(
            services.GetRequiredService<IPatientProfileQueries>(),
            services.GetRequiredService<IInvoiceQueries>(),
            services.GetRequiredService<IFileSaveService>(),
            services.GetRequiredService<IClinicSettingsService>(),
            patientId,
            services.GetRequiredService<ILocalizationService>(),
            patientFiles: services.GetService<IPatientFileService>(),
            fileOpen: services.GetService<IFileOpenService>(),
            prescriptions: services.GetService<IPrescriptionQueries>(),
            visitDrafts: services.GetService<IVisitDraftService>(),
            patients: services.GetService<IPatientRepository>(),
            chart: services.GetService<IChartRepository>(),
            payments: services.GetService<IPaymentService>(),
            canTakePayment: writes("payment.take"),
            invoices: services.GetService<IInvoiceService>(),
            canVoidInvoice: writes("invoice.void"),
            invoiceTemplate: services.GetService<IInvoiceTemplateService>(),
            creditNotes: services.GetService<ICreditNoteService>(),
            creditNoteQueries: services.GetService<ICreditNoteQueries>(),
            perioExams: services.GetService<IPerioExamService>(),
            medicalHistory: services.GetService<IMedicalHistoryService>(),
            reviewerName: services.GetService<AuditActor>()?.Name ?? "—");
    }

    /// <summary>The till of the session's location, loaded; its actions follow the session's writes.</summary>
    private CashboxViewModel CashboxScreen()
    {
        var writes = SessionWrites(Services, _user!);
        var vm = new CashboxViewModel(Services.GetRequiredService<ICashboxService>(),
            Services.GetRequiredService<ICashboxQueries>(), Services.GetRequiredService<IClinicSettingsService>(),
            Services.GetRequiredService<IFileSaveService>(), Services.GetRequiredService<ILocalizationService>(),
            Services.GetRequiredService<TimeProvider>(), Services.GetRequiredService<LocationContext>().CurrentLocationId,
            writes("cashbox.movement"), writes("cashbox.zclose"));
        _ = vm.LoadAsync();
        return vm;
    }

    /// <summary>Expenses of the current month, loaded.</summary>
    private ExpensesViewModel ExpensesScreen()
    {
        var vm = new ExpensesViewModel(Services.GetRequiredService<IExpenseService>(), Services.GetRequiredService<IExpenseQueries>());
        var today = DateOnly.FromDateTime(Services.GetRequiredService<TimeProvider>().GetLocalNow().DateTime);
        _ = vm.LoadAsync(new ReportingFilter(DateRange.MonthOf(today)));
        return vm;
    }

    /// <summary>The Inventory tab on the session's services; it loads as it opens.</summary>
    private InventoryViewModel OpenInventory()
    {
        var vm = new InventoryViewModel(Services.GetRequiredService<IInventoryService>(),
            Services.GetRequiredService<IInventoryQueries>(), Services.GetRequiredService<IBillOfMaterialsService>(),
            Services.GetRequiredService<IServiceCatalogQueries>(), Services.GetRequiredService<ILocalizationService>(),
            Services.GetRequiredService<LocationContext>(), Services.GetService<IFileOpenService>(),
            Services.GetRequiredService<TimeProvider>(), SessionCan(Services, _user!)("inventory.write"));
        _ = vm.LoadAsync();
        return vm;
    }

    /// <summary>The Reports screen, opened on the current month; its corrections and period close follow the session's writes.</summary>
    internal static ReportsViewModel CreateReports(IServiceProvider services, AuthenticatedUser user)
    {
        var vm = new ReportsViewModel(services.GetRequiredService<IReportingService>(),
            services.GetRequiredService<ICashflowQueries>(), services.GetRequiredService<IPeriodLockService>(),
            services.GetRequiredService<IInvoiceService>(), services.GetRequiredService<ICreditNoteService>(),
            services.GetRequiredService<IFileSaveService>(), services.GetRequiredService<IClinicSettingsService>(),
            services.GetRequiredService<ILocalizationService>(), services.GetRequiredService<TimeProvider>(),
            services.GetRequiredService<LocationContext>(), canVoidInvoice: SessionWrites(services, user)("invoice.void"),
            canClosePeriod: !services.GetRequiredService<LicenseStateHolder>().BlocksWrites);
        _ = vm.GenerateCommand.ExecuteAsync(null);
        return vm;
    }

    /// <summary>Shows a sub-screen (edit form, profile, back to a list) in the shell's page host.</summary>
    private void ShowPage(object page)
    {
        if (_shell != null) _shell.ActivePage = page;
    }

    /// <summary>
    /// The signed-in user's access: their role at the clinic, through <see cref="AccessPolicy"/> and the
    /// licence's module ceiling. Custom roles resolve through ICustomRolePermissions; no permission
    /// table exists for the built-in roles, so they hold every desk permission.
    /// </summary>
    internal static (IAccessPolicy Policy, AccessSubject Subject, AccessScope Scope) SessionAccess(
        IServiceProvider services, AuthenticatedUser user)
    {
        var scope = new AccessScope(ScopeKind.Clinic, ClinicId: user.ClinicId);
        var custom = services.GetRequiredService<ICustomRolePermissions>();
        var policy = new AccessPolicy(services.GetRequiredService<MutableModuleEntitlement>(),
            role => CustomRole.IsCustomKey(role) ? custom.PermissionsFor(role) : Permissions.All.ToHashSet(),
            services.GetRequiredService<TimeProvider>());
        return (policy, new AccessSubject([], [new RoleAssignment(user.RoleKey, scope)]), scope);
    }

    /// <summary>Whether the signed-in user holds a permission, through <see cref="SessionAccess"/>.</summary>
    internal static Func<string, bool> SessionCan(IServiceProvider services, AuthenticatedUser user)
    {
        var (policy, subject, scope) = SessionAccess(services, user);
        return permission => policy.Can(subject, permission, scope);
    }

    /// <summary>Whether the signed-in user may write under a permission: never under an expired licence.</summary>
    internal static Func<string, bool> SessionWrites(IServiceProvider services, AuthenticatedUser user)
    {
        var can = SessionCan(services, user);
        var blocked = services.GetRequiredService<LicenseStateHolder>().BlocksWrites;
        return permission => !blocked && can(permission);
    }

    /// <summary>The patients list; a new patient opens the form, a row opens the profile.</summary>
    /// <param name="show">Puts a sub-screen into the shell's page host.</param>
    internal static PatientsViewModel CreatePatients(IServiceProvider services, AuthenticatedUser user, Action<object> show)
    {
        var (policy, subject, scope) = SessionAccess(services, user);
        var list = new PatientsViewModel(services.GetRequiredService<IPatientRepository>(), policy, subject, scope,
            services.GetRequiredService<ILocalizationService>(), services.GetService<IPatientMergeService>(),
            services.GetService<IFileOpenService>());
        list.OnNewPatient = () => show(CreatePatientEdit(services, list, null, () => show(list)));
        list.OnOpenPatient = id => show(OpenPatient(services, user, id, () => show(list), show, list));
        return list;
    }

    /// <summary>The add / edit form; saving (which reloads <paramref name="list"/>, when given) or cancelling runs <paramref name="done"/>.</summary>
    internal static PatientEditViewModel CreatePatientEdit(IServiceProvider services, PatientsViewModel? list,
        Guid? patientId, Action done) =>
        new(list, services.GetRequiredService<IPatientRepository>(), services.GetRequiredService<IBillToCompanyService>(),
            services.GetRequiredService<ILocalizationService>(), patientId)
        {
            OnSaved = _ => done(),
            OnCancel = done,
        };

    /// <summary>
    /// A patient's profile, from the patients list, the Today board or the notification bell alike: back runs
    /// <paramref name="back"/>; edit returns to the profile, reloading <paramref name="list"/> where it came from one.
    /// </summary>
    private static PatientProfileViewModel OpenPatient(IServiceProvider services, AuthenticatedUser user, Guid patientId,
        Action back, Action<object> show, PatientsViewModel? list = null)
    {
        var profile = CreatePatientProfile(services, user, patientId);
        void Reopen() => show(OpenPatient(services, user, patientId, back, show, list));
        profile.OnBack = back;
        profile.OnEdit = () => show(CreatePatientEdit(services, list, patientId, Reopen));
        profile.OnOpenMember = id => show(OpenPatient(services, user, id, back, show, list));
        profile.OnStartVisit = () => show(OfferPrescription(services, user, CreateVisit(services, user, patientId), show));
        OfferPrescriptions(services, user, profile, patientId, Reopen, show);
        return profile;
    }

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
