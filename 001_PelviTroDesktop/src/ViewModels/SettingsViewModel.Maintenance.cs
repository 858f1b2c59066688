using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Domain.Comms;

namespace PelviTro.Desktop.ViewModels;

/// <summary>The settings screen's test email.</summary>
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
}
