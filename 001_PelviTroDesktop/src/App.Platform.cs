using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;
using PelviTro.Infrastructure.Persistence;

namespace PelviTro.Desktop;

public partial class App
{
    /// <summary>
    /// The "platform" row: a platform user signs in (IPlatformAuthenticator), then the tenant list
    /// opens; while there, platform actions are audited under the platform user's name.
    /// </summary>
    /// <param name="show">Puts a sub-screen into the shell's page host.</param>
    internal static LoginViewModel CreatePlatformSignIn(IServiceProvider services, Action<object> show)
    {
        var vm = new LoginViewModel(services.GetRequiredService<IUserAuthenticator>(),
            services.GetRequiredService<ILocalizationService>(), services.GetRequiredService<IPlatformAuthenticator>());
        vm.PlatformLoggedIn += user =>
        {
            services.GetRequiredService<AuditActor>().Set(user.DisplayName);
            show(CreatePlatformTenants(services, show));
        };
        return vm;
    }

    /// <summary>
    /// The console, loading; a tenant row opens the tenant detail and "+ Add tenant" the wizard, each
    /// returning here.
    /// </summary>
    internal static PlatformTenantsViewModel CreatePlatformTenants(IServiceProvider services, Action<object> show)
    {
        var list = new PlatformTenantsViewModel(services.GetRequiredService<IPlatformQueries>(),
            services.GetRequiredService<IPlatformService>(), services.GetRequiredService<ILicenseQueries>(),
            services.GetRequiredService<ILicenseService>(), services.GetRequiredService<IPlatformAudit>(),
            services.GetRequiredService<AuditActor>(), services.GetRequiredService<ILocalizationService>());
        void Back()
        {
            _ = list.LoadAsync();
            show(list);
        }
        list.OnOpenTenant = id =>
        {
            var detail = CreatePlatformDetail(services, list.LoadAsync);
            detail.OnBack = Back;
            _ = detail.OpenAsync(id);
            show(detail);
        };
        list.OnAddTenant = () =>
        {
            var wizard = CreatePlatformWizard(services);
            wizard.OnClose = Back;
            show(wizard);
        };
        _ = list.LoadAsync();
        return list;
    }

    /// <summary>The new-tenant wizard, its plans loading.</summary>
    internal static PlatformWizardViewModel CreatePlatformWizard(IServiceProvider services)
    {
        var wizard = new PlatformWizardViewModel(services.GetRequiredService<IPlatformQueries>(),
            PlatformProvisioning(services), services.GetRequiredService<AuditActor>(),
            services.GetRequiredService<ILocalizationService>());
        _ = wizard.LoadAsync();
        return wizard;
    }

    /// <summary>
    /// Provisioning adds the first user of a new clinic and resets the admins of other clinics, which the
    /// scope's context refuses while a clinic is signed in; so it saves on a context of its own with no
    /// current clinic, as platform paths do.
    /// </summary>
    private static IPlatformProvisioning PlatformProvisioning(IServiceProvider services)
    {
        var db = new PelviTroDbContext(services.GetRequiredService<DbContextOptions<PelviTroDbContext>>(), new ClinicContext());
        var clock = services.GetRequiredService<TimeProvider>();
        return new EfPlatformProvisioning(db, clock, services.GetRequiredService<IPasswordHasher>(),
            new EfPlatformAudit(db, clock), services.GetRequiredService<AuditActor>());
    }

    /// <summary>A tenant's detail page; <paramref name="reloadConsole"/> refreshes the list after a change.</summary>
    internal static PlatformDetailViewModel CreatePlatformDetail(IServiceProvider services, Func<Task> reloadConsole) => new(
        services.GetRequiredService<IPlatformQueries>(), services.GetRequiredService<IPlatformService>(),
        services.GetRequiredService<IPlatformAudit>(), services.GetRequiredService<ILicenseService>(),
        PlatformProvisioning(services), services.GetRequiredService<AuditActor>(),
        services.GetRequiredService<ILocalizationService>(), reloadConsole);
}
