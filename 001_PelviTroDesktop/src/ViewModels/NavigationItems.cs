using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Desktop.Localization;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// A single nav row. The visible <see cref="Label"/> is resolved
/// from a string key through <see cref="ILocalizationService"/> so
/// flipping the UI culture flips every row in one pass. <see cref="IsActive"/>
/// drives the accent-rail visibility on the
/// sidebar markup; <see cref="IsVisible"/> drives RBAC hiding.
/// <see cref="IconData"/> is a geometry string that
/// <c>CompactShellWindow.axaml</c> hands to a <c>&lt;PathIcon&gt;</c>.
/// </summary>
public partial class NavItemViewModel : ViewModelBase
{
    private readonly ILocalizationService _loc;
    private readonly string _labelKey;
    private readonly Action<NavItemViewModel> _onSelect;

    public NavItemViewModel(string id, string labelKey, string iconData,
                             string section, ILocalizationService loc,
                             Action<NavItemViewModel> onSelect,
                             bool isLocked = false)
    {
        Id = id;
        _labelKey = labelKey;
        IconData = iconData;
        Section = section;
        IsLocked = isLocked;
        _loc = loc;
        _onSelect = onSelect;
        // Raising a change for Label makes bindings re-read it, so the visible text follows the
        // new culture without rebuilding the row.
        _loc.CultureChanged += (_, _) => OnPropertyChanged(nameof(Label));
    }

    public string Id { get; }
    public string IconData { get; }
    public string Section { get; }

    /// <summary>
    /// True when the row should render as locked. Set once at
    /// construction and read at bind time.
    /// </summary>
    public bool IsLocked { get; }

    /// <summary>
    /// Resolved on every read and never cached, so a change notification is all a culture flip
    /// needs.
    /// </summary>
    public string Label => _loc[_labelKey];

    [ObservableProperty] private bool _isActive;

    [ObservableProperty] private bool _isVisible = true;

    /// <summary>
    /// Passes the row itself so one callback shared by every row can tell which was chosen.
    /// </summary>
    [RelayCommand] private void Select() => _onSelect(this);
}

/// <summary>
/// A logical group of nav rows. The optional header is a
/// small uppercase tracking-2 label rendered as a DividerLabel in
/// CompactShellWindow.axaml. RBAC gating is per-row; the group just
/// aggregates so the sidebar markup doesn't have to duplicate
/// permission checks.
/// </summary>
public partial class NavSectionViewModel : ViewModelBase
{
    private readonly ILocalizationService _loc;
    private readonly string _headerKey;

    public NavSectionViewModel(string headerKey, ILocalizationService loc,
                                IEnumerable<NavItemViewModel> items)
    {
        _headerKey = headerKey;
        _loc = loc;
        // The source sequence is enumerated once and copied; later rows must go through Items to
        // reach the sidebar.
        Items = new System.Collections.ObjectModel.ObservableCollection<NavItemViewModel>(items);
        _loc.CultureChanged += (_, _) => OnPropertyChanged(nameof(Header));
    }

    public System.Collections.ObjectModel.ObservableCollection<NavItemViewModel> Items { get; }

    /// <summary>
    /// An empty header key means the section renders without a header.
    /// </summary>
    public bool HasHeader => _headerKey.Length > 0;

    /// <summary>
    /// An empty key returns an empty string without a lookup.
    /// </summary>
    public string Header => _headerKey.Length == 0 ? string.Empty : _loc[_headerKey];

    [ObservableProperty] private bool _isVisible = true;
}

/// <summary>
/// Display row in the login-screen role combobox. Keyed by
/// the enum name rather than the display string so culture flips
/// re-resolve the label without touching the backing collection.
/// </summary>
public class RoleOption : ViewModelBase
{
    private readonly ILocalizationService _loc;

    private readonly string? _name;

    /// <summary><paramref name="name"/>: a custom role's own name, shown as is.</summary>
    public RoleOption(string key, ILocalizationService loc, string? name = null)
    {
        Key = key;
        _loc = loc;
        _name = name;
        _loc.CultureChanged += (_, _) => OnPropertyChanged(nameof(Label));
    }

    public string Key { get; }

    /// <summary>
    /// Composes the lookup key from the role key, so Key "Owner" resolves "Role.Owner".
    /// </summary>
    public string Label => _name ?? _loc[$"Role.{Key}"];
}

/// Single row in the shell-header location dropdown. Shared by
/// both CompactShellWindow and classic MainWindow so the popup rendered
/// in the header pill has the same click-to-switch semantics; owned by
/// each VM, populated in <c>ReloadLocationMenu</c>, and closed from the
/// <see cref="SelectCommand"/> host-supplied callback.
public partial class LocationMenuItemViewModel : ViewModelBase
{
    private readonly IRelayCommand<LocationMenuItemViewModel> _select;

    public LocationMenuItemViewModel(System.Guid? locationId, string name,
        bool isCurrent, IRelayCommand<LocationMenuItemViewModel> select)
    {
        LocationId = locationId;
        Name = name;
        // Sets the backing field rather than the generated property, so construction raises no
        // change notification.
        _isCurrent = isCurrent;
        _select = select;
    }

    /// Stable foreign key. <c>null</c> is the synthetic “all locations”
    /// row rendered only for roles that are allowed to switch back to the
    /// unscoped view (role override, or factory-wide roles like owner /
    /// auditor that never get an admitting location).
    public System.Guid? LocationId { get; }

    public string Name { get; }

    [ObservableProperty] private bool _isCurrent;

    /// <summary>
    /// Hands this row to the host command, which decides what switching and closing the menu mean.
    /// </summary>
    [RelayCommand] private void Select() => _select.Execute(this);
}
