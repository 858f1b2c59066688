using PelviTro.Application.Abstractions;
using PelviTro.Domain.Comms;

namespace PelviTro.Infrastructure.Messaging;

/// <summary>
/// The shipped WHATSAPP <see cref="IMessageSender"/>: renders the body
/// through the WhatsApp Cloud API
/// (<see href="https://developers.facebook.com/docs/whatsapp/cloud-api/reference/messages">
/// WhatsApp Cloud API — Messages reference</see>) and returns the first
/// <c>messages[0].id</c> on success, or a structured rejection (kept, not
/// thrown) on any transport failure, non-2xx response, missing config, or
/// missing recipient.
/// </summary>
/// <remarks>
/// <para>
/// WABA template approval (<c>whatsapp_template_approved</c>) is the APP's
/// trigger — this sender sends EXACTLY the body it is given, no further
/// logic. OTP on the WhatsApp channel REQUIRES a separately pre-approved
/// AUTHENTICATION template (WABA-side, no code here).
/// </para>
/// </remarks>
public sealed class WhatsAppCloudSender : IMessageSender
{
    private readonly ICommsProviderConfig _config;
    private readonly IHttpMessageTransport _transport;

    public WhatsAppCloudSender(ICommsProviderConfig config, IHttpMessageTransport transport)
    {
        _config = config;
        _transport = transport;
    }

    public async Task<MessageSendResult> SendAsync(
        MessageChannel channel, string recipient, string body, CancellationToken ct = default)
    {
        // Recipient is validated before config so a blank recipient reads "no-recipient" even with
        // WhatsApp unconfigured.
        if (string.IsNullOrWhiteSpace(recipient))
            return MessageSendResult.Rejected("no-recipient");

        var config = await _config.WhatsAppAsync(ct);
        if (config is null)
            return MessageSendResult.Rejected("whatsapp-not-configured");

        var url = $"{config.BaseUrl.TrimEnd('/')}/v21.0/{config.PhoneNumberId}/messages";
        // Property names are written in snake_case here because the serializer keeps
        // anonymous-type names as written; "text.body" carries the body unchanged.
        var payload = System.Text.Json.JsonSerializer.Serialize(new
        {
            messaging_product = "whatsapp",
            to = recipient,
            type = "text",
            text = new { body },
        });
        // Only a bearer token is set, so the transport skips basic auth for this request.
        var request = new HttpMessageRequest(url, HttpBodyKind.Json, JsonBody: payload, BearerToken: config.AccessToken);

        // Any exception or non-2xx status is kept as a rejection, such as "whatsapp:401".
        try
        {
            var response = await _transport.SendAsync(request, ct);
            if (!response.IsSuccess)
                return MessageSendResult.Rejected($"whatsapp:{response.StatusCode}");

            // A success reply without a usable id still yields Ok with a null provider id.
            var providerMessageId = ReadFirstMessageId(response.Body);
            return MessageSendResult.Ok(providerMessageId, MessageStatus.Queued);
        }
        catch (Exception ex)
        {
            return MessageSendResult.Rejected($"whatsapp:{ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Only the first entry of "messages" is read; an empty array, a missing or non-string "id", or
    /// unparseable JSON all give null.
    /// </summary>
    internal static string? ReadFirstMessageId(string body)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("messages", out var messages)
                && messages.ValueKind == System.Text.Json.JsonValueKind.Array
                && messages.GetArrayLength() > 0
                && messages[0].TryGetProperty("id", out var id)
                && id.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                return id.GetString();
            }
            return null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
