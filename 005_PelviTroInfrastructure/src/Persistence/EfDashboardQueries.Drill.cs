/*
 * Builds the name/value rows behind one dashboard widget, picked by a DashboardDrill value and
 * optionally narrowed to one location. DrillAsync works out a month-to-date LocalDate range from
 * the given day and reads through the shared _db context without tracking. Each case then groups,
 * sorts and formats the loaded rows in memory. Amounts are formatted by Money, and aged balances
 * come from ArCalculator. Any kind without its own case falls through to booked time by clinician.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Identity;
using PelviTro.Domain.Patients;
using PelviTro.Domain.Scheduling;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Drill-down rows behind the dashboard widgets for the clinic's local "today". Month-to-date
/// ranges are LocalDate keys (PelviTroDbContext.Ymd).
/// </summary>
public sealed partial class EfDashboardQueries : IDashboardQueries
{
    public async partial Task<IReadOnlyList<DrillRow>> DrillAsync(
        DateOnly today, DashboardDrill kind, Guid? locationId, CancellationToken ct)
    {
        // For day 17 of a month the range runs from key of day 1 to key of day 17, both ends
        // inclusive.
        var monthStart = new DateOnly(today.Year, today.Month, 1);
        var fromYmd = PelviTroDbContext.Ymd(monthStart);
        var toYmd = PelviTroDbContext.Ymd(today);

        switch (kind)
        {
            // Top services this month by REVENUE — grouped off the invoice's own lines (descriptions
            // are the service names the invoice line froze), not by joining the Service table.
            case DashboardDrill.ProductionByProcedure:
            {
                // Lines are eagerly included because revenue is summed after the invoices are
                // materialized; voided invoices never count.
                var invoices = await _db.Invoices.AsNoTracking()
                    .Include(i => i.Lines).Where(i => i.Status != InvoiceStatus.Voided)
                    .Where(i => locationId == null || i.LocationId == locationId)
                    .Where(i => i.IssuedYmd >= fromYmd && i.IssuedYmd <= toYmd).ToListAsync(ct);
                return invoices.SelectMany(i => i.Lines).GroupBy(l => l.Description)
                    .Select(g => (Name: g.Key, Total: g.Sum(l => l.UnitPrice * l.Quantity)))
                    .OrderByDescending(x => x.Total).Take(8)
                    .Select(x => new DrillRow(x.Name, Money(x.Total))).ToList();
            }
            // Revenue by payment method this month — payments count; refunds in the same range come off.
            case DashboardDrill.CollectedByMethod:
            {
                // Payments carry no location here, so location is checked through a correlated
                // lookup on the paid invoice.
                var payments = await _db.Payments.AsNoTracking()
                    .Where(p => p.PaidYmd >= fromYmd && p.PaidYmd <= toYmd)
                    .Where(p => locationId == null || _db.Invoices.Any(i => i.Id == p.InvoiceId && i.LocationId == locationId))
                    .ToListAsync(ct);
                // Refunds are summed per method up front so each payment group can subtract its
                // own total.
                var refundsByMethod = (await _db.Refunds.AsNoTracking()
                    .Where(r => r.RefundedYmd >= fromYmd && r.RefundedYmd <= toYmd)
                    .Where(r => locationId == null || _db.Invoices.Any(i => i.Id == r.InvoiceId && i.LocationId == locationId))
                    .ToListAsync(ct))
                    .GroupBy(r => r.Method).ToDictionary(g => g.Key, g => g.Sum(r => r.Amount));
                // Card payments of 500 with card refunds of 120 give 380. A method with refunds
                // but no payments produces no row, and net can go negative.
                return payments.GroupBy(p => p.Method)
                    .Select(g => (Method: g.Key, Net: g.Sum(p => p.Amount)
                        - (refundsByMethod.TryGetValue(g.Key, out var refunded) ? refunded : 0m)))
                    .OrderByDescending(x => x.Net)
                    .Select(x => new DrillRow(x.Method.ToString(), Money(x.Net))).ToList();
            }
            // Patients with aged balances — oldest debt first, then the largest.
            case DashboardDrill.ArAging:
            {
                var aged = await ArCalculator.ComputeAsync(_db, today, locationId, ct);
                // Returning early skips the patient query when nothing is aged.
                if (aged.Count == 0) return Array.Empty<DrillRow>();
                var ids = aged.Select(a => a.PatientId).Distinct().ToList();
                var patients = await _db.Patients.AsNoTracking().Where(p => ids.Contains(p.Id))
                    .ToListAsync(ct);
                // Patients whose record is not found show as a dash.
                var names = patients.ToDictionary(p => p.Id, p => p.FullName);
                // Longer overdue days sort first; ties go to the larger balance, capped at eight
                // rows.
                return aged.OrderByDescending(a => a.Days).ThenByDescending(a => a.Balance)
                    .Take(8)
                    .Select(a => new DrillRow(
                        names.TryGetValue(a.PatientId, out var patientName) ? patientName : "—",
                        Money(a.Balance))).ToList();
            }
            // No-shows counted per day of the week.
            case DashboardDrill.NoShowsByWeekday:
            {
                // Only the status filter runs in the database.
                var appts = await _db.Appointments.AsNoTracking()
                    .Where(a => a.Status == AppointmentStatus.NoShow).ToListAsync(ct);
                // The location filter and weekday grouping run in memory over every no-show,
                // with no date range applied.
                return appts
                    .Where(a => locationId == null || a.LocationId == locationId)
                    .GroupBy(a => a.Start.UtcDateTime.DayOfWeek)
                    .OrderByDescending(g => g.Count())
                    .Select(g => new DrillRow(g.Key.ToString(), g.Count().ToString())).ToList();
            }
            // Each clinician's share of the booked minutes.
            case DashboardDrill.BookedTimeByDoctor:
            default:
            {
                // Cancelled, completed and unassigned appointments are excluded, and no date range
                // applies.
                var appts = await _db.Appointments.AsNoTracking()
                    .Where(a => a.Status != AppointmentStatus.Cancelled
                        && a.Status != AppointmentStatus.Completed && a.ProviderId != null).ToListAsync(ct);
                var scoped = appts.Where(a => locationId == null || a.LocationId == locationId).ToList();
                // Every user is loaded just to map provider ids to display names; unknown ids show
                // as a dash.
                var users = await _db.Users.AsNoTracking().ToListAsync(ct);
                var nameById = users.ToDictionary(u => u.Id, u => u.DisplayName);
                // The floor of 1 avoids dividing by zero when there are no minutes. For example,
                // 90 of 240 minutes prints 37.5%.
                var total = Math.Max(scoped.Sum(a => a.DurationMinutes), 1);
                return scoped.GroupBy(a => a.ProviderId!.Value)
                    .Select(g => (Name: nameById.TryGetValue(g.Key, out var name) ? name : "—",
                        Minutes: g.Sum(a => a.DurationMinutes)))
                    .OrderByDescending(x => x.Minutes)
                    .Select(x => new DrillRow(x.Name, $"{x.Minutes * 100m / total:0.#}% of slice")).ToList();
            }
        }
    }
}
