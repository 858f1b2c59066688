using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Domain.Comms;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>The settings screen's test email and automatic backup frequency.</summary>
public partial class SettingsViewModel
{
    // ---- Messaging: test email ---------------------------------------------
    [ObservableProperty] private string _smtpTestRecipient = "";

    /// <summary>Sends the test text to the test recipient through the program's sender (the saved providers).</summary>
    [RelayCommand]
    private async Task SendTestEmailAsync()
    {
        var to = SmtpTestRecipient.Trim();
        if (to.Length == 0) { CommsStatus = _loc["Settings.msg.testNoAddr"]; return; }
        var result = await _messageSender.SendAsync(MessageChannel.Email, to, _loc["Settings.msg.testBody"]);
        CommsStatus = result.Accepted ? string.Format(_loc["Settings.msg.testOk"], to) : string.Format(_loc["Settings.msg.testFail"], result.Reason);
    }

    // ---- Data: automatic backup ----------------------------------------------

    /// <summary>Shows the saved backup frequency.</summary>
    private async Task LoadMaintenanceAsync()
    {
        var frequency = (await _settings.GetPrefsAsync()).BackupFrequency;
        SelectedBackupFreq = BackupFreqOptions.FirstOrDefault(o => o.Key == frequency) ?? BackupFreqOptions[0];
    }

    /// <summary>A frequency the user picks is saved at once.</summary>
    partial void OnSelectedBackupFreqChanged(PrefOptionViewModel? value)
    {
        if (_prefsLoading || value is null) return;
        _ = TryAsync(() => _settings.SavePrefsAsync(new ClinicPrefs(value.Key)), m => BackupStatus = m, "Settings.saved");
    }
}
