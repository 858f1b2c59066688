namespace PelviTro.Domain.Scheduling;

/// <summary>
/// Pure drag-to-schedule geometry, kept framework-free so the Avalonia <c>WeekCalendar</c>
/// (a <c>DragDrop</c>/<c>PointerReleased</c> timed grid) and its tests share one source of
/// truth — the same discipline as <see cref="CalendarLanes"/>. Converts a pixel
/// offset within a day column back into a calendar-minute slot (inverse of <c>WeekCalendar.Top</c>).
/// </summary>
public static class CalendarGeometry
{
    /// <summary>
    /// A drop <paramref name="y"/> (pixels from the top of a day column, one column holding
    /// <c>(endHour − startHour)</c> hours at <paramref name="hourHeight"/> px/hour) mapped to the
    /// nearest on-grid slot, as minutes from the day's midnight. Rounds to the
    /// nearest <paramref name="slotMinutes"/> boundary and clamps so a slot can never start
    /// before the day start or past the last full slot. A non-positive
    /// <paramref name="slotMinutes"/> falls back to 15; a non-positive <paramref name="hourHeight"/>
    /// falls back to 1.
    /// </summary>
    public static int SlotAtOffset(double y, int startHour, int endHour, int slotMinutes, double hourHeight)
    {
        // These fallbacks keep the division below from dividing by zero.
        if (slotMinutes <= 0) slotMinutes = 15;
        if (hourHeight <= 0) hourHeight = 1;

        int dayStart = startHour * 60;
        int dayEnd = endHour * 60;

        // Example: startHour 8, hourHeight 60, slot 15, y 100. That gives 480 + 100 = 580, and 580
        // / 15 = 38.67, which rounds to 39. 39 × 15 = 585, so the slot starts at 09:45.
        int raw = (int)System.Math.Round((dayStart + (y / hourHeight * 60.0)) / slotMinutes,
            System.MidpointRounding.AwayFromZero) * slotMinutes;

        // Max keeps the upper bound at or above dayStart. Math.Clamp throws when min exceeds max,
        // which would otherwise happen when the day is shorter than one slot.
        int high = System.Math.Max(dayStart, dayEnd - slotMinutes);
        return System.Math.Clamp(raw, dayStart, high);
    }
}
