using PelviTro.Application.Abstractions;
using PelviTro.Domain.Comms;

namespace PelviTro.Infrastructure.Messaging;

/// <summary>
/// Routes a dispatch to the sender for its
/// channel. Email routes to SMTP when configured; SMS routes to Twilio
/// when configured; WhatsApp routes to the WhatsApp Cloud API when
/// configured; an active-but-unconfigured channel (or any other
/// channel) falls back to recording the send as sent (no external
/// provider wired — the record still proves the dispatch happened).
/// </summary>
public sealed class ChannelRouterMessageSender : IMessageSender
{
    private readonly IMessageSender _email;
    private readonly IMessageSender _sms;
    private readonly IMessageSender _whatsApp;
    private readonly IMessageSender _fallback;
    private readonly ICommsProviderConfig _config;

    public ChannelRouterMessageSender(
        IMessageSender email, IMessageSender sms, IMessageSender whatsApp,
        IMessageSender fallback, ICommsProviderConfig config)
    {
        _email = email;
        _sms = sms;
        _whatsApp = whatsApp;
        _fallback = fallback;
        _config = config;
    }

    /// <summary>
    /// Each "when" guard awaits its provider config lookup, so a configured channel is re-checked
    /// on every send and a config change takes effect on the next dispatch. A null config, or any
    /// channel with no case here, goes to the fallback sender.
    /// </summary>
    public async Task<MessageSendResult> SendAsync(
        MessageChannel channel, string recipient, string body, CancellationToken ct = default)
    {
        switch (channel)
        {
            // Only the matching channel's guard is evaluated; if it is false the switch drops to
            // default rather than trying another provider.
            case MessageChannel.Email when await _config.EmailSmtpAsync(ct) is not null:
                return await _email.SendAsync(channel, recipient, body, ct);
            case MessageChannel.Sms when await _config.TwilioSmsAsync(ct) is not null:
                return await _sms.SendAsync(channel, recipient, body, ct);
            case MessageChannel.WhatsApp when await _config.WhatsAppAsync(ct) is not null:
                return await _whatsApp.SendAsync(channel, recipient, body, ct);
            default:
                return await _fallback.SendAsync(channel, recipient, body, ct);
        }
    }
}
