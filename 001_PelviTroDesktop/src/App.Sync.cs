using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.DependencyInjection;
using PelviTro.Desktop.Composition;

namespace PelviTro.Desktop;

public partial class App
{
    /// <summary>The auto-sync timer runs from start to exit (it syncs only a signed-in, connected clinic).</summary>
    private static void StartAutoSync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var stop = new CancellationTokenSource();
        desktop.Exit += (_, _) => stop.Cancel();
        var sync = DesktopServices.Provider.GetRequiredService<ClinicSync>();
        _ = Task.Run(() => sync.RunAutoSyncAsync(stop.Token));
    }
}
