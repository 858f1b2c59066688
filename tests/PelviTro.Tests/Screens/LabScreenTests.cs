using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using PelviTro.Tests.Desktop;
using Xunit;

namespace PelviTro.Tests.Screens;

public class LabScreenTests
{
    private static readonly AuthenticatedUser Owner = new(Guid.NewGuid(), "owner", "Owner", "owner", Guid.NewGuid(), false);

    [Fact]
    public async Task A_case_made_from_the_list_is_listed_and_Advance_moves_it_from_Draft_to_Sent()
    {
        using var t = new TestDb();
        var (root, services, _) = await BookingLabScreenTests.OpenAsync(t);
        using var _r = root;
        var loc = services.GetRequiredService<ILocalizationService>();
        // The navigation callback records whichever page the list asks to show.
        object? shown = null;

        var list = App.CreateLab(services, Owner, page => shown = page);
        list.NewCaseCommand.Execute(null);
        var form = Assert.IsType<LabCaseFormViewModel>(shown);
        await form.InitialLoad;
        form.PickPatientCommand.Execute(Assert.Single(form.Results));
        form.Work = "Kurorë zirkoni 21";
        await form.SaveCommand.ExecuteAsync(null);
        // After a save the form hands back to the list.
        Assert.Same(list, shown);

        var row = Assert.Single(list.Rows);
        Assert.Equal(("Dua Lipa", "Kurorë zirkoni 21", loc["Lab.status.0"]), (row.Patient, row.Description, row.StatusLabel));
        await list.AdvanceCommand.ExecuteAsync(row);
        // Advance updates the row in place. The reload below shows the change was stored.
        Assert.Equal(loc["Lab.status.1"], row.StatusLabel);
        await list.LoadAsync();
        Assert.Equal(loc["Lab.status.1"], Assert.Single(list.Rows).StatusLabel);

        await list.OpenScanCommand.ExecuteAsync(row);
        // A case without a scan leaves the list showing and sets its message.
        Assert.Equal((list, loc["Lab.noScan"]), (shown, list.Message));
    }

    [Fact]
    public async Task Advancing_a_cancelled_case_is_refused_with_the_services_reason()
    {
        using var t = new TestDb();
        var (root, services, _) = await BookingLabScreenTests.OpenAsync(t);
        using var _r = root;
        var loc = services.GetRequiredService<ILocalizationService>();
        var patient = (await services.GetRequiredService<IPatientRepository>().SearchAsync("lipa")).Single();
        var lab = services.GetRequiredService<ILabService>();
        // The case is cancelled before the list loads, so its row starts as Cancelled.
        await lab.CancelAsync((await lab.CreateAsync(patient.Id, "Urë 34-36")).Id);

        var list = App.CreateLab(services, Owner, _ => { });
        await list.LoadAsync();
        var row = Assert.Single(list.Rows);
        await list.AdvanceCommand.ExecuteAsync(row);
        // The error joins the screen's prefix to the service's message, which names the status.
        Assert.StartsWith(loc["Lab.actionFailed"] + ": ", list.Error);
        Assert.Contains("Cancelled", list.Error);
        // The refused step leaves the row at Cancelled.
        Assert.Equal(loc["Lab.status.5"], row.StatusLabel);
    }
}
