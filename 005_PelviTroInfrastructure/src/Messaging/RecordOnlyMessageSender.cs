using PelviTro.Application.Abstractions;
using PelviTro.Domain.Comms;

namespace PelviTro.Infrastructure.Messaging;

/// <summary>
/// The channel router's fallback: no external provider, the send is only recorded as
/// sent (the stored record proves the dispatch happened) under a locally stamped id.
/// </summary>
public sealed class RecordOnlyMessageSender : IMessageSender
{
    public Task<MessageSendResult> SendAsync(
        MessageChannel channel, string recipient, string body, CancellationToken ct = default)
        => Task.FromResult(MessageSendResult.Ok($"local-{Guid.CreateVersion7():N}", MessageStatus.Sent));
}
