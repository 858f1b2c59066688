using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// Clinic sign-in (LoginView.axaml), or platform sign-in when made with an IPlatformAuthenticator;
/// a wrong username or password is refused.
/// </summary>
public partial class LoginViewModel : ViewModelBase
{
    private readonly IUserAuthenticator _auth;
    private readonly IPlatformAuthenticator? _platform;
    private readonly ILocalizationService _loc;

    /// <param name="platform">Given for the platform sign-in (the shell's "platform" row): the form checks platform users.</param>
    public LoginViewModel(IUserAuthenticator auth, ILocalizationService loc, IPlatformAuthenticator? platform = null)
    {
        _auth = auth;
        _platform = platform;
        _loc = loc;
        _loc.CultureChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(TokenDisplay));
            OnPropertyChanged(nameof(UsernameLabel));
            OnPropertyChanged(nameof(PasswordLabel));
            OnPropertyChanged(nameof(LoginButtonContent));
        };
    }

    /// <summary>Raised with the accepted platform user; the host opens the platform screens.</summary>
    public event Action<AuthenticatedPlatformUser>? PlatformLoggedIn;

    /// <summary>Raised with the accepted user; the host opens the shell.</summary>
    public event Action<AuthenticatedUser>? LoggedIn;

    [ObservableProperty] private string _username = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private string? _loginError;
    /// <summary>Optional hint under the button; hidden while null.</summary>
    [ObservableProperty] private string? _resetHint;

    public string TokenDisplay => _loc[_platform is null ? "Login.subtitle" : "Nav.platform"];
    public string UsernameLabel => _loc["Login.username"];
    public string PasswordLabel => _loc["Login.password"];
    public string LoginButtonContent => _loc["Login.signin"];

    [RelayCommand]
    private async Task LoginAsync()
    {
        LoginError = null;
        if (_platform is not null)
        {
            var platformUser = await _platform.AuthenticateAsync(Username.Trim(), Password);
            Password = string.Empty;
            if (platformUser is null) LoginError = _loc["Login.error"];
            else PlatformLoggedIn?.Invoke(platformUser);
            return;
        }
        var user = await _auth.AuthenticateAsync(Username.Trim(), Password);
        // The password never stays in memory longer than the attempt.
        Password = string.Empty;
        if (user is null)
        {
            LoginError = _loc["Login.error"];
            return;
        }
        LoggedIn?.Invoke(user);
    }
}
