using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using Xunit;

namespace PelviTro.Tests.Screens;

/// <summary>Patients list and the add / edit form, created as App creates them.</summary>
public sealed class PatientsScreenTests : IDisposable
{
    private readonly TestDb _db = new();
    private readonly ServiceProvider _sp;
    private readonly IServiceScope _scope;
    private readonly AuthenticatedUser _user = new(Guid.NewGuid(), "drita", "Drita", "owner", Guid.NewGuid(), false);
    private object? _shown;

    public PatientsScreenTests()
    {
        var services = new ServiceCollection();
        DesktopServices.Register(services);
        services.AddSingleton(new DbContextOptionsBuilder<PelviTroDbContext>().UseSqlite($"Data Source={_db.Path}").Options);
        // A CSV header row and two patients, with phones written in different formats.
        services.AddSingleton<IFileOpenService>(new TestFiles("firstName,lastName,phone\nArta,Krasniqi,044 111 222\nBesa,Gashi,049-333\n"));
        _sp = services.BuildServiceProvider();
        // The current clinic is the signed-in user's clinic.
        _sp.GetRequiredService<ClinicContext>().CurrentClinicId = _user.ClinicId;
        _scope = _sp.CreateScope();
    }

    public void Dispose()
    {
        _scope.Dispose();
        _sp.Dispose();
        _db.Dispose();
    }

    private IPatientRepository Repo => _scope.ServiceProvider.GetRequiredService<IPatientRepository>();

    private async Task<PatientsViewModel> OpenList()
    {
        // Navigation is captured in _shown so tests can see which page the list opens or returns
        // to.
        var list = App.CreatePatients(_scope.ServiceProvider, _user, page => _shown = page);
        await list.LoadAsync();
        return list;
    }

    [Fact]
    public async Task List_imports_a_csv_searches_and_sorts()
    {
        await Repo.CreateAsync(new CreatePatientInput("Zana", "Berisha", "045 000", null, null, "Penicillin"));
        var list = await OpenList();
        Assert.Equal(1, list.Count);

        await list.ImportCsvCommand.ExecuteAsync(null);
        // Both format arguments are 2 for this two-row file.
        Assert.Equal(string.Format(LocalizationService.Instance["Patients.imported"], 2, 2), list.ImportStatus);
        Assert.Equal(3, list.Count);

        list.SortByCommand.Execute("name");
        Assert.Equal(["Arta Krasniqi", "Besa Gashi", "Zana Berisha"], list.Patients.Select(p => p.FullName));
        // A second click on the same column reverses the order and shows the down arrow.
        list.SortByCommand.Execute("name");
        Assert.Equal("Zana Berisha", list.Patients[0].FullName);
        Assert.Equal(" ▼", list.NameSortIndicator);

        // Search matches regardless of case. A new Query only applies after LoadAsync.
        list.Query = "gashi";
        await list.LoadAsync();
        Assert.Equal("Besa Gashi", Assert.Single(list.Patients).FullName);
        list.Query = "nobody";
        await list.LoadAsync();
        Assert.True(list.IsEmpty);
    }

    [Fact]
    public async Task Duplicate_scan_groups_phone_digits_and_merge_refuses_the_same_record_and_reports_a_merge()
    {
        // These two phones have the same digits, so the scan pairs them. The third patient has no
        // match.
        var keep = await Repo.CreateAsync(new CreatePatientInput("Arta", "Krasniqi", "044-111", null, null, null));
        await Repo.CreateAsync(new CreatePatientInput("Arta", "Krasniqi", "044111", null, null, null));
        await Repo.CreateAsync(new CreatePatientInput("Besa", "Gashi", "049 333", null, null, null));
        var list = await OpenList();

        await list.FindDuplicatesCommand.ExecuteAsync(null);
        Assert.True(list.IsDupesMode);
        // Only the duplicate pair is listed.
        Assert.Equal(2, list.Patients.Count);

        // Merging a record into itself is refused with Merge.same.
        list.MergeDuplicate = list.MergeKeep;
        await list.MergeSelectedCommand.ExecuteAsync(null);
        Assert.Equal(LocalizationService.Instance["Merge.same"], list.MergeStatus);

        list.MergeKeep = list.Patients.Single(p => p.Id == keep);
        list.MergeDuplicate = list.Patients.Single(p => p.Id != keep);
        await list.MergeSelectedCommand.ExecuteAsync(null);
        Assert.False(list.IsDupesMode);
        // The merge leaves 2 of the 3 records.
        Assert.Equal(2, await Repo.CountAsync());
        Assert.Equal(string.Format(LocalizationService.Instance["Merge.done"], "Arta Krasniqi", "Arta Krasniqi"), list.MergeStatus);
    }

    [Fact]
    public async Task New_patient_form_saves_household_company_and_guardian_then_returns_to_the_list()
    {
        var guardianId = await Repo.CreateAsync(new CreatePatientInput("Drita", "Hoxha", "044 9", null, null, null));
        var list = await OpenList();

        list.NewPatientCommand.Execute(null);
        var form = Assert.IsType<PatientEditViewModel>(_shown);
        await form.Ready;
        Assert.True(form.IsNew);
        form.FirstName = "Lira";
        form.LastName = "Hoxha";
        // The date is read as day/month/year, giving 5 March 2015 (checked below).
        form.BirthDate = "05/03/2015";
        form.AddrPostal = "10000";
        form.NewHouseholdName = "Hoxha";
        await form.CreateHouseholdCommand.ExecuteAsync(null);
        form.CompanySearch = "Telkos";
        // No existing company matches the search, so the form offers to create one.
        Assert.True(form.IsNewCompany);
        await form.CreateCompanyCommand.ExecuteAsync(null);
        form.GuardianSearch = "Drita";
        await form.SearchGuardianCommand.ExecuteAsync(null);
        Assert.Single(form.GuardianResults).PickCommand.Execute(null);
        await form.SaveCommand.ExecuteAsync(null);

        // Saving hands control back to the list through the callback. The list then shows the new
        // patient.
        Assert.Same(list, _shown);
        Assert.Equal(2, list.Count);
        var id = list.Patients.Single(p => p.FullName == "Lira Hoxha").Id;
        var saved = await Repo.GetForEditAsync(id);
        Assert.Equal(new DateOnly(2015, 3, 5), saved.BirthDate);
        Assert.Equal(guardianId, saved.GuardianPatientId);
        Assert.NotNull(saved.HouseholdId);
        Assert.NotNull(saved.BillToCompanyId);

        // Editing loads the record back; the patient is not offered as their own guardian.
        var edit = App.CreatePatientEdit(_scope.ServiceProvider, list, id, () => _shown = list);
        await edit.Ready;
        Assert.Equal(("Lira", "05/03/2015", "Drita Hoxha", "Hoxha", "Telkos", "10000"),
            (edit.FirstName, edit.BirthDate, edit.SelectedGuardianName, edit.SelectedHousehold!.Name, edit.SelectedCompanyName, edit.AddrPostal));
        edit.GuardianSearch = "Hoxha";
        await edit.SearchGuardianCommand.ExecuteAsync(null);
        // "Hoxha" matches both patients, but the patient being edited is left out, so only the
        // guardian is listed.
        Assert.Equal(guardianId, Assert.Single(edit.GuardianResults).Id);
    }
}
