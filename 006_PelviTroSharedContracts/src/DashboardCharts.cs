using System.Collections.Generic;

namespace PelviTro.Shared.Contracts;

/// <summary>Chart payload for the interactive home dashboard.</summary>
public sealed record DashboardCharts(
    IReadOnlyList<MethodSlice> CollectedByMethod,
    decimal CollectedTotal,
    IReadOnlyList<RevenueBar> MonthlyRevenue,
    IReadOnlyList<TrendPoint> DailyProduction);
