using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Infrastructure.Persistence;

namespace PelviTro.Desktop.Composition;

/// <summary>
/// Registrations of the issue 5 runtime classes (005 Persistence). Kept apart so the rest of the
/// composition root compiles before those classes are merged.
/// </summary>
public static partial class DesktopServices
{
    static partial void RegisterRuntime(IServiceCollection services)
    {
        services.AddSingleton<IReadOnlyModeState, ReadOnlyModeState>();
        services.AddSingleton<ISecretStore, FileSecretStore>();
        services.AddSingleton<ISecretProtector, DataProtector>();
        services.AddScoped<IClinicSettingsService, EfClinicSettingsService>();
        services.AddScoped<IClinicStateStore, EfClinicStateStore>();
        services.AddScoped<IUserAuthenticator, EfUserAuthenticator>();
        services.AddScoped<IUserAccountService, EfUserAccountService>();
        services.AddScoped<ISetupService, EfSetupService>();
    }
}
