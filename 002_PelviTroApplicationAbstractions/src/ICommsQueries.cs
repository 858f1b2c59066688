using PelviTro.Domain.Comms;
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

/// <summary>
/// Read models for message templates, campaign history and audience counts.
/// </summary>
public interface ICommsQueries
{
    /// <summary>All active campaign templates (attach/broadcast picker source).</summary>
    Task<IReadOnlyList<TemplateListItem>> TemplatesAsync(CancellationToken cancellationToken = default);

    /// <summary>Most recent campaign runs, newest first, for the Campaign history list.</summary>
    Task<IReadOnlyList<CampaignHistoryItem>> RecentCampaignsAsync(CancellationToken cancellationToken = default);

    /// <summary>Named-audience patient counts for the broadcast picker, in one grouped query.</summary>
    Task<AudienceCounts> AudienceCountsAsync(DateOnly today, CancellationToken cancellationToken = default);
}
