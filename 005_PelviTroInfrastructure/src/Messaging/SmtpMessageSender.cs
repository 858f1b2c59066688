using PelviTro.Application.Abstractions;
using PelviTro.Domain.Comms;

namespace PelviTro.Infrastructure.Messaging;

/// <summary>
/// The shipped EMAIL <see cref="IMessageSender"/>: renders the body
/// through a transport and returns the transport's own provider message id
/// (drives the merge lookup) on success, or a structured rejection
/// (kept, not thrown) on any SMTP failure or missing config.
/// </summary>
public sealed class SmtpMessageSender : IMessageSender
{
    private readonly ICommsProviderConfig _config;
    private readonly ISmtpTransport _transport;

    public SmtpMessageSender(ICommsProviderConfig config, ISmtpTransport transport)
    {
        _config = config;
        _transport = transport;
    }

    public async Task<MessageSendResult> SendAsync(
        MessageChannel channel, string recipient, string body, CancellationToken ct = default)
    {
        // Checked before config is read, so a blank recipient reports "no-recipient" even when
        // email is unconfigured.
        if (string.IsNullOrWhiteSpace(recipient))
            return MessageSendResult.Rejected("no-recipient");

        var config = await _config.EmailSmtpAsync(ct);
        // Host and From are both required because the mail message and client are built from them;
        // Username stays optional.
        if (config is null || string.IsNullOrWhiteSpace(config.Host) || string.IsNullOrWhiteSpace(config.From))
            return MessageSendResult.Rejected("email-not-configured");

        // Every failure becomes a rejection, so callers never see an exception from this sender,
        // including cancellation.
        try
        {
            var providerMessageId = await _transport.SendAsync(config, recipient, body, ct);
            // Email reports Sent rather than Queued, since a completed SMTP hand-off is the last
            // status this sender can observe.
            return MessageSendResult.Ok(providerMessageId, MessageStatus.Sent);
        }
        catch (System.Net.Mail.SmtpException ex)
        {
            // SMTP failures keep their status code, for example "smtp:MailboxUnavailable"; any
            // other exception records only its type name.
            return MessageSendResult.Rejected($"smtp:{ex.StatusCode}");
        }
        catch (Exception ex)
        {
            return MessageSendResult.Rejected($"smtp:{ex.GetType().Name}");
        }
    }
}

/// <summary>
/// The shipped, real SMTP transport — <see cref="System.Net.Mail"/> only, no
/// third-party package, no NuGet auto-install. Plain-text only (the build
/// slice is plain text).
/// </summary>
public sealed class SystemNetSmtpTransport : ISmtpTransport
{
    public async Task<string> SendAsync(SmtpConfig config, string recipient, string body, CancellationToken ct = default)
    {
        using var message = new System.Net.Mail.MailMessage(config.From, recipient)
        {
            Subject = "PelviTro",
            Body = body,
            IsBodyHtml = false,
        };

        using var client = new System.Net.Mail.SmtpClient(config.Host, config.Port)
        {
            EnableSsl = config.UseTls,
            DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network,
        };
        // Credentials are only attached when a username is set; a null password is sent as empty.
        if (!string.IsNullOrWhiteSpace(config.Username))
        {
            client.Credentials = new System.Net.NetworkCredential(config.Username, config.Password ?? string.Empty);
        }

        // Any failure throws out of here before an id is made, so a returned id always means the
        // server accepted the mail.
        await client.SendMailAsync(message, ct);

        // SMTP has no provider-assigned message id of its own, so PelviTro
        // stamps one on the non-delivery-report channels.
        return $"smtp-{Guid.CreateVersion7():N}";
    }
}
