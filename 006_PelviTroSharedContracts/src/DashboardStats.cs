using System;
using System.Collections.Generic;

namespace PelviTro.Shared.Contracts;

/// <summary>
/// Headline figures for the home dashboard. Each DeltaPct and Utilization is nullable, so consumers
/// must handle a figure with no change value, or no utilization at all.
/// </summary>
public sealed record DashboardStats(
    decimal Production,
    decimal? ProductionDeltaPct,
    decimal Collected,
    decimal? CollectedDeltaPct,
    decimal NoShowRate,
    decimal? NoShowDeltaPct,
    int? Utilization,
    decimal? UtilizationDeltaPct,
    IReadOnlyList<DayBar> Production7d,
    IReadOnlyList<DoctorLoad> DoctorLoads,
    IReadOnlyList<ProviderRevenue> ProviderRevenues,
    decimal OutstandingAr,
    decimal ArOver90);

/// <summary>Collected amount for a single payment method (donut).</summary>
public sealed record MethodSlice(
    string Method,
    decimal Amount);

/// <summary>Per-month production / collected / refunded (bar chart).</summary>
public sealed record RevenueBar(
    int Year,
    int Month,
    decimal Production,
    decimal Collected,
    decimal Refunded);

/// <summary>A single point on a trend line.</summary>
public sealed record TrendPoint(
    DateOnly Date,
    decimal Value);
