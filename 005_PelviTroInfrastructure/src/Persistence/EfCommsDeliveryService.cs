using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Comms;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// <see cref="ICommsDeliveryService"/>: a provider's delivery receipt updates the
/// <see cref="SentMessage"/> it names by provider id; an unknown id is tolerated (false).
/// </summary>
public sealed class EfCommsDeliveryService(PelviTroDbContext db, TimeProvider? clock = null) : ICommsDeliveryService
{
    public async Task<bool> ApplyReceiptAsync(string providerMessageId, MessageStatus status, string? reason, CancellationToken ct = default)
    {
        var message = await db.SentMessages.FirstOrDefaultAsync(m => m.ProviderMessageId == providerMessageId, ct);
        if (message is null) return false;

        message.Status = status;
        if (status == MessageStatus.Delivered) message.DeliveredAt = (clock ?? TimeProvider.System).GetUtcNow();
        if (status == MessageStatus.Failed) message.FailureReason = reason;
        await db.SaveChangesAsync(ct);
        return true;
    }
}
