using PelviTro.Domain.Comms;
namespace PelviTro.Application.Abstractions;

/// <summary>
/// Receives delivery reports from messaging providers.
/// </summary>
public interface ICommsDeliveryService
{
    /// <summary>Apply a delivery receipt to a queued message. Returns false if unknown (tolerated).</summary>
    Task<bool> ApplyReceiptAsync(string providerMessageId, MessageStatus status, string? reason, CancellationToken ct = default);
}
