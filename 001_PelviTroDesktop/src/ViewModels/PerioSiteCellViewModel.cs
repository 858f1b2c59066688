using System.Globalization;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Domain.Charting;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// One probing site cell: probing depth and bleeding-on-probing.
/// </summary>
public sealed partial class PerioSiteCellViewModel : ViewModelBase
{
    private static readonly IBrush BgNormal = Hex("#FFFFFF");
    private static readonly IBrush BgMid = Hex("#FBE7C2");
    private static readonly IBrush BgDeep = Hex("#F1C0A0");
    private static readonly IBrush FgNormal = Hex("#0F2E36");
    private static readonly IBrush FgMid = Hex("#9A6206");
    private static readonly IBrush FgDeep = Hex("#9A3D12");
    // Touch tiers: pale-green ≤3, accent-pale 4–5,
    // red-pale + red text + red border ≥6.
    private static readonly IBrush TBgLow = Hex("#DCF3E4");
    private static readonly IBrush TBgMid = Hex("#FBE7C2");
    private static readonly IBrush TBgDeep = Hex("#F7C9C0");
    private static readonly IBrush TFgLow = Hex("#197A3D");
    private static readonly IBrush TFgMid = Hex("#9A6206");
    private static readonly IBrush TFgDeep = Hex("#B42318");
    private static readonly IBrush TBorderLow = Hex("#B6E0C4");
    private static readonly IBrush TBorderMid = Hex("#EBCD93");
    private static readonly IBrush TBorderDeep = Hex("#EBB4AC");

    private readonly Action _changed;
    private readonly VisitViewModel? _owner;

    /// <summary>
    /// A depth change refreshes the text and all six severity brushes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Depth), nameof(Bg), nameof(Fg), nameof(TouchBg), nameof(TouchFg), nameof(TouchBorder))]
    private int _ppd;

    [ObservableProperty]
    private bool _bop;

    public PerioSiteCellViewModel(string site, int ppd, bool bop, Action changed, VisitViewModel? owner = null)
    {
        Site = site;
        // Backing fields are set directly, so construction raises no change notification and never
        // calls _changed.
        _ppd = ppd;
        _bop = bop;
        _changed = changed;
        _owner = owner;
    }

    public string Site { get; }
    /// <summary>
    /// Invariant culture keeps the digits the same whatever the UI locale.
    /// </summary>
    public string Depth => Ppd.ToString(CultureInfo.InvariantCulture);

    // ≥4mm affected; ≥6mm deep
    public IBrush Bg => Ppd < 4 ? BgNormal : Ppd < PerioCalculator.DeepThresholdMm ? BgMid : BgDeep;
    public IBrush Fg => Ppd < 4 ? FgNormal : Ppd < PerioCalculator.DeepThresholdMm ? FgMid : FgDeep;

    /// <summary>True while the owning visit is in touch mode.</summary>
    public bool IsTouchMode => _owner?.IsTouchMode ?? false;
    /// <summary>
    /// Same tiers as the desktop brushes: 3 is low, 4 and 5 are mid, 6 or more is deep.
    /// </summary>
    public IBrush TouchBg => Ppd < 4 ? TBgLow : Ppd < PerioCalculator.DeepThresholdMm ? TBgMid : TBgDeep;
    public IBrush TouchFg => Ppd < 4 ? TFgLow : Ppd < PerioCalculator.DeepThresholdMm ? TFgMid : TFgDeep;
    public IBrush TouchBorder => Ppd < 4 ? TBorderLow : Ppd < PerioCalculator.DeepThresholdMm ? TBorderMid : TBorderDeep;

    /// <summary>Set a site explicitly to a given probing depth.</summary>
    public void SetDepth(int mm) => Ppd = Math.Clamp(mm, 0, 9);

    /// <summary>Toggle bleeding-on-probing for this site.</summary>
    public void ToggleBop() => Bop = !Bop;

    /// <summary>
    /// IsTouchMode reads the owner's state, so bindings only see a change when this is called.
    /// </summary>
    internal void RaiseTouchMode() => OnPropertyChanged(nameof(IsTouchMode));

    [RelayCommand]
    private void CycleDepth()
    {
        // A cell without an owner has no CanBill gate and stays editable.
        if (_owner is not null && !_owner.CanBill) return; // read-only while no open day
        // Steps 1 through 9 and wraps 9 to 1. Because 0 also goes to 1, tapping never returns a
        // site to 0. SetDepth can still set 0, and clamps other input, so 12 becomes 9.
        Ppd = Ppd % 9 + 1;
    }

    [RelayCommand]
    private void ToggleBopSite()
    {
        if (_owner is not null && !_owner.CanBill) return; // read-only while no open day
        Bop = !Bop;
    }

    /// <summary>Cell tap: toggles bleeding when the owner's tap mode says so,
    /// otherwise cycles the depth by 1mm.</summary>
    [RelayCommand]
    private void Tap()
    {
        if (_owner is not null && !_owner.CanBill) return; // read-only while no open day
        if (_owner?.PerioTapTogglesBop ?? false) Bop = !Bop;
        else Ppd = Ppd % 9 + 1;
    }

    private static IBrush Hex(string hex) => new SolidColorBrush(Color.Parse(hex));
    /// <summary>
    /// Every depth or bleeding change calls _changed. This includes SetDepth and ToggleBop, which
    /// do not check CanBill.
    /// </summary>
    partial void OnPpdChanged(int value) => _changed();
    partial void OnBopChanged(bool value) => _changed();
}
