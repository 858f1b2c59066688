using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// The wizard's moves and its finish: the clinic's name and bank details go to the clinic settings,
/// each team row becomes a login (its phone the username, its PIN the password), and onboarding is
/// marked complete.
/// </summary>
public partial class OnboardingViewModel
{
    private static readonly string[] Steps = ["welcome", "bank", "team"];

    private readonly IClinicSettingsService _settings;
    private readonly IUserManagementService _users;
    private readonly IUserQueries _userQueries;
    private readonly IClinicStateStore _state;

    public OnboardingViewModel(IClinicSettingsService settings, IUserManagementService users, IUserQueries userQueries,
        IClinicStateStore state)
    {
        _settings = settings;
        _users = users;
        _userQueries = userQueries;
        _state = state;
        Team = new ObservableCollection<OnboardingTeamRow>();
        Team.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(SumTeam));
            OnPropertyChanged(nameof(TeamSummary));
        };
    }

    /// <summary>Called once Finish has saved everything; the host goes to Home.</summary>
    public Action? OnFinished { get; set; }

    public static IReadOnlyList<InvoiceNumberFormat> FormatOptions { get; } = Enum.GetValues<InvoiceNumberFormat>();

    /// <summary>Fills the clinic step and the bank step from the clinic's saved settings.</summary>
    public async Task LoadAsync()
    {
        var s = await _settings.GetAsync();
        ClinicName = s.DisplayName;
        AccountHolder = s.LegalName;
        BankName = s.Bank;
        Iban = s.Iban;
    }

    [RelayCommand]
    private void Next()
    {
        if (IsStep1 && !CanContinueStep1) return;
        var i = Array.IndexOf(Steps, ActiveStep);
        if (i >= 0 && i < Steps.Length - 1) ActiveStep = Steps[i + 1];
    }

    [RelayCommand]
    private void Back()
    {
        var i = Array.IndexOf(Steps, ActiveStep);
        if (i > 0) ActiveStep = Steps[i - 1];
    }

    [RelayCommand]
    private void AddMember() => Team.Add(new OnboardingTeamRow());

    [RelayCommand]
    private void RemoveMember(OnboardingTeamRow row) => Team.Remove(row);

    /// <summary>
    /// A row without a name, phone or PIN stops the finish with its row error; a phone that is
    /// already a login (or is given twice) stops it with the login error. A row whose login is
    /// created leaves the list, so a retry after an error does not create it twice.
    /// </summary>
    [RelayCommand]
    private async Task FinishAsync()
    {
        LoginError = null;
        foreach (var row in Team)
            row.RowError = string.IsNullOrWhiteSpace(row.DisplayName) || string.IsNullOrWhiteSpace(row.Phone)
                || string.IsNullOrWhiteSpace(row.Pin)
                ? UiStrings.Tr("Enter a name, phone and PIN", "Shkruani emrin, telefonin dhe PIN-in")
                : null;
        if (Team.Any(r => r.RowError != null)) return;
        try
        {
            var taken = (await _userQueries.ListAsync()).Select(u => u.Username).ToHashSet();
            if (Team.FirstOrDefault(r => !taken.Add(r.Phone.Trim())) is { } clash)
            {
                LoginError = $"{UiStrings.Tr("This login is already taken", "Ky përdorues ekziston tashmë")}: {clash.Phone.Trim()}";
                return;
            }
            var s = await _settings.GetAsync();
            await _settings.SaveAsync(s with { DisplayName = ClinicName.Trim(), LegalName = AccountHolder, Bank = BankName, Iban = Iban });
            foreach (var row in Team.ToList())
            {
                await _users.UpsertLocalLoginAsync(Guid.NewGuid(), row.Phone.Trim(), row.DisplayName, RoleKey(row.Role), row.Pin);
                Team.Remove(row);
            }
            await _state.SetOnboardingCompleteAsync();
        }
        catch (Exception ex)
        {
            LoginError = ex.InnerException?.Message ?? ex.Message;
            return;
        }
        OnFinished?.Invoke();
    }

    /// <summary>The built-in role key a team role signs in with.</summary>
    private static string RoleKey(TeamRole role) => role switch
    {
        TeamRole.Admin => "admin",
        TeamRole.Doctor => "dentist",
        _ => "nurse",
    };

    partial void OnActiveStepChanged(string value)
    {
        Intro = SlideIntroTexts.For(value);
        OnPropertyChanged(nameof(IsStep1));
        OnPropertyChanged(nameof(IsStep2));
        OnPropertyChanged(nameof(IsStep3));
    }

    partial void OnClinicNameChanged(string value)
    {
        OnPropertyChanged(nameof(CanContinueStep1));
        OnPropertyChanged(nameof(SumClinic));
    }

    partial void OnFormatChanged(InvoiceNumberFormat value)
    {
        OnPropertyChanged(nameof(InvoicePreview));
        OnPropertyChanged(nameof(SumInvoice));
    }

    partial void OnStartChanged(string value)
    {
        OnPropertyChanged(nameof(InvoicePreview));
        OnPropertyChanged(nameof(SumInvoice));
    }
}

public sealed partial class OnboardingTeamRow
{
    public static IReadOnlyList<TeamRole> RoleOptions { get; } = Enum.GetValues<TeamRole>();

    partial void OnDisplayNameChanged(string value) => OnPropertyChanged(nameof(Initials));

    partial void OnRoleChanged(TeamRole value) => OnPropertyChanged(nameof(RoleName));
}
