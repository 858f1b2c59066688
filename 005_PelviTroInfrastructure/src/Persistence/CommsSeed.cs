using Microsoft.EntityFrameworkCore;
using PelviTro.Domain.Comms;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>Seed message templates + a few sent messages so Komunikimet isn't empty. Safe on a fresh DB; synthetic.</summary>
public static class CommsSeed
{
    public static void Seed(PelviTroDbContext db)
    {
        // Only the template table is checked; once any template exists, the sent-message block
        // below is skipped too.
        if (db.MessageTemplates.Any()) return;
        db.MessageTemplates.AddRange(
            new MessageTemplate
            {
                Key = "appt-reminder", Channel = MessageChannel.Sms,
                Body = "Përshëndetje {emri}, ju kujtojmë terminin tuaj më {data} në ora {ora}. PelviTro.",
            },
            new MessageTemplate
            {
                Key = "recall-6m", Channel = MessageChannel.Sms,
                Body = "Përshëndetje {emri}, kanë kaluar 6 muaj nga vizita e fundit. Rezervoni kontrollin: {telefoni}.",
            },
            new MessageTemplate
            {
                Key = "birthday", Channel = MessageChannel.WhatsApp,
                Body = "Gëzuar ditëlindjen {emri}! Ju urojmë shëndet dhe buzëqeshje të bukura nga ekipi i PelviTro.",
            },
            new MessageTemplate
            {
                Key = "post-op", Channel = MessageChannel.Email,
                Body = "Përshëndetje {emri}, si po ndiheni pas ndërhyrjes? Nëse keni dhimbje, na kontaktoni. Kujdesuni për higjienën.",
            });
        // Templates are saved before the sent-message check, so they persist even when no patients
        // exist.
        db.SaveChanges();

        if (!db.SentMessages.Any())
        {
            // Ordering by Code makes the chosen patients stable from one fresh seed to the next.
            var pats = db.Patients.OrderBy(p => p.Code).Take(4).ToList();
            // With no patients there is nothing to attach messages to, so none are added.
            if (pats.Count > 0)
            {
                var now = DateTimeOffset.UtcNow;
                int i = 0;
                foreach (var (daysAgo, ch, st, fail) in new[]
                {
                    (-3, MessageChannel.Sms,    MessageStatus.Delivered, (string?)null),
                    (-3, MessageChannel.Sms,    MessageStatus.Failed,    "unreachable"),
                    (-1, MessageChannel.WhatsApp, MessageStatus.Delivered, (string?)null),
                    (0,  MessageChannel.Sms,    MessageStatus.Sent,      (string?)null),
                })
                {
                    // Patients are reused round-robin: with two patients, messages 0 and 2 go to
                    // the first and 1 and 3 to the second.
                    var p = pats[i % pats.Count];
                    // A negative daysAgo shifts the send time into the past; 0 means the time of
                    // seeding.
                    var when = now.AddDays(daysAgo);
                    // DeliveredAt is set only for Delivered rows, and FailureReason only for the
                    // Failed one.
                    db.SentMessages.Add(new SentMessage
                    {
                        PatientId = p.Id, Channel = ch, Body = "Përshëndetje, ju kujtojmë terminin tuaj. PelviTro.",
                        SentAt = when, Status = st,
                        DeliveredAt = st == MessageStatus.Delivered ? when : null,
                        ProviderMessageId = "seed-" + i, FailureReason = fail,
                    });
                    // The counter also makes ProviderMessageId unique as seed-0 through seed-3.
                    i++;
                }
                db.SaveChanges();
            }
        }
    }
}
