using System;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions.Notifications;
using PelviTro.Application.UseCases.Notifications;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// In-app notification inbox — the bell's dropdown panel. Lists the alerts grouped Today / Earlier,
/// with unread/read state and an optional per-row open action.
/// </summary>
public partial class NotificationsViewModel : ObservableObject, IRefreshable
{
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
    /// Order is the bell count, then the unread-today lists, then the full inbox. Groups is cleared
    /// before the empty check, so an empty inbox also removes stale rows.
    /// </summary>
    public async Task RefreshAsync()
    {
        // Live count + loads the unread-Today lists for the bell's today popup (so opening needs no DB hit).
        NewCountText = await notificationBell.RefreshAsync();
        // Caps each today list at 8. The counts are fetched separately, so they can exceed 8 for
        // the "+N more" text.
        const int kTodayMax = 8;                          // shown in the popup; "+N more" beyond
        // Cleared before refilling so that repeated refreshes don't duplicate items.
        bell.MorningList.Clear();
        MorningCount = await System.Threading.Tasks.Task.Run(() => bell.CountUnreadTodayByKindKey(NotificationKeys.KindRetention));
        foreach (var l in bell.ListUnreadTodayByKindKey(NotificationKeys.KindRetention, kTodayMax))
            bell.MorningList.Add(new BellPendingAppointmentItem { Title = l.title, Message = l.message });
        bell.StockList.Clear();
        StockCount = await System.Threading.Tasks.Task.Run(() => bell.CountUnreadTodayByKindKey(NotificationKeys.KindLowStock));
        foreach (var l in bell.ListUnreadTodayByKindKey(NotificationKeys.KindLowStock, kTodayMax))
            bell.StockList.Add(new BellStockAlertItem { Title = l.title, Message = l.message });

        // Full inbox.
        var rows = await notificationBell.ListAsync(30);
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
                    Text = r.Message, IsUnread = r.IsUnread, TimeText = notificationBell.RelativeTime(r),
                    // a row with real mm-patient messages navigates to the Messages inbox when clicked
                    OpenCommand = !string.IsNullOrEmpty(r.NavPatientId)
                        ? new RelayCommand(() => ((MainWindowViewModel)shell).ActivePage = new MessagesViewModel(appService) { OpenPatientId = r.NavPatientId })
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
