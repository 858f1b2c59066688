using System.Globalization;

namespace PelviTro.Desktop.ViewModels;

/// <summary>The date range (both ends included) and optional search text a report tab shows.</summary>
public sealed record ReportingFilter(DateRange Range, string? Search = null);

/// <summary>A range of days, both ends included.</summary>
public sealed record DateRange(DateOnly From, DateOnly To)
{
    /// <summary>The calendar month that holds <paramref name="day"/>.</summary>
    public static DateRange MonthOf(DateOnly day) =>
        new(new DateOnly(day.Year, day.Month, 1), new DateOnly(day.Year, day.Month, DateTime.DaysInMonth(day.Year, day.Month)));

    /// <summary>"2026-03-01 – 2026-03-31".</summary>
    public string ToDisplay() =>
        From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " – " + To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
