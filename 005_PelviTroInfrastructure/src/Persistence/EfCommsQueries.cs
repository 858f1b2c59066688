/*
 * Answers read-only communications queries over the EF Core context: message templates, a per-day
 * history of sent messages, and sizes of three patient audiences. Each method loads whole tables
 * without change tracking, then filters, groups and sorts in memory, so cost grows with table
 * size. The methods share only the injected context.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

public sealed class EfCommsQueries : ICommsQueries
{
    // The fixed recall-campaign audience key.
    private const string RecallAudienceKey = "recalls";

    private readonly PelviTroDbContext _db;
    public EfCommsQueries(PelviTroDbContext db) => _db = db;

    public async Task<IReadOnlyList<TemplateListItem>> TemplatesAsync(CancellationToken cancellationToken = default)
    {
        var templates = await _db.MessageTemplates.AsNoTracking().ToListAsync(cancellationToken);
        // An empty table returns the shared empty array instead of building a list.
        if (templates.Count == 0) return Array.Empty<TemplateListItem>();

        // Orders by the channel's numeric value, then by key using the current culture ignoring
        // case, so the order of keys can differ between thread cultures.
        return templates.OrderBy(t => (int)t.Channel).ThenBy(t => t.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(t => new TemplateListItem(t.Key, (int)t.Channel, t.Body)).ToList();
    }

    /// <summary>
    /// Every history row carries the same recall audience key, whatever was sent. Two messages to
    /// one patient on one channel, day and status give one row with a recipient count of 1.
    /// </summary>
    public async Task<IReadOnlyList<CampaignHistoryItem>> RecentCampaignsAsync(CancellationToken cancellationToken = default)
    {
        var sent = await _db.SentMessages.AsNoTracking().ToListAsync(cancellationToken);
        if (sent.Count == 0) return Array.Empty<CampaignHistoryItem>();

        // Group by calendar day (UTC date) + channel + status.
        // recipients = distinct PatientId within the group.
        return sent
            .GroupBy(m => (m.Channel, Day: DateOnly.FromDateTime(m.SentAt.UtcDateTime.Date), m.Status))
            .Select(g => new CampaignHistoryItem(
                (int)g.Key.Channel,
                RecallAudienceKey,
                g.Select(m => m.PatientId).Distinct().Count(),
                g.Key.Day,
                g.Key.Status.ToString().ToLowerInvariant()))
            .OrderByDescending(c => c.Date)
            .ThenBy(c => c.Channel)
            .ThenBy(c => c.Status, StringComparer.Ordinal)
            .ToList();
    }

    public async Task<AudienceCounts> AudienceCountsAsync(DateOnly today, CancellationToken cancellationToken = default)
    {
        var patients = await _db.Patients.AsNoTracking().ToListAsync(cancellationToken);

        // Birthday: date-of-birth month == today's month. A null
        // DateOfBirth never matches.
        int birthday = patients.Count(p => p.DateOfBirth is { } dob && dob.Month == today.Month);

        // Inactive: last visit older than 1 year. A null LastVisit (never
        // visited) is not counted.
        var cutoff = today.AddYears(-1);
        // The comparison is strict, so a last visit falling exactly on the cutoff day is not
        // counted.
        int inactive = patients.Count(p => p.LastVisit is { } lv && lv < cutoff);

        // Recall: active patient with no future non-cancelled appointment.
        // Loads all appointments to evaluate "future".
        var appointments = await _db.Appointments.AsNoTracking().ToListAsync(cancellationToken);
        // An appointment whose UTC date equals today is not counted as future, so a patient seen
        // only today stays in the recall audience.
        var withFuture = appointments
            .Where(a => a.Status != Domain.Scheduling.AppointmentStatus.Cancelled
                     && DateOnly.FromDateTime(a.Start.UtcDateTime.Date) > today)
            .Select(a => a.PatientId)
            .ToHashSet();

        // Only the Active status qualifies; other statuses are excluded even without future
        // appointments.
        int recall = patients.Count(p => p.Status == Domain.Patients.PatientStatus.Active
                                      && !withFuture.Contains(p.Id));

        return new AudienceCounts(birthday, recall, inactive);
    }
}
