using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Domain.Identity;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// Post-login app shell (left sidebar, page host, right Quick tasks drawer, bottom-right toast stack).
/// </summary>
public partial class ShellViewModel : ObservableObject
{
    // Force-password-change gate: when the initial setup flagged the boss's login, this
    // replaces the whole UI ("Change login password" page) and hides the nav; cleared on a successful change.
    [ObservableProperty] private bool mustChangePassword;
    /// <summary>The gate's texts, in the chosen language.</summary>
    public string ForcePwTitle => _loc["Acct.forceTitle"];
    /// <summary>
    /// The body tells the user the change is required to continue, matching a gate that hides
    /// navigation until it succeeds.
    /// </summary>
    public string ForcePwBody => _loc["Acct.forceBody"];

    private readonly AuthenticatedUser _user;
    private readonly ILocalizationService _loc;
    private readonly IUserAccountService _accounts;
    private readonly LocationContext _locations;
    private readonly Func<NavItemViewModel, object?> _screens;
    private readonly string? _roleName;

    /// <param name="screens">Builds the screen for a nav row; null opens the placeholder screen.</param>
    /// <param name="roleName">A custom role's own name, shown as is.</param>
    /// <param name="can">Whether the session holds a permission; a row shows with any of <see cref="RowPermissions"/>.</param>
    public ShellViewModel(AuthenticatedUser user, ILocalizationService loc, IUserAccountService accounts,
        LocationContext locations, Func<NavItemViewModel, object?>? screens = null, string? roleName = null,
        Func<string, bool>? can = null)
    {
        _user = user;
        _roleName = roleName;
        _loc = loc;
        _accounts = accounts;
        _locations = locations;
        _screens = screens ?? (_ => null);
        mustChangePassword = user.MustChangePassword;
        SelectLocationCommand = new RelayCommand<LocationMenuItemViewModel>(SelectLocation);

        Sections =
        [
            Section("Section.clinical", ("today", Icons.Calendar), ("visit", Icons.Tooth), ("patients", Icons.People),
                ("prescriptions", Icons.Document), ("lab", Icons.Flask)),
            Section("Section.finance", ("cashbox", Icons.Cash), ("expenses", Icons.Receipt),
                ("inventory", Icons.Box), ("reports", Icons.Chart)),
            Section("Section.growth", ("dashboard", Icons.Chart), ("recalls", Icons.Bell), ("comms", Icons.Chat)),
            Section("Section.workspace", ("settings", Icons.Gear), ("audit", Icons.Shield)),
            Section("Section.addons", ("platform", Icons.Globe)),
        ];
        foreach (var section in Sections)
        {
            foreach (var row in section.Items)
                row.IsVisible = can is null || !RowPermissions.TryGetValue(row.Id, out var keys) || keys.Any(can);
            section.IsVisible = section.Items.Any(r => r.IsVisible);
        }

        _loc.CultureChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(RoleLabel));
            OnPropertyChanged(nameof(ForcePwTitle));
            OnPropertyChanged(nameof(ForcePwBody));
            OnPropertyChanged(nameof(IsAlbanian));
            OnPropertyChanged(nameof(IsEnglish));
            RaiseAccountTexts();
            ReloadLocationMenu();
        };
        _locations.Changed += ReloadLocationMenu;
        ReloadLocationMenu();
        Navigate(FirstRow);
    }

    /// <summary>The permissions that show each row, any one of them; the platform row has its own sign-in.</summary>
    private static readonly Dictionary<string, string[]> RowPermissions = new()
    {
        ["today"] = ["schedule.read"], ["visit"] = ["visit.read"], ["patients"] = ["patients.read"],
        ["prescriptions"] = ["prescription.write", "visit.read"], ["lab"] = ["lab.read"], ["cashbox"] = ["cashbox.read"],
        ["expenses"] = ["expense.read"], ["inventory"] = ["inventory.read"], ["reports"] = ["report.read"],
        ["dashboard"] = ["report.financial"], ["recalls"] = ["patients.read"], ["comms"] = ["settings.comms"],
        ["settings"] = [.. Permissions.All.Where(p => p.StartsWith("settings.", StringComparison.Ordinal))],
        ["audit"] = ["audit.read"],
    };

    /// <summary>The first row the sidebar shows.</summary>
    private NavItemViewModel FirstRow => Sections.SelectMany(s => s.Items).First(i => i.IsVisible);

    /// <summary>Raised by <see cref="SignOutCommand"/>; the host closes the shell and shows the login.</summary>
    public event Action? SignedOut;

    public ObservableCollection<NavSectionViewModel> Sections { get; }

    /// <summary>The page host's content: a screen view model.</summary>
    [ObservableProperty] private object? _activePage;

    [ObservableProperty] private NavItemViewModel? _activeItem;

    /// <summary>The signed-in user, whose permissions the screens opened from the shell follow.</summary>
    internal AuthenticatedUser User => _user;
    public string UserDisplayName => _user.DisplayName;
    public string RoleLabel => _roleName ?? _loc[$"Role.{_user.RoleKey}"];

    /// <summary>Opens the row's screen, or the placeholder screen where the row has none.</summary>
    public void Navigate(NavItemViewModel item)
    {
        // The gate keeps every page closed until the password is changed.
        if (MustChangePassword) return;
        if (ActiveItem is not null) ActiveItem.IsActive = false;
        item.IsActive = true;
        ActiveItem = item;
        ActivePage = _screens(item) ?? new PlaceholderScreenViewModel("Nav." + item.Id, _loc);
    }

    /// <summary>The header's bell: opens the notification inbox as a page (no nav row of its own).</summary>
    [RelayCommand]
    private void OpenNotifications() => Navigate(new NavItemViewModel("notifications", "Ntf.title", Icons.Bell, "", _loc, Navigate));

    public string NotificationsLabel => _loc["A11y.notifications"];

    private NavSectionViewModel Section(string headerKey, params (string Id, string Icon)[] rows) =>
        new(headerKey, _loc, rows.Select(r => new NavItemViewModel(r.Id, "Nav." + r.Id, r.Icon, headerKey, _loc, Navigate)));

    // ---- language --------------------------------------------------------

    public bool IsAlbanian => _loc.Culture == LocalizationService.Albanian;
    public bool IsEnglish => _loc.Culture == LocalizationService.English;
    public string AlbanianLabel => _loc["Setup.langSq"];
    public string EnglishLabel => _loc["Setup.langEn"];

    [RelayCommand] private void SetLanguage(string culture) => _loc.SetCulture(culture);

    // ---- location menu ---------------------------------------------------

    public ObservableCollection<LocationMenuItemViewModel> LocationMenu { get; } = new();
    public IRelayCommand<LocationMenuItemViewModel> SelectLocationCommand { get; }
    [ObservableProperty] private bool _isLocationMenuOpen;
    public bool HasLocationMenu => LocationMenu.Count > 1;
    public string LocationSwitchLabel => _loc["Loc.switch"];

    /// <summary>The current location's name, or "All locations".</summary>
    public string CurrentLocationName =>
        _locations.Locations.FirstOrDefault(l => l.Id == _locations.CurrentLocationId)?.Name ?? _loc["Loc.all"];

    /// <summary>Rebuilds the header dropdown from the location context.</summary>
    public void ReloadLocationMenu()
    {
        LocationMenu.Clear();
        // Only the owner may return to the unscoped view of every location.
        if (_user.RoleKey == "owner")
            LocationMenu.Add(new LocationMenuItemViewModel(null, _loc["Loc.all"], _locations.CurrentLocationId is null, SelectLocationCommand));
        foreach (var l in _locations.Locations)
            LocationMenu.Add(new LocationMenuItemViewModel(l.Id, l.Name, l.Id == _locations.CurrentLocationId, SelectLocationCommand));
        OnPropertyChanged(nameof(HasLocationMenu));
        OnPropertyChanged(nameof(CurrentLocationName));
        OnPropertyChanged(nameof(LocationSwitchLabel));
    }

    private void SelectLocation(LocationMenuItemViewModel? item)
    {
        IsLocationMenuOpen = false;
        if (item is null) return;
        _locations.SetCurrent(item.LocationId);
    }

    // ---- account ---------------------------------------------------------

    public string SignOutLabel => _loc["Acct.signOut"];
    public string CurrentPasswordLabel => _loc["Acct.current"];
    public string NewPasswordLabel => _loc["Acct.new"];
    public string ConfirmPasswordLabel => _loc["Acct.confirm"];
    public string SaveLabel => _loc["Acct.save"];

    [ObservableProperty] private string _currentPassword = string.Empty;
    [ObservableProperty] private string _newPassword = string.Empty;
    [ObservableProperty] private string _confirmPassword = string.Empty;
    [ObservableProperty] private string? _passwordMessage;

    [RelayCommand] private void SignOut() => SignedOut?.Invoke();

    /// <summary>Clears the gate once the account service accepts the current password.</summary>
    [RelayCommand]
    private async Task ChangePasswordAsync()
    {
        if (NewPassword.Length < 6) { PasswordMessage = _loc["Acct.pwShort"]; return; }
        if (NewPassword != ConfirmPassword) { PasswordMessage = _loc["Acct.pwMismatch"]; return; }
        if (!await _accounts.ChangePasswordAsync(_user.UserId, CurrentPassword, NewPassword))
        {
            PasswordMessage = _loc["Acct.pwWrong"];
            return;
        }
        CurrentPassword = NewPassword = ConfirmPassword = string.Empty;
        PasswordMessage = _loc["Acct.pwChanged"];
        MustChangePassword = false;
        if (ActivePage is null) Navigate(FirstRow);
    }

    private void RaiseAccountTexts()
    {
        OnPropertyChanged(nameof(SignOutLabel));
        OnPropertyChanged(nameof(CurrentPasswordLabel));
        OnPropertyChanged(nameof(NewPasswordLabel));
        OnPropertyChanged(nameof(ConfirmPasswordLabel));
        OnPropertyChanged(nameof(SaveLabel));
        OnPropertyChanged(nameof(AlbanianLabel));
        OnPropertyChanged(nameof(EnglishLabel));
        OnPropertyChanged(nameof(NotificationsLabel));
    }

    /// <summary>Sidebar icon geometries (24x24 outlines).</summary>
    private static class Icons
    {
        public const string Calendar = "M4 6h16v14H4z M4 10h16 M8 3v5 M16 3v5";
        public const string Tooth = "M12 3c-3 0-4 1.5-6 1.5S3 4 3 8c0 4 1.5 6 2.5 9 .6 1.8 1.4 3 2 3s.9-2 1.2-3.4c.3-1.2.7-1.6 1.3-1.6s1 .4 1.3 1.6C12.6 18 13 20 13.6 20s1.4-1.2 2-3c1-3 2.4-5 2.4-9 0-4-1-3.5-3-3.5S15 3 12 3Z";
        public const string People = "M9 11a4 4 0 1 0 0-8 4 4 0 0 0 0 8z M2 21c0-4 3-7 7-7s7 3 7 7 M17 11a3 3 0 1 0 0-6 M22 21c0-3-2-5-4-6";
        public const string Document = "M6 3h9l4 4v14H6z M9 12h7 M9 16h7";
        public const string Flask = "M9 3h6 M10 3v6l-5 10h14l-5-10V3";
        public const string Cash = "M3 7h18v10H3z M12 12m-2 0a2 2 0 1 0 4 0a2 2 0 1 0-4 0";
        public const string Receipt = "M6 3h12v18l-3-2-3 2-3-2-3 2z M9 8h6 M9 12h6";
        public const string Box = "M3 7l9-4 9 4v10l-9 4-9-4z M3 7l9 4 9-4 M12 11v10";
        public const string Chart = "M4 20V10 M10 20V4 M16 20v-7 M22 20H2";
        public const string Bell = "M6 16V11a6 6 0 0 1 12 0v5l2 2H4z M10 21h4";
        public const string Chat = "M4 5h16v11H9l-5 4z";
        public const string Gear = "M12 9a3 3 0 1 0 0 6 3 3 0 0 0 0-6z M12 2v3 M12 19v3 M2 12h3 M19 12h3 M5 5l2 2 M17 17l2 2 M5 19l2-2 M17 7l2-2";
        public const string Shield = "M12 3l8 3v6c0 5-3.5 8-8 9-4.5-1-8-4-8-9V6z";
        public const string Globe = "M12 3a9 9 0 1 0 0 18 9 9 0 0 0 0-18z M3 12h18 M12 3c3 3 3 15 0 18 M12 3c-3 3-3 15 0 18";
    }
}

/// <summary>Collects the current page's live draft values (dirty-guard read hook).</summary>
public interface IDirtyProvider { bool HasChanges(); }

/// <summary>
/// A page content view model that can be refreshed after a surface closes, rather than casting each
/// page to its concrete type.
/// </summary>
public interface IRefreshable { Task RefreshAsync(); }
