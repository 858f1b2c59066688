using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop;

public partial class App
{
    /// <summary>
    /// The "prescriptions" row: the recent prescriptions, loading. "+ New prescription" opens the form
    /// with the patient picker, a row opens the prescription; both return here.
    /// </summary>
    /// <param name="show">Puts a sub-screen into the shell's page host.</param>
    internal static PrescriptionsViewModel CreatePrescriptions(IServiceProvider services, AuthenticatedUser user, Action<object> show)
    {
        var list = new PrescriptionsViewModel(services.GetRequiredService<IPrescriptionQueries>(),
            services.GetRequiredService<ILocalizationService>(), CanPrescribe(services, user));
        list.OnNew = () => show(CreatePrescriptionForm(services, user, null,
            () => { _ = list.LoadAsync(); show(list); }, () => show(list)));
        list.OnOpen = id => show(CreatePrescriptionView(services, id, () => show(list)));
        _ = list.LoadAsync();
        return list;
    }

    /// <summary>
    /// The new-prescription form, by the signed-in user, dated today; for <paramref name="patientId"/>
    /// when given, else with the patient picker.
    /// </summary>
    internal static PrescriptionFormViewModel CreatePrescriptionForm(IServiceProvider services, AuthenticatedUser user,
        Guid? patientId, Action saved, Action cancel) => new(
            services.GetRequiredService<IPrescriptionService>(), services.GetRequiredService<IPatientRepository>(),
            services.GetRequiredService<ILocalizationService>(), user.DisplayName,
            DateOnly.FromDateTime(services.GetRequiredService<TimeProvider>().GetLocalNow().DateTime), patientId,
            services.GetRequiredService<LicenseStateHolder>().BlocksWrites)
        {
            OnSaved = saved,
            OnCancel = cancel,
        };

    /// <summary>A prescription, read-only and loading; Back calls <paramref name="back"/>.</summary>
    internal static PrescriptionViewModel CreatePrescriptionView(IServiceProvider services, Guid id, Action back)
    {
        var vm = new PrescriptionViewModel(services.GetRequiredService<IPrescriptionQueries>(),
            services.GetRequiredService<IFileSaveService>(), services.GetRequiredService<IClinicSettingsService>(),
            services.GetRequiredService<ILocalizationService>()) { OnBack = back };
        _ = vm.LoadAsync(id);
        return vm;
    }

    /// <summary>
    /// The profile's prescriptions: "Prescription" (for a user who may prescribe) opens the form, whose
    /// save calls <paramref name="reopen"/>; a row's "View" opens the prescription. Both return to the profile.
    /// </summary>
    private static void OfferPrescriptions(IServiceProvider services, AuthenticatedUser user, PatientProfileViewModel profile,
        Guid patientId, Action reopen, Action<object> show)
    {
        profile.CanPrescribe = CanPrescribe(services, user);
        profile.OnWritePrescription = () => show(CreatePrescriptionForm(services, user, patientId, reopen, () => show(profile)));
        profile.OnViewPrescription = id => show(CreatePrescriptionView(services, id, () => show(profile)));
    }

    /// <summary>The completed visit's "Prescription" (for a user who may prescribe) opens the form, which returns to the visit.</summary>
    private static VisitViewModel OfferPrescription(IServiceProvider services, AuthenticatedUser user, VisitViewModel visit, Action<object> show)
    {
        if (CanPrescribe(services, user))
            visit.OnWritePrescription = patientId =>
                show(CreatePrescriptionForm(services, user, patientId, () => show(visit), () => show(visit)));
        return visit;
    }

    private static bool CanPrescribe(IServiceProvider services, AuthenticatedUser user)
    {
        var (policy, subject, scope) = SessionAccess(services, user);
        return policy.Can(subject, "prescription.write", scope);
    }
}
