using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// The join modes, "Join a LAN server" and "Connect to cloud": after the licence step, one step takes
/// the server's address and an account on it, tests the connection and joins through
/// <see cref="Application.Abstractions.IRemoteJoinService"/>. The joined clinic's data comes over, the
/// account becomes this computer's login and the wizard ends at the login.
/// </summary>
public partial class SetupWizardViewModel
{
    private const int JoinStep = LicenseStep + 1;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsJoinMode), nameof(StepText))]
    private bool _isLanMode;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsJoinMode), nameof(StepText), nameof(JoinTitle),
        nameof(JoinDescription), nameof(JoinAddressLabel), nameof(JoinAddressPlaceholder), nameof(ShowTlsWarning))]
    private bool _isCloudMode;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowTlsWarning))]
    private string _joinAddress = string.Empty;

    [ObservableProperty] private string _joinUsername = string.Empty;
    [ObservableProperty] private string _joinPassword = string.Empty;

    /// <summary>The last test's or join's outcome.</summary>
    [ObservableProperty] private string? _joinMessage;

    public bool IsJoinMode => IsLanMode || IsCloudMode;
    public bool IsJoinStep => Step == JoinStep && IsJoinMode;

    public string JoinTitle => ModeText("Setup.lan.title", "Setup.cloud.title");
    public string JoinDescription => ModeText("Setup.lan.desc", "Setup.cloud.desc");
    public string JoinAddressLabel => ModeText("Setup.lan.address", "Setup.cloud.address");
    public string JoinAddressPlaceholder => ModeText("Setup.lan.addressPh", "Setup.cloud.addressPh");

    /// <summary>The cloud mode warns when the login would travel over plain http.</summary>
    public bool ShowTlsWarning => IsCloudMode && RemoteJoinService.Normalize(JoinAddress, DefaultScheme) is { } url
        && url.StartsWith("http://", StringComparison.OrdinalIgnoreCase);

    private string ModeText(string lanKey, string cloudKey) => _loc[IsCloudMode ? cloudKey : lanKey];

    /// <summary>An address typed without a scheme: http on the clinic's network, https to the cloud.</summary>
    private string DefaultScheme => IsCloudMode ? "https" : "http";

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        if (_join is null) return;
        Busy = true;
        JoinMessage = _loc["Setup.lan.testing"];
        try
        {
            var test = await _join.TestAsync(JoinAddress, JoinUsername.Trim(), JoinPassword, DefaultScheme);
            JoinMessage = RefusalText(test) ?? _loc["Setup.lan.okReady"];
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Joins as the clinic the accepted licence names (as setup creates it) and stores that licence;
    /// a join that fails leaves the wizard on this step.
    /// </summary>
    private async Task JoinAsync()
    {
        if (_join is null || _clinic is null) return;
        Busy = true;
        JoinMessage = _loc["Setup.lan.joining"];
        try
        {
            var clinicId = _clinic.CurrentClinicId = _licensedClinicId == Guid.Empty ? Guid.NewGuid() : _licensedClinicId;
            var result = await _join.JoinAsync(JoinAddress, JoinUsername.Trim(), JoinPassword, DefaultScheme);
            JoinMessage = result.Ok ? string.Format(_loc["Setup.lan.joined"], result.PulledApplied)
                : result.SeatDenied ? result.SeatsTotal > 0
                    ? string.Format(_loc["Setup.lan.seatLimit"], result.SeatsUsed, result.SeatsTotal)
                    : _loc["Setup.lan.seatLimitNoCount"]
                : RefusalText(result.Test) ?? string.Format(_loc["Setup.lan.joinFailed"], result.Error);
            if (!result.Ok) return;
            await _settings.SaveLicenseBlobAsync(_licenseBlob!);
            Completed?.Invoke(new SetupResult(clinicId.Value, JoinUsername.Trim()));
        }
        catch (Exception ex)
        {
            JoinMessage = string.Format(_loc["Setup.lan.joinFailed"], ex.Message);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>Why the server can't be joined from here, or null when the test passed.</summary>
    private string? RefusalText(RemoteConnectionTest test) =>
        !test.Reachable ? _loc["Setup.lan.unreachable"]
        : test.Compatibility == SyncCompatibility.ServerNewer ? _loc["Setup.lan.serverNewer"]
        : test.Compatibility == SyncCompatibility.ClientNewer ? _loc["Setup.lan.clientNewer"]
        : !test.CredentialsOk ? _loc["Setup.lan.badCreds"]
        : null;
}
