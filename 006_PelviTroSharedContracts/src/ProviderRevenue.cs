namespace PelviTro.Shared.Contracts;

/// <summary>
/// One provider's revenue slice for the current period. The client computes
/// "vs prior" deltas against a second response of the same shape with
/// <c>from</c> / <c>to</c> shifted by one period.
///
/// <para>Margin fields (<see cref="Cogs"/>, <see cref="Margin"/>) are populated
/// when <c>IProviderRevenueService</c> is constructed with a non-null
/// <c>IJobCostService</c>. Both default to <c>0</c> for callers that don't
/// compute margin (e.g. the standalone <c>provider-revenue</c> page).</para>
/// </summary>
public sealed record ProviderRevenue(
    string Provider,
    string Initials,
    decimal Production,
    decimal Collected,
    int Visits,
    decimal AvgPerVisit,
    decimal Cogs = 0,
    decimal Margin = 0);
