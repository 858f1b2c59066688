/*
 * Wraps inventory records in display-only row models for the expiry board, the Production vs COGS
 * cards and the bill-of-materials edit dialog. Each row keeps the record it was built from and
 * formats numbers with the invariant culture, so separators stay the same in every UI language.
 * Only status and badge text go through the localization service. A BOM line removes itself by
 * passing itself to the callback its owner supplied.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;
namespace PelviTro.Desktop.ViewModels;

/// <summary>One FEFO lot card in the expiry board.</summary>
public sealed class StockLotRowViewModel
{
    private readonly StockLotItem _l;
    private readonly ILocalizationService _loc;
    public StockLotRowViewModel(StockLotItem l, ILocalizationService loc) { _l = l; _loc = loc; }

    public string MaterialName => _l.MaterialName;
    /// <summary>
    /// A blank or whitespace-only lot number shows as an em dash instead of an empty cell.
    /// </summary>
    public string LotNumber => string.IsNullOrWhiteSpace(_l.LotNumber) ? "—" : _l.LotNumber!;
    public string ExpiryDisplay => _l.Expiry?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "—";
    public string QtyDisplay => _l.QtyOnHand.ToString("#,##0.##", CultureInfo.InvariantCulture);
    public string UnitCostDisplay => "€" + _l.UnitCost.ToString("#,##0.00", CultureInfo.InvariantCulture);
    public string Supplier => string.IsNullOrWhiteSpace(_l.Supplier) ? "—" : _l.Supplier!;

    public bool IsExpired => _l.IsExpired;
    /// <summary>
    /// Expired outranks expiring-soon, so exactly one of IsExpired, IsExpiringSoon and IsHealthy is
    /// true for any lot.
    /// </summary>
    public bool IsExpiringSoon => _l.IsExpiringSoon && !_l.IsExpired;
    public bool IsHealthy => !_l.IsExpired && !_l.IsExpiringSoon;

    /// <summary>
    /// Expired wins over the day count. Otherwise, for example, DaysToExpiry 12 fills the {0} of
    /// the localized in-days template, and a lot with no expiry shows a dash.
    /// </summary>
    public string StatusText => _l.IsExpired
        ? _loc["Inventory.lot.expired"]
        : (_l.DaysToExpiry is { } d
            ? string.Format(_loc["Inventory.lot.inDays"], d)
            : "—");
}

/// <summary>One Production vs COGS card.</summary>
public sealed class ServiceCogsRowViewModel
{
    private readonly ServiceCogsItem _r;
    private readonly ILocalizationService _loc;
    public ServiceCogsRowViewModel(ServiceCogsItem r, ILocalizationService loc) { _r = r; _loc = loc; }

    public string ServiceName => _r.ServiceName;
    public string ProductionDisplay => "€" + _r.Production.ToString("#,##0.00", CultureInfo.InvariantCulture);
    public string CogsDisplay => "€" + _r.Cogs.ToString("#,##0.00", CultureInfo.InvariantCulture);
    public string MarginDisplay => "€" + _r.Margin.ToString("#,##0.00", CultureInfo.InvariantCulture);
    public string MarginPctDisplay => _r.MarginPct is { } p
        ? p.ToString("#,##0", CultureInfo.InvariantCulture) + "%" : "—";
    /// <summary>
    /// A zero margin counts as positive.
    /// </summary>
    public bool IsPositiveMargin => _r.Margin >= 0;
    public string BomBadge => string.Format(_loc["Inventory.bom.lines"], _r.BomLineCount);
}

/// <summary>One editable bill-of-materials line in the edit dialog.</summary>
public sealed partial class BomEditorLineViewModel : ViewModelBase
{
    private readonly BomLineItem _l;
    private readonly Action<BomEditorLineViewModel> _remove;
    public BomEditorLineViewModel(BomLineItem l, Action<BomEditorLineViewModel> remove)
    { _l = l; _remove = remove; }

    public Guid MaterialId => _l.MaterialId;
    public decimal QtyValue => _l.Qty;
    public string MaterialName => _l.MaterialName;
    public string Unit => _l.Unit;
    public string QtyDisplay => _l.Qty.ToString("#,##0.###", CultureInfo.InvariantCulture);
    public string LineCostDisplay => "€" + _l.LineCost.ToString("#,##0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// The line holds no reference to its collection, so the owner's callback decides what removing
    /// it means.
    /// </summary>
    [RelayCommand] private void Remove() => _remove(this);
}
