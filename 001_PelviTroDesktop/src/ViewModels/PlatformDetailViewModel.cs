/*
 * Shows one tenant's detail page for platform administration. It loads the tenant's summary,
 * plans, clinics, module entitlements, subscriptions and recent audit history into bindable
 * properties and collections. OpenAsync must run first because it sets the tenant id that every
 * query and service call uses. Trial, plan, status and module changes share one pattern: refuse
 * while IsBusy, clear Error, call the service, then reload this page through LoadDetailAsync and
 * the console list through the injected callback. Any exception turns into a generic localized
 * error message.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Domain.Identity;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

public partial class PlatformDetailViewModel : ViewModelBase
{
    private readonly IPlatformQueries _queries;
    private readonly IPlatformService _service;
    private readonly IPlatformAudit _audit;
    private readonly ILicenseService _license;
    private readonly IPlatformProvisioning _provisioning;
    private readonly AuditActor _actor;
    private readonly ILocalizationService _loc;
    /// <summary>Reloads the console list after mutations.</summary>
    private readonly Func<Task> _reloadConsole;
    /// <summary>
    /// Set by OpenAsync and read by every query, service and audit call, so nothing here should run
    /// before OpenAsync.
    /// </summary>
    private Guid _tenantId;
    /// <summary>
    /// Price of the open subscription from the last load, or 0 when there is none; ConfirmText
    /// compares it with the pending plan's price.
    /// </summary>
    private decimal _currentPrice;

    public PlatformDetailViewModel(
        IPlatformQueries queries,
        IPlatformService service,
        IPlatformAudit audit,
        ILicenseService license,
        IPlatformProvisioning provisioning,
        AuditActor actor,
        ILocalizationService loc,
        Func<Task> reloadConsole)
    {
        _queries = queries;
        _service = service;
        _audit = audit;
        _license = license;
        _provisioning = provisioning;
        _actor = actor;
        _loc = loc;
        _reloadConsole = reloadConsole;
        // Row view models hold localized text, so each collection is refreshed on a culture switch
        // and the computed labels are raised again.
        _loc.CultureChanged += (_, _) =>
        {
            foreach (var r in Plans) r.Refresh();
            foreach (var r in Subscriptions) r.Refresh();
            foreach (var r in AuditRows) r.Refresh();
            foreach (var r in Modules) r.Refresh();
            RaiseLabels();
        };
    }

    // --- Hero ---------------------------------------------------------
    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string _tenantName = "";
    [ObservableProperty] private string _ownerName = "";
    [ObservableProperty] private TenantStatus _status;
    [ObservableProperty] private string _createdText = "";
    [ObservableProperty] private string _trialEndsText = "";
    [ObservableProperty] private bool _hasTrial;
    [ObservableProperty] private string _suspendedText = "";
    [ObservableProperty] private string _suspendReasonText = "";
    [ObservableProperty] private bool _isSuspended;
    [ObservableProperty] private int _userCount;
    public ObservableCollection<string> ClinicNames { get; } = new();
    public ObservableCollection<TenantClinicRowViewModel> Clinics { get; } = new();

    /// <summary>
    /// The resource key comes from the lowercased enum name, for example Suspended gives
    /// "Psf.status.suspended".
    /// </summary>
    public string StatusLabel => _loc["Psf.status." + Status.ToString().ToLowerInvariant()];
    public IBrush StatusFg => Brush(Palette(Status).Fg);
    public IBrush StatusBg => Brush(Palette(Status).Bg);
    public IBrush StatusBorder => Brush(Palette(Status).Border);
    public string UserCountText => string.Format(_loc["Pdt.users"], UserCount);

    // --- Trial ---------------------------------------------------------
    [ObservableProperty] private int _extendDays = 14;
    [ObservableProperty] private string _extendStatus = "";

    /// <summary>
    /// A computed property, so OnIsBusyChanged, OnExtendDaysChanged and OnHasTrialChanged raise it
    /// by hand. For example, ExtendDays 0 or a tenant without a trial makes it false.
    /// </summary>
    public bool CanExtendTrial => HasTrial && ExtendDays >= 1 && !IsBusy;

    [RelayCommand]
    private async Task ExtendTrial()
    {
        // The command declares no CanExecute, so the conditions behind CanExtendTrial are checked
        // again here.
        if (IsBusy || !HasTrial || ExtendDays < 1) return;
        IsBusy = true;
        Error = "";
        ExtendStatus = "";
        try
        {
            await _service.ExtendTrialAsync(_tenantId, ExtendDays);
            // Set before the reload because LoadDetailAsync does not touch ExtendStatus, so the
            // message stays visible afterwards.
            ExtendStatus = _loc["Pdt.extended"];
            await LoadDetailAsync();
            await _reloadConsole();
        }
        catch
        {
            Error = _loc["Pdt.err.generic"];
        }
        finally
        {
            IsBusy = false;
        }
    }

    // --- Plan -----------------------------------------------------------
    [ObservableProperty] private string _currentPlanName = "";
    [ObservableProperty] private string _currentPriceText = "";
    [ObservableProperty] private bool _showPlanPicker;
    [ObservableProperty] private PlanRowViewModel? _pendingPlan;
    public ObservableCollection<PlanRowViewModel> Plans { get; } = new();
    public bool HasPendingPlan => PendingPlan is not null;
    /// <summary>
    /// Both prices go through Money. For example, a current price of 1200 and a pending price of
    /// 1500 fill the template with "€1,200" and "€1,500".
    /// </summary>
    public string ConfirmText => PendingPlan is not null
        ? string.Format(_loc["Pdt.confirmChange"], Money(_currentPrice), Money(PendingPlan.Item.MonthlyPrice))
        : "";

    // --- Modules --------------------------------------------------------
    public ObservableCollection<ModuleEntitlementRowViewModel> Modules { get; } = new();

    // --- Subscription ---------------------------------------------------
    public ObservableCollection<SubscriptionRowViewModel> Subscriptions { get; } = new();

    // --- Status action --------------------------------------------------
    [ObservableProperty] private string _suspendReasonInput = "";

    // --- Audit ----------------------------------------------------------
    public ObservableCollection<PlatformAuditRowViewModel> AuditRows { get; } = new();
    public bool HasAudit => AuditRows.Count > 0;

    // --- Chrome ---------------------------------------------------------
    /// <summary>The shell back action; pops this detail page.</summary>
    public Action? OnBack { get; set; }
    public string BackLabel => _loc["PatientProfile.back"];
    [ObservableProperty] private string _error = "";
    public bool HasError => !string.IsNullOrWhiteSpace(Error);
    [ObservableProperty] private bool _isBusy;

    /// <summary>
    /// These generated-property hooks raise the computed properties that depend on each field,
    /// since bindings would otherwise not see those values change.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanExtendTrial));
    partial void OnExtendDaysChanged(int value) => OnPropertyChanged(nameof(CanExtendTrial));
    partial void OnPendingPlanChanged(PlanRowViewModel? value)
    {
        OnPropertyChanged(nameof(HasPendingPlan));
        OnPropertyChanged(nameof(ConfirmText));
    }

    partial void OnErrorChanged(string value) => OnPropertyChanged(nameof(HasError));
    partial void OnStatusChanged(TenantStatus value)
    {
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(StatusFg));
        OnPropertyChanged(nameof(StatusBg));
        OnPropertyChanged(nameof(StatusBorder));
    }
    partial void OnHasTrialChanged(bool value) => OnPropertyChanged(nameof(CanExtendTrial));
    partial void OnUserCountChanged(int value) => OnPropertyChanged(nameof(UserCountText));

    /// <summary>
    /// Clears what the previous tenant left behind (picker, pending plan, reason, messages) and
    /// puts ExtendDays back to 14 before loading. If the tenant is not found, LoadDetailAsync sets
    /// IsOpen back to false.
    /// </summary>
    public async Task OpenAsync(Guid tenantId)
    {
        _tenantId = tenantId;
        Error = "";
        ShowPlanPicker = false;
        PendingPlan = null;
        SuspendReasonInput = "";
        ExtendStatus = "";
        ExtendDays = 14;
        IsOpen = true;
        await LoadDetailAsync();
    }

    [RelayCommand]
    private void Close()
    {
        IsOpen = false;
        ShowPlanPicker = false;
        PendingPlan = null;
        SuspendReasonInput = "";
        Error = "";
    }

    [RelayCommand]
    private void Back()
    {
        // Closes first so the page state is cleared before the shell pops it. With no OnBack set,
        // it only closes.
        Close();
        OnBack?.Invoke();
    }

    [RelayCommand]
    private async Task TogglePlanPicker()
    {
        Error = "";
        // Opening or closing the picker drops any pending choice, so a confirm prompt never
        // outlives the picker.
        PendingPlan = null;
        ShowPlanPicker = !ShowPlanPicker;
        // Plans are fetched here only when the list is empty. LoadDetailAsync normally fills it
        // already, so this is a fallback.
        if (ShowPlanPicker && Plans.Count == 0)
            foreach (var p in await _queries.PlansAsync())
                Plans.Add(new PlanRowViewModel(p, _loc));
        MarkCurrentPlan();
    }

    [RelayCommand]
    private void PickPlan(PlanRowViewModel? plan)
    {
        Error = "";
        // Rows for the current plan are not selectable, so the plan already in use cannot be
        // picked again.
        if (plan is null || !plan.IsSelectable) return;
        PendingPlan = plan;
    }

    [RelayCommand]
    private void CancelPlanChange()
    {
        PendingPlan = null;
        Error = "";
    }

    [RelayCommand]
    private async Task ConfirmPlanChange()
    {
        if (IsBusy || PendingPlan is null) return;
        // The key is captured before the await because PendingPlan is set to null on success.
        var key = PendingPlan.Key;
        IsBusy = true;
        Error = "";
        try
        {
            await _service.ChangePlanAsync(_tenantId, key);
            PendingPlan = null;
            ShowPlanPicker = false;
            await LoadDetailAsync();
            await _reloadConsole();
        }
        catch
        {
            Error = _loc["Pdt.err.generic"];
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task Suspend()
    {
        // A suspension needs a non-blank reason, which is trimmed before sending. Activate and
        // Churn send no reason.
        if (string.IsNullOrWhiteSpace(SuspendReasonInput))
        {
            Error = _loc["Pdt.err.reason"];
            return Task.CompletedTask;
        }
        return SetStatusAsync(TenantStatus.Suspended, SuspendReasonInput.Trim());
    }

    [RelayCommand]
    private Task Activate() => SetStatusAsync(TenantStatus.Active, null);

    [RelayCommand]
    private Task Churn() => SetStatusAsync(TenantStatus.Churned, null);

    private async Task ToggleModule(ModuleEntitlementRowViewModel row)
    {
        if (IsBusy) return;
        IsBusy = true;
        Error = "";
        try
        {
            // Sends the full set of disabled keys, not a change. The toggled row flips its own key,
            // and every other module keeps its state.
            var keys = Modules.Where(m => m.Key == row.Key ? row.Enabled : !m.Enabled)
                .Select(m => m.Key).ToList();
            // For example, with module A enabled and module B disabled, toggling A sends [A, B]
            // and toggling B sends an empty list.
            await _service.SetEntitlementsAsync(_tenantId, keys);
            await LoadDetailAsync();
            await _reloadConsole();
        }
        catch
        {
            Error = _loc["Pdt.err.generic"];
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>The minted code, or null when issuing fails (then Error is set).</summary>
    private async Task<string?> IssueCodeAsync(Guid clinicId)
    {
        Error = "";
        try
        {
            return await _license.IssueAsync(clinicId, _actor.Name);
        }
        catch
        {
            Error = _loc["Pdt.err.generic"];
            return null;
        }
    }

    private async Task<string?> ResetPasswordAsync(Guid clinicId)
    {
        Error = "";
        try
        {
            // Returns whatever the provisioning service returns. As in IssueCodeAsync, a failure
            // yields null and the error message.
            return await _provisioning.ResetClinicAdminPasswordAsync(clinicId);
        }
        catch
        {
            Error = _loc["Pdt.err.generic"];
            return null;
        }
    }

    private async Task SetStatusAsync(TenantStatus status, string? reason)
    {
        if (IsBusy) return;
        IsBusy = true;
        Error = "";
        try
        {
            // The service takes a list of tenants, so this single id is wrapped in a collection
            // expression.
            await _service.SetStatusAsync([_tenantId], status, reason);
            // The reason box is cleared only after success, so a failed suspend keeps the typed
            // reason for another try.
            SuspendReasonInput = "";
            await LoadDetailAsync();
            await _reloadConsole();
        }
        catch
        {
            Error = _loc["Pdt.err.generic"];
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadDetailAsync()
    {
        // A null result means the tenant is gone. The page closes and the previously loaded fields
        // are left as they were.
        var d = await _queries.TenantDetailAsync(_tenantId);
        if (d is null)
        {
            IsOpen = false;
            return;
        }
        TenantName = d.Name;
        OwnerName = d.OwnerName;
        Status = d.Status;
        // Dates use the invariant yyyy-MM-dd format whatever the UI culture is; only the
        // surrounding template is localized.
        CreatedText = string.Format(_loc["Psf.created"], d.CreatedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        HasTrial = d.TrialEndsOn.HasValue;
        TrialEndsText = d.TrialEndsOn.HasValue
            ? string.Format(_loc["Psf.trialEnds"], d.TrialEndsOn.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
            : "";
        SuspendedText = d.SuspendedAt.HasValue
            ? d.SuspendedAt.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : "";
        // A missing reason shows the localized "no reason" text, whatever the status is.
        SuspendReasonText = d.SuspendReason ?? _loc["Psf.noReason"];
        IsSuspended = d.Status == TenantStatus.Suspended;
        UserCount = d.UserCount;
        // The current plan is the first subscription without an end date. Without one, the name is
        // empty and MarkCurrentPlan leaves every plan selectable.
        CurrentPlanName = d.Subscriptions.FirstOrDefault(s => !s.EndedOn.HasValue)?.PlanName ?? "";

        // Plan rows are recreated on every load, so IsChosen can only match a PendingPlan taken
        // from the new list.
        Plans.Clear();
        foreach (var p in await _queries.PlansAsync())
            Plans.Add(new PlanRowViewModel(p, _loc));
        MarkCurrentPlan();

        ClinicNames.Clear();
        foreach (var c in d.Clinics)
            ClinicNames.Add(c.Name);
        Clinics.Clear();
        foreach (var clinic in d.Clinics)
            Clinics.Add(new TenantClinicRowViewModel(clinic, _loc, IssueCodeAsync, ResetPasswordAsync));

        // A module counts as enabled for the account unless the platform disabled it. Keys
        // are compared ordinally, so a difference in case gives a different key.
        var disabledKeys = SplitCsv(d.PlatformDisabledModules);
        Modules.Clear();
        foreach (var e in PermissionModules.All)
            Modules.Add(new ModuleEntitlementRowViewModel(e, !disabledKeys.Contains(e), _loc, ToggleModule));

        _currentPrice = d.Subscriptions.FirstOrDefault(s => !s.EndedOn.HasValue)?.Price ?? 0m;
        // The price is hidden when no plan is current or the price is 0. For example, an open
        // subscription at 0 shows its plan name with no price.
        CurrentPriceText = CurrentPlanName.Length > 0 && _currentPrice > 0 ? Money(_currentPrice) : "";

        Subscriptions.Clear();
        foreach (var s in d.Subscriptions)
            Subscriptions.Add(new SubscriptionRowViewModel(s, _loc));

        // Asks for up to 100 recent audit entries for this tenant only.
        var history = await _audit.ReadRecentAsync(100, _tenantId);
        AuditRows.Clear();
        foreach (var e in history)
            AuditRows.Add(new PlatformAuditRowViewModel(e, _loc));
        // HasAudit is computed from the collection, so it is raised by hand after the rebuild.
        OnPropertyChanged(nameof(HasAudit));
        RaiseLabels();
    }

    private void MarkCurrentPlan()
    {
        foreach (var p in Plans)
        {
            // The current plan is matched by its ordinal display name, not by its key, so a plan
            // whose display text differs from the subscription's PlanName stays selectable.
            p.IsSelectable = !string.Equals(p.DisplayName, CurrentPlanName, StringComparison.Ordinal);
            p.IsChosen = ReferenceEquals(p, PendingPlan);
        }
    }

    private void RaiseLabels()
    {
        // Raises every label that reads localized resources, so bindings pick up new text after a
        // culture switch or a reload.
        foreach (var name in new[] { nameof(StatusLabel), nameof(UserCountText), nameof(ConfirmText), nameof(BackLabel) })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// Splits on commas, trims each entry and drops empty ones. For example, "a, b,,c" gives {a, b,
    /// c}, and null or whitespace gives an empty set.
    /// </summary>
    private static HashSet<string> SplitCsv(string? csv) =>
        string.IsNullOrWhiteSpace(csv)
            ? new HashSet<string>(StringComparer.Ordinal)
            : new HashSet<string>(csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.Ordinal);

    /// <summary>
    /// Shows whole amounts with comma grouping and no decimals, whatever the culture. For example,
    /// 1200000 gives "€1,200,000".
    /// </summary>
    private static string Money(decimal amount) => "€" + amount.ToString("#,##0", CultureInfo.InvariantCulture);

    /// <summary>
    /// A new brush is built on every get; all the hex strings in Palette use the #RRGGBB form that
    /// Color.Parse accepts.
    /// </summary>
    private static IBrush Brush(string hex) => new SolidColorBrush(Avalonia.Media.Color.Parse(hex));

    /// <summary>
    /// Only Active, Trial and Suspended have their own colours; any other status, Churned included,
    /// gets the default triple.
    /// </summary>
    private static (string Fg, string Bg, string Border) Palette(TenantStatus status) => status switch
    {
        TenantStatus.Active => ("#1E7A4E", "#EAF6EE", "#C5E6CF"),
        TenantStatus.Trial => ("#9A6206", "#FFF7E9", "#F3D8A8"),
        TenantStatus.Suspended => ("#B42318", "#FEF2F2", "#FBCACA"),
        _ => ("#5D7681", "#F1F7F8", "#E4EEF0"),
    };
}
