using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;

namespace PelviTro.Desktop.ViewModels;

/// <summary>One month of the Accounting period calendar. Closing/reopening are
/// explicit, guarded user actions (close takes an optional note) — never
/// a silent toggle. Command implicit returns Task.</summary>
public sealed partial class PeriodMonthRowViewModel : ObservableObject
{
    private readonly PeriodMonthData _m;
    private readonly ILocalizationService _loc;
    private readonly Func<int, int, string?, Task> _close;
    private readonly Func<int, int, Task> _reopen;
    private readonly bool _canClose;

    [ObservableProperty] private string _note = "";
    [ObservableProperty] private bool _busy;

    public PeriodMonthRowViewModel(PeriodMonthData m, ILocalizationService loc,
        Func<int, int, string?, Task> close, Func<int, int, Task> reopen, bool canClose)
    {
        _m = m; _loc = loc; _close = close; _reopen = reopen; _canClose = canClose;
    }

    public int Year => _m.Year;
    public int Month => _m.Month;
    public bool IsLocked => _m.IsLocked;
    public bool IsOpen => !_m.IsLocked;
    /// <summary>Close is offered on an open month and Reopen on a closed one, only when the screen may close periods.</summary>
    public bool CanClose => IsOpen && _canClose;
    public bool CanReopen => IsLocked && _canClose;

    /// <summary>
    /// First day of the month at offset zero, rendered in the localization culture as month name
    /// and four-digit year.
    /// </summary>
    public string MonthLabel => new DateTimeOffset(_m.Year, _m.Month, 1, 0, 0, 0, TimeSpan.Zero)
        .ToString("MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo(_loc.Culture));

    public string StatusLabel => _m.IsLocked ? _loc["Period.closed"] : _loc["Period.open"];

    /// <summary>
    /// Empty for open months; the lock date is appended only when LockedAt has a value.
    /// </summary>
    public string LockedInfo => !_m.IsLocked ? ""
        : string.Format(System.Globalization.CultureInfo.InvariantCulture,
            _loc["Period.lockedBy"], _m.LockedBy) + (_m.LockedAt is { } w
            ? " · " + w.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "");

    public string CloseLabel => _loc["Period.close"];
    public string ReopenLabel => _loc["Period.reopen"];
    public string NoteLabel => _loc["Period.note"];

    [RelayCommand]
    private async Task Close()
    {
        // Skip when the month may not be closed (already closed, or closing not offered) or a
        // request is in flight, so a second click during the await cannot submit twice.
        if (!CanClose || Busy) return;
        // Busy is cleared in finally, so a failed close does not leave the row disabled.
        Busy = true;
        // A blank or whitespace-only note is sent as null, otherwise trimmed.
        try { await _close(Year, Month, string.IsNullOrWhiteSpace(Note) ? null : Note.Trim()); }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task Reopen()
    {
        if (!CanReopen || Busy) return;
        Busy = true;
        try { await _reopen(Year, Month); }
        finally { Busy = false; }
    }
}
