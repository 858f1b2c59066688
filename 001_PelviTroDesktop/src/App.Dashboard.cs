using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;

namespace PelviTro.Desktop;

public partial class App
{
    /// <summary>The "dashboard" row's screen for the session's location, unloaded: the caller loads it.</summary>
    internal static DashboardViewModel CreateDashboard(IServiceProvider services) =>
        new(services.GetRequiredService<IDashboardQueries>(), services.GetRequiredService<ILocalizationService>(),
            services.GetRequiredService<TimeProvider>(), services.GetRequiredService<LocationContext>());
}
