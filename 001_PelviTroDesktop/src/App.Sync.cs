using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;
using PelviTro.Infrastructure.Persistence;

namespace PelviTro.Desktop;

public partial class App
{
    /// <summary>The first-run setup wizard on the session's services.</summary>
    internal static SetupWizardViewModel CreateSetupWizard(IServiceProvider services) => new(
        services.GetRequiredService<ISetupService>(), services.GetRequiredService<ILicenseService>(),
        services.GetRequiredService<ILicenseState>(), services.GetRequiredService<IClinicSettingsService>(),
        services.GetRequiredService<ILocalizationService>(), services.GetRequiredService<TimeProvider>(),
        services.GetService<IFileOpenService>(), services.GetRequiredService<IRemoteJoinService>(),
        services.GetRequiredService<ClinicContext>());

    /// <summary>The auto-sync timer runs from start to exit (it syncs only a signed-in, connected clinic).</summary>
    private static void StartAutoSync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Cancelled on exit so that the auto-sync loop ends with the application.
        var stop = new CancellationTokenSource();
        // The handler is attached before the loop starts, so even an early exit cancels the token.
        desktop.Exit += (_, _) => stop.Cancel();
        var sync = DesktopServices.Provider.GetRequiredService<ClinicSync>();
        // Runs on the thread pool so it does not hold the UI thread. The task is discarded, so
        // nothing here observes how it ends.
        _ = Task.Run(() => sync.RunAutoSyncAsync(stop.Token));
    }
}
