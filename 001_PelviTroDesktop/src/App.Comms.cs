using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;

namespace PelviTro.Desktop;

public partial class App
{
    /// <summary>The "recalls" row's screen, unloaded: the caller loads it.</summary>
    internal static RecallsViewModel CreateRecalls(IServiceProvider services) =>
        new(services.GetRequiredService<IRecallService>(), services.GetRequiredService<ILocalizationService>(),
            services.GetRequiredService<TimeProvider>(), services.GetRequiredService<LicenseStateHolder>().BlocksWrites);

    /// <summary>The "comms" row's screen, with the recalls screen as its Recalls tab, unloaded: the caller loads it.</summary>
    internal static CommsViewModel CreateComms(IServiceProvider services) =>
        new(services.GetRequiredService<ICommsQueries>(), services.GetRequiredService<IMessageTemplateService>(),
            services.GetRequiredService<IRecallService>(), CreateRecalls(services),
            services.GetRequiredService<ILocalizationService>(), services.GetRequiredService<TimeProvider>(),
            services.GetRequiredService<LicenseStateHolder>().BlocksWrites);
}
