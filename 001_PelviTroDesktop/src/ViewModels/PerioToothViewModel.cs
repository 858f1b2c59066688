/*
 * One tooth cell in a periodontal chart. It holds buccal and lingual probing site cells and
 * recession, mobility and furcation grades. It derives attachment loss as the deepest probing
 * depth plus recession. Cycle commands and SetRecession change the grades, and each recession
 * change and each mobility or furcation cycle calls the changed callback. The owner must call
 * RaiseCal after site depths change and RaiseTouchMode after touch mode toggles, because neither
 * is observed here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PelviTro.Desktop.ViewModels;

public sealed partial class PerioToothViewModel : ViewModelBase
{
    /// <summary>
    /// Indexed by grade value; the modulo-4 cycles keep mobility and furcation at 0 to 3.
    /// </summary>
    private static readonly string[] Grades = ["0", "I", "II", "III"];
    private readonly System.Action _changed;
    private readonly bool _canWrite;
    private readonly VisitViewModel? _owner;

    public PerioToothViewModel(string fdi, IReadOnlyList<PerioSiteCellViewModel> buccal,
        IReadOnlyList<PerioSiteCellViewModel> lingual, bool hasFurcation, System.Action changed,
        bool canWrite = true, VisitViewModel? owner = null)
    {
        Fdi = fdi;
        Buccal = buccal;
        Lingual = lingual;
        HasFurcation = hasFurcation;
        // Only this constructor sets IsProbed, so a cell built with the implant constructor and
        // false counts as missing.
        IsProbed = true;
        _changed = changed;
        _canWrite = canWrite;
        _owner = owner;
    }

    /// <summary>Implant notation cell: no probed sites; recession/mobility inputs disabled.</summary>
    public PerioToothViewModel(string fdi, bool isImplant)
    {
        Fdi = fdi;
        Buccal = [];
        Lingual = [];
        IsImplant = isImplant;
        // A no-op callback lets recession changes run the shared change hook without a null check.
        _changed = () => { };
        _canWrite = false;
    }

    public string Fdi { get; }

    /// <summary>True for central incisors (21/31).</summary>
    public bool AfterMidline => Fdi is "21" or "31";

    public IReadOnlyList<PerioSiteCellViewModel> Buccal { get; }
    public IReadOnlyList<PerioSiteCellViewModel> Lingual { get; }
    public bool IsProbed { get; }

    /// <summary>Implant entry: notation only, no probing.</summary>
    public bool IsImplant { get; }
    public bool IsMissing => !IsProbed && !IsImplant;
    public bool HasFurcation { get; }

    public string RecText => Recession.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// For example, a deepest depth of 5 and recession of 2 give "7".
    /// </summary>
    public string Cal => (MaxPpd + Recession).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// DefaultIfEmpty keeps Max from throwing when an implant or missing cell has no sites.
    /// </summary>
    private int MaxPpd => (Buccal.Concat(Lingual).Select(c => c.Ppd).DefaultIfEmpty(0)).Max();

    internal void RaiseCal() => OnPropertyChanged(nameof(Cal));

    /// <summary>True while the owning visit is in touch mode.</summary>
    public bool IsTouchMode => _owner?.IsTouchMode ?? false;

    internal void RaiseTouchMode() => OnPropertyChanged(nameof(IsTouchMode));

    /// <summary>Sets the recession from the touch-mode d-pad, clamped to 0..9.</summary>
    public void SetRecession(int mm) => Recession = Math.Clamp(mm, 0, 9);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(RecText), nameof(Cal))]
    private int _recession;

    [RelayCommand]
    private void CycleRec()
    {
        if (!_canWrite) return;
        // Wraps 5 to 0; a value of 8 from SetRecession steps to 9 % 6 = 3. The change callback
        // runs from OnRecessionChanged.
        Recession = (Recession + 1) % 6;
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(MobLabel), nameof(MobOn))]
    private int _mobility;

    public string MobLabel => "M" + Grades[Mobility];
    public bool MobOn => Mobility > 0;

    [RelayCommand]
    private void CycleMobility()
    {
        if (!_canWrite) return;
        // Steps 0, 1, 2, 3 and back to 0, giving labels M0 through MIII.
        Mobility = (Mobility + 1) % 4;
        _changed();
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(FurcLabel), nameof(FurcOn))]
    private int _furcation;

    public string FurcLabel => "F" + Grades[Furcation];
    public bool FurcOn => Furcation > 0;

    [RelayCommand]
    private void CycleFurcation()
    {
        if (!_canWrite) return;
        Furcation = (Furcation + 1) % 4;
        _changed();
    }

    /// <summary>
    /// Runs for every actual change, whether from CycleRec or SetRecession.
    /// </summary>
    partial void OnRecessionChanged(int value) => _changed();
}
