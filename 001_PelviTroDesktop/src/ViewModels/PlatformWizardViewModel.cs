using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// The new-tenant wizard: owner and tenant, clinic, plan, administrator, then
/// IPlatformProvisioning.ProvisionAsync; the result shows the admin's temporary password once.
/// </summary>
public partial class PlatformWizardViewModel : ViewModelBase
{
    private readonly IPlatformQueries _queries;
    private readonly IPlatformProvisioning _provisioning;
    private readonly AuditActor _actor;
    private readonly ILocalizationService _loc;

    public PlatformWizardViewModel(IPlatformQueries queries, IPlatformProvisioning provisioning, AuditActor actor,
        ILocalizationService loc)
    {
        _queries = queries;
        _provisioning = provisioning;
        _actor = actor;
        _loc = loc;
        // Plan rows and the step caption are the texts re-read when the language changes.
        _loc.CultureChanged += (_, _) =>
        {
            foreach (var p in Plans) p.Refresh();
            OnPropertyChanged(nameof(StepText));
        };
    }

    /// <summary>Back to the console; wired by the host.</summary>
    public Action? OnClose { get; set; }

    /// <summary>
    /// Step runs from 1 to 4. Next and Back stay within that range and clear the error.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StepText), nameof(IsStep1), nameof(IsStep2), nameof(IsStep3), nameof(IsStep4), nameof(CanGoBack))]
    private int _step = 1;
    public string StepText => string.Format(_loc["Pwz.step"], Step);
    /// <summary>
    /// Once provisioning is done every step flag reads false, so the result replaces the steps and
    /// Back is no longer offered.
    /// </summary>
    public bool IsStep1 => Step == 1 && !IsDone;
    public bool IsStep2 => Step == 2 && !IsDone;
    public bool IsStep3 => Step == 3 && !IsDone;
    public bool IsStep4 => Step == 4 && !IsDone;
    public bool CanGoBack => Step > 1 && !IsDone;

    [ObservableProperty] private string _ownerName = "";
    [ObservableProperty] private string _tenantName = "";
    [ObservableProperty] private string _clinicName = "";
    [ObservableProperty] private string _clinicLegalName = "";
    public ObservableCollection<PlanRowViewModel> Plans { get; } = new();
    [ObservableProperty] private PlanRowViewModel? _selectedPlan;
    [ObservableProperty] private bool _startAsTrial = true;
    /// <summary>
    /// This is kept as text for the input box. Provision parses it even when StartAsTrial is off,
    /// so it must stay a whole number.
    /// </summary>
    [ObservableProperty] private string _trialDays = "14";
    [ObservableProperty] private string _adminUsername = "";
    [ObservableProperty] private string _adminDisplayName = "";

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasError))] private string _error = "";
    public bool HasError => Error.Length > 0;
    [ObservableProperty] private bool _isBusy;

    /// <summary>The provisioned admin's sign-in, shown once.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStep1), nameof(IsStep2), nameof(IsStep3), nameof(IsStep4), nameof(CanGoBack))]
    private bool _isDone;
    [ObservableProperty] private string _resultUsername = "";
    [ObservableProperty] private string _resultPassword = "";

    public async Task LoadAsync()
    {
        Plans.Clear();
        foreach (var p in await _queries.PlansAsync())
            Plans.Add(new PlanRowViewModel(p, _loc));
        // An existing choice is kept. With no plans it stays null, and Provision then stops with
        // the plan error.
        SelectedPlan ??= Plans.FirstOrDefault();
    }

    [RelayCommand]
    private void Next()
    {
        Error = "";
        if (Step < 4) Step++;
    }

    [RelayCommand]
    private void Back()
    {
        Error = "";
        if (Step > 1) Step--;
    }

    [RelayCommand]
    private void Close() => OnClose?.Invoke();

    [RelayCommand]
    private async Task Provision()
    {
        // This blocks a second submission while the call runs; IsBusy is set before the first
        // await and cleared in finally.
        if (IsBusy) return;
        Error = "";
        if (SelectedPlan is null)
        {
            Error = _loc["Pwz.err.plan"];
            return;
        }
        // Names and the admin's sign-in are required; trial days must be a whole number.
        if (new[] { OwnerName, TenantName, ClinicName, AdminUsername, AdminDisplayName }.Any(string.IsNullOrWhiteSpace)
            || !int.TryParse(TrialDays.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var days))
        {
            Error = _loc["Pwz.err.input"];
            return;
        }
        // ClinicLegalName is passed as typed and may be blank, since it is not among the required
        // fields.
        IsBusy = true;
        try
        {
            var result = await _provisioning.ProvisionAsync(new ProvisionTenantInput(OwnerName, TenantName, ClinicName,
                ClinicLegalName, SelectedPlan.Key, StartAsTrial, days, "monthly", AdminUsername, AdminDisplayName), _actor.Name);
            ResultUsername = result.AdminUsername;
            // The temporary password comes only from this result, so it is held here for the done
            // view.
            ResultPassword = result.TempPassword;
            IsDone = true;
        }
        catch (InvalidOperationException)
        {
            // The service refuses a plan key it does not know.
            Error = _loc["Pwz.err.plan"];
        }
        catch
        {
            Error = _loc["Pwz.err.generic"];
        }
        finally
        {
            IsBusy = false;
        }
    }
}
