using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using PelviTro.Tests.Desktop;
using Xunit;

namespace PelviTro.Tests.Screens;

public class TodayScreenTests
{
    /// <summary>
    /// Midnight UTC of the run's date, so AddHours(9) is shown as "09:00" and AddHours(11) as
    /// "11:00", as the assertions expect.
    /// </summary>
    private static readonly DateTimeOffset Today = new(DateTime.UtcNow.Date, TimeSpan.Zero);

    /// <summary>
    /// Each screen the board navigates to is passed to show; tests capture it to follow the
    /// navigation.
    /// </summary>
    private static TodayViewModel Board(IServiceProvider services, Action<object> show) =>
        App.CreateToday(services, new AuthenticatedUser(Guid.NewGuid(), "owner", "Owner", "owner", Guid.NewGuid(), false), show);

    [Fact]
    public async Task Board_books_through_the_booking_form_and_check_in_and_no_show_move_the_counts()
    {
        using var t = new TestDb();
        var (root, services, patient) = await BookingLabScreenTests.OpenAsync(t);
        using var _r = root;
        await services.GetRequiredService<IAppointmentRepository>().CreateAsync(patient, Today.AddHours(9), 30, "Kontroll");
        object? page = null;
        var board = Board(services, p => page = p);
        await board.LoadAsync();
        Assert.Equal(1, board.Booked);
        // A day row reads as the localized short weekday plus dd.MM.
        Assert.Equal($"{services.GetRequiredService<ILocalizationService>().ShortDay(Today.DayOfWeek)} {Today:dd.MM}", board.CalendarRows[0].DayDisplay);

        board.BookCommand.Execute(null);
        var booking = Assert.IsType<BookAppointmentViewModel>(page);
        booking.Time = "10:00";
        booking.PatientQuery = "lipa";
        // Assert.Single fails if "lipa" matches anything but the one seeded patient.
        booking.PickPatientCommand.Execute(Assert.Single(booking.Results));
        await booking.SaveCommand.ExecuteAsync(null);
        // Saving the booking hands the board back to show.
        Assert.Same(board, page);
        // The schedule is ordered by start time, so the new 10:00 booking follows the 09:00 one at
        // index 1.
        Assert.Equal((2, "10:00"), (board.Booked, board.Schedule[1].TimeDisplay));

        // Check-in moves the row out of Booked and into the waiting list.
        await board.CheckInCommand.ExecuteAsync(board.Schedule[0]);
        Assert.Equal((1, 1), (board.Booked, board.WaitingCount));
        Assert.Equal("Dua Lipa", Assert.Single(board.Waiting).Patient.PatientName);
        await board.MarkNoShowCommand.ExecuteAsync(board.Schedule[1]);
        Assert.Equal((0, 1, 1), (board.Booked, board.WaitingCount, board.NoShow));
        Assert.Equal(services.GetRequiredService<ILocalizationService>()["Appt.status.5"], board.Schedule[1].StatusDisplay);

        // The profile opened from the board edits the patient and comes back to the profile.
        board.OpenPatientCommand.Execute(board.Schedule[0]);
        // Cancelling the edit must return to the profile, not to the board.
        Assert.IsType<PatientProfileViewModel>(page).EditCommand.Execute(null);
        var edit = Assert.IsType<PatientEditViewModel>(page);
        edit.CancelCommand.Execute(null);
        Assert.IsType<PatientProfileViewModel>(page);
    }

    [Fact]
    public async Task Reschedule_into_the_doctors_booked_time_shows_the_clash_and_moves_only_on_reschedule_anyway()
    {
        using var t = new TestDb();
        var (root, services, patient) = await BookingLabScreenTests.OpenAsync(t);
        using var _r = root;
        var appointments = services.GetRequiredService<IAppointmentRepository>();
        // Both appointments share one provider, so moving one onto the other's time counts as a
        // clash.
        var doctor = Guid.NewGuid();
        var other = await services.GetRequiredService<IPatientRepository>()
            .CreateAsync(new CreatePatientInput("Rita", "Ora", null, null, null, null));
        await appointments.CreateAsync(patient, Today.AddHours(9), 30, "Kontroll", providerId: doctor);
        await appointments.CreateAsync(other, Today.AddHours(11), 30, "Pastrim", providerId: doctor);
        var board = Board(services, _ => { });
        await board.LoadAsync();
        var loc = services.GetRequiredService<ILocalizationService>();

        board.RescheduleCommand.Execute(board.Schedule[1]);
        // Opening reschedule prefills the row's date as yyyy-MM-dd and its start as HH:mm.
        Assert.Equal((Today.ToString("yyyy-MM-dd"), "11:00"), (board.RescheduleDate, board.RescheduleTime));
        // "9h" is not HH:mm. It is rejected with the same message as the block form and nothing is
        // checked for clashes.
        board.RescheduleTime = "9h";
        await board.SaveRescheduleCommand.ExecuteAsync(null);
        Assert.Equal(loc["Block.badTime"], board.RescheduleError);
        board.RescheduleTime = "09:00";
        await board.SaveRescheduleCommand.ExecuteAsync(null);
        Assert.True(board.HasConflict);
        // Cancelled, the clash leaves no warning on the next row, though it starts at the typed time.
        board.CancelRescheduleCommand.Execute(null);
        board.RescheduleCommand.Execute(board.Schedule[0]);
        Assert.Equal((string.Empty, loc["Resched.save"]), (board.ConflictWarning, board.RescheduleSaveLabel));

        board.RescheduleCommand.Execute(board.Schedule[1]);
        // 09:15 falls inside the 30-minute 09:00 appointment, so a start that only overlaps also
        // clashes.
        board.RescheduleTime = "09:15";
        await board.SaveRescheduleCommand.ExecuteAsync(null);
        Assert.Equal(string.Format(loc["Resched.conflict"], "Dua Lipa", "09:00"), board.ConflictWarning);
        Assert.Equal(loc["Resched.saveAnyway"], board.RescheduleSaveLabel);
        // The first save with a clash only warns, so the appointment is still at 11:00.
        Assert.Equal(11, (await appointments.GetDayAsync(DateOnly.FromDateTime(Today.Date)))[1].Start.Hour);

        // A second save with the warning shown moves the appointment anyway.
        await board.SaveRescheduleCommand.ExecuteAsync(null);
        Assert.False(board.IsRescheduling);
        Assert.Equal(("09:15", "Rita Ora"), (board.Schedule[1].TimeDisplay, board.Schedule[1].Appointment.PatientName));
    }

    [Fact]
    public async Task Under_an_expired_licence_the_board_offers_no_write_action_and_the_status_stays()
    {
        using var t = new TestDb();
        var (root, services, patient) = await BookingLabScreenTests.OpenAsync(t);
        using var _r = root;
        await services.GetRequiredService<IAppointmentRepository>().CreateAsync(patient, Today.AddHours(9), 30, "Kontroll");
        services.GetRequiredService<LicenseStateHolder>().Set(new LicenseSnapshot(LicenseStatus.Expired, null, null, null));
        var board = Board(services, _ => { });
        await board.LoadAsync();
        var row = Assert.Single(board.Schedule);

        // Every row action must refuse the row, and every board-level action must refuse null.
        Assert.All(new ICommand[] { board.CheckInCommand, board.StartVisitCommand, board.MarkDoneCommand, board.MarkNoShowCommand,
            board.CancelAppointmentCommand, board.RescheduleCommand }, c => Assert.False(c.CanExecute(row)));
        Assert.All(new ICommand[] { board.BookCommand, board.OpenBlockFormCommand, board.SeatCommand, board.BookWaitlistCommand },
            c => Assert.False(c.CanExecute(null)));
        // Opening the patient only reads, so it stays available.
        Assert.True(board.OpenPatientCommand.CanExecute(row));
        // A reload after the refused actions shows the booking unchanged.
        await board.LoadAsync();
        Assert.Equal((1, 0), (board.Booked, board.WaitingCount));
    }

    [Fact]
    public async Task Block_time_refuses_a_bad_start_and_shows_the_blocked_hour_on_the_board()
    {
        using var t = new TestDb();
        var (root, services, _) = await BookingLabScreenTests.OpenAsync(t);
        using var _r = root;
        var board = Board(services, _ => { });
        await board.LoadAsync();
        var loc = services.GetRequiredService<ILocalizationService>();

        board.OpenBlockFormCommand.Execute(null);
        // An hour of 25 is out of range. The form stays open and no block is stored.
        board.BlockStart = "25:00";
        await board.SaveBlockCommand.ExecuteAsync(null);
        Assert.Equal(loc["Block.badTime"], board.BlockError);
        Assert.True(board.IsBlockFormOpen);
        Assert.Empty(await services.GetRequiredService<IScheduleBlockService>().ForDayAsync(DateOnly.FromDateTime(Today.Date)));

        board.BlockStart = "13:00";
        board.BlockReason = board.ReasonOptions[1];
        await board.SaveBlockCommand.ExecuteAsync(null);
        var block = Assert.Single(board.Blocks);
        // Only a start is given here, and the block is shown as one hour. The reason's index in
        // ReasonOptions matches the suffix of its localization key.
        Assert.Equal(("13:00–14:00", $"{loc["Block.blocked"]} · {loc["Block.reason.1"]}"), (block.TimeDisplay, block.Text));
    }
}
