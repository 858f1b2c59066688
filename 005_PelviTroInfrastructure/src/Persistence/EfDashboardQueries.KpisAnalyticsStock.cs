/*
 * Builds the admin dashboard's figures (KPI tiles, charts, drill-down lists, month-over-month
 * analytics and stock control) from the billing, scheduling, finance and inventory tables. Each
 * public method starts from TenantToday and derives a month window from it. That window is either
 * a UTC range from ClinicLocalTime or a local month start compared against dates through
 * OrgLocalDate, InRange or UTC calendar days. Billing rows are fetched bounded by those ranges and
 * netted in memory: invoices less credit notes for revenue, and payments less refunds for cash,
 * grouped by day or payment method. Appointments are enumerated from the context and filtered
 * client-side, and the methods share only Db and the helpers of this partial class.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Common;
using PelviTro.Domain.Inventory;
using PelviTro.Domain.Scheduling;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// SQL aggregation for the admin dashboard. Every query is org-scoped through
/// the context's global tenant filter and bounded to the org's local "today".
/// EF has no timestamp⋈date join, so the join-shaped metrics run client-side
/// over day-bounded sets; the rest are grouped aggregate queries.
/// </summary>
public sealed partial class EfDashboardQueries : IDashboardQueries
{
    /// <summary>
    /// Produces the KPI tiles: AR at today and at the month range start, month revenue, net cash, a
    /// per-method cash mix, and two counts of today's appointments. Money figures pass through
    /// Round; the counts do not.
    /// </summary>
    public async Task<DashboardKpis> GetKpisAsync(Guid? locationId, CancellationToken ct)
    {
        var today = TenantToday();
        // from and to bound the current month; both ends are compared inclusively in the four
        // billing queries below.
        var (from, to) = ClinicLocalTime.MonthUtcRange(today);
        var arToday = await NetArAsync(today, locationId, ct);
        var arMonth = await NetArAsync(from, locationId, ct);

        // Only the needed columns are projected. None of the four billing queries applies
        // locationId, so revenue and cash cover every location, while the appointment counts below
        // honour it.
        var invoices = await Db.Invoices.AsNoTracking()
            .Where(i => i.IssuedAt >= from && i.IssuedAt <= to).Select(i => new { i.GrandTotal }).ToListAsync(ct);
        var credits = await Db.CreditNotes.AsNoTracking()
            .Where(c => c.IssuedAt >= from && c.IssuedAt <= to).Select(c => new { c.GrandTotal }).ToListAsync(ct);
        var payments = await Db.Payments.AsNoTracking().Where(p => p.PaidAt >= from && p.PaidAt <= to)
            .Select(p => new { p.Amount, p.Method }).ToListAsync(ct);
        var refunds = await Db.Refunds.AsNoTracking().Where(r => r.RefundedAt >= from && r.RefundedAt <= to)
            .Select(r => new { r.Amount, r.Method }).ToListAsync(ct);
        // Revenue is invoiced minus credited, e.g. 1,000 invoiced and 150 credited gives 850; cash
        // is paid minus refunded in the same way.
        var revenue = invoices.Sum(i => i.GrandTotal) - credits.Sum(c => c.GrandTotal);
        var cash = payments.Sum(p => p.Amount) - refunds.Sum(r => r.Amount);
        // Each method's slice nets only refunds of that same method. Refunds under a method with
        // no payments this month lower cash but appear in no slice. E.g. Card payments of 500 with
        // Card refunds of 50 give a Card slice of 450.
        var byMethod = payments.GroupBy(p => p.Method).Select(g =>
            new MethodSlice(g.Key.ToString(), Round(g.Sum(p => p.Amount) - refunds.Where(r => r.Method == g.Key).Sum(r => r.Amount)))).ToList();

        var monthStart = ClinicLocalTime.MonthStartOf(today);
        // AsEnumerable reads appointment rows into memory and InRange filters them per row; the
        // sequence is lazy, so each of the two Count calls below enumerates it again.
        var appts = Db.Appointments.AsNoTracking().AsEnumerable().Where(a => InRange(a.Start, monthStart, today));
        // Appended to the lazy sequence, so the location filter applies to both counts; a null
        // locationId keeps every location.
        if (locationId is { } l) appts = appts.Where(a => a.LocationId == l);

        // The last two arguments are today's appointments and the subset with a provider assigned;
        // e.g. 12 appointments today, 9 with a provider, gives 12 and 9.
        return new DashboardKpis(Round(arToday), Round(arMonth), Round(revenue), Round(cash), byMethod,
            appts.Count(a => OrgLocalDate(a.Start) == today),
            appts.Count(a => a.ProviderId is not null && OrgLocalDate(a.Start) == today));
    }

    /// <summary>
    /// Builds the month's chart series: a daily revenue/collection/refund trend, net payment mix,
    /// status funnel, weekday volume and the top eight services by billed amount.
    /// </summary>
    public async Task<DashboardCharts> GetChartsAsync(Guid? locationId, CancellationToken ct)
    {
        var today = TenantToday(); var monthStart = ClinicLocalTime.MonthStartOf(today);
        var (from, to) = ClinicLocalTime.MonthUtcRange(today);
        // MonthRange re-checks each row fetched by the UTC range against the org-local window
        // monthStart..today, dropping rows whose local date falls outside it.
        bool MonthRange(DateTimeOffset at) { var d = OrgLocalDate(at); return d >= monthStart && d <= today; }

        // Revenue trend — grouped daily revenue/collection/refund series.
        var invR = await Db.Invoices.AsNoTracking().Where(i => i.IssuedAt >= from && i.IssuedAt <= to)
            .Select(i => new { i.IssuedAt, i.GrandTotal }).ToListAsync(ct);
        var crR = await Db.CreditNotes.AsNoTracking().Where(c => c.IssuedAt >= from && c.IssuedAt <= to)
            .Select(c => new { c.IssuedAt, c.GrandTotal }).ToListAsync(ct);
        var payR = await Db.Payments.AsNoTracking().Where(p => p.PaidAt >= from && p.PaidAt <= to)
            .Select(p => new { p.PaidAt, p.Method, p.Amount }).ToListAsync(ct);
        var refR = await Db.Refunds.AsNoTracking().Where(r => r.RefundedAt >= from && r.RefundedAt <= to)
            .Select(r => new { r.RefundedAt, r.Method, r.Amount }).ToListAsync(ct);
        var invM = invR.Where(x => MonthRange(x.IssuedAt)).ToList();
        var crM = crR.Where(c => MonthRange(c.IssuedAt)).ToList();
        var payM = payR.Where(p => MonthRange(p.PaidAt)).ToList();
        var refM = refR.Where(r => MonthRange(r.RefundedAt)).ToList();
        // Collections and refunds are pre-summed per local day; a day with no rows reads as 0
        // through GetValueOrDefault.
        var payByDay = payM.GroupBy(p => OrgLocalDate(p.PaidAt)).ToDictionary(g => g.Key, g => g.Sum(p => p.Amount));
        var refByDay = refM.GroupBy(r => OrgLocalDate(r.RefundedAt)).ToDictionary(g => g.Key, g => g.Sum(r => r.Amount));
        var trend = new List<RevenueTrendPoint>();
        // One point per local day from the 1st through today inclusive, so on the 5th the trend
        // has five points even if some days had no activity.
        for (var dd = monthStart; dd <= today; dd = dd.AddDays(1))
        {
            // day captures the current date for the lambdas; revenue rescans invM and crM for each
            // day, while collections and refunds come from the dictionaries.
            var day = dd;
            trend.Add(new RevenueTrendPoint(
                dd.ToString("MM-dd"),
                Round(invM.Where(x => OrgLocalDate(x.IssuedAt) == day).Sum(x => x.GrandTotal)
                    - crM.Where(c => OrgLocalDate(c.IssuedAt) == day).Sum(c => c.GrandTotal)),
                Round(payByDay.GetValueOrDefault(day)),
                Round(refByDay.GetValueOrDefault(day))));
        }

        // Payment mix — net by method this month.
        var refundByMethod = refM.GroupBy(r => r.Method).ToDictionary(g => g.Key, g => g.Sum(r => r.Amount));
        // Same netting as the KPI slices but with refunds pre-grouped by method; a method that
        // only has refunds gets no slice.
        var payMix = payM.GroupBy(p => p.Method).Select(g =>
            new MethodSlice(g.Key.ToString(), Round(g.Sum(p => p.Amount) - refundByMethod.GetValueOrDefault(g.Key, 0m)))).ToList();

        // Appointment funnel + day-of-week: client-side (timestamp⋈local date).
        var apptsQ = Db.Appointments.AsNoTracking().AsEnumerable().Where(a => InRange(a.Start, monthStart, today));
        // The location filter runs client-side after the month filter; a null locationId keeps all
        // locations.
        if (locationId is { } l) apptsQ = apptsQ.Where(a => a.LocationId == l);
        // Materialised once so the funnel and weekday counts share one read of the table.
        var appts = apptsQ.ToList();
        // Each step counts appointments currently in that status; appointments in any status
        // outside these five fall in no step, so the steps need not add up to the month total.
        var funnel = new List<FunnelStep>
        {
            new(AppointmentPipeline.StatusLabel(AppointmentStatus.Booked), appts.Count(a => a.Status == AppointmentStatus.Booked)),
            new(AppointmentPipeline.StatusLabel(AppointmentStatus.Confirmed), appts.Count(a => a.Status == AppointmentStatus.Confirmed)),
            new(AppointmentPipeline.StatusLabel(AppointmentStatus.CheckedIn), appts.Count(a => a.Status == AppointmentStatus.CheckedIn)),
            new(AppointmentPipeline.StatusLabel(AppointmentStatus.Completed), appts.Count(a => a.Status == AppointmentStatus.Completed)),
            new(AppointmentPipeline.StatusLabel(AppointmentStatus.NoShow), appts.Count(a => a.Status == AppointmentStatus.NoShow))
        };
        // Weekdays come from the UTC calendar day of Start; only weekdays with appointments get a
        // slice, in the order GroupBy first meets them.
        var dow = appts.GroupBy(a => a.Start.UtcDateTime.DayOfWeek).Select(g =>
            new MethodSlice(g.Key.ToString(), g.Count())).ToList();

        // Top services by billed amount (lines → invoice.IssuedAt in month).
        var svcLines = await (from l2 in Db.InvoiceLines.AsNoTracking()
                              join inv in Db.Invoices.AsNoTracking() on l2.InvoiceId equals inv.Id
                              where inv.IssuedAt >= @from && inv.IssuedAt <= to
                              select new { l2.UnitPrice, l2.Quantity, l2.Description }).ToListAsync(ct);
        // Lines are grouped by Description text alone, summed as UnitPrice × Quantity, and the
        // eight largest are kept; e.g. lines of 80×1 and 80×2 for the same description merge into
        // one 240 slice. The join uses the UTC month range and no location filter.
        var topSvc = svcLines.GroupBy(l => l.Description).Select(g => (Name: g.Key, Amt: g.Sum(l => l.UnitPrice * l.Quantity)))
            .OrderByDescending(x => x.Amt).Take(8).Select(x => new MethodSlice(x.Name, Round(x.Amt))).ToList();

        return new DashboardCharts(trend, payMix, funnel, dow, topSvc);
    }

    /// <summary>
    /// Returns drill-down rows for the tile named by kind; an unrecognised kind yields an empty
    /// list. Branches with several awaits run inside an immediately invoked async lambda, so each
    /// switch arm stays one expression.
    /// </summary>
    public async Task<IReadOnlyList<DrillRow>> GetDetailAsync(string kind, Guid? locationId, CancellationToken ct)
    {
        var today = TenantToday(); var monthStart = ClinicLocalTime.MonthStartOf(today);
        // InMonthUtc compares the UTC calendar date of a timestamp with the local month bounds;
        // only the two appointment branches use it.
        bool InMonthUtc(DateTimeOffset at) { var d = DateOnly.FromDateTime(at.UtcDateTime); return d >= monthStart && d <= today; }
        // Invoices keep the 50 most recent by IssuedAt, with a value joining Money(GrandTotal) and
        // the status. Revenue groups all month lines by description with no cap, largest first.
        return kind switch
        {
            // drill/invoice → invoices issued in the month (grand total).
            DashboardDrillKind.Invoices => (await Db.Invoices.AsNoTracking()
                .Where(i => i.IssuedAt >= ClinicLocalTime.FromOrgLocalDay(monthStart) && i.IssuedAt <= ClinicLocalTime.FromLocalDayInclusiveEnd(today))
                .OrderByDescending(i => i.IssuedAt).Take(50).ToListAsync(ct))
                .Select(i => new DrillRow($"{i.InvoiceNumber} · {i.CustomerName}", Money(i.GrandTotal) + " · " + i.Status)).ToList(),

            // drill/revenue → billed amount per service this month.
            DashboardDrillKind.Revenue => (await (from l2 in Db.InvoiceLines.AsNoTracking()
                                                  join inv in Db.Invoices.AsNoTracking() on l2.InvoiceId equals inv.Id
                                                  where inv.IssuedAt >= ClinicLocalTime.FromOrgLocalDay(monthStart) && inv.IssuedAt <= ClinicLocalTime.FromLocalDayInclusiveEnd(today)
                                                  select l2).ToListAsync(ct))
                .GroupBy(l => l.Description).Select(g => (Name: g.Key, Amt: g.Sum(l => l.UnitPrice * l.Quantity)))
                .OrderByDescending(x => x.Amt).Select(x => new DrillRow(x.Name, Money(x.Amt))).ToList(),

            // drill/ar → individual aged balances.
            DashboardDrillKind.Ar => await ((Func<Task<List<DrillRow>>>)(async () =>
            {
                // Aged balances are computed at today for the whole org; locationId takes no part
                // in this branch.
                var aged = await ArCalculator.ComputeAsync(Db, today, ct);
                var agedIds = aged.Select(a => a.PatientId).ToList();
                // Patient names for all aged ids come from one query; a missing or blank name
                // shows as a dash.
                var names = (await Db.Patients.AsNoTracking().Where(p => agedIds.Contains(p.Id)).ToListAsync(ct))
                    .ToDictionary(p => p.Id, p => p.FullName);
                // Oldest debts first, ties broken by larger balance, capped at 50; each value
                // joins Money(Balance) with the age, as in "… · 45d".
                return aged.OrderByDescending(a => a.Days).ThenByDescending(a => a.Balance).Take(50).Select(a =>
                    new DrillRow(names.TryGetValue(a.PatientId, out var nm) && !string.IsNullOrWhiteSpace(nm) ? nm : "—",
                        Money(a.Balance) + " · " + a.Days + "d")).ToList();
            }))(),

            // drill/collected → tender mix (payments net of refunds).
            DashboardDrillKind.Collected => await ((Func<Task<List<DrillRow>>>)(async () =>
            {
                // Payments and refunds are loaded as whole entities, from the org-local month
                // start through the inclusive end of today.
                var pays = await Db.Payments.AsNoTracking()
                    .Where(p => p.PaidAt >= ClinicLocalTime.FromOrgLocalDay(monthStart) && p.PaidAt <= ClinicLocalTime.FromLocalDayInclusiveEnd(today)).ToListAsync(ct);
                var refs = await Db.Refunds.AsNoTracking()
                    .Where(r => r.RefundedAt >= ClinicLocalTime.FromOrgLocalDay(monthStart) && r.RefundedAt <= ClinicLocalTime.FromLocalDayInclusiveEnd(today)).ToListAsync(ct);
                var refundsByMethod = refs.GroupBy(r => r.Method).ToDictionary(g => g.Key, g => g.Sum(r => r.Amount));
                // Net per method is payments minus same-method refunds, or minus 0 when there are
                // none; e.g. Cash 300 paid and 20 refunded gives 280. Rows sort by net descending,
                // and methods with only refunds are absent.
                return pays.GroupBy(p => p.Method).Select(g => (g.Key, Net: g.Sum(p => p.Amount) - (refundsByMethod.TryGetValue(g.Key, out var refunded) ? refunded : 0m)))
                    .OrderByDescending(x => x.Net).Select(x => new DrillRow(x.Key.ToString(), Money(x.Net))).ToList();
            }))(),

            // drill/appointments → month volume per weekday, client-side.
            DashboardDrillKind.Appointments => Db.Appointments.AsNoTracking().AsEnumerable()
                .Where(a => InMonthUtc(a.Start) && (!locationId.HasValue || a.LocationId == locationId))
                .GroupBy(a => a.Start.UtcDateTime.DayOfWeek).OrderByDescending(g => g.Count())
                .Select(g => new DrillRow(g.Key.ToString(), g.Count().ToString())).ToList(),

            // drill/idleProviders → busiest by share of scheduled minutes this month.
            DashboardDrillKind.IdleProviders => await ((Func<Task<List<DrillRow>>>)(async () =>
            {
                // Only appointments with a provider count; they are materialised so total can be
                // summed before grouping.
                var appts = Db.Appointments.AsNoTracking().AsEnumerable()
                    .Where(a => InMonthUtc(a.Start) && a.ProviderId is not null && (!locationId.HasValue || a.LocationId == locationId)).ToList();
                // Every ClinicUser is loaded to map ids to display names; a provider id with no
                // match shows as a dash.
                var nameById = (await Db.ClinicUsers.AsNoTracking().ToListAsync(ct)).ToDictionary(u => u.Id, u => u.DisplayName);
                // total is the month's scheduled minutes across all providers in the filtered set.
                var total = appts.Sum(a => a.DurationMinutes);
                // Each provider's share is Min × 100 / total, busiest first; e.g. 100 of 400
                // minutes gives 25%. With no appointments the grouping is empty, so the division
                // is never evaluated.
                return appts.GroupBy(a => a.ProviderId!.Value)
                    .Select(g => (Name: nameById.TryGetValue(g.Key, out var n) ? n : "—", Min: g.Sum(a => a.DurationMinutes)))
                    .OrderByDescending(x => x.Min).Select(x => new DrillRow(x.Name, $"{x.Min * 100 / total}%")).ToList();
            }))(),

            _ => new List<DrillRow>()
        };
    }

    /// <summary>
    /// Compares the current month to date with the whole previous month: revenue, invoice counts,
    /// net collections, service mixes by category, budget expense categories, method mix and
    /// weekday revenue. Rows are fetched from the previous month's start onward and split in memory
    /// into the two windows.
    /// </summary>
    public async Task<DashboardAnalytics> GetAnalyticsAsync(Guid? locationId, CancellationToken ct)
    {
        var today = TenantToday();
        var monthStart = ClinicLocalTime.MonthStartOf(today);
        var prevStart = monthStart.AddMonths(-1);
        // prevStart..prevEnd spans the full previous calendar month, ending the day before
        // monthStart.
        var prevEnd = monthStart.AddDays(-1);

        // Current and previous month billing, filtered client-side by local date.
        var invAll = await Db.Invoices.AsNoTracking().Where(i => i.IssuedAt >= ClinicLocalTime.FromOrgLocalDay(prevStart)).ToListAsync(ct);
        var crAll = await Db.CreditNotes.AsNoTracking().Where(c => c.IssuedAt >= ClinicLocalTime.FromOrgLocalDay(prevStart)).ToListAsync(ct);
        // Each fetched set is split by InRange into month-to-date and previous month; rows dated
        // after today land in neither.
        var invMonth = invAll.Where(i => InRange(i.IssuedAt, monthStart, today)).ToList();
        var crMonth = crAll.Where(c => InRange(c.IssuedAt, monthStart, today)).ToList();
        var invPrev = invAll.Where(i => InRange(i.IssuedAt, prevStart, prevEnd)).ToList();
        var crPrev = crAll.Where(c => InRange(c.IssuedAt, prevStart, prevEnd)).ToList();
        var payAll = await Db.Payments.AsNoTracking().Where(p => p.PaidAt >= ClinicLocalTime.FromOrgLocalDay(prevStart)).ToListAsync(ct);
        var refAll = await Db.Refunds.AsNoTracking().Where(r => r.RefundedAt >= ClinicLocalTime.FromOrgLocalDay(prevStart)).ToListAsync(ct);
        var payMonth = payAll.Where(p => InRange(p.PaidAt, monthStart, today)).ToList();
        var refMonth = refAll.Where(r => InRange(r.RefundedAt, monthStart, today)).ToList();
        var payPrev = payAll.Where(p => InRange(p.PaidAt, prevStart, prevEnd)).ToList();
        var refPrev = refAll.Where(r => InRange(r.RefundedAt, prevStart, prevEnd)).ToList();

        // Invoice lines for the services mix.
        var pool = invMonth.Select(i => i.Id).Concat(invPrev.Select(i => i.Id)).ToList();
        // Lines for both months' invoices come from one Contains query and become tuples to match
        // Mix's parameter type.
        var lines = (await Db.InvoiceLines.AsNoTracking().Where(l => pool.Contains(l.InvoiceId))
            .Select(l => new { l.InvoiceId, l.Description, l.UnitPrice, l.Quantity }).ToListAsync(ct))
            .Select(l => (l.InvoiceId, l.Description, l.UnitPrice, l.Quantity)).ToList();

        // Month budget → categories (reference data, not org-filtered).
        var budget = await Db.MonthlyBudgets.AsNoTracking().FirstOrDefaultAsync(b => b.YearMonth == ClinicLocalTime.MonthKey(monthStart), ct);
        // lineCat maps each line's invoice id to a journal category from this month's budget; it
        // stays empty when there is no budget or no lines.
        var lineCat = new Dictionary<Guid, FinanceCategory?>();
        if (budget is not null && lines.Count > 0)
        {
            var ids = lines.Select(l => l.InvoiceId).ToHashSet();
            // Only entries of this month's budget whose RefId is one of the line invoice ids are
            // read; the null test precedes the cast to Guid.
            var je = await Db.JournalEntries.AsNoTracking().Where(e => e.BudgetId == budget.Id && e.RefId != null && ids.Contains((Guid)e.RefId))
                .Select(e => new { e.RefId, e.Category }).ToListAsync(ct);
            // For an invoice referenced by several entries, the category with the most entries
            // wins, with ties going to the first group in entry order; e.g. two BillingExpense
            // entries and one AllocatedExpense give BillingExpense.
            var byRef = je.GroupBy(e => e.RefId!.Value).ToDictionary(g => g.Key, g => g.GroupBy(e => e.Category)
                .OrderByDescending(c => c.Count()).First().Key);
            // Invoices with no matching entry are stored with a null category.
            foreach (var i in ids) lineCat[i] = byRef.GetValueOrDefault(i);
        }
        // Mix groups lines by category and description, counting Quantity and summing UnitPrice ×
        // Quantity, largest amount first.
        List<AnalyticsDto.ServiceSlice> Mix(IEnumerable<(Guid InvoiceId, string Description, decimal UnitPrice, int Quantity)> src) => src.Select(l => new { l, Cat = lineCat.GetValueOrDefault(l.InvoiceId) })
            .GroupBy(x => new { x.Cat, Name = x.l.Description })
            .Select(g => new AnalyticsDto.ServiceSlice{ Name = g.Key.Name, Count = g.Sum(x => x.l.Quantity), Amount = Round(g.Sum(x => x.l.UnitPrice * x.l.Quantity)), Category = g.Key.Cat })
            .OrderByDescending(s => s.Amount).ToList();

        // Expense categories — month_journal_entries (Debit, enum int → FinanceCategory).
        var expCur = budget is null ? new List<(FinanceCategory Cat, decimal Amt)>() : (await Db.JournalEntries.AsNoTracking()
            .Where(e => e.BudgetId == budget.Id && e.Type == JournalEntryType.Debit)
            .GroupBy(e => e.Category).Select(g => new { Cat = g.Key, Amt = g.Sum(e => e.Amount) }).ToListAsync(ct)).Select(g => (Cat: (FinanceCategory)g.Cat, Amt: g.Amt)).ToList();
        // The previous month's expenses use the budget keyed by prevStart's month; a missing
        // budget gives an empty list.
        var prevB = await Db.MonthlyBudgets.AsNoTracking().FirstOrDefaultAsync(b => b.YearMonth == ClinicLocalTime.MonthKey(prevStart), ct);
        var expPrev = prevB is null ? new List<(FinanceCategory Cat, decimal Amt)>() : (await Db.JournalEntries.AsNoTracking()
            .Where(e => e.BudgetId == prevB.Id && e.Type == JournalEntryType.Debit)
            .GroupBy(e => e.Category).Select(g => new { Cat = g.Key, Amt = g.Sum(e => e.Amount) }).ToListAsync(ct)).Select(g => (Cat: (FinanceCategory)g.Cat, Amt: g.Amt)).ToList();
        // Exp pairs each category with a label: the three expense categories get fixed names and
        // any other uses its enum name.
        List<AnalyticsDto.ExpenseRow> Exp(IEnumerable<(FinanceCategory Cat, decimal Amt)> src) => src.Select(g => new AnalyticsDto.ExpenseRow(g.Cat,
            g.Cat switch { FinanceCategory.BillingExpense => "Billing expense", FinanceCategory.AllocatedExpense => "Operating expense", FinanceCategory.CapexExpense => "Capital expenditure", _ => g.Cat.ToString() }, Round(g.Amt))).ToList();

        // Collection by method/owner.
        var methodNames = await Db.PaymentMethodAccounts.AsNoTracking().Select(m => new { m.Method, m.Name }).ToListAsync(ct);
        // Mix2 nets payments by method against same-method refunds and adds the account name from
        // PaymentMethodAccounts. The name is null when no account matches and the first match when
        // several share a method.
        List<AnalyticsDto.MethodMixRow> Mix2(IEnumerable<Payment> pays, IEnumerable<Refund> prs)
        {
            var refs = prs.GroupBy(r => r.Method).ToDictionary(g => g.Key, g => g.Sum(r => r.Amount));
            return pays.GroupBy(p => p.Method).Select(g => new AnalyticsDto.MethodMixRow(
                (int)g.Key, g.Key.ToString(),
                methodNames.FirstOrDefault(m => m.Method == g.Key)?.Name,
                Round(g.Sum(p => p.Amount) - refs.GetValueOrDefault(g.Key, 0m))))
                .OrderByDescending(r => r.Net).ToList();
        }

        // Day-of-week net revenue, summed day by day over the month.
        var dow = new Dictionary<DayOfWeek, decimal>();
        // Walks each local day of the month so far and adds that day's invoices less credit notes
        // to its weekday, matching rows by the UTC calendar date of IssuedAt. With today on the
        // 10th, three weekdays collect two days and four collect one.
        for (var dd = monthStart; dd <= today; dd = dd.AddDays(1))
        {
            var day = dd;
            dow[day.DayOfWeek] = dow.GetValueOrDefault(day.DayOfWeek)
                + invMonth.Where(inv => DateOnly.FromDateTime(inv.IssuedAt.UtcDateTime.Date) == day).Sum(inv => inv.GrandTotal)
                - crMonth.Where(c => DateOnly.FromDateTime(c.IssuedAt.UtcDateTime.Date) == day).Sum(c => c.GrandTotal);
        }

        // The three service lists filter the same current-month mix, so uncategorised services
        // appear in all three. The weekday map lists all seven days, with 0 for those with no
        // revenue.
        return new DashboardAnalytics(
            Round(invMonth.Sum(i => i.GrandTotal) - crMonth.Sum(c => c.GrandTotal)),
            Round(invPrev.Sum(i => i.GrandTotal) - crPrev.Sum(c => c.GrandTotal)),
            invMonth.Count, invPrev.Count,
            payMonth.Sum(p => p.Amount) - refMonth.Sum(r => r.Amount),
            payPrev.Sum(p => p.Amount) - refPrev.Sum(r => r.Amount),
            0, 0,
            new AnalyticsDto.CategoryRow("Billing expense reimbursed", 0, 0),
            new AnalyticsDto.CategoryRow("Operating expense reimbursed", 0, 0),
            Mix(invMonth.SelectMany(i => lines.Where(l => l.InvoiceId == i.Id))).Where(s => s.Category is null or FinanceCategory.BillingExpense).ToList(),
            Mix(invMonth.SelectMany(i => lines.Where(l => l.InvoiceId == i.Id))).Where(s => s.Category is null or FinanceCategory.AllocatedExpense).ToList(),
            Mix(invMonth.SelectMany(i => lines.Where(l => l.InvoiceId == i.Id))).Where(s => s.Category is null or FinanceCategory.CapexExpense).ToList(),
            Exp(expCur), Exp(expPrev),
            Mix2(payMonth, refMonth), Mix2(payPrev, refPrev),
            Mix(Array.Empty<(Guid, string, decimal, int)>()), Mix(Array.Empty<(Guid, string, decimal, int)>()),
            new()
            {
                [DayOfWeek.Monday] = dow.GetValueOrDefault(DayOfWeek.Monday),
                [DayOfWeek.Tuesday] = dow.GetValueOrDefault(DayOfWeek.Tuesday),
                [DayOfWeek.Wednesday] = dow.GetValueOrDefault(DayOfWeek.Wednesday),
                [DayOfWeek.Thursday] = dow.GetValueOrDefault(DayOfWeek.Thursday),
                [DayOfWeek.Friday] = dow.GetValueOrDefault(DayOfWeek.Friday),
                [DayOfWeek.Saturday] = dow.GetValueOrDefault(DayOfWeek.Saturday),
                [DayOfWeek.Sunday] = dow.GetValueOrDefault(DayOfWeek.Sunday),
            },
            new Dictionary<Guid, AnalyticsDto.ProvidersDayMix>());
    }

    /// <summary>
    /// Summarises stock: units on hand, expiry alerts among this month's non-Out movements, items
    /// at or below threshold, counts of In and Out movements, and the value of this month's
    /// movements.
    /// </summary>
    public async Task<StockControlDto> GetStockControlAsync(Guid? locationId, CancellationToken ct)
    {
        var from = ClinicLocalTime.MonthStartOf(TenantToday());
        var q = Db.StockItems.AsNoTracking().AsQueryable();
        // locationId narrows stock items only; movements are read across all locations.
        if (locationId.HasValue) q = q.Where(i => i.LocationId == locationId.Value);
        var items = await q.Select(i => new { i.ProductName, i.Quantity, i.LowStockThreshold, i.LocationId }).ToListAsync(ct);
        var moves = await Db.StockMovements.AsNoTracking().Where(m => m.At >= ClinicLocalTime.FromOrgLocalDay(from)).ToListAsync(ct);
        var alerts = 0;
        // One alert per qualifying movement, so two movements carrying the same batch add two
        // alerts.
        foreach (var m in moves.Where(m => m.Type != StockMovementType.Out
            && m.ExpiryDate is { } e && ExpiryCalculator.CalculateForOrg(e).EligibleForAlert)) alerts++;
        // Low stock includes items exactly at their threshold; the movement value sums UnitCost ×
        // Quantity over every movement type.
        return new StockControlDto(
            items.Sum(i => i.Quantity), alerts, items.Count(i => i.Quantity <= i.LowStockThreshold),
            moves.Count(m => m.Type == StockMovementType.In).ToString(),
            moves.Count(m => m.Type == StockMovementType.Out).ToString(),
            moves.Sum(m => m.UnitCost * m.Quantity));
    }

    /// <summary>
    /// Builds the stock drill-down: up to 50 item status rows, up to 50 expiry alerts soonest
    /// first, and the 50 latest movements.
    /// </summary>
    public async Task<StockControlDto> GetStockControlDetailAsync(Guid? locationId, CancellationToken ct)
    {
        var day = TenantToday();
        var items = Db.StockItems.AsNoTracking().AsQueryable();
        if (locationId.HasValue) items = items.Where(i => i.LocationId == locationId.Value);

        // Critical is at or below half the threshold, Low at or below the threshold, otherwise OK;
        // e.g. a threshold of 10 gives Critical up to 5 and Low from above 5 to 10. Ordering by
        // label text sorts Critical, Low, OK before the SQL Take(50).
        var itemRows = await items.Select(i => new DrillRow(
            (i.ProductName ?? "—"),
            i.Quantity <= (i.LowStockThreshold / 2m) ? "Critical" : i.Quantity <= i.LowStockThreshold ? "Low" : "OK"))
            .OrderBy(x => x.Value).Take(50).ToListAsync(ct);

        // Scans every non-Out movement with an expiry date, not only this month's, and runs
        // ExpiryCalculator in memory. Negative days read Expired, zero Today, otherwise e.g.
        // "12d"; an empty or null batch reads No batch.
        var alerts = (await Db.StockMovements.AsNoTracking()
            .Where(m => m.Type != StockMovementType.Out && m.ExpiryDate != null)
            .Select(m => new { m.ProductName, m.BatchNumber, m.Quantity, Expiry = m.ExpiryDate! })
            .ToListAsync(ct))
            .Select(m => new { m.ProductName, m.BatchNumber, m.Quantity, Exp = m.Expiry, Calc = ExpiryCalculator.CalculateForOrg(m.Expiry) })
            .Where(m => m.Calc.EligibleForAlert)
            .OrderBy(m => m.Calc.DaysToExpired)
            .Take(50)
            .Select(m => new DrillRow(
                $"{m.ProductName} · {(m.BatchNumber is { Length: > 0 } b ? $"Batch {b}" : "No batch")} · qty {m.Quantity}",
                m.Calc.DaysToExpired switch { < 0 => "Expired", 0 => "Today", _ => $"{m.Calc.DaysToExpired}d" }))
            .ToList();

        // The 50 latest movements across all locations, with times converted by ToOrgLocal and
        // shown on a 12-hour clock.
        var moves = (await Db.StockMovements.AsNoTracking()
            .OrderByDescending(m => m.At).Take(50)
            .Select(m => new { m.ProductName, m.Type, m.Quantity, m.At })
            .ToListAsync(ct))
            .Select(m => new DrillRow(
                $"{m.ProductName} · {m.Type} × {m.Quantity}", m.At.ToOrgLocal().ToString("yyyy-MM-dd hh:mm tt")))
            .ToList();

        return new StockControlDto(itemRows, alerts, moves);
    }
}
