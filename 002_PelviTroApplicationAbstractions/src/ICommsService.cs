namespace PelviTro.Application.Abstractions;

/// <summary>
/// Sends templated patient messages through the best channel available.
/// </summary>
public interface ICommsService
{
    /// <summary>
    /// Renders <paramref name="templateKey"/>'s per-channel body/subject fallback chain
    /// (Email, WhatsApp, SMS): the patient's preferred channel first, then the remaining channels
    /// in order WhatsApp → Email → Sms (SMS last-resort), skipping channels without a
    /// body, any do-not-contact channel, and an Unknown or disabled channel. The first satisfiable
    /// channel is queued (<see cref="Domain.Comms.MessageStatus.Queued"/>). If no channel
    /// can be satisfied the message is Skipped with a reason — a stored outcome, never a throw.
    /// One message per call; the caller's request-id idempotency covers retries (no send dedupe).
    /// </summary>
    Task<SendResult> SendAsync(
        Guid patientId,
        string templateKey,
        IReadOnlyDictionary<string, string> tokens,
        CancellationToken cancellationToken = default);
}
