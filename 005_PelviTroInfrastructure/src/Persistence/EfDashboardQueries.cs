/*
 * Supplies the dashboard read side: headline stats, charts and drill-down rows over appointments,
 * invoices, payments and refunds, optionally narrowed to one location. The helpers here work on
 * lists already in memory, bucketing each timestamp by its UTC calendar date and treating every
 * from..to window as inclusive at both ends. Booked minutes from NoShowAndBooked feed Utilization,
 * whose capacity comes from WorkingDays and DayWindowMinutes. DeltaPct and PointsDelta compare a
 * window with a prior one and yield null rather than a made-up change when no baseline exists.
 * Among the helpers, only DoctorLoadsAsync queries the context.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using PelviTro.Application;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Identity;
using PelviTro.Domain.Inventory;
using PelviTro.Domain.Scheduling;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

public sealed partial class EfDashboardQueries : IDashboardQueries
{
    /// <summary>
    /// DoctorLoadsAsync reads Users from this context, untracked.
    /// </summary>
    private readonly PelviTroDbContext _db;

    public EfDashboardQueries(PelviTroDbContext db) => _db = db;

    private const int TrendMonths = 6;
    private const int TrendDays = 30;

    public partial Task<DashboardStats> GetAsync(DateOnly today, Guid? locationId = null, CancellationToken ct = default);

    private partial Task<IReadOnlyList<ProviderRevenue>> ProviderRevenuesAsync(
        IReadOnlyList<Invoice> nonVoidInvoices,
        IReadOnlyList<Payment> windowPayments,
        IReadOnlyList<Refund> windowRefunds,
        DateOnly from,
        DateOnly to,
        Guid? locationId,
        CancellationToken ct);

    /// <summary>
    /// Rounds to cents with midpoints away from zero, so 2.345 becomes 2.35 and -2.345 becomes
    /// -2.35.
    /// </summary>
    private static decimal Round(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    private static (decimal NoShowRate, int BookedMinutes) NoShowAndBooked(IReadOnlyList<Appointment> appts, DateOnly from, DateOnly to)
    {
        // Cancelled is excluded from the denominator so it isn't double-counted as a miss.
        var nonCancelled = appts.Where(a => DateOnly.FromDateTime(a.Start.UtcDateTime.Date) is var d && d >= from && d <= to && a.Status != AppointmentStatus.Cancelled).ToList();
        // With 2 no-shows among 8 non-cancelled appointments, the rate is 25.0; an empty window
        // gives 0 instead of dividing by zero.
        int noShows = nonCancelled.Count(a => a.Status == AppointmentStatus.NoShow);
        decimal rate = nonCancelled.Count == 0 ? 0m : Math.Round((decimal)noShows / nonCancelled.Count * 100m, 1);
        // Every status other than NoShow and Cancelled counts toward booked minutes.
        int minutes = nonCancelled.Where(a => a.Status != AppointmentStatus.NoShow).Sum(a => a.DurationMinutes);
        return (rate, minutes);
    }

    /// <summary>
    /// Uses the same UTC-date and cancellation rule as NoShowAndBooked, so a window holding only
    /// no-shows still counts as having appointments.
    /// </summary>
    private static bool HadAppointments(IReadOnlyList<Appointment> appts, DateOnly from, DateOnly to) =>
        appts.Any(a => DateOnly.FromDateTime(a.Start.UtcDateTime.Date) is var d && d >= from && d <= to && a.Status != AppointmentStatus.Cancelled);

    // Booked minutes as a percentage of provider capacity (providers × working days × day length).
    // A zero capacity gives null rather than a meaningless division.
    private static int? Utilization(int bookedMinutes, int providerCount, int workingDays, int dayWindowMinutes)
    {
        if (providerCount <= 0 || workingDays <= 0 || dayWindowMinutes <= 0) return null;
        // The product is taken as long so large windows cannot overflow int; for example 3
        // providers × 20 days × 480 minutes gives 28800.
        long capacity = (long)providerCount * workingDays * dayWindowMinutes;
        // 14400 booked minutes against 28800 gives 50; bookings beyond capacity give values above
        // 100.
        return (int)Math.Round((decimal)bookedMinutes / capacity * 100m, MidpointRounding.AwayFromZero);
    }

    // Working days (Mon-Fri) from..to inclusive.
    private static int WorkingDays(DateOnly from, DateOnly to)
    {
        // A reversed range gives 0 rather than looping.
        if (to < from) return 0;
        int days = 0;
        // Both ends are included, so a Monday-to-Sunday range yields 5.
        for (var d = from; d <= to; d = d.AddDays(1))
            if (d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday) days++;
        return days;
    }

    // Clinic working day length in minutes (DayEnd - DayStart).
    private static int DayWindowMinutes(string dayStart, string dayEnd)
    {
        // An unparsable time gives 0, which makes Utilization return null.
        if (!TimeOnly.TryParse(dayStart, CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)) return 0;
        if (!TimeOnly.TryParse(dayEnd, CultureInfo.InvariantCulture, DateTimeStyles.None, out var end)) return 0;
        var m = (int)(end - start).TotalMinutes;
        // "08:00" to "17:30" gives 570; an end at or before the start gives 0.
        return m <= 0 ? 0 : m;
    }

    // Returns null when there is no prior-period activity (no baseline to compare) — never a synthetic 0% delta.
    private static decimal? DeltaPct(decimal current, decimal prev) => prev == decimal.Zero ? null : Math.Round((current - prev) / prev * 100m, 1);

    // Null when the prior window had no activity at all (a rate can't be a percent-change off zero);
    // otherwise a rounded signed point delta (not a percentage of the prior rate).
    private static decimal? PointsDelta(decimal current, decimal prev, bool hadPrior = true) => hadPrior ? Math.Round(current - prev, 1) : null;

    // Overload for integer counts. Either side absent → null.
    private static decimal? PointsDelta(int? current, int? prev) => current is int c && prev is int p ? c - p : null;

    private async Task<IReadOnlyList<DoctorLoad>> DoctorLoadsAsync(IReadOnlyList<Appointment> appts, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Cancelled, no-show and unassigned appointments carry no load, and each one left falls
        // inside the window by UTC date.
        var inWindow = appts.Where(a => a.Status != AppointmentStatus.Cancelled && a.Status != AppointmentStatus.NoShow && a.ProviderId != null)
            .Where(a => { var d = DateOnly.FromDateTime(a.Start.UtcDateTime.Date); return d >= from && d <= to; }).ToList();
        if (inWindow.Count == 0) return Array.Empty<DoctorLoad>();

        // All users are loaded once to map ids to display names; an id with no user shows as "—".
        var users = await _db.Users.AsNoTracking().ToListAsync(ct);
        var nameById = users.ToDictionary(u => u.Id, u => u.DisplayName);

        // One row per provider, heaviest booked minutes first.
        return inWindow.GroupBy(a => a.ProviderId!.Value)
            .Select(g =>
            {
                var name = nameById.TryGetValue(g.Key, out var n) ? n : "—";
                var minutes = g.Sum(a => a.DurationMinutes);
                return new DoctorLoad(name, Initials(name), minutes, g.Count());
            }).OrderByDescending(x => x.Minutes).ToList();
    }

    private static string Initials(string name)
    {
        // Drops "Dr. " before splitting, so "Dr. Ana Maria Lopez" gives "AL".
        var parts = name.Replace("Dr. ", "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "";
        var first = parts[0][0];
        // A one-word name pairs with a space that Trim removes, leaving a single letter.
        var last = parts.Length > 1 ? parts[^1][0] : ' ';
        return $"{char.ToUpperInvariant(first)}{char.ToUpperInvariant(last)}".Trim();
    }

    public partial Task<DashboardCharts> ChartsAsync(DateOnly today, Guid? locationId = null, CancellationToken ct = default);

    public partial Task<IReadOnlyList<DrillRow>> DrillAsync(DateOnly today, DashboardDrill kind, Guid? locationId = null, CancellationToken ct = default);

    /// <summary>
    /// A time of 23:30 at -05:00 on one day is 04:30 UTC on the next, so it falls on the next day's
    /// date.
    /// </summary>
    internal static bool IsWithinDateWindow(DateTimeOffset at, DateOnly from, DateOnly to)
    {
        var d = DateOnly.FromDateTime(at.UtcDateTime.Date);
        return d >= from && d <= to;
    }

    /// <summary>
    /// Same inclusive UTC-date test as IsWithinDateWindow.
    /// </summary>
    internal static bool IsInDateRange(DateTimeOffset at, DateOnly f, DateOnly t)
    {
        var d = DateOnly.FromDateTime(at.UtcDateTime.Date);
        return d >= f && d <= t;
    }

    /// <summary>
    /// Takes the UTC calendar date, matching the window tests above.
    /// </summary>
    internal static DateOnly DateOf(DateTimeOffset at) => DateOnly.FromDateTime(at.UtcDateTime.Date);

    /// <summary>
    /// Formatting is delegated to MoneyFormatter.Current.
    /// </summary>
    internal static string Money(decimal v) => MoneyFormatter.Current.Format(v);
}
