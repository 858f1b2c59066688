using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application;
using PelviTro.Desktop.Composition;

namespace PelviTro.Desktop.ViewModels;

/// <summary>Cloud sync: the connection to a clinic server, "Sync now" and the auto-sync toggle.</summary>
public partial class SettingsViewModel
{
    /// <summary>The sync "Sync now" runs, the same one the auto-sync timer runs.</summary>
    public ClinicSync? Sync { get; init; }

    /// <summary>Whether the auto-sync timer syncs this clinic; stored as it changes.</summary>
    [ObservableProperty] private bool _autoSync;

    /// <summary>The stored connection (address and refresh token) and the auto-sync toggle.</summary>
    private async Task LoadSyncAsync()
    {
        var connection = await _clinicState.GetSyncConnectionAsync();
        SyncUrl = connection.Url;
        IsCloudMode = SyncConnected = connection.Url.Length > 0 && connection.RefreshToken.Length > 0;
        SyncConnectStatus = ConnectionText();
        AutoSync = (await _clinicState.GetAsync()).AutoSyncEnabled;
    }

    private string ConnectionText() =>
        SyncConnected ? string.Format(_loc["Sync.connected"], SyncUrl) : _loc["Sync.notConnected"];

    partial void OnAutoSyncChanged(bool value)
    {
        if (!_prefsLoading) _ = _clinicState.SetAutoSyncAsync(value);
    }

    /// <summary>Signs in to the server; only the address and the refresh token are stored, never the password.</summary>
    [RelayCommand]
    private async Task ConnectSyncAsync()
    {
        var url = RemoteJoinService.Normalize(SyncUrl, "https");
        if (string.IsNullOrEmpty(url) || SyncUsername.Trim().Length == 0 || SyncPassword.Length == 0)
        {
            SyncConnectStatus = _loc["Lic.syncMissing"];
            return;
        }
        var connected = await _syncPusher.ConnectAsync(url, SyncUsername.Trim(), SyncPassword);
        if (!connected.Ok)
        {
            SyncConnectStatus = string.Format(_loc["Lic.syncFailed"], connected.Error);
            return;
        }
        await _clinicState.SetSyncConnectionAsync(url, connected.RefreshToken!);
        SyncUrl = url;
        SyncPassword = "";
        SyncConnected = true;
        SyncConnectStatus = ConnectionText();
    }

    /// <summary>Pushes this clinic's changes and pulls the server's; shows the counts or what failed.</summary>
    [RelayCommand]
    private async Task SyncNowAsync()
    {
        SyncConnectStatus = _loc["Sync.syncing"];
        try
        {
            var (connected, pulled, pushed, error) = await Sync!.RunAsync();
            SyncConnectStatus = !connected ? _loc["Sync.notConnected"]
                : error is null ? string.Format(_loc["Sync.result"], pulled, pushed)
                : string.Format(_loc["Lic.syncFailed"], error);
        }
        catch (Exception ex)
        {
            SyncConnectStatus = string.Format(_loc["Lic.syncFailed"], ex.Message);
        }
    }
}
