/*
 * Wraps one accounts-receivable aging row and exposes read-only display strings: the amount
 * through the current money formatter, the day count with invariant digits.
 */
using System.Globalization;
using PelviTro.Application;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>Projection of an aging row for display.</summary>
public sealed class ArAgingRowViewModel
{
    private readonly ArAgingRow _r;
    public ArAgingRowViewModel(ArAgingRow r) { _r = r; }

    public string PatientName => _r.PatientName;
    public string OutstandingDisplay => MoneyFormatter.Current.Format(_r.Outstanding);
    public string DaysDisplay => _r.DaysOldestUnpaid.ToString(CultureInfo.InvariantCulture);
}
