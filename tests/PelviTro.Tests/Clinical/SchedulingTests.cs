using PelviTro.Application.Abstractions;
using PelviTro.Domain.Scheduling;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using Xunit;

namespace PelviTro.Tests.Clinical;

public class SchedulingTests
{
    private static readonly DateOnly Monday = new(2030, 3, 4);
    private static DateTimeOffset At(int h, int m = 0) => new(Monday.ToDateTime(new TimeOnly(h, m)), TimeSpan.Zero);

    [Fact]
    public async Task A_booking_is_flagged_on_overlap_and_shows_on_the_today_board_and_calendar()
    {
        using var t = Clinic.Db();
        using var db = t.Open();
        var p = await Clinic.PatientAsync(db, "Dua", "Lipa");
        var q = await Clinic.PatientAsync(db, "Rita", "Ora");
        var appts = new EfAppointmentRepository(db);
        var first = await appts.CreateAsync(p, At(9), 30, "Kontroll");

        // 09:15 for 30 minutes overlaps the 09:00–09:30 booking.
        Assert.Equal(first, (await appts.FindConflictAsync(At(9, 15), 30))!.AppointmentId);
        Assert.Null(await appts.FindConflictAsync(At(9, 30), 30));                       // back to back
        // Given another provider, the same slot is reported free.
        Assert.Null(await appts.FindConflictAsync(At(9, 15), 30, providerId: Guid.NewGuid()));
        // Excluding the booking itself lets it move within its own slot.
        Assert.Null(await appts.FindConflictAsync(At(9, 15), 30, excludeAppointmentId: first));
        var second = await appts.CreateAsync(q, At(10), 60, "Mbushje");
        await appts.SetStatusAsync(second, (int)AppointmentStatus.CheckedIn);

        var board = await new EfTodayQueries(db).BoardAsync(Monday);
        Assert.Equal(["Dua Lipa", "Rita Ora"], board.Schedule.Select(s => s.PatientName));
        // Checking in moves Rita from the booked count to the waiting count.
        Assert.Equal(("RO", 1, 1), (Assert.Single(board.Waiting).Initials, board.Booked, board.WaitingCount));
        Assert.Empty((await new EfTodayQueries(db).BoardAsync(Monday.AddDays(1))).Schedule);

        // Six days on is Sunday: still in the week from Monday, but off Monday's day list.
        await appts.RescheduleAsync(first, At(9).AddDays(6));
        var week = await new EfCalendarQueries(db).WeekAsync(Monday);
        Assert.Equal([(second, "Rita Ora"), (first, "Dua Lipa")], week.Select(w => (w.Id, w.PatientName)));
        // The week covers seven days, so the next Monday starts empty.
        Assert.Empty(await new EfCalendarQueries(db).WeekAsync(Monday.AddDays(7)));
        Assert.Equal("Rita Ora", Assert.Single(await appts.GetDayAsync(Monday)).PatientName);
    }

    [Fact]
    public async Task Waitlist_entries_retire_once_and_schedule_blocks_close_free_slots()
    {
        using var t = Clinic.Db();
        using var db = t.Open();
        var p = await Clinic.PatientAsync(db, "Dua", "Lipa", "044 111 222");
        var waitlist = new EfWaitlistService(db, TimeProvider.System);
        // The linked patient supplies the phone, and the lower-case name still gives the initials
        // "DL".
        var walkIn = await waitlist.AddAsync("dua lipa", walkIn: true, urgent: true, "dhimbje", p);
        await waitlist.AddAsync("Besa", walkIn: false, urgent: false, "");
        var listed = await waitlist.ListAsync();
        Assert.Equal(("DL", true, "044 111 222"), (listed[0].Initials, listed[0].WalkIn, listed[0].Phone));
        await waitlist.SeatAsync(walkIn);
        // Booking after seating leaves the status at Seated, and either step takes the entry off
        // the list.
        await waitlist.BookAsync(walkIn);
        Assert.Equal("Besa", Assert.Single(await waitlist.ListAsync()).Name);
        Assert.Equal(WaitlistStatus.Seated, db.Waitlist.Single(w => w.Id == walkIn).Status);

        var blocks = new EfScheduleBlockService(db);
        await blocks.BlockAsync(Monday, new TimeOnly(12, 0), 60, (int)BlockReason.Lunch, "Dreka");
        Assert.Equal((At(12), (int)BlockReason.Lunch), Assert.Single(await blocks.ForDayAsync(Monday)) is var b ? (b.Start, b.Reason) : default);
        Assert.Empty(await blocks.ForDayAsync(Monday.AddDays(1)));

        await new EfAppointmentRepository(db).CreateAsync(p, At(8), 60, "Kontroll");
        // The 08:00 booking pushes the first slot to 09:00. 11:30 is missing because an hour from
        // then runs into the 12:00 lunch block. 16:00 is the last start offered.
        var free = await new EfAppointmentRepository(db).FindFreeSlotsAsync(null, Monday, 60);
        Assert.Equal(new TimeOnly(9, 0), free[0]);
        Assert.DoesNotContain(new TimeOnly(11, 30), free);
        Assert.Contains(new TimeOnly(13, 0), free);
        Assert.Equal(new TimeOnly(16, 0), free[^1]);
    }

    /// <summary>
    /// Records each send and always reports success.
    /// </summary>
    private sealed class FakeComms : ICommsService
    {
        public List<(Guid, string)> Sent { get; } = [];
        public Task<SendResult> SendAsync(Guid patientId, string templateKey, IReadOnlyDictionary<string, string> tokens, CancellationToken ct = default)
        {
            Sent.Add((patientId, templateKey));
            return Task.FromResult(new SendResult(true, "", Guid.NewGuid()));
        }
    }

    [Fact]
    public async Task A_recall_rule_makes_a_due_recall_once_and_reminders_mark_it()
    {
        using var t = Clinic.Db();
        using var db = t.Open();
        var p = await Clinic.PatientAsync(db, "Dua", "Lipa");
        // With no last visit, no rule can make a recall for this patient.
        await Clinic.PatientAsync(db, "Rita", "Ora");                                   // never visited
        // Seven months back is past the 6-month rule but short of the 12-month one.
        db.Patients.Single(x => x.Id == p).LastVisit = Monday.AddMonths(-7);
        await db.SaveChangesAsync();

        var rules = new EfRecallRuleService(db);
        // The name is trimmed when stored.
        var rule = await rules.AddAsync(" Higjiena ", 6);
        await rules.AddAsync("Vjetore", 12);
        Assert.Equal([("Higjiena", 6, true), ("Vjetore", 12, true)], (await rules.ListAsync()).Select(r => (r.Name, r.IntervalMonths, r.Active)));

        var comms = new FakeComms();
        var recalls = new EfRecallService(db, comms, TimeProvider.System);
        Assert.Equal(1, await recalls.GenerateDueAsync(Monday));
        // A second run creates nothing: one recall per patient and rule.
        Assert.Equal(0, await recalls.GenerateDueAsync(Monday));
        var due = Assert.Single(await recalls.DueAsync(Monday));
        // Due = last visit + 6 months = 2030-02-04, so 28 days overdue on 2030-03-04.
        Assert.Equal((p, Monday.AddMonths(-1), Monday.DayNumber - Monday.AddMonths(-1).DayNumber), (due.PatientId, due.DueOn, due.DaysOverdue));

        Assert.Equal(1, await recalls.SendRemindersAsync(Monday));
        // The template key follows the rule interval: recall-6m.
        Assert.Equal((p, "recall-6m"), Assert.Single(comms.Sent));
        // A recall that was already reminded is not reminded again.
        Assert.Equal(0, await recalls.SendRemindersAsync(Monday));

        // A booking after the reminder works the recall; the visit converts it.
        var appt = await new EfAppointmentRepository(db).CreateAsync(p, At(9), 30, "Higjienë");
        // The booking and then the completion each count as one reconciled change.
        Assert.Equal(1, await recalls.ReconcileAsync(Monday));
        await new EfAppointmentRepository(db).SetStatusAsync(appt, (int)AppointmentStatus.Completed);
        Assert.Equal(1, await recalls.ReconcileAsync(Monday));
        Assert.Equal(new RecallConversion(1, 0, 1, 1d), await recalls.ConversionAsync());
        Assert.Empty(await recalls.DueAsync(Monday));

        await rules.SetActiveAsync(rule, false);
        // Existing recalls are cleared so the inactive rule alone decides; the 12-month rule is
        // not yet due.
        db.PatientRecalls.RemoveRange(db.PatientRecalls);
        await db.SaveChangesAsync();
        Assert.Equal(0, await recalls.GenerateDueAsync(Monday));
    }
}
