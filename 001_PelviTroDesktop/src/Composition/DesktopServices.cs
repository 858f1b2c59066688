using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application;
using PelviTro.Application.Abstractions;
using PelviTro.Application.Licensing;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.Services;
using PelviTro.Domain.Access;
using PelviTro.Infrastructure.Http;
using PelviTro.Infrastructure.Licensing;
using PelviTro.Infrastructure.Messaging;
using PelviTro.Infrastructure.Persistence;

namespace PelviTro.Desktop.Composition;

/// <summary>
/// The composition root: every service the desktop program resolves is registered here.
/// </summary>
public static partial class DesktopServices
{
    private static ServiceProvider? _provider;

    /// <summary>The process-wide provider, built on first use.</summary>
    public static IServiceProvider Provider => _provider ??= Build();

    public static ServiceProvider Build()
    {
        var services = new ServiceCollection();
        Register(services);
        return services.BuildServiceProvider();
    }

    public static void Register(IServiceCollection services)
    {
        services.AddSingleton(TimeProvider.System);

        // Desktop state shared by the shell and the screens.
        services.AddSingleton(LocalizationService.Instance);
        services.AddSingleton<ILocalizationService>(sp => sp.GetRequiredService<LocalizationService>());
        services.AddSingleton<LicenseStateHolder>();
        services.AddSingleton<LocationContext>();
        services.AddSingleton<DensityContext>();
        services.AddSingleton<FileDialogs>();
        services.AddSingleton<IFileOpenService>(sp => sp.GetRequiredService<FileDialogs>());
        services.AddSingleton<IFileSaveService>(sp => sp.GetRequiredService<FileDialogs>());
        // App updates from the Velopack feed named by PELVITRO_UPDATE_URL.
        services.AddSingleton<IUpdateService>(_ => new VelopackUpdateService(Environment.GetEnvironmentVariable(VelopackUpdateService.FeedVariable)));
        // The signed-in user: audit entries and invoices name them.
        services.AddSingleton<AuditActor>();
        services.AddSingleton<CurrentUser>();

        // Infrastructure: transports, licence signing and checking, passwords.
        services.AddSingleton<IHttpMessageTransport>(_ => new HttpMessageTransport());
        services.AddSingleton<ISmtpTransport, SystemNetSmtpTransport>();
        services.AddSingleton<ILicenseSigningKey>(_ => new EnvLicenseSigningKey());
        // The program's own licence check; an unpinned install (no clinic id bound yet).
        services.AddSingleton<ILicenseState>(_ => new LicenseEvaluator());
        services.AddSingleton<IPasswordHasher, Pbkdf2PasswordHasher>();

        RegisterPersistence(services);
        RegisterApplicationServices(services);
        RegisterRuntime(services);
    }

    /// <summary>
    /// The runtime classes (DesktopServices.Runtime.cs): setup, sign-in, accounts,
    /// clinic settings and state, read-only mode, secrets.
    /// </summary>
    static partial void RegisterRuntime(IServiceCollection services);

    /// <summary>
    /// The EF Core context on <see cref="AppPaths.ConnectionString"/> (one per scope: the app opens one
    /// scope per window session), the clinic context it filters by (set at sign-in), DbContext itself
    /// (SchemaGuard and Program.ApplyDatabaseMigrations resolve that) and the backups.
    /// </summary>
    private static void RegisterPersistence(IServiceCollection services)
    {
        services.AddSingleton<ClinicContext>();
        services.AddSingleton<IClinicContext>(sp => sp.GetRequiredService<ClinicContext>());
        services.AddSingleton(_ => new DbContextOptionsBuilder<PelviTroDbContext>().UseSqlite(AppPaths.ConnectionString).Options);
        // A context opened while a clinic is signed in journals its changes for sync; the first-run setup
        // opens its context before any clinic is current, so the clinic it creates and its seeding are not.
        services.AddScoped(sp => new PelviTroDbContext(sp.GetRequiredService<DbContextOptions<PelviTroDbContext>>(),
            sp.GetRequiredService<IClinicContext>()) { JournalChanges = sp.GetRequiredService<IClinicContext>().CurrentClinicId is not null });
        services.AddScoped<DbContext>(sp => sp.GetRequiredService<PelviTroDbContext>());
        services.AddSingleton<IBackupService>(sp =>
            new SqliteBackupService(AppPaths.DatabasePath, AppPaths.BackupsDirectory, sp.GetRequiredService<TimeProvider>()));
    }

    /// <summary>
    /// The Ef* services of 005, with the arguments their constructors take. Optional
    /// arguments left unregistered (IPatientMergeService, ICommsService, ...) keep their defaults.
    /// </summary>
    private static void RegisterApplicationServices(IServiceCollection services)
    {
        services.AddScoped<IAuditWriter>(sp => new EfAuditWriter(sp.GetRequiredService<PelviTroDbContext>(),
            sp.GetRequiredService<TimeProvider>(), sp.GetRequiredService<AuditActor>()));
        services.AddScoped<IPlatformAudit, EfPlatformAudit>();
        services.AddScoped<IAuditQueries, EfAuditQueries>();
        services.AddScoped<IAppointmentRepository, EfAppointmentRepository>();
        services.AddScoped<IBillOfMaterialsService, EfBillOfMaterialsService>();
        services.AddScoped<IBillToCompanyService, EfBillToCompanyService>();
        services.AddScoped<ICalendarQueries, EfCalendarQueries>();
        services.AddScoped<ICashboxQueries, EfCashboxQueries>();
        services.AddScoped<ICashboxService, EfCashboxService>();
        services.AddScoped<IChangeLog, EfChangeLog>();
        services.AddScoped<IChartRepository, EfChartRepository>();
        services.AddScoped<ICommsQueries, EfCommsQueries>();
        services.AddScoped<ICreditNoteQueries, EfCreditNoteQueries>();
        services.AddScoped<ICreditNoteService, EfCreditNoteService>();
        services.AddSingleton<CustomRolePermissionCache>(sp =>
            new CustomRolePermissionCache(() => new PelviTroDbContext(
                sp.GetRequiredService<DbContextOptions<PelviTroDbContext>>(), sp.GetRequiredService<IClinicContext>())));
        services.AddSingleton<ICustomRolePermissions>(sp => sp.GetRequiredService<CustomRolePermissionCache>());
        services.AddScoped<ICustomRoleService, EfCustomRoleService>();
        services.AddScoped<IExpenseQueries, EfExpenseQueries>();
        services.AddScoped<IGdprService, EfGdprService>();
        services.AddScoped<IIdempotencyStore, EfIdempotencyStore>();
        services.AddScoped<IInventoryQueries, EfInventoryQueries>();
        services.AddScoped<IInventoryService, EfInventoryService>();
        services.AddScoped<IInvoiceNumberAllocator, EfInvoiceNumberAllocator>();
        services.AddScoped<IInvoiceQueries, EfInvoiceQueries>();
        services.AddScoped<IInvoiceService, EfInvoiceService>();
        services.AddScoped<IInvoiceTemplateService, EfInvoiceTemplateService>();
        services.AddScoped<ILabQueries, EfLabQueries>();
        services.AddScoped<ILabService, EfLabService>();
        services.AddScoped<ILicenseService, EfLicenseService>();
        services.AddScoped<ILocationService, EfLocationService>();
        services.AddScoped<IMedicalHistoryService, EfMedicalHistoryService>();
        services.AddScoped<IMessageTemplateService, EfMessageTemplateService>();
        services.AddScoped<INoteTemplateService, EfNoteTemplateService>();
        services.AddScoped<IPatientFileService>(sp => new EfPatientFileService(sp.GetRequiredService<PelviTroDbContext>(),
            AppPaths.FilesDirectory, sp.GetRequiredService<TimeProvider>()));
        services.AddScoped<IPatientProfileQueries, EfPatientProfileQueries>();
        services.AddScoped<IPatientRepository, EfPatientRepository>();
        services.AddScoped<IPaymentService, EfPaymentService>();
        services.AddScoped<IPerioExamService, EfPerioExamService>();
        services.AddScoped<IPeriodLockService, EfPeriodLockService>();
        services.AddScoped<IPlatformService, EfPlatformService>();
        services.AddScoped<IPrescriptionQueries, EfPrescriptionQueries>();
        services.AddScoped<IPrescriptionService, EfPrescriptionService>();
        services.AddScoped<IRecallRuleService, EfRecallRuleService>();
        services.AddScoped<IRecallService, EfRecallService>();
        services.AddScoped<IRefreshTokenStore, EfRefreshTokenStore>();
        services.AddScoped<IScheduleBlockService, EfScheduleBlockService>();
        services.AddScoped<IServiceCatalogQueries, EfServiceCatalogQueries>();
        services.AddScoped<ITenantGate, EfTenantGate>();
        services.AddScoped<ITodayQueries, EfTodayQueries>();
        services.AddScoped<IUserQueries, EfUserQueries>();
        services.AddScoped<IVisitDraftService, EfVisitDraftService>();
        services.AddScoped<IWaitlistService, EfWaitlistService>();
        services.AddScoped<IExpenseService, EfExpenseService>();
        services.AddScoped<IReportingService, EfReportingService>();
        services.AddScoped<ICashflowQueries, EfCashflowQueries>();
        services.AddScoped<IDashboardQueries, EfDashboardQueries>();
        services.AddScoped<IServiceCatalogService, EfServiceCatalogService>();
        services.AddScoped<IPatientMergeService, EfPatientMergeService>();
        services.AddScoped<ILicenseQueries, EfLicenseQueries>();
        services.AddScoped<IPlatformQueries, EfPlatformQueries>();
        services.AddScoped<IPlatformProvisioning, EfPlatformProvisioning>();
        services.AddScoped<IPlatformAuthenticator, EfPlatformAuthenticator>();
        services.AddScoped<IUserManagementService, EfUserManagementService>();
        services.AddScoped<INotificationQueries, EfNotificationQueries>();
        // The modules the stored licence allows, as the signed-in window's scope sees it.
        services.AddScoped(sp => new MutableModuleEntitlement(
            ModuleCeiling.For(sp.GetRequiredService<LicenseStateHolder>().Snapshot), null, null, null));
        services.AddScoped<IModuleSettingsService, EfModuleSettingsService>();
        RegisterMessaging(services);
        RegisterSync(services);
    }

    /// <summary>
    /// Email, SMS and WhatsApp routed by channel. PELVITRO_TWILIO_BASE_URL and
    /// PELVITRO_WHATSAPP_BASE_URL point the providers' base address elsewhere (a stand-in on this
    /// machine); unset, the senders use the providers' own hosts.
    /// </summary>
    private static void RegisterMessaging(IServiceCollection services)
    {
        services.AddScoped<ICommsProviderConfig>(sp => new EfCommsProviderConfig(sp.GetRequiredService<PelviTroDbContext>(),
            sp.GetService<ISecretStore>(), sp.GetService<ISecretProtector>(), Environment.GetEnvironmentVariable("PELVITRO_TWILIO_BASE_URL"),
            Environment.GetEnvironmentVariable("PELVITRO_WHATSAPP_BASE_URL")));
        services.AddScoped<IMessageSender>(sp =>
        {
            var config = sp.GetRequiredService<ICommsProviderConfig>();
            var http = sp.GetRequiredService<IHttpMessageTransport>();
            return new ChannelRouterMessageSender(new SmtpMessageSender(config, sp.GetRequiredService<ISmtpTransport>()),
                new TwilioSmsSender(config, http), new WhatsAppCloudSender(config, http), new RecordOnlyMessageSender(), config);
        });
        services.AddScoped<ICommsService, EfCommsService>();
        services.AddScoped<ICommsDeliveryService, EfCommsDeliveryService>();
    }

    /// <summary>Joining and syncing with a clinic server.</summary>
    private static void RegisterSync(IServiceCollection services)
    {
        services.AddSingleton<ISyncPusher>(_ => new HttpSyncPusher());
        // The applier stores pulled rows with the server's versions on the context it is given, so it gets a
        // context of its own rather than the scope's; pulled rows are not journaled to be pushed back.
        services.AddKeyedScoped(nameof(ISyncApplier), (sp, _) => new PelviTroDbContext(
            sp.GetRequiredService<DbContextOptions<PelviTroDbContext>>(), sp.GetRequiredService<IClinicContext>()));
        services.AddScoped<ISyncApplier>(sp => new SyncApplier(sp.GetRequiredKeyedService<PelviTroDbContext>(nameof(ISyncApplier)),
            sp.GetRequiredService<IClinicContext>(), journalApplied: false));
        services.AddScoped<IRemoteJoinService>(sp => new RemoteJoinService(sp.GetRequiredService<ISyncPusher>(),
            sp.GetRequiredService<IClinicStateStore>(), sp.GetRequiredService<ISyncApplier>(),
            typeof(DesktopServices).Assembly.GetName().Version?.ToString() ?? "0.0.0",
            MachineFingerprint.Compute(sp.GetRequiredService<ISecretStore>()), MachineFingerprint.DeviceName(),
            sp.GetService<ISecretStore>(), sp.GetService<IClinicSettingsService>(), sp.GetService<IUserManagementService>()));
        services.AddSingleton<ClinicSync>();
    }
}
