using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Domain.Comms;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>The settings screen's test email, automatic backup frequency and app updates.</summary>
public partial class SettingsViewModel
{
    // ---- Messaging: test email ---------------------------------------------
    [ObservableProperty] private string _smtpTestRecipient = "";

    /// <summary>Sends the test text to the test recipient through the SMTP sender (the saved email provider).</summary>
    [RelayCommand]
    private async Task SendTestEmailAsync()
    {
        var to = SmtpTestRecipient.Trim();
        if (to.Length == 0) { CommsStatus = _loc["Settings.msg.testNoAddr"]; return; }
        var result = await _messageSender.SendAsync(MessageChannel.Email, to, _loc["Settings.msg.testBody"]);
        CommsStatus = result.Accepted ? string.Format(_loc["Settings.msg.testOk"], to) : string.Format(_loc["Settings.msg.testFail"], result.Reason);
    }

    // ---- Data: automatic backup ----------------------------------------------

    /// <summary>Shows the saved backup frequency and whether updates can be checked.</summary>
    private async Task LoadMaintenanceAsync()
    {
        var frequency = (await _settings.GetPrefsAsync()).BackupFrequency;
        SelectedBackupFreq = BackupFreqOptions.FirstOrDefault(o => o.Key == frequency) ?? BackupFreqOptions[0];
        if (_updates is not { IsConfigured: true }) UpdateStatus = _loc["Upd.notConfigured"];
    }

    /// <summary>A frequency the user picks is saved at once.</summary>
    partial void OnSelectedBackupFreqChanged(PrefOptionViewModel? value)
    {
        if (_prefsLoading || value is null) return;
        _ = TryAsync(() => _settings.SavePrefsAsync(new ClinicPrefs(value.Key)), m => BackupStatus = m, "Settings.saved");
    }

    // ---- App updates -----------------------------------------------------------

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        if (_updates is not { IsConfigured: true }) { UpdateStatus = _loc["Upd.notConfigured"]; return; }
        UpdateBusy = true; UpdateReady = false;
        UpdateStatus = _loc["Upd.checking"];
        try
        {
            var result = await _updates.CheckForUpdatesAsync();
            UpdateReady = result.AvailableVersion is not null;
            UpdateStatus = UpdateReady ? string.Format(_loc["Upd.available"], result.AvailableVersion) : _loc["Upd.upToDate"];
        }
        catch (Exception ex) { UpdateStatus = string.Format(_loc["Upd.failed"], ex.Message); }
        finally { UpdateBusy = false; }
    }

    /// <summary>Downloads the newer build; the program then restarts into it.</summary>
    [RelayCommand]
    private async Task ApplyUpdateAsync()
    {
        if (_updates is not { IsConfigured: true }) { UpdateStatus = _loc["Upd.notConfigured"]; return; }
        UpdateBusy = true;
        UpdateStatus = _loc["Upd.applying"];
        try
        {
            if (!await _updates.DownloadAndApplyAsync()) { UpdateReady = false; UpdateStatus = _loc["Upd.upToDate"]; }
        }
        catch (Exception ex) { UpdateStatus = string.Format(_loc["Upd.failed"], ex.Message); }
        finally { UpdateBusy = false; }
    }
}
