using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Infrastructure.Messaging;
using PelviTro.Infrastructure.Persistence;

namespace PelviTro.Desktop.Composition;

/// <summary>
/// The composition root: every service the desktop program resolves is registered here.
/// </summary>
public static class DesktopServices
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
        // Waits for LocationItem (006), like LocationContext.cs itself:
        // services.AddSingleton<LocationContext>();
        services.AddSingleton<DensityContext>();

        // Infrastructure that compiles today.
        services.AddSingleton<IHttpMessageTransport>(_ => new HttpMessageTransport());
        services.AddSingleton<ILicenseSigningKey>(_ => new EnvLicenseSigningKey());

        RegisterPersistence(services);
        RegisterApplicationServices(services);
    }

    /// <summary>
    /// 005 spot: the EF Core context on <see cref="AppPaths.ConnectionString"/>, the clinic context it
    /// filters by, and DbContext itself (SchemaGuard and Program.ApplyDatabaseMigrations resolve that):
    /// <code>
    /// services.AddSingleton&lt;IClinicContext, ...&gt;();
    /// services.AddDbContext&lt;PelviTroDbContext&gt;(o =&gt; o.UseSqlite(AppPaths.ConnectionString));
    /// services.AddScoped&lt;DbContext&gt;(sp =&gt; sp.GetRequiredService&lt;PelviTroDbContext&gt;());
    /// services.AddSingleton&lt;IBackupService&gt;(sp =&gt; new SqliteBackupService(AppPaths.DatabasePath, AppPaths.BackupsDirectory, TimeProvider.System));
    /// </code>
    /// </summary>
    private static void RegisterPersistence(IServiceCollection services)
    {
    }

    /// <summary>
    /// 005 spot: the services the start needs (ISetupService, IUserAuthenticator, IUserAccountService,
    /// ILicenseService, ILicenseState (LicenseEvaluator), IClinicSettingsService, ILocationService,
    /// IFileOpenService), then the Ef* services the screens call.
    /// </summary>
    private static void RegisterApplicationServices(IServiceCollection services)
    {
    }
}
