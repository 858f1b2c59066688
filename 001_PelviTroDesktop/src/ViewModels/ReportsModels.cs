/*
 * Turns cashflow lines and per-provider productivity rows into display strings, formatting money
 * with the shared MoneyFormatter.Current and visit counts with the invariant culture.
 */
namespace PelviTro.Desktop.ViewModels;

using System.Globalization;
using PelviTro.Application;
using PelviTro.Shared.Contracts;

public sealed class CashflowLineViewModel
{
    public CashflowLineViewModel(string label, decimal amount)
    {
        Label = label;
        // Formatted once at construction, unlike the provider row, whose properties reformat on
        // every read.
        AmountDisplay = MoneyFormatter.Current.FormatSigned(amount);
    }

    public string Label { get; }
    public string AmountDisplay { get; }
}

public sealed class ProviderProductivityRowViewModel(ProviderProductivityRow r)
{
    public string Provider => r.Provider;
    public string ProductionDisplay => MoneyFormatter.Current.Format(r.Production);
    public string CollectedDisplay => MoneyFormatter.Current.Format(r.Collected);
    public string VisitsDisplay => r.Visits.ToString(CultureInfo.InvariantCulture);
    public string AvgDisplay => MoneyFormatter.Current.Format(r.AvgPerVisit);
}
