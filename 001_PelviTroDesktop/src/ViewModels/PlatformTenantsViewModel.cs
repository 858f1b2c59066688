using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>The platform's tenant list (IPlatformQueries.TenantsAsync); a row opens the tenant detail.</summary>
public partial class PlatformTenantsViewModel : ViewModelBase
{
    private readonly IPlatformQueries _queries;
    private readonly ILocalizationService _loc;

    public PlatformTenantsViewModel(IPlatformQueries queries, ILocalizationService loc)
    {
        _queries = queries;
        _loc = loc;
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
    }

    [RelayCommand]
    private void Open(PlatformTenantRow? row)
    {
        if (row is not null) OnOpenTenant?.Invoke(row.Item.Id);
    }
}

/// <summary>A tenant in the list, with its status in words.</summary>
public sealed record PlatformTenantRow(PlatformTenantItem Item, string StatusLabel);
