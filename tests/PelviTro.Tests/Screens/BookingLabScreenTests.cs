using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;
using PelviTro.Desktop.Views;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using PelviTro.Tests.Desktop;
using Xunit;

namespace PelviTro.Tests.Screens;

public class BookingLabScreenTests
{
    /// <summary>
    /// One fixed day for every booking in this class, so GetDayAsync(Day) finds what the forms
    /// saved.
    /// </summary>
    private static readonly DateOnly Day = new(2030, 3, 4);

    /// <summary>The window scope's services on a real file, signed in to a clinic with one patient.</summary>
    internal static async Task<(ServiceProvider Root, IServiceProvider Services, Guid Patient)> OpenAsync(TestDb t, string? allergies = null)
    {
        var root = DesktopTestServices.On(t.Path);
        // A new clinic per call. It is set on the root before the scope, so the scope's services
        // use it.
        root.GetRequiredService<ClinicContext>().CurrentClinicId = Guid.NewGuid();
        var services = root.CreateScope().ServiceProvider;
        var patient = await services.GetRequiredService<IPatientRepository>()
            .CreateAsync(new CreatePatientInput("Dua", "Lipa", "044 111 222", null, null, allergies));
        // The caller owns Root and must dispose it. Services lives in a scope of it.
        return (root, services, patient);
    }

    private static BookAppointmentViewModel Booking(IServiceProvider services, Action reopen, string time, BookingPrefill? prefill = null)
    {
        var vm = App.CreateBooking(services, reopen, prefill);
        // The form takes the date as text in yyyy-MM-dd form.
        vm.Date = Day.ToString("yyyy-MM-dd");
        vm.Time = time;
        return vm;
    }

    [Fact]
    public async Task Booking_form_stores_the_appointment_and_a_booked_slot_is_no_longer_free_or_booked_twice_silently()
    {
        using var t = new TestDb();
        var (root, services, patient) = await OpenAsync(t);
        using var _r = root;
        // Counts calls of the reopen callback, which the form makes only after a save goes
        // through.
        var reopened = 0;

        var vm = Booking(services, () => reopened++, "09:00");
        vm.PatientQuery = "lipa";
        vm.PickPatientCommand.Execute(Assert.Single(vm.Results));
        Assert.Contains("09:00", vm.FreeSlots);
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.Equal(1, reopened);
        var booked = Assert.Single(await services.GetRequiredService<IAppointmentRepository>().GetDayAsync(Day));
        Assert.Equal("Dua Lipa", booked.PatientName);

        var next = Booking(services, () => reopened++, "09:15", new BookingPrefill(patient));
        Assert.Equal("Dua Lipa", next.SelectedName);
        // 09:15 still falls inside the first booking, while 09:30 is free.
        Assert.DoesNotContain("09:00", next.FreeSlots);
        Assert.DoesNotContain("09:15", next.FreeSlots);
        Assert.Contains("09:30", next.FreeSlots);
        // A clash is shown first; the second save books over it.
        await next.SaveCommand.ExecuteAsync(null);
        // The first save only raises the clash warning, so reopen has not run yet.
        Assert.Equal(1, reopened);
        Assert.True(next.HasConflictWarning);
        await next.SaveCommand.ExecuteAsync(null);
        Assert.Equal(2, reopened);
        Assert.Equal(2, (await services.GetRequiredService<IAppointmentRepository>().GetDayAsync(Day)).Count);
    }

    [Fact]
    public async Task Booking_form_registers_a_new_patient_after_one_warning_about_a_similar_one()
    {
        using var t = new TestDb();
        var (root, services, existing) = await OpenAsync(t);
        using var _r = root;
        var reopened = 0;

        // A prefill whose patient doesn't resolve falls back to registering its name and phone.
        var vm = Booking(services, () => reopened++, "10:00", new BookingPrefill(Guid.NewGuid(), "Dua Maria Lipa", "044 111 222"));
        Assert.True(vm.IsNewPatient);
        // The name is split at the first space: "Dua Maria Lipa" becomes "Dua" and "Maria Lipa".
        Assert.Equal(("Dua", "Maria Lipa"), (vm.NewFirstName, vm.NewLastName));
        await vm.SaveCommand.ExecuteAsync(null);
        // The same phone as the existing patient yields one duplicate match and no save. The
        // second save registers anyway, leaving two "lipa" patients.
        Assert.Equal(existing, Assert.Single(vm.DuplicateMatches).Id);
        Assert.Equal(0, reopened);
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.Equal(1, reopened);

        var booked = Assert.Single(await services.GetRequiredService<IAppointmentRepository>().GetDayAsync(Day));
        Assert.Equal("Dua Maria Lipa", booked.PatientName);
        Assert.Equal(2, (await services.GetRequiredService<IPatientRepository>().SearchAsync("lipa")).Count);
    }

    [Fact]
    public async Task The_shells_next_fresh_booking_form_starts_with_no_procedure()
    {
        using var t = new TestDb();
        var (root, services, _) = await OpenAsync(t);
        using var _r = root;
        await services.GetRequiredService<IServiceCatalogService>().AddAsync("Nxjerrje", "EX", 25m, durationMinutes: 90);
        var user = new AuthenticatedUser(Guid.NewGuid(), "owner", "Owner", "owner", Guid.NewGuid(), false);

        HeadlessUi.Run(() =>
        {
            var shell = new ShellViewModel(user, services.GetRequiredService<ILocalizationService>(), null!, new LocationContext(),
                item => App.CreateBooking(services, () => item.SelectCommand.Execute(null)));
            var window = new CompactShellWindow { DataContext = shell };
            window.Show();
            var first = Assert.IsType<BookAppointmentViewModel>(shell.ActivePage);
            first.SelectedProcedure = first.ProcedureOptions.Single(o => o.Name == "Nxjerrje");
            // Runs queued UI work so the selection has taken effect before Cancel.
            Dispatcher.UIThread.RunJobs();
            first.CancelCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();

            var next = Assert.IsType<BookAppointmentViewModel>(shell.ActivePage);
            // The duration is compared with a newly made form rather than a number, so it holds
            // whatever the default is, and not the 90 minutes of the earlier procedure.
            Assert.Equal((null, "", App.CreateBooking(services, () => { }).Duration), (next.SelectedProcedure?.Id, next.Reason, next.Duration));
            window.Close();
        });
    }

    [Fact]
    public async Task Lab_case_form_saves_the_case_with_its_cost_and_is_closed_while_the_licence_blocks_writes()
    {
        using var t = new TestDb();
        var (root, services, patient) = await OpenAsync(t);
        using var _r = root;
        var reopened = 0;

        var vm = App.CreateLabCaseForm(services, () => reopened++);
        await vm.InitialLoad;
        vm.PickPatientCommand.Execute(Assert.Single(vm.Results));
        // The surrounding spaces are trimmed in the stored description.
        vm.Work = " Kurorë zirkoni 21 ";
        vm.VendorName = "Lab Dental";
        vm.CostText = "120.50";
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.Equal(1, reopened);
        var stored = Assert.Single(services.GetRequiredService<PelviTroDbContext>().LabCases.AsNoTracking());
        Assert.Equal((patient, "Kurorë zirkoni 21", "Lab Dental", 120.50m), (stored.PatientId, stored.Description, stored.Vendor, stored.Cost));

        // An expired licence still lets the form load and pick a patient, but saving is refused.
        services.GetRequiredService<LicenseStateHolder>().Set(new LicenseSnapshot(LicenseStatus.Expired, null, null, null));
        var closed = App.CreateLabCaseForm(services, () => reopened++);
        await closed.InitialLoad;
        closed.PickPatientCommand.Execute(closed.Results[0]);
        closed.Work = "Urë";
        Assert.False(closed.SaveCommand.CanExecute(null));
    }
}
