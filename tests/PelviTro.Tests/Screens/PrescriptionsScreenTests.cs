using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop;
using PelviTro.Desktop.ViewModels;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using PelviTro.Tests.Desktop;
using Xunit;

namespace PelviTro.Tests.Screens;

public class PrescriptionsScreenTests
{
    /// <summary>
    /// One signed-in owner serves both tests. The Guid passed after the display name is a fresh
    /// random one, not tied to the set-up clinic.
    /// </summary>
    private static readonly AuthenticatedUser Owner = new(Guid.NewGuid(), "owner", "Drita Owner", "owner", Guid.NewGuid(), false);

    [Fact]
    public async Task The_profiles_form_shows_the_allergy_conflict_saves_it_only_with_a_reason_and_the_profile_lists_it()
    {
        using var t = new TestDb();
        var (root, services, patient) = await BookingLabScreenTests.OpenAsync(t, "Amoxicillin");
        using var _r = root;
        object? shown = null;
        // Navigation arrives through the callback, so `shown` always holds the page last navigated
        // to.
        App.CreatePatients(services, Owner, page => shown = page).OnOpenPatient!(patient);
        var profile = Assert.IsType<PatientProfileViewModel>(shown);
        Assert.True(profile.CanPrescribe);

        profile.WritePrescriptionCommand.Execute(null);
        var form = Assert.IsType<PrescriptionFormViewModel>(shown);
        await form.InitialLoad;
        Assert.Equal(("Dua Lipa", "Drita Owner"), (form.SelectedName, form.Prescriber));
        form.Items[0].Drug = "Amoxicillin 500 mg";
        form.Items[0].Quantity = "21";
        Assert.Contains("Amoxicillin 500 mg", form.AllergyWarning);
        Assert.True(form.NeedsReason);
        // Saving with a conflict and no reason must fail and leave the form on screen. No profile
        // is shown in its place.
        await form.SaveCommand.ExecuteAsync(null);
        Assert.True(form.SaveFailed);
        Assert.Same(form, shown);

        // With a reason the save goes through and navigation returns to the patient's profile.
        form.OverrideReason = "No alternative tolerated";
        await form.SaveCommand.ExecuteAsync(null);
        var reopened = Assert.IsType<PatientProfileViewModel>(shown);
        // The reopened profile loads its prescriptions asynchronously, so the test polls.
        await PatientProfileScreenTests.Until(() => reopened.HasPrescriptions);
        var row = Assert.Single(reopened.Prescriptions);
        Assert.True(row.HadAllergyOverride);
        var stored = await services.GetRequiredService<IPrescriptionQueries>().GetAsync(row.Id);
        // The reason, the drug and the quantity text "21" must all come back from storage as
        // typed.
        Assert.Equal(("No alternative tolerated", "Amoxicillin 500 mg", 21), (stored!.AllergyOverrideReason, stored.Lines[0].DrugName, stored.Lines[0].Quantity));
    }

    [Fact]
    public async Task The_lists_row_opens_the_prescription_and_back_returns_to_the_list()
    {
        using var t = new TestDb();
        var (root, services, patient) = await BookingLabScreenTests.OpenAsync(t, "Amoxicillin");
        using var _r = root;
        // This is created through the service, not the form, so the list opens on exactly one row.
        await services.GetRequiredService<IPrescriptionService>().CreateAsync(new CreatePrescriptionInput(patient, "Dr. Arben",
            new DateOnly(2030, 3, 4), "Pulpitis", null, null, [new PrescriptionLine("Ibuprofen", "400 mg", null, null, 10, null)]));
        object? shown = null;

        var list = App.CreatePrescriptions(services, Owner, page => shown = page);
        // The list fills in the background, so the test waits for the row.
        await PatientProfileScreenTests.Until(() => list.Rows.Count == 1);
        list.OpenCommand.Execute(list.Rows[0]);
        var view = Assert.IsType<PrescriptionViewModel>(shown);
        await PatientProfileScreenTests.Until(() => view.HasDetail);
        Assert.Equal(("Pulpitis", "Ibuprofen"), (view.Detail!.Diagnosis, view.Detail.Lines.Single().DrugName));
        view.BackCommand.Execute(null);
        // Back returns to the same list instance, not to a new one.
        Assert.Same(list, shown);
    }
}
