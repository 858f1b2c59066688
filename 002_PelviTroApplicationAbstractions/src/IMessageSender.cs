/*
 * Sends one message body to a single recipient over a chosen MessageChannel.
 */
using PelviTro.Domain.Comms;

namespace PelviTro.Application.Abstractions;

public interface IMessageSender
{
    Task<MessageSendResult> SendAsync(MessageChannel channel, string recipient, string body, CancellationToken ct = default);
}
