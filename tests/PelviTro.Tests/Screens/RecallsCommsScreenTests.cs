using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop;
using PelviTro.Desktop.Localization;
using PelviTro.Domain.Recalls;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using PelviTro.Stubs.ProviderStandIn;
using PelviTro.Tests.Messaging;
using PelviTro.Tests.Desktop;
using Xunit;

namespace PelviTro.Tests.Screens;

/// <summary>
/// The recalls and comms screens as App creates them, on a clinic set up with demo data; alone, as the
/// provider addresses are process-wide.
/// </summary>
[CollectionDefinition(nameof(RecallsCommsScreenTests), DisableParallelization = true)]
[Collection(nameof(RecallsCommsScreenTests))]
public sealed class RecallsCommsScreenTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own database file and its
    /// own set-up clinic.
    /// </summary>
    private readonly TestDb _db = new();
    private readonly ServiceProvider _sp;

    public RecallsCommsScreenTests()
    {
        // The constructor cannot await, so setup is blocked on synchronously.
        _sp = DesktopTestServices.On(_db.Path);
        using var scope = _sp.CreateScope();
        scope.ServiceProvider.GetRequiredService<ISetupService>().CompleteAsync(new SetupRequest(Guid.Empty, "Klinika", "Klinika SHPK",
            "Adresa", "", "EUR", "Owner", "owner", "owner-pass-1", true)).GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        // The provider is disposed before the database file, so its contexts let go of the file
        // first.
        _sp.Dispose();
        _db.Dispose();
    }

    private static ILocalizationService Loc => LocalizationService.Instance;

    [Fact]
    public async Task Recalls_generate_the_due_ones_and_send_their_reminders_to_the_provider()
    {
        await using var standIn = await ProviderStandInServer.StartAsync();
        using var _addresses = new MessagingTests.StandInAddresses(standIn.BaseAddress);
        using var scope = _sp.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IClinicSettingsService>().SaveCommsProviderAsync(new CommsProviderData(false, "", 587, true,
            "", "", "", SmsEnabled: true, TwilioAccountSid: ProviderStandInServer.DefaultTwilioAccountSid,
            TwilioAuthToken: ProviderStandInServer.DefaultTwilioAuthToken, TwilioFromNumber: "+15005550006"));
        var db = scope.ServiceProvider.GetRequiredService<PelviTroDbContext>();
        var vm = App.CreateRecalls(scope.ServiceProvider);
        await vm.LoadAsync();
        // The reminded recall met by a later visit no longer shows as due.
        Assert.Equal(Loc["Recalls.today"], Assert.Single(vm.Rows).OverdueDisplay);

        // The demo data already holds recalls, so the generated count is the difference in rows.
        var before = db.PatientRecalls.Count();
        await vm.GenerateCommand.ExecuteAsync(null);
        var generated = db.PatientRecalls.Count() - before;
        Assert.True(generated > 0);
        // The message carries that same count.
        Assert.Equal(string.Format(Loc["Recalls.generated"], generated), vm.Message);
        // Every pending recall shows but the demo's one due in four weeks.
        Assert.Equal(db.PatientRecalls.Count(r => r.Status == RecallStatus.Due || r.Status == RecallStatus.Reminded) - 1, vm.Rows.Count);

        await vm.RemindCommand.ExecuteAsync(null);
        // Only SMS accepted with status 201 count as sent. The screen's message must carry exactly
        // that number.
        var sms = standIn.Received.Where(r => r.Provider == "twilio" && r.Status == 201).ToList();
        Assert.NotEmpty(sms);
        Assert.Equal(string.Format(Loc["Recalls.reminded"], sms.Count), vm.Message);
        // The reminded patients' later bookings count once reconciled (the demo seeds two worked recalls).
        var worked = db.PatientRecalls.Count(r => r.Status == RecallStatus.Booked || r.Status == RecallStatus.Converted);
        // More than the demo's two worked recalls proves the reminders were reconciled against
        // later bookings.
        Assert.True(worked > 2);
        // The detail is worked recalls over every recall that has left Due.
        Assert.Equal(string.Format(Loc["Recalls.conversionDetail"], worked, db.PatientRecalls.Count(r => r.Status != RecallStatus.Due)), vm.ConversionDetail);
    }

    [Fact]
    public async Task A_template_is_created_edited_and_deleted_on_the_comms_screen()
    {
        using var scope = _sp.CreateScope();
        var vm = App.CreateComms(scope.ServiceProvider);
        await vm.LoadAsync();
        // The demo data may already hold templates. Deleting the new one must return to this
        // count.
        var count = vm.Templates.Count;

        vm.NewTemplateCommand.Execute(null);
        await vm.SaveTemplateCommand.ExecuteAsync(null);
        Assert.Equal(Loc["Comms.tpl.errKey"], vm.TemplateError);
        // Saving without a key is refused first. This key then collides with an existing template,
        // so the body is not checked yet.
        vm.TemplateKey = "Recall-6M";
        vm.TemplateBody = "Hi {emri}";
        await vm.SaveTemplateCommand.ExecuteAsync(null);
        Assert.Equal(Loc["Comms.tpl.errDup"], vm.TemplateError);
        // Keys are stored trimmed and lower-cased: " Follow-Up " becomes "follow-up".
        vm.TemplateKey = " Follow-Up ";
        // The option at index 2 is displayed as the text under "Comms.channel.2".
        vm.TemplateChannel = vm.ChannelOptions[2];
        await vm.SaveTemplateCommand.ExecuteAsync(null);
        Assert.False(vm.IsTemplateFormOpen);
        var row = vm.Templates.Single(t => t.Key == "follow-up");
        Assert.Equal((Loc["Comms.channel.2"], "Hi {emri}"), (row.ChannelDisplay, row.Body));

        vm.EditTemplateCommand.Execute(row);
        Assert.Equal(Loc["Comms.tpl.editTitle"], vm.TemplateFormTitle);
        // An edit with an empty body is refused with its own error.
        vm.TemplateBody = "";
        await vm.SaveTemplateCommand.ExecuteAsync(null);
        Assert.Equal(Loc["Comms.tpl.errBody"], vm.TemplateError);
        vm.TemplateBody = "Hello {emri}";
        await vm.SaveTemplateCommand.ExecuteAsync(null);
        row = vm.Templates.Single(t => t.Key == "follow-up");
        Assert.Equal("Hello {emri}", row.Body);

        await vm.DeleteTemplateCommand.ExecuteAsync(row);
        Assert.Equal(count, vm.Templates.Count);
        Assert.DoesNotContain(await scope.ServiceProvider.GetRequiredService<IMessageTemplateService>().ListAsync(), t => t.Key == "follow-up");
    }

    [Fact]
    public async Task The_recalls_audience_sends_its_reminders_and_the_others_have_no_recipient_list()
    {
        using var scope = _sp.CreateScope();
        var vm = App.CreateComms(scope.ServiceProvider);
        await vm.LoadAsync();
        // The first audience is the recalls one, and its size follows the Recalls tab's row count.
        Assert.Equal($"{vm.Recalls.Rows.Count} {Loc["Comms.patients"]}", vm.Audiences[0].SizeDisplay);

        // Only "recalls" has a recipient list. Other audiences return an error and queue nothing.
        await vm.CreateCampaignCommand.ExecuteAsync("birthday");
        Assert.Equal(Loc["Comms.segmentSoon"], vm.Error);
        await vm.CreateCampaignCommand.ExecuteAsync("recalls");
        // One campaign is queued for the recalls audience.
        Assert.Equal(string.Format(Loc["Comms.queued"], 1), vm.Message);
        // The Recalls tab's Generate due reloads the audiences.
        await vm.Recalls.GenerateCommand.ExecuteAsync(null);
        Assert.Equal($"{vm.Recalls.Rows.Count} {Loc["Comms.patients"]}", vm.Audiences[0].SizeDisplay);
    }
}
