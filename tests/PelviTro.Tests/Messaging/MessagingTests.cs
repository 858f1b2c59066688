using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Comms;
using PelviTro.Domain.Patients;
using PelviTro.Domain.Tenancy;
using PelviTro.Infrastructure.Messaging;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Stubs.ProviderStandIn;
using Xunit;

namespace PelviTro.Tests.Messaging;

public class MessagingTests
{
    private const string Phone = "+355691234567";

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

    private static ChannelRouterMessageSender Router(ICommsProviderConfig config) => new(
        new SmtpMessageSender(config, new SystemNetSmtpTransport()),
        new TwilioSmsSender(config, new HttpMessageTransport()),
        new WhatsAppCloudSender(config, new HttpMessageTransport()),
        new RecordOnlyMessageSender(), config);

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

        var result = await new EfCommsService(db, Router(new EfCommsProviderConfig(db))).SendAsync(patient.Id, "Note", Tokens);

        Assert.True(result.Sent, result.Reason);
        var mail = smtp.WaitForMessage();
        Assert.Contains("X-RcptTo: ana@example.com", mail);
        Assert.Contains("Hello Ana, how are you after the visit?", mail);
        var logged = db.SentMessages.Single();
        Assert.Equal((MessageStatus.Sent, MessageChannel.Email, result.SentMessageId), (logged.Status, logged.Channel, (Guid?)logged.Id));
        Assert.StartsWith("smtp-", logged.ProviderMessageId);
    }

    [Fact]
    public async Task Sms_and_WhatsApp_reach_the_provider_stand_in_and_return_its_ids()
    {
        await using var s = await ProviderStandInServer.StartAsync();
        using var t = new TestDb();
        using var db = OpenClinic(t);
        Seed(db, new ClinicSettings
        {
            SmsEnabled = true, TwilioAccountSid = ProviderStandInServer.DefaultTwilioAccountSid,
            TwilioAuthToken = ProviderStandInServer.DefaultTwilioAuthToken, TwilioFromNumber = "+15005550006",
            WhatsAppEnabled = true, WhatsAppPhoneNumberId = "106540352242922",
            WhatsAppAccessToken = ProviderStandInServer.DefaultWhatsAppAccessToken,
        }, MessageChannel.Sms, "unused");
        var config = new EfCommsProviderConfig(db, twilioBaseUrl: s.BaseAddress.ToString(), whatsAppBaseUrl: s.BaseAddress.ToString());

        var sms = await new TwilioSmsSender(config, new HttpMessageTransport()).SendAsync(MessageChannel.Sms, Phone, "Your visit is tomorrow");
        var wa = await new WhatsAppCloudSender(config, new HttpMessageTransport()).SendAsync(MessageChannel.WhatsApp, Phone, "Happy birthday");

        Assert.Equal((true, MessageStatus.Queued), (sms.Accepted, sms.Status));
        Assert.Equal((true, MessageStatus.Queued), (wa.Accepted, wa.Status));
        Assert.Collection(s.Received,
            r => Assert.Equal(("twilio", 201, sms.ProviderMessageId, "ACstandin", Phone, "+15005550006", "Your visit is tomorrow"),
                (r.Provider, r.Status, r.Id, r.Account, r.To, r.From, r.Body)),
            r => Assert.Equal(("whatsapp", 200, wa.ProviderMessageId, "106540352242922", Phone, "Happy birthday"),
                (r.Provider, r.Status, r.Id, r.Account, r.To, r.Body)));
        Assert.NotNull(sms.ProviderMessageId);
        Assert.NotNull(wa.ProviderMessageId);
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

        Assert.Equal((false, "twilio:401"), (result.Sent, result.Reason));
        var logged = db.SentMessages.Single();
        Assert.Equal((MessageStatus.Failed, "twilio:401", "Hello Ana"), (logged.Status, logged.FailureReason, logged.Body));
    }

    [Fact]
    public async Task A_delivery_receipt_updates_the_message_it_names_and_an_unknown_id_is_tolerated()
    {
        using var t = new TestDb();
        using var db = OpenClinic(t);
        db.SentMessages.Add(new SentMessage { PatientId = Guid.NewGuid(), Body = "hi", Status = MessageStatus.Queued, ProviderMessageId = "SM1" });
        db.SaveChanges();
        var receipts = new EfCommsDeliveryService(db);

        Assert.True(await receipts.ApplyReceiptAsync("SM1", MessageStatus.Delivered, null));
        Assert.False(await receipts.ApplyReceiptAsync("SM-unknown", MessageStatus.Failed, "gone"));
        var message = db.SentMessages.Single();
        Assert.Equal(MessageStatus.Delivered, message.Status);
        Assert.NotNull(message.DeliveredAt);
    }

    private sealed class Tagged(string tag) : IMessageSender
    {
        public Task<MessageSendResult> SendAsync(MessageChannel channel, string recipient, string body, CancellationToken ct = default)
            => Task.FromResult(MessageSendResult.Ok(tag, MessageStatus.Sent));
    }

    [Fact]
    public async Task Router_picks_the_sender_by_channel_and_falls_back_when_a_channel_is_not_configured()
    {
        using var t = new TestDb();
        var settings = new ClinicSettings { SmsEnabled = true, TwilioAccountSid = "AC1", TwilioAuthToken = "x", TwilioFromNumber = "+1" };
        using var db = OpenClinic(t);
        Seed(db, settings, MessageChannel.Sms, "unused");
        var config = new EfCommsProviderConfig(db);
        var router = new ChannelRouterMessageSender(new Tagged("email"), new Tagged("sms"), new Tagged("whatsapp"), new RecordOnlyMessageSender(), config);
        async Task<string?> Via(MessageChannel c) => (await router.SendAsync(c, Phone, "hi")).ProviderMessageId;

        Assert.Equal("sms", await Via(MessageChannel.Sms));
        Assert.StartsWith("local-", await Via(MessageChannel.Email));
        Assert.StartsWith("local-", await Via(MessageChannel.WhatsApp));

        settings.WhatsAppEnabled = true;
        settings.WhatsAppPhoneNumberId = "1";
        settings.WhatsAppAccessToken = "x";
        db.SaveChanges();
        Assert.Equal("whatsapp", await Via(MessageChannel.WhatsApp));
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
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var maildir = Path.Combine(Path.GetTempPath(), $"pelvitro-smtp-{Guid.NewGuid():N}");
            var start = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardError = true };
            foreach (var a in new[] { "-m", "aiosmtpd", "-n", "-c", "aiosmtpd.handlers.Mailbox", maildir, "-l", $"127.0.0.1:{port}" })
                start.ArgumentList.Add(a);
            var sink = new SmtpSink(Process.Start(start)!, maildir, port);
            for (var deadline = DateTime.UtcNow.AddSeconds(20); ; Thread.Sleep(100))
            {
                if (sink._process.HasExited)
                    throw new InvalidOperationException("aiosmtpd did not start (apt-get install -y python3-aiosmtpd): "
                        + sink._process.StandardError.ReadToEnd());
                try { using var probe = new TcpClient(); probe.Connect(IPAddress.Loopback, port); return sink; }
                catch (SocketException) when (DateTime.UtcNow < deadline) { }
            }
        }

        public string WaitForMessage()
        {
            var inbox = Path.Combine(_maildir, "new");
            for (var deadline = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < deadline; Thread.Sleep(100))
                if (Directory.Exists(inbox) && Directory.GetFiles(inbox) is [var file, ..])
                    return File.ReadAllText(file);
            throw new TimeoutException("No mail reached the SMTP server.");
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
            if (Directory.Exists(_maildir)) Directory.Delete(_maildir, recursive: true);
        }
    }
}
