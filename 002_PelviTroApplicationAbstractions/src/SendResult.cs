namespace PelviTro.Application.Abstractions;

/// <summary>
/// Outcome of an attempt to deliver a message. <c>Sent</c> false carries a
/// human-readable <c>Reason</c>.
/// </summary>
public sealed record SendResult(bool Sent, string Reason, Guid? SentMessageId = null);
