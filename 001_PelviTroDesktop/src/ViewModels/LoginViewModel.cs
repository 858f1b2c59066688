using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>Clinic sign-in (LoginView.axaml); a wrong username or password is refused.</summary>
public partial class LoginViewModel : ViewModelBase
{
    private readonly IUserAuthenticator _auth;
    private readonly ILocalizationService _loc;

    public LoginViewModel(IUserAuthenticator auth, ILocalizationService loc)
    {
        _auth = auth;
        _loc = loc;
        _loc.CultureChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(TokenDisplay));
            OnPropertyChanged(nameof(UsernameLabel));
            OnPropertyChanged(nameof(PasswordLabel));
            OnPropertyChanged(nameof(LoginButtonContent));
        };
    }

    /// <summary>Raised with the accepted user; the host opens the shell.</summary>
    public event Action<AuthenticatedUser>? LoggedIn;

    [ObservableProperty] private string _username = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private string? _loginError;
    /// <summary>Optional hint under the button; hidden while null.</summary>
    [ObservableProperty] private string? _resetHint;

    public string TokenDisplay => _loc["Login.subtitle"];
    public string UsernameLabel => _loc["Login.username"];
    public string PasswordLabel => _loc["Login.password"];
    public string LoginButtonContent => _loc["Login.signin"];

    [RelayCommand]
    private async Task LoginAsync()
    {
        LoginError = null;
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
