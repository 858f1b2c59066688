/*
 * Sends an SMS by posting form fields to a Twilio Messages endpoint through the injected HTTP
 * transport, using the account SID and auth token as basic-auth credentials. Failures come back as
 * rejection results rather than exceptions. On success the status is Queued and the provider id is
 * the response's "sid" string, which may be null.
 */
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Comms;

namespace PelviTro.Infrastructure.Messaging;

/// <summary>
/// The shipped SMS <see cref="IMessageSender"/>: renders the body
/// through the Twilio Messages API (<see href="https://www.twilio.com/docs">Twilio
/// Messages REST API</see>) and returns the provider's <c>sid</c> on success, or
/// a structured rejection (kept, not thrown) on any transport failure, non-2xx
/// response, missing config, or missing recipient.
/// </summary>
public sealed class TwilioSmsSender : IMessageSender
{
    private readonly ICommsProviderConfig _config;
    private readonly IHttpMessageTransport _transport;

    public TwilioSmsSender(ICommsProviderConfig config, IHttpMessageTransport transport)
    {
        _config = config;
        _transport = transport;
    }

    public async Task<MessageSendResult> SendAsync(
        MessageChannel channel, string recipient, string body, CancellationToken ct = default)
    {
        // Checked before the config lookup, so a blank recipient never reaches the provider.
        if (string.IsNullOrWhiteSpace(recipient))
            return MessageSendResult.Rejected("no-recipient");

        var config = await _config.TwilioSmsAsync(ct);
        if (config is null)
            return MessageSendResult.Rejected("sms-not-configured");

        // Trimming the trailing slash keeps a base URL ending in "/" from producing a doubled
        // slash.
        var url = $"{config.BaseUrl.TrimEnd('/')}/2010-04-01/Accounts/{config.AccountSid}/Messages.json";
        var request = new HttpMessageRequest(
            url,
            HttpBodyKind.Form,
            new Dictionary<string, string>
            {
                ["To"] = recipient,
                ["From"] = config.FromNumber,
                ["Body"] = body,
            },
            BasicAuthUser: config.AccountSid,
            BasicAuthPassword: config.AuthToken);

        try
        {
            var response = await _transport.SendAsync(request, ct);
            // The reason carries the numeric status, such as "twilio:400".
            if (!response.IsSuccess)
                return MessageSendResult.Rejected($"twilio:{response.StatusCode}");

            var providerMessageId = ReadJsonString(response.Body, "sid");
            return MessageSendResult.Ok(providerMessageId, MessageStatus.Queued);
        }
        catch (Exception ex)
        {
            // This also catches cancellation and timeouts, so they become rejections instead of
            // propagating.
            return MessageSendResult.Rejected($"twilio:{ex.GetType().Name}");
        }
    }

    internal static string? ReadJsonString(string body, string property)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(body);
            // Returns null when the property is missing or is not a JSON string. A root that is
            // not an object throws InvalidOperationException, which only the caller's catch
            // handles.
            return document.RootElement.TryGetProperty(property, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
