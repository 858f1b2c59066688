using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.ViewModels;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop;

public partial class App
{
    /// <summary>The onboarding wizard, loaded with the clinic's settings; finishing calls <paramref name="onFinished"/>.</summary>
    internal static async Task<OnboardingViewModel> CreateOnboardingAsync(IServiceProvider services, Action onFinished)
    {
        var vm = new OnboardingViewModel(services.GetRequiredService<IClinicSettingsService>(),
            services.GetRequiredService<IUserManagementService>(), services.GetRequiredService<IUserQueries>(),
            services.GetRequiredService<IClinicStateStore>())
        {
            OnFinished = onFinished,
        };
        await vm.LoadAsync();
        return vm;
    }

    /// <summary>
    /// Until the clinic has finished onboarding, its owner or admin lands on the wizard instead of
    /// Home; finishing opens Home. The password gate goes first.
    /// </summary>
    private async Task OpenOnboardingIfDueAsync(ShellViewModel shell, AuthenticatedUser user)
    {
        if (shell.MustChangePassword || user.RoleKey is not ("owner" or "admin")) return;
        if ((await Services.GetRequiredService<IClinicStateStore>().GetAsync()).OnboardingComplete) return;
        shell.ActivePage = await CreateOnboardingAsync(Services, () => shell.Navigate(shell.Sections[0].Items[0]));
    }
}
