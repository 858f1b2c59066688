/*
 * Builds the dashboard's KPI snapshot for one day and an optional location. It loads invoices,
 * credit notes, payments and refunds once, for the span from the first of the previous month
 * through today. It then slices those lists in memory into month-to-date totals, prior-period
 * totals and a seven-day trend. Appointments, the active dentist count and clinic day hours feed
 * the no-show and utilization figures, while per-provider revenue and A/R aging come from helper
 * calls. Every query is awaited in turn on the single shared context.
 */
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Scheduling;
using PelviTro.Shared.Contracts;
using Microsoft.EntityFrameworkCore;

namespace PelviTro.Infrastructure.Persistence;

// Dashboard aggregate: the KPIs and charts, each a bounded read of existing tables (no materialized tables).
public sealed partial class EfDashboardQueries : IDashboardQueries
{
    public async partial Task<DashboardStats> GetAsync(DateOnly today, Guid? locationId, CancellationToken ct)
    {
        var monthStart = new DateOnly(today.Year, today.Month, 1);
        // Inclusive count: with today on March 10 this gives 10.
        var dayCount = today.DayNumber - monthStart.DayNumber + 1;                 // month-to-date window
        var prevStart = monthStart.AddMonths(-1);
        // The prior window has the same length and starts on the previous month's first day. On
        // March 31, Feb 1 plus 30 days lands on March 3, so the next line clips it to the last day
        // of February.
        var prevEnd = prevStart.AddDays(dayCount - 1);
        if (prevEnd >= monthStart) prevEnd = monthStart.AddDays(-1);
        var fromYmd = PelviTroDbContext.Ymd(prevStart);                            // widest window we query (prev month)
        var toYmd = PelviTroDbContext.Ymd(today);

        // Voided invoices never count, and a null locationId means every location.
        var invoices = await _db.Invoices.AsNoTracking()
            .Where(i => i.Status != InvoiceStatus.Voided && (locationId == null || i.LocationId == locationId))
            .Where(i => i.IssuedYmd >= fromYmd && i.IssuedYmd <= toYmd).ToListAsync(ct);
        // Credit notes, refunds and payments are matched to a location through the invoice they
        // reference.
        var credits = await _db.CreditNotes.AsNoTracking()
            .Where(c => c.IssuedYmd >= fromYmd && c.IssuedYmd <= toYmd)
            .Where(c => locationId == null || _db.Invoices.Any(i => i.Id == c.InvoiceId && i.LocationId == locationId)).ToListAsync(ct);
        var refunds = await _db.Refunds.AsNoTracking()
            .Where(r => r.RefundedYmd >= fromYmd && r.RefundedYmd <= toYmd)
            .Where(r => locationId == null || _db.Invoices.Any(i => i.Id == r.InvoiceId && i.LocationId == locationId)).ToListAsync(ct);
        var payments = await _db.Payments.AsNoTracking()
            .Where(p => p.PaidYmd >= fromYmd && p.PaidYmd <= toYmd)
            .Where(p => locationId == null || _db.Invoices.Any(i => i.Id == p.InvoiceId && i.LocationId == locationId)).ToListAsync(ct);

        // Revenue is invoice grand totals minus credit notes. It can go negative when credits
        // outweigh new charges in the window.
        var revMonth = invoices.Where(i => i.IssuedYmd >= PelviTroDbContext.Ymd(monthStart) && i.IssuedYmd <= toYmd).Sum(i => i.Grand)
                     - credits.Where(c => c.IssuedYmd >= PelviTroDbContext.Ymd(monthStart) && c.IssuedYmd <= toYmd).Sum(c => c.Amount);
        var revPrev = invoices.Where(i => i.IssuedYmd >= fromYmd && i.IssuedYmd <= PelviTroDbContext.Ymd(prevEnd)).Sum(i => i.Grand)
                    - credits.Where(c => c.IssuedYmd >= fromYmd && c.IssuedYmd <= PelviTroDbContext.Ymd(prevEnd)).Sum(c => c.Amount);
        // Collections net refunds against payments over the same two windows.
        var colMonth = payments.Where(p => p.PaidYmd >= PelviTroDbContext.Ymd(monthStart) && p.PaidYmd <= toYmd).Sum(p => p.Amount)
                     - refunds.Where(r => r.RefundedYmd >= PelviTroDbContext.Ymd(monthStart) && r.RefundedYmd <= toYmd).Sum(r => r.Amount);
        var colPrev = payments.Where(p => p.PaidYmd >= fromYmd && p.PaidYmd <= PelviTroDbContext.Ymd(prevEnd)).Sum(p => p.Amount)
                    - refunds.Where(r => r.RefundedYmd >= fromYmd && r.RefundedYmd <= PelviTroDbContext.Ymd(prevEnd)).Sum(r => r.Amount);

        // Scheduling: no-show rate and utilization, MTD vs prior month.
        var appts = await _db.Appointments.AsNoTracking().ToListAsync(ct);
        // All appointments are loaded and the location is applied in memory, so both periods are
        // sliced from one list.
        if (locationId is { } apptLoc) appts = appts.Where(a => a.LocationId == apptLoc).ToList();
        var (noShowMtd, bookedMtd) = NoShowAndBooked(appts, monthStart, today);
        var (noShowPrev, bookedPrev) = NoShowAndBooked(appts, prevStart, prevEnd);
        // The query has no location filter, so this counts active dentists across all locations.
        var dentists = await _db.Users.AsNoTracking().CountAsync(u => u.RoleKey == "dentist" && u.IsActive, ct);

        var clinicSettings = await _db.ClinicSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        // When no settings row exists, both bounds reach DayWindowMinutes as null.
        var dayMin = DayWindowMinutes(clinicSettings?.DayStart, clinicSettings?.DayEnd);
        var utilMtd = Utilization(bookedMtd, dentists, WorkingDays(monthStart, today), dayMin);
        var utilPrev = Utilization(bookedPrev, dentists, WorkingDays(prevStart, prevEnd), dayMin);

        // 7-day revenue trend (oldest → today), charge − credit per day. (Pure revenue; collections are in the month card.)
        var trend = new List<DayBar>();
        // Counting k down from 6 to 0 puts the oldest day first. The label is the first three
        // letters of the English day name, e.g. "Monday" gives "Mon".
        for (int k = 6; k >= 0; k--)
        {
            var day = today.AddDays(-k);
            // Rows are bucketed by the UTC date of IssuedAt, not by IssuedYmd.
            trend.Add(new DayBar(day.DayOfWeek.ToString()[..3],
                invoices.Where(inv => DateOnly.FromDateTime(inv.IssuedAt.UtcDateTime.Date) == day).Sum(inv => inv.Grand)
              - credits.Where(c => DateOnly.FromDateTime(c.IssuedAt.UtcDateTime.Date) == day).Sum(c => c.Amount),
                day.DayOfWeek));
        }

        // Doctor load and revenue per provider (MTD).
        var doctorLoad = await DoctorLoadsAsync(appts, monthStart, today, ct);
        var byProvider = await ProviderRevenuesAsync(invoices, payments, refunds, monthStart, today, locationId, ct);
        var aging = await ArCalculator.ComputeAsync(_db, today, locationId, ct);

        // Aging: outstanding A/R total and the over-90-days part. Reuses ArCalculator.
        var arTotal = aging.Sum(a => a.Balance);
        // The comparison is strict, so balances exactly 90 days old count only toward the total.
        var arOver90 = aging.Where(a => a.Days > 90).Sum(a => a.Balance);

        // The no-show delta also receives whether the prior window had any appointments; the
        // utilization delta gets only the two rates.
        return new DashboardStats(revMonth, DeltaPct(revMonth, revPrev), colMonth, DeltaPct(colMonth, colPrev),
            noShowMtd, PointsDelta(noShowMtd, noShowPrev, HadAppointments(appts, prevStart, prevEnd)), utilMtd, PointsDelta(utilMtd, utilPrev),
            trend, doctorLoad, byProvider, arTotal, arOver90);
    }
}
