using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Comms;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// <see cref="ICommsService"/>: renders the clinic template named by its key ({token}
/// placeholders), sends it on the template's channel to the patient's address for that channel
/// (e-mail, else the phone) and stores the outcome as a <see cref="SentMessage"/> — the provider's
/// status and id when accepted, Failed with the reason when refused.
/// </summary>
public sealed class EfCommsService(PelviTroDbContext db, IMessageSender sender, TimeProvider? clock = null) : ICommsService
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    public async Task<SendResult> SendAsync(Guid patientId, string templateKey,
        IReadOnlyDictionary<string, string> tokens, CancellationToken cancellationToken = default)
    {
        // Keys are stored trimmed and lower-cased (EfMessageTemplateService).
        var key = templateKey.Trim().ToLowerInvariant();
        var template = await db.MessageTemplates.AsNoTracking().FirstOrDefaultAsync(t => t.Key == key, cancellationToken);
        if (template is null) return new SendResult(false, $"template-not-found:{key}");
        var patient = await db.Patients.AsNoTracking().FirstOrDefaultAsync(p => p.Id == patientId, cancellationToken);
        if (patient is null) return new SendResult(false, "patient-not-found");

        var body = tokens.Aggregate(template.Body, (text, t) => text.Replace("{" + t.Key + "}", t.Value, StringComparison.Ordinal));
        var recipient = template.Channel == MessageChannel.Email ? patient.Email ?? "" : patient.Phone;
        var result = await sender.SendAsync(template.Channel, recipient, body, cancellationToken);

        var message = new SentMessage
        {
            PatientId = patient.Id, Channel = template.Channel, Body = body, SentAt = _clock.GetUtcNow(),
            Status = result.Accepted ? result.Status : MessageStatus.Failed,
            ProviderMessageId = result.ProviderMessageId, FailureReason = result.Reason,
        };
        db.SentMessages.Add(message);
        await db.SaveChangesAsync(cancellationToken);
        return new SendResult(result.Accepted, result.Reason ?? result.Status.ToString(), message.Id);
    }
}
