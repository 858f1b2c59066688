using PelviTro.Shared.Contracts;
namespace PelviTro.Application.Abstractions;

/// <summary>
/// Read-only calendar data for the week view.
/// </summary>
public interface ICalendarQueries
{
    /// <summary>Appointments for the Monday-anchored week containing given day, ordered by start ascending.</summary>
    Task<IReadOnlyList<CalendarAppointment>> WeekAsync(DateOnly monday, Guid? locationId = null, CancellationToken ct = default);
    /// <summary>
    /// Returns the providers that label the calendar columns.
    /// </summary>
    Task<IReadOnlyList<CalendarProvider>> ProvidersAsync(CancellationToken ct = default);
}
