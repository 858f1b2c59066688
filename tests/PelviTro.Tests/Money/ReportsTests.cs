using PelviTro.Domain.Billing;
using PelviTro.Domain.Scheduling;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using Xunit;

namespace PelviTro.Tests.Money;

public class ReportsTests
{
    /// <summary>
    /// At 10:00 UTC, the date stays the same in UTC.
    /// </summary>
    private static DateTimeOffset On(int month, int day) => new(2026, month, day, 10, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task Sales_book_ar_aging_and_provider_productivity_of_a_small_set()
    {
        using var w = new MoneyWorld();
        var ana = w.Dentist("Dr. Ana Ruiz");
        var p1 = w.Patient("Ana", "Krasniqi");
        var p2 = w.Patient("Bes", "Hoxha");
        // 100 + 18 % = 118, issued on 15 January by the dentist.
        var big = await w.IssueAsync(p1, 100m, TaxTreatment.Standard18, On(1, 15), ana);
        await w.IssueAsync(p2, 50m, at: On(3, 5));
        var voided = await w.IssueAsync(p2, 20m, at: On(3, 6));
        // The voided invoice would have been 0003, and it is missing from the sales book.
        await w.Invoices.VoidAsync(voided.Id, "gabim");
        // IssueAsync left the clock on 6 March, so the clock is moved back before paying.
        w.Clock.Now = MoneyWorld.Today;
        await w.Payments.PayAsync(big.Id, 18m, PaymentMethod.Card);
        // 59 is half of 118, so it reverses half of the 100 net and half of the 18 VAT.
        await w.Credits.IssueCreditNoteAsync(big.Id, 59m, "zbritje");

        var reports = new EfReportingService(w.Db);
        var book = await reports.SalesBookAsync(new DateOnly(2026, 1, 1), new DateOnly(2026, 3, 31));
        Assert.Equal(new[] { "INV-PR-2026-0001", "INV-PR-2026-0002", "CN-PR-2026-0001" }, book.Select(r => r.Number));
        Assert.Equal(("Ana Krasniqi", 100m, 18m, 118m), (book[0].PatientName, book[0].Net, book[0].Vat18, book[0].Grand));
        Assert.Equal((50m, 50m), (book[1].Exempt, book[1].Grand));
        // The credit note reverses in the invoice's own net/VAT proportions.
        Assert.Equal((true, "Ana Krasniqi", -50m, -9m, -59m), (book[2].IsCreditNote, book[2].PatientName, book[2].Net, book[2].Vat18, book[2].Grand));

        // Ana owes 118 − 18 − 59 = 41. 15 January to 10 March is 16 + 28 + 10 = 54 days. Bes owes
        // 50 from 5 March, which is 5 days. The voided 20 is left out.
        var aging = await reports.ArAgingAsync(new DateOnly(2026, 3, 10));
        Assert.Equal(new[] { ("Ana Krasniqi", 41m, 54), ("Bes Hoxha", 50m, 5) },
            aging.Select(a => (a.PatientName, a.Outstanding, a.DaysOldestUnpaid)));

        // Production is counted with VAT, 118. The voided 20 is left out of the no-provider row.
        var prod = await reports.ProviderProductivityAsync(new DateOnly(2026, 1, 1), new DateOnly(2026, 3, 31));
        Assert.Equal(new[] { ("Dr. Ana Ruiz", 118m, 18m, 1), ("—", 50m, 0m, 1) },
            prod.Select(r => (r.Provider, r.Production, r.Collected, r.Visits)));
    }

    [Fact]
    public async Task Dashboard_numbers_of_a_known_day()
    {
        using var w = new MoneyWorld();
        var ana = w.Dentist("Dr. Ana Ruiz");
        var p1 = w.Patient("Ana", "Krasniqi");
        var p2 = w.Patient("Bes", "Hoxha");
        var feb = await w.IssueAsync(p1, 100m, at: On(2, 5), provider: ana, what: "Pastrim");
        // IssueAsync left the clock on 5 February, so this payment falls in February.
        await w.Payments.PayAsync(feb.Id, 100m, PaymentMethod.Card);
        await w.IssueAsync(p2, 50m, at: On(3, 2), what: "Konsultë");
        var today = await w.IssueAsync(p1, 100m, TaxTreatment.Standard18, MoneyWorld.Today, ana);
        await w.Payments.PayAsync(today.Id, 118m, PaymentMethod.Cash);
        foreach (var (day, status, minutes) in new[] { (3, AppointmentStatus.Completed, 60), (4, AppointmentStatus.NoShow, 30),
                     (5, AppointmentStatus.Booked, 30), (6, AppointmentStatus.Cancelled, 30) })
            w.Db.Appointments.Add(new Appointment { PatientId = p1, ProviderId = ana, Start = On(3, day), DurationMinutes = minutes, Status = status });
        w.Db.Appointments.Add(new Appointment { PatientId = p2, Start = On(3, 9), DurationMinutes = 30 });
        w.Db.SaveChanges();

        var dash = new EfDashboardQueries(w.Db);
        var s = await dash.GetAsync(new DateOnly(2026, 3, 10));
        // March production is 50 + 118 = 168 against February's 100, a rise of 68 %. Collected is
        // 118 against 100, a rise of 18 %.
        Assert.Equal((168m, 68.0m, 118m, 18.0m), (s.Production, s.ProductionDeltaPct!.Value, s.Collected, s.CollectedDeltaPct!.Value));
        // One no-show of four kept appointments; 120 attended minutes of 1 dentist × 7 working days × 540.
        Assert.Equal((25.0m, (decimal?)null, 3), (s.NoShowRate, s.NoShowDeltaPct, s.Utilization!.Value));
        // 10 March 2026 is a Tuesday, and the last bar is today's 118.
        Assert.Equal(("Tue", 118m), (s.Production7d[^1].Label, s.Production7d[^1].Value));
        Assert.Equal(("Dr. Ana Ruiz", 90, 2), (s.DoctorLoads[0].Doctor, s.DoctorLoads[0].Minutes, s.DoctorLoads[0].Appointments));
        // Ana's February invoice falls outside March, so only today's 118 counts. It is fully
        // collected.
        Assert.Equal(new[] { ("Dr. Ana Ruiz", 118m, 118m), ("—", 50m, 0m) },
            s.ProviderRevenues.Select(r => (r.Provider, r.Production, r.Collected)));
        // Only Bes's 50 from 2 March is unpaid, and it is far under 90 days old.
        Assert.Equal((50m, 0m), (s.OutstandingAr, s.ArOver90));

        var charts = await dash.ChartsAsync(new DateOnly(2026, 3, 10));
        // February's card payment is outside the month, so only today's cash shows.
        Assert.Equal(new[] { new MethodSlice("Cash", 118m) }, charts.CollectedByMethod);
        Assert.Equal(new RevenueBar(2026, 3, 168m, 118m, 0m), charts.MonthlyRevenue[^1]);
        Assert.Equal(new RevenueBar(2026, 2, 100m, 100m, 0m), charts.MonthlyRevenue[^2]);

        var drill = await dash.DrillAsync(new DateOnly(2026, 3, 10), DashboardDrill.ProductionByProcedure);
        // Pastrim, billed in February, falls outside the month. "Mbushje" is the default line text
        // of today's invoice.
        Assert.Equal(new[] { "Mbushje", "Konsultë" }, drill.Select(d => d.Label));
        // An appointment with no provider is left out of the booked-time drill rather than failing it.
        drill = await dash.DrillAsync(new DateOnly(2026, 3, 10), DashboardDrill.BookedTimeByDoctor);
        Assert.Equal(new[] { new DrillRow("Dr. Ana Ruiz", "100% of slice") }, drill);
    }
}
