namespace PelviTro.Domain.Comms;

/// <summary>The outcome of one send: accepted with the provider's id and status, or rejected with a reason.</summary>
public sealed record MessageSendResult(bool Accepted, string? ProviderMessageId, MessageStatus Status, string? Reason)
{
    public static MessageSendResult Ok(string? providerMessageId, MessageStatus status)
        => new(true, providerMessageId, status, null);

    public static MessageSendResult Rejected(string reason)
        => new(false, null, MessageStatus.Failed, reason);
}
