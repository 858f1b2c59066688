using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// The platform console: the tenant list (IPlatformQueries.TenantsAsync) under its overview, whose
/// rows open the tenant detail, and the plans, licences and audit tabs.
/// </summary>
public partial class PlatformTenantsViewModel : ViewModelBase
{
    private readonly IPlatformQueries _queries;
    private readonly IPlatformService _service;
    private readonly ILicenseQueries _grants;
    private readonly ILicenseService _license;
    private readonly IPlatformAudit _audit;
    private readonly AuditActor _actor;
    private readonly ILocalizationService _loc;

    public PlatformTenantsViewModel(IPlatformQueries queries, IPlatformService service, ILicenseQueries grants,
        ILicenseService license, IPlatformAudit audit, AuditActor actor, ILocalizationService loc)
    {
        _queries = queries;
        _service = service;
        _grants = grants;
        _license = license;
        _audit = audit;
        _actor = actor;
        _loc = loc;
        _loc.CultureChanged += (_, _) => RefreshLabels();
    }

    public ObservableCollection<PlatformTenantRow> Tenants { get; } = new();
    public bool IsEmpty => Tenants.Count == 0;

    /// <summary>Opens a tenant's detail; wired by the host.</summary>
    public Action<Guid>? OnOpenTenant { get; set; }

    public async Task LoadAsync()
    {
        var tenants = await _queries.TenantsAsync();
        Tenants.Clear();
        foreach (var t in tenants)
            Tenants.Add(new PlatformTenantRow(t, _loc["Psf.status." + t.Status.ToString().ToLowerInvariant()]));
        OnPropertyChanged(nameof(IsEmpty));
        await LoadTabsAsync();
    }

    [RelayCommand]
    private void Open(PlatformTenantRow? row)
    {
        if (row is not null) OnOpenTenant?.Invoke(row.Item.Id);
    }
}

/// <summary>A tenant in the list, with its status in words.</summary>
public sealed record PlatformTenantRow(PlatformTenantItem Item, string StatusLabel);
