using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;

namespace PelviTro.Desktop;

public partial class App
{
    /// <summary>
    /// The booking form, opened from the day board. Saving or cancelling calls <paramref name="reopen"/>,
    /// which returns to the board.
    /// </summary>
    internal static BookAppointmentViewModel CreateBooking(IServiceProvider services, Action reopen, BookingPrefill? prefill = null)
    {
        var vm = new BookAppointmentViewModel(
            services.GetRequiredService<IAppointmentRepository>(),
            services.GetRequiredService<IPatientRepository>(),
            services.GetRequiredService<ILocalizationService>(),
            services.GetRequiredService<IClinicSettingsService>(),
            prefill,
            services.GetRequiredService<LicenseStateHolder>(),
            services.GetRequiredService<LocationContext>(),
            services.GetRequiredService<IUserQueries>(),
            services.GetRequiredService<IServiceCatalogQueries>());
        vm.OnSaved = reopen;
        vm.OnCancel = reopen;
        return vm;
    }

    /// <summary>
    /// The new lab case form, opened from the lab case list.
    /// Saving or cancelling calls <paramref name="reopen"/>, which returns to the list.
    /// </summary>
    internal static LabCaseFormViewModel CreateLabCaseForm(IServiceProvider services, Action reopen)
    {
        var vm = new LabCaseFormViewModel(
            services.GetRequiredService<ILabService>(),
            services.GetRequiredService<IPatientRepository>(),
            services.GetRequiredService<ILocalizationService>(),
            null,
            services.GetRequiredService<LicenseStateHolder>().BlocksWrites);
        vm.OnSaved = reopen;
        vm.OnCancel = reopen;
        return vm;
    }
}
