using System;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// In-app notification inbox — the bell's dropdown panel. Lists the alerts grouped Today / Earlier,
/// with unread/read state and an optional per-row open action.
/// </summary>
public partial class NotificationsViewModel : ObservableObject, IRefreshable
{
    private readonly INotificationQueries notifications;
    private readonly ShellViewModel shell;
    private readonly Func<Guid, object> patientPage;
    // Read state is not stored anywhere: "Mark all" holds for this inbox only.
    private bool allRead;

    /// <param name="patientPage">The page a row with a patient opens in the shell.</param>
    public NotificationsViewModel(INotificationQueries notifications, ShellViewModel shell, Func<Guid, object> patientPage)
    {
        this.notifications = notifications;
        this.shell = shell;
        this.patientPage = patientPage;
        CloseCommand = new RelayCommand(() => IsOpen = false);
        MarkAllCommand = new AsyncRelayCommand(async () => { allRead = true; await RefreshAsync(); });
    }

    [ObservableProperty] private bool isOpen;
    public IRelayCommand CloseCommand { get; }

    // Panel header — "Notifications (N new)"; mark-all + empty copy; rows + groups.
    public string TitleLabel => UiStrings.Tr("Notifications", "Notifications");
    [ObservableProperty] private string newCountText = "";
    public string MarkAllLabel => UiStrings.Tr("Mark all", "Mark all");
    public IRelayCommand MarkAllCommand { get; }
    public ObservableCollection<NotificationGroupViewModel> Groups { get; } = [];
    [ObservableProperty] private bool hasAny;
    public string EmptyLabel => UiStrings.Tr("No notifications", "No notifications");
    public string EmptySubLabel => UiStrings.Tr("You'll see reminders from Morning import and the team here.", "You'll see reminders from Morning import and the team here.");

    /// <summary>
    /// One read gives the bell count and the full inbox. Groups is cleared
    /// before the empty check, so an empty inbox also removes stale rows.
    /// </summary>
    public async Task RefreshAsync()
    {
        // Full inbox; the live count comes from the same rows.
        var rows = await notifications.ListAsync(DateOnly.FromDateTime(DateTime.Now));
        NewCountText = string.Format(LocalizationService.Instance["Ntf.new"], rows.Count(r => r.IsUnread && !allRead));
        Groups.Clear();
        HasAny = rows.Count > 0;
        if (rows.Count == 0) return;
        // Local date as "yyyy-MM-dd". Row dates must use the same format, or every row lands in
        // Earlier.
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        // "alert" and "alertTriangle" share one glyph; a null or unknown key falls back to Bell.
        static string Glyph(string? icon) => icon switch        // map icon keys → bundled lucide PathIcon data
        {
            "calendar"        => NotifIconData["CalendarDays"],
            "user"            => NotifIconData["User"],
            "receipt"         => NotifIconData["ReceiptText"],
            "alertTriangle"   => NotifIconData["TriangleAlert"],
            "alert"           => NotifIconData["TriangleAlert"],
            "package"         => NotifIconData["PackageOpen"],
            "sync"            => NotifIconData["RefreshCw"],
            _                 => NotifIconData["Bell"],
        };
        // Builds one section from the rows that match the predicate; a section with no rows is
        // never added.
        void Add(string header, Func<string, bool> inGroup)
        {
            var items = rows.Where(r => inGroup(r.Date)).Select(r =>
            {
                var (bg, fg) = NotificationPresentation.IconColors(r.Severity);
                // OpenCommand is set only when NavPatientId is non-empty; HasOpen follows from it.
                return new NotificationRowViewModel
                {
                    IconBg = Hex(bg), IconFg = Hex(fg), IconData = Glyph(r.Icon),
                    Text = r.Message, IsUnread = r.IsUnread && !allRead, TimeText = r.Date,
                    // a row with a patient opens that patient's page when clicked
                    OpenCommand = !string.IsNullOrEmpty(r.NavPatientId)
                        ? new RelayCommand(() => shell.ActivePage = patientPage(Guid.Parse(r.NavPatientId)))
                        : null,
                };
            }).ToArray();
            if (items.Length > 0) Groups.Add(new NotificationGroupViewModel { Header = header, Rows = items });
        }
        // The two predicates are complementary, so each row appears in exactly one section, with
        // Today added above Earlier.
        Add(UiStrings.Tr("Today", "Today"), d => d == today);
        Add(UiStrings.Tr("Earlier", "Earlier"), d => d != today);
    }

    private static IBrush Hex(string hex) => new SolidColorBrush(Color.Parse(hex));

    /// <summary>Icon geometries by name (24x24 outlines).</summary>
    private static readonly Dictionary<string, string> NotifIconData = new()
    {
        ["CalendarDays"] = "M4 6h16v14H4z M4 10h16 M8 3v5 M16 3v5 M8 14h2 M14 14h2 M8 17h2",
        ["User"] = "M12 12a4 4 0 1 0 0-8 4 4 0 0 0 0 8z M4 21c0-4 3.5-7 8-7s8 3 8 7",
        ["ReceiptText"] = "M6 3h12v18l-3-2-3 2-3-2-3 2z M9 8h6 M9 12h6 M9 16h4",
        ["TriangleAlert"] = "M12 3l10 18H2z M12 9v5 M12 17v1",
        ["PackageOpen"] = "M3 7l9-4 9 4v10l-9 4-9-4z M3 7l9 4 9-4 M12 11v10",
        ["RefreshCw"] = "M20 11a8 8 0 0 0-14-5l-2 2 M4 4v4h4 M4 13a8 8 0 0 0 14 5l2-2 M20 20v-4h-4",
        ["Bell"] = "M6 16V11a6 6 0 0 1 12 0v5l2 2H4z M10 21h4",
    };
}   // NotificationsViewModel

/// <summary>One inbox row presented for the bell panel (icon → brushes/glyph, text, time, unread dot).</summary>
public sealed class NotificationRowViewModel
{
    public IBrush IconBg { get; init; } = Brushes.Transparent;
    public string IconData { get; init; } = "";
    public IBrush IconFg { get; init; } = Brushes.Transparent;
    public string Text { get; init; } = "";
    public bool IsUnread { get; init; }
    public string TimeText { get; init; } = "";
    public RelayCommand? OpenCommand { get; init; }   // jump to Messages for kinds that carry a patient (mm-in)
    public bool HasOpen => OpenCommand is not null;
}

/// <summary>One date-grouped section in the inbox panel ("Today" · "Earlier").</summary>
public sealed class NotificationGroupViewModel
{
    public string Header { get; set; } = "";
    public IReadOnlyList<NotificationRowViewModel> Rows { get; set; } = [];
}
