using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Composition;
using PelviTro.Domain.Comms;
using PelviTro.Domain.Patients;
using PelviTro.Domain.Tenancy;
using PelviTro.Infrastructure.Messaging;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using PelviTro.Stubs.ProviderStandIn;
using Xunit;

namespace PelviTro.Tests.Messaging;

public class MessagingTests
{
    private const string Phone = "+355691234567";

    /// <summary>
    /// Each database gets its own fresh clinic id, set before the context is opened.
    /// </summary>
    private static PelviTroDbContext OpenClinic(TestDb t)
    {
        t.Clinic.CurrentClinicId = Guid.NewGuid();
        return t.Open();
    }

    /// <summary>The clinic's provider settings, one patient and one template keyed "note".</summary>
    private static Patient Seed(PelviTroDbContext db, ClinicSettings settings, MessageChannel channel, string body)
    {
        var patient = new Patient { Code = "P-001", FirstName = "Ana", LastName = "Hoxha", Phone = Phone, Email = "ana@example.com" };
        db.ClinicSettings.Add(settings);
        db.Patients.Add(patient);
        db.MessageTemplates.Add(new MessageTemplate { Key = "note", Channel = channel, Body = body });
        db.SaveChanges();
        return patient;
    }

    /// <summary>
    /// Real senders over real transports. The router reads the provider config at send time, as the
    /// router test shows after it changes settings.
    /// </summary>
    private static ChannelRouterMessageSender Router(ICommsProviderConfig config) => new(
        new SmtpMessageSender(config, new SystemNetSmtpTransport()),
        new TwilioSmsSender(config, new HttpMessageTransport()),
        new WhatsAppCloudSender(config, new HttpMessageTransport()),
        new RecordOnlyMessageSender(), config);

    /// <summary>
    /// Fills the {emri} placeholder in template bodies.
    /// </summary>
    private static readonly Dictionary<string, string> Tokens = new() { ["emri"] = "Ana" };

    [Fact]
    public async Task Templated_email_reaches_the_SMTP_server_and_is_logged_as_sent()
    {
        using var smtp = SmtpSink.Start();
        using var t = new TestDb();
        using var db = OpenClinic(t);
        var patient = Seed(db, new ClinicSettings
        {
            SmtpEnabled = true, SmtpHost = "127.0.0.1", SmtpPort = smtp.Port, SmtpUseTls = false, SmtpFrom = "clinic@example.com",
        }, MessageChannel.Email, "Hello {emri}, how are you after the visit?");

        // The template is keyed "note", yet "Note" finds it.
        var result = await new EfCommsService(db, Router(new EfCommsProviderConfig(db))).SendAsync(patient.Id, "Note", Tokens);

        Assert.True(result.Sent, result.Reason);
        var mail = smtp.WaitForMessage();
        // The Mailbox handler records the envelope recipient as an X-RcptTo header.
        Assert.Contains("X-RcptTo: ana@example.com", mail);
        Assert.Contains("Hello Ana, how are you after the visit?", mail);
        var logged = db.SentMessages.Single();
        // The logged row's id is the id the send returned.
        Assert.Equal((MessageStatus.Sent, MessageChannel.Email, result.SentMessageId), (logged.Status, logged.Channel, (Guid?)logged.Id));
        Assert.StartsWith("smtp-", logged.ProviderMessageId);
    }

    /// <summary>
    /// The program's composition root on a clinic with demo data made through ISetupService, in one
    /// window session's scope, with its own secret store.
    /// </summary>
    private sealed class DemoClinic : IDisposable
    {
        private readonly TestDb _db = new();
        /// <summary>
        /// Secrets go to a temporary directory that Dispose removes.
        /// </summary>
        private readonly DirectoryInfo _secrets = Directory.CreateTempSubdirectory("pelvitro-msg-");
        private readonly ServiceProvider _root;
        private readonly IServiceScope _scope;

        public DemoClinic()
        {
            var services = new ServiceCollection();
            DesktopServices.Register(services);
            services.AddSingleton(new DbContextOptionsBuilder<PelviTroDbContext>().UseSqlite($"Data Source={_db.Path}").Options);
            // Registered after Register, so this store wins when the service is resolved.
            services.AddSingleton<ISecretStore>(new FileSecretStore(_secrets.FullName));
            _root = services.BuildServiceProvider();
            _scope = _root.CreateScope();
            // A constructor cannot await, so setup blocks until it completes.
            Get<ISetupService>().CompleteAsync(new SetupRequest(Guid.Empty, "Klinika", "Klinika SHPK", "Adresa", "", "EUR",
                "Owner", "owner", "owner-pass-1", true)).GetAwaiter().GetResult();
        }

        public T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

        /// <summary>
        /// Scope before root and root before the database, so no service still holds the file when
        /// it is deleted.
        /// </summary>
        public void Dispose()
        {
            _scope.Dispose();
            _root.Dispose();
            _db.Dispose();
            _secrets.Delete(true);
        }
    }

    [Fact]
    public async Task Recall_reminders_and_templates_reach_the_stand_in_with_the_settings_saved_as_the_settings_screen_saves_them()
    {
        await using var s = await ProviderStandInServer.StartAsync();
        // The base addresses must be set before the clinic's services are built. Disposing
        // restores the earlier values.
        using var _addresses = new StandInAddresses(s.BaseAddress);
        using var clinic = new DemoClinic();
        var settings = clinic.Get<IClinicSettingsService>();
        // The saved clinic phone must end every recall SMS.
        await settings.SaveAsync((await settings.GetAsync()) with { Phone = "+383 44 123 456" });
        // The screen turns one channel on at a time.
        await settings.SaveCommsProviderAsync(new CommsProviderData(false, "", 587, true, "", "", "", SmsEnabled: true,
            TwilioAccountSid: ProviderStandInServer.DefaultTwilioAccountSid, TwilioAuthToken: ProviderStandInServer.DefaultTwilioAuthToken,
            TwilioFromNumber: "+15005550006"));
        // Only SMS is on here, so every reminder goes by SMS.
        var reminded = await clinic.Get<IRecallService>().SendRemindersAsync(DateOnly.FromDateTime(DateTime.UtcNow));
        // Saving WhatsApp alone turns SMS off, so the birthday message can only go by WhatsApp.
        await settings.SaveCommsProviderAsync(new CommsProviderData(false, "", 587, true, "", "", "", WhatsAppEnabled: true,
            WhatsAppPhoneNumberId: "106540352242922", WhatsAppAccessToken: ProviderStandInServer.DefaultWhatsAppAccessToken));
        // The first demo patient with a phone number.
        var patient = clinic.Get<PelviTroDbContext>().Patients.First(p => p.Phone != "");
        var birthday = await clinic.Get<ICommsService>().SendAsync(patient.Id, "birthday", Tokens);

        Assert.True(reminded > 0);
        Assert.True(birthday.Sent, birthday.Reason);
        var sms = s.Received.Where(r => r.Provider == "twilio").ToList();
        Assert.Equal(reminded, sms.Count);
        // Each SMS was accepted with status 201 and sent from the configured number.
        Assert.All(sms, r => Assert.Equal((201, "+15005550006"), (r.Status, r.From)));
        Assert.All(sms, r => Assert.EndsWith("Rezervoni kontrollin: +383 44 123 456.", r.Body));
        var wa = Assert.Single(s.Received, r => r.Provider == "whatsapp");
        Assert.Equal((200, patient.Phone, "Gëzuar ditëlindjen Ana! Ju urojmë shëndet dhe buzëqeshje të bukura nga ekipi i PelviTro."),
            (wa.Status, wa.To, wa.Body));
    }

    [Fact]
    public async Task A_bad_credential_is_a_rejected_send_logged_as_failed()
    {
        await using var s = await ProviderStandInServer.StartAsync();
        using var t = new TestDb();
        using var db = OpenClinic(t);
        var patient = Seed(db, new ClinicSettings
        {
            SmsEnabled = true, TwilioAccountSid = ProviderStandInServer.DefaultTwilioAccountSid,
            TwilioAuthToken = "wrong-token", TwilioFromNumber = "+15005550006",
        }, MessageChannel.Sms, "Hello {emri}");

        var result = await new EfCommsService(db, Router(new EfCommsProviderConfig(db, twilioBaseUrl: s.BaseAddress.ToString())))
            .SendAsync(patient.Id, "note", Tokens);

        // The reason reads "provider:status".
        Assert.Equal((false, "twilio:401"), (result.Sent, result.Reason));
        var logged = db.SentMessages.Single();
        // A failed send still logs the rendered body.
        Assert.Equal((MessageStatus.Failed, "twilio:401", "Hello Ana"), (logged.Status, logged.FailureReason, logged.Body));
    }

    [Fact]
    public async Task A_delivery_receipt_updates_the_message_it_names_and_an_unknown_id_is_tolerated()
    {
        using var t = new TestDb();
        using var db = OpenClinic(t);
        // The receipt finds the message by this provider id.
        db.SentMessages.Add(new SentMessage { PatientId = Guid.NewGuid(), Body = "hi", Status = MessageStatus.Queued, ProviderMessageId = "SM1" });
        db.SaveChanges();
        var receipts = new EfCommsDeliveryService(db);

        Assert.True(await receipts.ApplyReceiptAsync("SM1", MessageStatus.Delivered, null));
        // An unknown id returns false without throwing.
        Assert.False(await receipts.ApplyReceiptAsync("SM-unknown", MessageStatus.Failed, "gone"));
        var message = db.SentMessages.Single();
        Assert.Equal(MessageStatus.Delivered, message.Status);
        Assert.NotNull(message.DeliveredAt);
    }

    /// <summary>
    /// Returns its tag as the provider id, so the result shows which sender ran.
    /// </summary>
    private sealed class Tagged(string tag) : IMessageSender
    {
        public Task<MessageSendResult> SendAsync(MessageChannel channel, string recipient, string body, CancellationToken ct = default)
            => Task.FromResult(MessageSendResult.Ok(tag, MessageStatus.Sent));
    }

    [Fact]
    public async Task Router_picks_the_sender_by_channel_and_falls_back_when_a_channel_is_not_configured()
    {
        using var t = new TestDb();
        // Only SMS is configured at first.
        var settings = new ClinicSettings { SmsEnabled = true, TwilioAccountSid = "AC1", TwilioAuthToken = "x", TwilioFromNumber = "+1" };
        using var db = OpenClinic(t);
        Seed(db, settings, MessageChannel.Sms, "unused");
        var config = new EfCommsProviderConfig(db);
        var router = new ChannelRouterMessageSender(new Tagged("email"), new Tagged("sms"), new Tagged("whatsapp"), new RecordOnlyMessageSender(), config);
        async Task<string?> Via(MessageChannel c) => (await router.SendAsync(c, Phone, "hi")).ProviderMessageId;

        Assert.Equal("sms", await Via(MessageChannel.Sms));
        // Unconfigured channels fall back to the record-only sender, whose ids start with
        // "local-".
        Assert.StartsWith("local-", await Via(MessageChannel.Email));
        Assert.StartsWith("local-", await Via(MessageChannel.WhatsApp));

        settings.WhatsAppEnabled = true;
        settings.WhatsAppPhoneNumberId = "1";
        settings.WhatsAppAccessToken = "x";
        // Once saved, the next send routes WhatsApp to its own sender.
        db.SaveChanges();
        Assert.Equal("whatsapp", await Via(MessageChannel.WhatsApp));
    }

    /// <summary>Points the SMS and WhatsApp senders at the stand-in; disposing puts the addresses back.</summary>
    internal sealed class StandInAddresses : IDisposable
    {
        /// <summary>
        /// The previous values are captured before the constructor overwrites them. Restoring a
        /// null removes the variable.
        /// </summary>
        private readonly string? _twilio = Environment.GetEnvironmentVariable("PELVITRO_TWILIO_BASE_URL");
        private readonly string? _whatsApp = Environment.GetEnvironmentVariable("PELVITRO_WHATSAPP_BASE_URL");

        public StandInAddresses(Uri address)
        {
            Environment.SetEnvironmentVariable("PELVITRO_TWILIO_BASE_URL", address.ToString());
            Environment.SetEnvironmentVariable("PELVITRO_WHATSAPP_BASE_URL", address.ToString());
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PELVITRO_TWILIO_BASE_URL", _twilio);
            Environment.SetEnvironmentVariable("PELVITRO_WHATSAPP_BASE_URL", _whatsApp);
        }
    }

    /// <summary>
    /// Debian's aiosmtpd (apt package python3-aiosmtpd) on a free loopback port, keeping each mail
    /// in a Maildir. A missing package fails the test.
    /// </summary>
    internal sealed class SmtpSink : IDisposable
    {
        private readonly Process _process;
        private readonly string _maildir;
        public int Port { get; }

        private SmtpSink(Process process, string maildir, int port) => (_process, _maildir, Port) = (process, maildir, port);

        public static SmtpSink Start()
        {
            // Port 0 lets the OS choose a free port. The listener is stopped so aiosmtpd can bind
            // that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var maildir = Path.Combine(Path.GetTempPath(), $"pelvitro-smtp-{Guid.NewGuid():N}");
            // Stderr is captured so a failed start can report why.
            var start = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardError = true };
            foreach (var a in new[] { "-m", "aiosmtpd", "-n", "-c", "aiosmtpd.handlers.Mailbox", maildir, "-l", $"127.0.0.1:{port}" })
                start.ArgumentList.Add(a);
            var sink = new SmtpSink(Process.Start(start)!, maildir, port);
            // Polls every 100 ms for up to 20 s and returns once a TCP connect succeeds.
            for (var deadline = DateTime.UtcNow.AddSeconds(20); ; Thread.Sleep(100))
            {
                // An exited process means startup failed, so its error output goes into the
                // exception.
                if (sink._process.HasExited)
                    throw new InvalidOperationException("aiosmtpd did not start (apt-get install -y python3-aiosmtpd): "
                        + sink._process.StandardError.ReadToEnd());
                // After the deadline the filter no longer matches, so the SocketException escapes.
                try { using var probe = new TcpClient(); probe.Connect(IPAddress.Loopback, port); return sink; }
                catch (SocketException) when (DateTime.UtcNow < deadline) { }
            }
        }

        public string WaitForMessage()
        {
            // A Maildir delivers into "new"; the first file found is returned.
            var inbox = Path.Combine(_maildir, "new");
            for (var deadline = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < deadline; Thread.Sleep(100))
                if (Directory.Exists(inbox) && Directory.GetFiles(inbox) is [var file, ..])
                    return File.ReadAllText(file);
            throw new TimeoutException("No mail reached the SMTP server.");
        }

        public void Dispose()
        {
            // Kill only if still running. WaitForExit lets the process end before the maildir is
            // deleted.
            if (!_process.HasExited) _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
            if (Directory.Exists(_maildir)) Directory.Delete(_maildir, recursive: true);
        }
    }
}
