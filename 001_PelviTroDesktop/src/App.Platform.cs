using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;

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

    /// <summary>The tenant list, loading; a row opens the tenant detail, whose back returns here.</summary>
    internal static PlatformTenantsViewModel CreatePlatformTenants(IServiceProvider services, Action<object> show)
    {
        var list = new PlatformTenantsViewModel(services.GetRequiredService<IPlatformQueries>(),
            services.GetRequiredService<ILocalizationService>());
        list.OnOpenTenant = id =>
        {
            var detail = CreatePlatformDetail(services, list.LoadAsync);
            detail.OnBack = () => show(list);
            _ = detail.OpenAsync(id);
            show(detail);
        };
        _ = list.LoadAsync();
        return list;
    }

    /// <summary>A tenant's detail page; <paramref name="reloadConsole"/> refreshes the list after a change.</summary>
    internal static PlatformDetailViewModel CreatePlatformDetail(IServiceProvider services, Func<Task> reloadConsole) => new(
        services.GetRequiredService<IPlatformQueries>(), services.GetRequiredService<IPlatformService>(),
        services.GetRequiredService<IPlatformAudit>(), services.GetRequiredService<ILicenseService>(),
        services.GetRequiredService<IPlatformProvisioning>(), services.GetRequiredService<AuditActor>(),
        services.GetRequiredService<ILocalizationService>(), reloadConsole);
}
