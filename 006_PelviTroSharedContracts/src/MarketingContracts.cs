namespace PelviTro.Shared.Contracts;

/// <summary>
/// One campaign row in the campaign history list.
/// </summary>
public sealed record CampaignHistoryItem(
    int Channel,
    string AudienceKey,
    int Recipients,
    DateOnly Date,
    string Status);

/// <summary>
/// Size of each preset audience.
/// </summary>
public sealed record AudienceCounts(
    int BirthdayThisMonth,
    int NoUpcoming,
    int Inactive12m);
