using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Infrastructure.Persistence;

namespace PelviTro.Desktop.Composition;

/// <summary>
/// Registrations of the runtime classes that setup and sign-in need (005 Persistence).
/// </summary>
public static partial class DesktopServices
{
    static partial void RegisterRuntime(IServiceCollection services)
    {
        services.AddSingleton<ReadOnlyModeState>();
        // The interface resolves to the same singleton as the concrete type, so both names share
        // one read-only state.
        services.AddSingleton<IReadOnlyModeState>(sp => sp.GetRequiredService<ReadOnlyModeState>());
        // The secret store and the protector both keep their files under the data directory.
        services.AddSingleton<ISecretStore>(_ => new FileSecretStore(AppPaths.DataDirectory));
        services.AddSingleton<ISecretProtector>(_ => new DataProtector(AppPaths.DataDirectory));
        services.AddScoped<IClinicSettingsService, EfClinicSettingsService>();
        services.AddScoped<IClinicStateStore, EfClinicStateStore>();
        services.AddScoped<IUserAuthenticator, EfUserAuthenticator>();
        services.AddScoped<IUserAccountService, EfUserAccountService>();
        // Built by a factory because the service also needs the files directory, which the
        // container cannot supply. Like the other scoped services, there is one per scope.
        services.AddScoped<ISetupService>(sp => new EfSetupService(sp.GetRequiredService<PelviTroDbContext>(),
            sp.GetRequiredService<IPasswordHasher>(), sp.GetRequiredService<ClinicContext>(), AppPaths.FilesDirectory));
    }
}
