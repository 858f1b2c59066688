using System;
using System.Globalization;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Domain.Billing;

namespace PelviTro.Desktop.ViewModels;

/// <summary>One charge line in the shared cart (the prototype's <c>.charge-item</c>).
/// Qty and price are editable in place (the prototype's numeric price input and cost stepper);
/// the totals re-render on every change.</summary>
public sealed partial class CartLineViewModel : ViewModelBase
{
    private readonly Action<CartLineViewModel> _remove;
    private readonly Action? _changed;
    private readonly Action<CartLineViewModel>? _sendToLab;
    private readonly bool _canLabWrite;

    public CartLineViewModel(
        string label,
        decimal price,
        TaxTreatment tax,
        Action<CartLineViewModel> remove,
        int qty = 1,
        string teeth = "",
        string toothTag = "",
        Action? changed = null,
        bool editable = true,
        string colorHex = "#14B8C4",
        bool isLab = false,
        Action<CartLineViewModel>? sendToLab = null,
        bool sentToLab = false,
        bool canLabWrite = true,
        Guid? serviceCatalogItemId = null,
        long? chartSeq = null)
    {
        ChartSeq = chartSeq;
        ServiceCatalogItemId = serviceCatalogItemId;
        Label = label;
        // Backing fields are set directly so construction raises no change notifications and never
        // invokes the changed callback. Qty is not checked here, though QtyDown keeps it at one or
        // more.
        _price = price;
        Tax = tax;
        _qty = qty;
        Teeth = teeth;
        ToothTag = toothTag;
        _remove = remove;
        _changed = changed;
        Editable = editable;
        // Color.Parse throws if colorHex is not a parsable color, so a bad value fails
        // construction.
        Color = new SolidColorBrush(Avalonia.Media.Color.Parse(colorHex));
        IsLab = isLab;
        _sendToLab = sendToLab;
        _isSentToLab = sentToLab;
        _canLabWrite = canLabWrite;
    }

    public string Label { get; }

    /// <summary>The source charting mark's row Id, when this line was added from a chart
    /// mark, so a save can link each back to its mark.</summary>
    public long? ChartSeq { get; }

    /// <summary>The service-catalog entry this line was picked from, when picked, so a save
    /// can link it back.</summary>
    public Guid? ServiceCatalogItemId { get; }

    public IBrush Color { get; }

    /// <summary>Lab service (prosthesis) line — renders the Send to Lab action. Mirrors
    /// the prototype's <c>LAB_TRACKED_NAMES.has(name)</c> check.</summary>
    public bool IsLab { get; }

    /// <summary>
    /// This turns false once the line is marked sent. IsSentToLab notifies this property so the
    /// action hides itself.
    /// </summary>
    public bool CanSendToLab => IsLab && !IsSentToLab && _canLabWrite;

    /// <summary>Marks this line as already sent to the lab, without invoking the
    /// send action (the prototype's <c>labDone</c> flag).</summary>
    public void MarkSentToLab() => IsSentToLab = true;

    [RelayCommand]
    private void SendToLab()
    {
        // Read-only receipt lines never send, even when CanSendToLab is true. A null send action
        // makes this a no-op.
        if (Editable && CanSendToLab)
            _sendToLab?.Invoke(this);
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSendToLab))]
    private bool _isSentToLab;

    /// <summary>The assigned tooth numbers.</summary>
    public string Teeth { get; }

    /// <summary>Condition-colored tag of the procedure's own mark, or "" for a quote.</summary>
    public string ToothTag { get; }

    public bool HasToothTag => ToothTag.Length > 0;

    /// <summary>Receipt lines (already POSTED) render read-only.</summary>
    public bool Editable { get; }

    /// <summary>Line total: unit price × qty.</summary>
    public decimal LineTotal => Price * Qty;

    /// <summary>The "×N" quantity tag, shown only when qty is above one.</summary>
    public string QtyTag => Qty > 1 ? $"×{Qty}" : "";

    public TaxTreatment Tax { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineTotal), nameof(PriceDisplay), nameof(UnitPriceEdit))]
    private decimal _price;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineTotal), nameof(QtyTag), nameof(PriceDisplay))]
    private int _qty;

    public string PriceDisplay => PelviTro.Application.MoneyFormatter.Current.Format(LineTotal);

    /// <summary>The unit price as an editable number — the prototype's numeric price input.
    /// Committed on change.</summary>
    public string UnitPriceEdit
    {
        // Invariant "0.00" shows 12.5 as "12.50" in every locale. The setter parses with the same
        // culture.
        get => Price.ToString("0.00", CultureInfo.InvariantCulture);
        set
        {
            if (!Editable) return;
            var raw = (value ?? "").Trim();
            // Unparsable, negative or unchanged input is dropped silently. An equal value skips
            // the callback, so totals only re-render on a real change.
            if (decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var p)
                && p >= 0 && p != Price)
            {
                Price = p;
                // Price is assigned before the callback so the totals read the new LineTotal.
                _changed?.Invoke(); // re-render the cart totals
            }
        }
    }

    [RelayCommand]
    private void QtyUp()
    {
        if (!Editable) return;
        Qty++;
        _changed?.Invoke();
    }

    [RelayCommand]
    private void QtyDown()
    {
        // Qty never drops below one here. Taking a line out goes through Remove instead.
        if (!Editable || Qty <= 1) return;
        Qty--;
        _changed?.Invoke();
    }

    [RelayCommand]
    private void Remove()
    {
        // Read-only lines ignore removal. The remove callback is required and is called without a
        // null check.
        if (Editable)
            _remove(this);
    }
}
