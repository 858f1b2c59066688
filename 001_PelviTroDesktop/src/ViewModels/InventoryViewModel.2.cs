using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Domain.Inventory;
using PelviTro.Infrastructure.Persistence.Clinic;

namespace PelviTro.Desktop.ViewModels;

public partial class MaterialRowViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _canAdjust;

    [ObservableProperty]
    private bool _canEdit;

    [ObservableProperty]
    private bool _canReceive;

    [ObservableProperty]
    private bool _isLow;

    [ObservableProperty]
    private bool _isOut;

    /// <summary>
    /// Starts empty rather than null so the pill binds to a string before the constructor sets the
    /// label.
    /// </summary>
    [ObservableProperty]
    private string _stockStatusLabel = string.Empty;

    /// <summary>
    /// Creates a material row.
    /// </summary>
    public MaterialRowViewModel(
        Guid id,
        string name,
        string sku,
        string stock,
        string unit,
        string cost,
        string reorder,
        bool isLow,
        bool isOut,
        string stockStatusLabel,
        bool canReceive,
        bool canAdjust,
        bool canEdit)
    {
        Id = id;
        Name = name;
        Sku = sku;
        Stock = stock;
        Unit = unit;
        Cost = cost;
        Reorder = reorder;
        IsLow = isLow;
        IsOut = isOut;
        StockStatusLabel = stockStatusLabel;
        CanReceive = canReceive;
        CanAdjust = canAdjust;
        CanEdit = canEdit;
        // The Can* flags are assigned above, before the commands are built, so each command's
        // CanExecute reads the row's real permissions.
        SelectForReceiveCommand = new RelayCommand(
            () => ReceiveRequested?.Invoke(this, this), () => CanReceive);
        SelectForAdjustCommand = new RelayCommand(
            () => AdjustRequested?.Invoke(this, this), () => CanAdjust);
        EditMaterialCommand = new RelayCommand(
            () => EditRequested?.Invoke(this, this), () => CanEdit);
    }

    /// <summary>Requests the inline edit-details form for this material.</summary>
    public event EventHandler<MaterialRowViewModel>? EditRequested;

    /// <summary>Requests the inline adjust form preselected to this material.</summary>
    public event EventHandler<MaterialRowViewModel>? AdjustRequested;

    /// <summary>Requests the inline receive form preselected to this material.</summary>
    public event EventHandler<MaterialRowViewModel>? ReceiveRequested;

    /// <summary>The material's id.</summary>
    public Guid Id { get; }

    /// <summary>The material's display name.</summary>
    public string Name { get; }

    /// <summary>The material's SKU.</summary>
    public string Sku { get; }

    /// <summary>The formatted current stock, e.g. "17".</summary>
    public string Stock { get; }

    /// <summary>The material's unit of measure.</summary>
    public string Unit { get; }

    /// <summary>The formatted last unit cost, e.g. "$2.50".</summary>
    public string Cost { get; }

    /// <summary>The formatted reorder threshold, e.g. "Reorder at 10".</summary>
    public string Reorder { get; }

    /// <summary>Command selecting this material in the receive form.</summary>
    public IRelayCommand SelectForReceiveCommand { get; }

    /// <summary>Command selecting this material in the adjust form.</summary>
    public IRelayCommand SelectForAdjustCommand { get; }

    /// <summary>Command requesting the inline edit form for this material.</summary>
    public IRelayCommand EditMaterialCommand { get; }

}

/// <summary>
/// View model for the Inventory tab: the material list with its summary
/// figures and the inline add-material, receive-stock and adjust-stock
/// forms. Empty state appears when there are no materials.
/// </summary>
public partial class InventoryViewModel : ViewModelBase
{
    public string? AddTitle { get; }

    public string? AdjustTitle { get; }

    public string? CancelLabel { get; }

    /// <summary>Number of materials to show.</summary>
    [ObservableProperty] private int _count;

    public string? CostPh { get; }

    /// <summary>Estimated cost of month-to-date inventory usage.</summary>
    [ObservableProperty] private string? _cogsMonthDisplay;

    /// <summary>Label for the month COGS card ("Cost of goods (MTD)").</summary>
    [ObservableProperty] private string? _cogsMonthLabel;

    public string? ConfirmLabel { get; }

    /// <summary>Empty-state message for the material list.</summary>
    [ObservableProperty] private string? _emptyText;

    public string? ExpiryPh { get; }

    /// <summary>Active expiry filter — Expired / Within 30 days /
    /// Within 90 days.</summary>
    [ObservableProperty] private string? _expiringFilterLabel;

    /// <summary>
    /// The adjust form reuses FormQty as the signed change, FormLotNumber as the reason and
    /// FormExpiry as the expiry impact. Text typed in the receive form is still there when the
    /// adjust form opens, and the reverse.
    /// </summary>
    [ObservableProperty] private string? _formCost;

    [ObservableProperty] private string? _formExpiry;

    [ObservableProperty] private string? _formLotNumber;

    [ObservableProperty] private string? _formQty;

    [ObservableProperty] private string? _formSupplier;

    /// <summary>True when any material is expiring soon.</summary>
    [ObservableProperty] private bool _hasExpiring;

    /// <summary>True when no materials are loaded.</summary>
    [ObservableProperty] private bool _isEmpty;

    /// <summary>Materials at or below their reorder threshold.</summary>
    [ObservableProperty] private int _lowStockCount;

    public string? LotPh { get; }

    public string? MaterialPh { get; }

    public string? NamePh { get; }

    [ObservableProperty] private string? _newCost;

    [ObservableProperty] private string? _newName;

    [ObservableProperty] private string? _newQty;

    [ObservableProperty] private string? _newReorder;

    [ObservableProperty] private string? _newSku;

    [ObservableProperty] private string? _newUnit;

    public string? QtyPh { get; }

    public string? ReceiveTitle { get; }

    public string? ReorderPh { get; }

    [ObservableProperty] private string? _selectedExpiring;

    /// <summary>Active stock-status filter: "All" / "Healthy" /
    /// "Low" / "Out".</summary>
    [ObservableProperty] private string? _selectedStatus;

    /// <summary>Free-text search over material name and SKU.</summary>
    [ObservableProperty] private string? _searchText;

    [ObservableProperty] private bool _showAddForm;

    [ObservableProperty] private bool _showAdjustForm;

    [ObservableProperty] private bool _showReceiveForm;

    public string? SignedQtyPh { get; }

    public string? SkuPh { get; }

    /// <summary>Materials expiring soon.</summary>
    [ObservableProperty] private int _soonExpiringCount;

    /// <summary>Status line shown above the material list.</summary>
    [ObservableProperty] private string? _statusMessage;

    [ObservableProperty] private string? _stockValueDisplay;

    public string? Subtitle { get; }

    public string? SupplierPh { get; }

    public string? Title { get; }

    public string? UnitPh { get; }

    /// <summary>Creates the Inventory view model with empty state and
    /// inline add-material, receive-stock and adjust-stock forms.</summary>
    public InventoryViewModel()
    {
        Materials = new ObservableCollection<MaterialRowViewModel>();
        // The filter lists are fixed. Each selection starts at "All", the first entry, so both
        // ComboBoxes open on a valid choice. Backing fields are set directly, so no change is
        // raised during construction.
        StatusFilters = new[] { "All", "Healthy", "Low", "Out" };
        _selectedStatus = "All";
        ExpiringFilters = new[] { "All", "Expired", "Within 30 days", "Within 90 days" };
        _selectedExpiring = "All";
        _showAddForm = false;
        _showReceiveForm = false;
        _showAdjustForm = false;
        // Each toggle hides the other two forms first, so at most one inline form is visible.
        // Toggling the open form closes it and leaves all three hidden.
        ToggleAddCommand = new RelayCommand(() =>
        {
            ShowReceiveForm = false;
            ShowAdjustForm = false;
            ShowAddForm = !ShowAddForm;
        });
        ToggleReceiveCommand = new RelayCommand(() =>
        {
            ShowAddForm = false;
            ShowAdjustForm = false;
            ShowReceiveForm = !ShowReceiveForm;
        });
        ToggleAdjustCommand = new RelayCommand(() =>
        {
            ShowAddForm = false;
            ShowReceiveForm = false;
            ShowAdjustForm = !ShowAdjustForm;
        });
    }

    /// <summary>The materials currently loaded into the list.</summary>
    public ObservableCollection<MaterialRowViewModel> Materials { get; }

    /// <summary>The stock-status filter choices.</summary>
    public IReadOnlyList<string> StatusFilters { get; }

    /// <summary>The expiry filter choices.</summary>
    public IReadOnlyList<string> ExpiringFilters { get; }

    /// <summary>The material the receive-stock form is currently set to
    /// (falls back to the first material when none is selected).</summary>
    [ObservableProperty]
    private MaterialRowViewModel? _selectedMaterial;

    /// <summary>Command to show the add-material inline form.</summary>
    public IRelayCommand ToggleAddCommand { get; }

    /// <summary>Command to show the receive-stock inline form.</summary>
    public IRelayCommand ToggleReceiveCommand { get; }

    /// <summary>Command to show the adjust-stock inline form.</summary>
    public IRelayCommand ToggleAdjustCommand { get; }

    /// <summary>Command to import materials from a CSV file.</summary>
    public IAsyncRelayCommand ImportCsvCommand { get; } = null!;

    /// <summary>Command to save the add-material form and reload the list.</summary>
    public IAsyncRelayCommand ConfirmAddCommand { get; } = null!;

    /// <summary>Command to save the receive-stock form and reload the list.</summary>
    public IAsyncRelayCommand ConfirmReceiveCommand { get; } = null!;

    /// <summary>Command to save the adjust-stock form and reload the list.</summary>
    public IAsyncRelayCommand ConfirmAdjustCommand { get; } = null!;

    /// <summary>
    /// Reloads the list and summary. Renders an empty state when the
    /// database isn't ready or there are no materials at all.
    /// </summary>
    public Task LoadAsync()
    {
        return LoadCoreAsync(
            InventoryReadQueries.ListAsync,
            rows =>
            {
                // The old rows are dropped together with the handlers attached to them. New rows
                // are built and subscribed below.
                Materials.Clear();
                foreach (var row in rows)
                {
                    // A missing SKU shows a dash. Out wins over Low, so a row flagged both shows
                    // "Out", while the pill's red and amber classes still bind to each flag
                    // separately.
                    var material = new MaterialRowViewModel(
                        row.Id,
                        row.Name,
                        row.Sku ?? "—",
                        row.StockDisplay,
                        row.Unit,
                        MoneyOrDash(row.CostMinorUnits),
                        "Reorder at " + row.ReorderThreshold,
                        row.IsLow,
                        row.IsOut,
                        row.IsOut ? "Out" : row.IsLow ? "Low" : "Healthy",
                        row.CanReceive,
                        row.CanAdjust,
                        row.CanEdit);
                    // Each iteration declares a fresh material, so each handler acts on its own
                    // row. Sender and argument are ignored.
                    material.ReceiveRequested += (_, _) => SelectForReceive(material);
                    material.AdjustRequested += (_, _) => SelectForAdjust(material);
                    material.EditRequested += (_, _) => SelectForEdit(material);
                    Materials.Add(material);
                }

                // After every reload the receive form points at the first material, or at null
                // when the list is empty. A row selected before the reload is not kept.
                SelectedMaterial = Materials.Count > 0 ? Materials[0] : null;
                // Counts reflect only the rows ListAsync returned.
                Count = Materials.Count;
                // Out-of-stock rows are counted too, matching the "low or out of stock" card.
                LowStockCount = Materials.Count(m => m.IsLow || m.IsOut);
                IsEmpty = Materials.Count == 0;
                // With no rows, a blank search means there are no materials at all, and any search
                // text means the filter matched nothing. It is null when rows exist.
                EmptyText = IsEmpty
                    ? string.IsNullOrWhiteSpace(SearchText)
                        ? "No materials yet"
                        : "No materials match this filter"
                    : null;
            });
    }

    private void SelectForReceive(MaterialRowViewModel material)
    {
        // This repeats the command's CanExecute check, so a request without receive permission
        // changes neither the selection nor the forms.
        if (!material.CanReceive)
        {
            return;
        }

        // The selection is set before the form is shown, so the form opens on this material.
        // Unlike the toggle command, this always opens the form and never closes it.
        SelectedMaterial = material;
        ShowAddForm = false;
        ShowAdjustForm = false;
        ShowReceiveForm = true;
    }

    private void SelectForAdjust(MaterialRowViewModel material)
    {
        // Same rule as receive: without adjust permission the request changes nothing.
        if (!material.CanAdjust)
        {
            return;
        }

        // The selection is set before the form is shown, and the form is always opened, never
        // toggled closed.
        SelectedMaterial = material;
        ShowAddForm = false;
        ShowReceiveForm = false;
        ShowAdjustForm = true;
    }
}
