using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>The console's overview (IPlatformQueries.MetricsAsync), plans, licence grants and platform audit.</summary>
public partial class PlatformTenantsViewModel
{
    /// <summary>
    /// This is null until the first MetricsAsync returns, and the overview texts read empty until
    /// then. For example, an Mrr of 12345.6 shows as "€ 12,346" after its label, grouped and
    /// rounded to whole euros under every language.
    /// </summary>
    private PlatformMetrics? _metrics;

    /// <summary>Opens the new-tenant wizard; wired by the host.</summary>
    public Action? OnAddTenant { get; set; }

    // --- Overview ---------------------------------------------------------
    public string MrrText => _metrics is null ? "" : _loc["Psf.mrr"] + " €" + _metrics.Mrr.ToString("#,##0", CultureInfo.InvariantCulture);
    public string StatusCountsText => _metrics is null ? "" : string.Join(" · ",
        $"{_loc["Psf.status.active"]} {_metrics.Active}", $"{_loc["Psf.status.trial"]} {_metrics.Trial}",
        $"{_loc["Psf.status.suspended"]} {_metrics.Suspended}", $"{_loc["Psf.status.churned"]} {_metrics.Churned}");
    /// <summary>
    /// Plan names come from the data, not the localization service, so RefreshLabels leaves this
    /// text out.
    /// </summary>
    public string PlanCountsText => _metrics is null ? "" : string.Join(" · ", _metrics.ByPlan.Select(p => $"{p.PlanName} {p.Tenants}"));

    // --- Plans, licences, audit ---------------------------------------------
    public ObservableCollection<PlanEditRowViewModel> PlanRows { get; } = new();
    /// <summary>
    /// These flags read a collection's count, which raises no change of its own, so each reload
    /// raises them by hand after filling.
    /// </summary>
    public bool HasNoPlans => PlanRows.Count == 0;
    public ObservableCollection<LicenseGrantRowViewModel> Grants { get; } = new();
    public bool HasNoGrants => Grants.Count == 0;
    public ObservableCollection<PlatformAuditRowViewModel> AuditRows { get; } = new();
    public bool HasNoAudit => AuditRows.Count == 0;

    /// <summary>The grant waiting for the revoke confirmation.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasPendingRevoke))]
    private LicenseGrantRowViewModel? _pendingRevoke;
    public bool HasPendingRevoke => PendingRevoke is not null;
    [ObservableProperty] private string _licenseStatus = "";
    [ObservableProperty] private string _licenseError = "";

    /// <summary>
    /// The grants load first, then the overview. The overview also reloads the audit, so every tab
    /// is filled from here.
    /// </summary>
    private async Task LoadTabsAsync()
    {
        PlanRows.Clear();
        // Each plan row gets LoadOverviewAsync as its save callback. A saved plan therefore
        // refreshes the metrics and the audit, but not the plan list itself.
        foreach (var p in await _queries.PlansAsync())
            PlanRows.Add(new PlanEditRowViewModel(p, _service, _loc, LoadOverviewAsync));
        OnPropertyChanged(nameof(HasNoPlans));
        await LoadGrantsAsync();
        await LoadOverviewAsync();
    }

    /// <summary>The overview and the audit, which a plan's save changes too.</summary>
    private async Task LoadOverviewAsync()
    {
        _metrics = await _queries.MetricsAsync();
        foreach (var name in new[] { nameof(MrrText), nameof(StatusCountsText), nameof(PlanCountsText) })
            OnPropertyChanged(name);
        await LoadAuditAsync();
    }

    private async Task LoadGrantsAsync()
    {
        Grants.Clear();
        foreach (var g in await _grants.GrantsAsync())
            Grants.Add(new LicenseGrantRowViewModel(g, _loc));
        OnPropertyChanged(nameof(HasNoGrants));
    }

    /// <summary>The platform audit for all tenants, newest first.</summary>
    private async Task LoadAuditAsync()
    {
        AuditRows.Clear();
        // At most the 100 latest entries are shown.
        foreach (var e in await _audit.ReadRecentAsync(100))
            AuditRows.Add(new PlatformAuditRowViewModel(e, _loc));
        OnPropertyChanged(nameof(HasNoAudit));
    }

    /// <summary>
    /// Re-reads the localized texts of the rows and the overview without fetching the collections
    /// again.
    /// </summary>
    private void RefreshLabels()
    {
        foreach (var r in Grants) r.Refresh();
        foreach (var r in AuditRows) r.Refresh();
        foreach (var name in new[] { nameof(MrrText), nameof(StatusCountsText) })
            OnPropertyChanged(name);
    }

    [RelayCommand]
    private void AddTenant() => OnAddTenant?.Invoke();

    [RelayCommand]
    private void Revoke(LicenseGrantRowViewModel? row)
    {
        // Earlier results are cleared so an old message doesn't sit beside a new confirmation.
        LicenseStatus = LicenseError = "";
        // Only a grant that is not yet revoked can wait for confirmation. A revoked row or null
        // clears the pending one instead.
        PendingRevoke = row is { IsRevoked: false } ? row : null;
    }

    [RelayCommand]
    private void CancelRevoke() => PendingRevoke = null;

    [RelayCommand]
    private async Task ConfirmRevoke()
    {
        if (PendingRevoke is null) return;
        // The id is taken and the confirmation closed before the await. A second confirm during
        // the call then finds nothing pending and returns.
        var id = PendingRevoke.Item.Id;
        PendingRevoke = null;
        try
        {
            await _license.RevokeAsync(id, _actor.Name);
            LicenseStatus = _loc["Plic.revokedDone"];
            // The grants and the audit are reloaded; the overview metrics are not.
            await LoadGrantsAsync();
            await LoadAuditAsync();
        }
        catch
        {
            LicenseError = _loc["Plic.err"];
        }
    }
}

/// <summary>A plan in the catalogue, its fields editable as text and saved with IPlatformService.UpdatePlanAsync.</summary>
public sealed partial class PlanEditRowViewModel : ObservableObject
{
    private readonly IPlatformService _service;
    private readonly ILocalizationService _loc;
    /// <summary>Reloads what shows the plan elsewhere on the console after a save.</summary>
    private readonly Func<Task> _saved;

    public PlanEditRowViewModel(PlanItem item, IPlatformService service, ILocalizationService loc, Func<Task> saved)
    {
        Key = item.Key;
        _service = service;
        _loc = loc;
        _saved = saved;
        _displayName = item.DisplayName;
        // The fields are edited as text. The price shows up to two decimals with a dot, so 12.50
        // reads "12.5" and 100 reads "100".
        _price = item.MonthlyPrice.ToString("0.##", CultureInfo.InvariantCulture);
        _maxClinics = item.MaxClinics.ToString(CultureInfo.InvariantCulture);
        _maxUsers = item.MaxUsers.ToString(CultureInfo.InvariantCulture);
    }

    public string Key { get; }
    [ObservableProperty] private string _displayName;
    [ObservableProperty] private string _price;
    [ObservableProperty] private string _maxClinics;
    [ObservableProperty] private string _maxUsers;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _error = "";

    [RelayCommand]
    private async Task Save()
    {
        // Commas are read as decimal points, so "12,5" saves as 12.5, and a grouped value such as
        // "1,234.5" is refused.
        Status = Error = "";
        // A price or limit that does not parse is refused before the service is asked.
        if (!decimal.TryParse(Price.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var price)
            || !int.TryParse(MaxClinics.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var clinics)
            || !int.TryParse(MaxUsers.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var users))
        {
            Error = _loc["Pplan.err"];
            return;
        }
        try
        {
            await _service.UpdatePlanAsync(Key, DisplayName, price, clinics, users);
            Status = _loc["Pplan.saved"];
            // This runs only after the service has accepted the save.
            await _saved();
        }
        catch
        {
            Error = _loc["Pplan.err"];
        }
    }
}

/// <summary>A licence grant with its tenant, clinic, dates and status in words.</summary>
public sealed partial class LicenseGrantRowViewModel : ObservableObject
{
    private readonly ILocalizationService _loc;

    public LicenseGrantRowViewModel(LicenseGrantItem item, ILocalizationService loc)
    {
        Item = item;
        _loc = loc;
    }

    public LicenseGrantItem Item { get; }
    public string TenantName => Item.TenantName;
    public string ClinicName => Item.ClinicName ?? "";
    public bool IsRevoked => Item.Revoked;
    /// <summary>
    /// Dates are shown in the machine's local zone, in the current language's short form.
    /// </summary>
    public string IssuedText => _loc.ShortDate(Item.IssuedAt.LocalDateTime);
    public string ValidText => Item.ValidTo is { } to ? _loc.ShortDate(to.LocalDateTime) : "";
    /// <summary>Revoked; activated once the grant was signed (ValidFrom set); pending until then.</summary>
    public string StatusLabel => _loc[Item.Revoked ? "Plic.revoked" : Item.ValidFrom is not null ? "Plic.activated" : "Plic.pending"];

    /// <summary>
    /// Only the localized texts are raised; the tenant and clinic names come straight from the
    /// item.
    /// </summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(IssuedText));
        OnPropertyChanged(nameof(ValidText));
        OnPropertyChanged(nameof(StatusLabel));
    }
}
