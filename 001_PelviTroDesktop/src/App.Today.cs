using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop;

public partial class App
{
    /// <summary>
    /// The "today" row's screen, unloaded: the caller loads it. "+ Appointment" and a waitlist entry's Book
    /// open the booking form, which returns to the reloaded board (a booked entry leaves the waitlist);
    /// start visit opens the patient's visit, open profile their profile, whose back returns here.
    /// </summary>
    /// <param name="show">Puts a sub-screen into the shell's page host.</param>
    internal static TodayViewModel CreateToday(IServiceProvider services, AuthenticatedUser user, Action<object> show)
    {
        var waitlist = services.GetRequiredService<IWaitlistService>();
        var board = new TodayViewModel(services.GetRequiredService<ITodayQueries>(),
            services.GetRequiredService<ICalendarQueries>(), waitlist,
            services.GetRequiredService<IScheduleBlockService>(), services.GetRequiredService<IAppointmentRepository>(),
            services.GetRequiredService<ILocalizationService>(), services.GetRequiredService<LocationContext>(),
            services.GetRequiredService<TimeProvider>(), !SessionWrites(services, user)("schedule.write"))
        {
            CanOpenVisit = SessionCan(services, user)("visit.read"),
        };
        void Back()
        {
            show(board);
            _ = board.LoadAsync();
        }
        async Task BookedAsync(WaitlistItem item)
        {
            await waitlist.BookAsync(item.Id);
            Back();
        }
        board.OnBook = () => show(CreateBooking(services, Back));
        board.OnBookWaitlist = item =>
        {
            var booking = CreateBooking(services, Back, new BookingPrefill(item.PatientId, item.Name, item.Phone));
            booking.OnSaved = () => _ = BookedAsync(item);
            show(booking);
        };
        board.OnStartVisit = id => show(OfferPrescription(services, user, CreateVisit(services, user, id), show));
        board.OnOpenPatient = id => show(OpenPatient(services, user, id, Back, show));
        return board;
    }
}
