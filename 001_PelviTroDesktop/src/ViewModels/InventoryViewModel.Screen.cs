using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Globalization;
using System.Text;
using PelviTro.Application;
using PelviTro.Application.Abstractions;
using PelviTro.Application.Imports;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Domain.Inventory;
using PelviTro.Shared.Contracts;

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
    public async Task LoadAsync()
    {
        await LoadCoreAsync(
            () => _queries.ListAsync(_locations?.CurrentLocationId),
            rows =>
            {
                // The old rows are dropped together with the handlers attached to them. New rows
                // are built and subscribed below.
                Materials.Clear();
                foreach (var row in rows.Where(Matches))
                {
                    // A missing SKU shows a dash. Out wins over Low, so a row flagged both shows
                    // "Out", while the pill's red and amber classes still bind to each flag
                    // separately.
                    var material = new MaterialRowViewModel(
                        row.Id,
                        row.Name,
                        row.Sku ?? "—",
                        Qty(row.QtyOnHand),
                        row.Unit,
                        MoneyOrDash(row.AvgCost),
                        "Reorder at " + Qty(row.ReorderLevel),
                        row.IsLowStock,
                        row.QtyOnHand <= 0,
                        row.QtyOnHand <= 0 ? "Out" : row.IsLowStock ? "Low" : "Healthy",
                        _canWrite,
                        _canWrite,
                        false);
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
                StockValueDisplay = MoneyOrDash(rows.Sum(r => r.QtyOnHand * r.AvgCost));
                _costs = rows.ToDictionary(r => r.Id, r => r.AvgCost);
            });
        await LoadStockAsync();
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

    private void SelectForEdit(MaterialRowViewModel material)
    {
        // No service changes a material's details, so rows are built with CanEdit false and this
        // only selects the material.
        if (!material.CanEdit)
        {
            return;
        }

        SelectedMaterial = material;
    }
}

/// <summary>The services behind the Inventory tab: stock lots (FEFO), cost of goods, bill of materials, CSV import.</summary>
public partial class InventoryViewModel
{
    private readonly IInventoryService _inventory = null!;
    private readonly IInventoryQueries _queries = null!;
    private readonly IBillOfMaterialsService _bom = null!;
    private readonly IServiceCatalogQueries _catalog = null!;
    private readonly ILocalizationService _loc = null!;
    private readonly LocationContext? _locations;
    private readonly IFileOpenService? _fileOpen;
    private readonly TimeProvider _clock = TimeProvider.System;
    /// <summary>inventory.write: each material row offers Receive and Adjust.</summary>
    private readonly bool _canWrite;
    /// <summary>inventory.write: the header's stock actions and the bill of materials' Add line and Save are offered.</summary>
    public bool CanWrite => _canWrite;
    private Dictionary<Guid, decimal> _costs = new();

    /// <summary>Creates the Inventory view model on the session's services.</summary>
    public InventoryViewModel(IInventoryService inventory, IInventoryQueries queries, IBillOfMaterialsService bom,
        IServiceCatalogQueries catalog, ILocalizationService loc, LocationContext? locations = null,
        IFileOpenService? fileOpen = null, TimeProvider? clock = null, bool canWrite = true)
        : this()
    {
        _canWrite = canWrite;
        _inventory = inventory;
        _queries = queries;
        _bom = bom;
        _catalog = catalog;
        _loc = loc;
        _locations = locations;
        _fileOpen = fileOpen;
        _clock = clock ?? TimeProvider.System;
        Title = loc["Inventory.title"];
        Subtitle = loc["Inventory.subtitle"];
        AddTitle = loc["Inventory.add.title"];
        ReceiveTitle = loc["Inventory.receive.title"];
        AdjustTitle = loc["Inventory.adjust.title"];
        ConfirmLabel = loc["Inventory.confirm"];
        CancelLabel = loc["Inventory.cancel"];
        NamePh = loc["Inventory.ph.name"];
        SkuPh = loc["Inventory.ph.sku"];
        UnitPh = loc["Inventory.ph.unit"];
        ReorderPh = loc["Inventory.ph.reorder"];
        QtyPh = loc["Inventory.ph.qty"];
        SignedQtyPh = loc["Inventory.ph.signed"];
        CostPh = loc["Inventory.ph.cost"];
        LotPh = loc["Inventory.ph.lot"];
        ExpiryPh = loc["Inventory.ph.expiry"];
        SupplierPh = loc["Inventory.ph.supplier"];
        MaterialPh = loc["Inventory.ph.material"];
        _cogsMonthLabel = loc["Inventory.kpi.cogs"];
        _expiringFilterLabel = _selectedExpiring;
        ImportCsvCommand = new AsyncRelayCommand(ImportCsvAsync);
        ConfirmAddCommand = new AsyncRelayCommand(ConfirmAddAsync);
        ConfirmReceiveCommand = new AsyncRelayCommand(ConfirmReceiveAsync);
        ConfirmAdjustCommand = new AsyncRelayCommand(ConfirmAdjustAsync);
    }

    /// <summary>Lots on hand, earliest expiry first (FEFO), narrowed by the expiry filter.</summary>
    public ObservableCollection<StockLotRowViewModel> Lots { get; } = new();

    /// <summary>Production vs cost of goods per service this month.</summary>
    public ObservableCollection<ServiceCogsRowViewModel> CogsRows { get; } = new();

    /// <summary>The active catalogue services a bill of materials can be set for.</summary>
    public ObservableCollection<ServiceCatalogRow> BomServices { get; } = new();

    /// <summary>The bill of materials of <see cref="SelectedBomService"/> being edited.</summary>
    public ObservableCollection<BomEditorLineViewModel> BomLines { get; } = new();

    [ObservableProperty] private ServiceCatalogRow? _selectedBomService;

    [ObservableProperty] private MaterialRowViewModel? _bomMaterial;

    [ObservableProperty] private string? _bomQty;

    public string LotsTitle => _loc["Inventory.lots.title"];
    public string CogsTitle => _loc["Inventory.cogs.title"];
    public string BomTitle => _loc["Inventory.bom.title"];
    public string BomHint => _loc["Inventory.bom.hint"];
    public string BomServicePh => _loc["Inventory.bom.pickService"];
    public string BomAddLabel => _loc["Inventory.bom.add"];
    public string BomSaveLabel => _loc["Inventory.bom.save"];

    partial void OnSearchTextChanged(string? value) => _ = LoadAsync();

    partial void OnSelectedStatusChanged(string? value) => _ = LoadAsync();

    partial void OnSelectedExpiringChanged(string? value) => _ = LoadAsync();

    partial void OnSelectedBomServiceChanged(ServiceCatalogRow? value) => _ = LoadBomAsync();

    /// <summary>Search over name and SKU, then the stock-status filter.</summary>
    private bool Matches(MaterialListItem r) =>
        (string.IsNullOrWhiteSpace(SearchText)
            || r.Name.Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase)
            || r.Sku.Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase))
        && SelectedStatus switch
        {
            "Healthy" => !r.IsLowStock && r.QtyOnHand > 0,
            "Low" => r.IsLowStock && r.QtyOnHand > 0,
            "Out" => r.QtyOnHand <= 0,
            _ => true,
        };

    private bool MatchesExpiry(StockLotItem l) => SelectedExpiring switch
    {
        "Expired" => l.IsExpired,
        "Within 30 days" => l.DaysToExpiry is <= 30,
        "Within 90 days" => l.DaysToExpiry is <= 90,
        _ => true,
    };

    /// <summary>Lots, expiring count, month COGS, COGS per service and the service list.</summary>
    private async Task LoadStockAsync()
    {
        var today = DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);
        await LoadCoreAsync(() => _queries.ListLotsAsync(), lots =>
        {
            Lots.Clear();
            foreach (var lot in lots.Where(MatchesExpiry))
                Lots.Add(new StockLotRowViewModel(lot, _loc));
            SoonExpiringCount = lots.Count(l => l.IsExpired || l.IsExpiringSoon);
            HasExpiring = SoonExpiringCount > 0;
            ExpiringFilterLabel = SelectedExpiring;
        });
        await LoadCoreAsync(() => _queries.MonthCogsAsync(today, _locations?.CurrentLocationId),
            cogs => CogsMonthDisplay = MoneyOrDash(cogs));
        await LoadCoreAsync(() => _queries.CogsByServiceAsync(today), rows =>
        {
            CogsRows.Clear();
            foreach (var row in rows)
                CogsRows.Add(new ServiceCogsRowViewModel(row, _loc));
        });
        // The service list is read once, so a reload keeps the service picked in the editor.
        if (BomServices.Count == 0)
            await LoadCoreAsync(() => _catalog.ListAsync(activeOnly: true), rows =>
            {
                foreach (var row in rows)
                    BomServices.Add(row);
            });
    }

    private Task LoadBomAsync() => SelectedBomService is not { } service
        ? Task.CompletedTask
        : LoadCoreAsync(() => _bom.GetForServiceAsync(service.Id), lines =>
        {
            BomLines.Clear();
            foreach (var line in lines)
                BomLines.Add(new BomEditorLineViewModel(line, l => BomLines.Remove(l)));
        });

    /// <summary>Adds the picked material with the typed quantity per service to the edited bill.</summary>
    [RelayCommand]
    private void AddBomLine()
    {
        if (BomMaterial is not { } m || !TryDec(BomQty, out var qty))
        {
            StatusMessage = _loc["Inventory.actionFailed"];
            return;
        }

        BomLines.Add(new BomEditorLineViewModel(
            new BomLineItem(m.Id, m.Name, m.Unit, qty, _costs.GetValueOrDefault(m.Id)), l => BomLines.Remove(l)));
        BomQty = null;
    }

    /// <summary>Saves the edited bill as the service's whole bill of materials.</summary>
    [RelayCommand]
    private async Task SaveBomAsync()
    {
        if (SelectedBomService is not { } service)
        {
            return;
        }

        var lines = BomLines.Select(l => new BomLineInput(l.MaterialId, l.QtyValue)).ToList();
        if (await TryRunAsync(() => _bom.SetForServiceAsync(service.Id, lines)))
        {
            StatusMessage = string.Format(_loc["Inventory.bom.saved"], service.Name);
            await LoadBomAsync();
            await LoadStockAsync();
        }
    }

    private async Task ConfirmAddAsync()
    {
        var name = NewName ?? string.Empty;
        if (!TryDec(NewQty, out var qty) || !TryDec(NewCost, out var cost) || !TryDec(NewReorder, out var reorder))
        {
            StatusMessage = _loc["Inventory.actionFailed"];
            return;
        }

        if (await TryRunAsync(() => _inventory.CreateMaterialAsync(name, NewSku ?? string.Empty, NewUnit ?? string.Empty,
                reorder, qty, cost, _locations?.CurrentLocationId)))
        {
            StatusMessage = string.Format(_loc["Inventory.added"], name);
            NewName = NewSku = NewUnit = NewQty = NewCost = NewReorder = null;
            ShowAddForm = false;
            await LoadAsync();
        }
    }

    private async Task ConfirmReceiveAsync()
    {
        if ((SelectedMaterial ?? Materials.FirstOrDefault()) is not { } m)
        {
            StatusMessage = _loc["Inventory.pickMaterial"];
            return;
        }

        DateOnly? expiry = null;
        if (!string.IsNullOrWhiteSpace(FormExpiry))
        {
            if (!DateOnly.TryParseExact(FormExpiry.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var e))
            {
                StatusMessage = _loc["Inventory.badExpiry"];
                return;
            }

            expiry = e;
        }

        if (!TryDec(FormQty, out var qty) || !TryDec(FormCost, out var cost))
        {
            StatusMessage = _loc["Inventory.actionFailed"];
            return;
        }

        if (await TryRunAsync(() => _inventory.ReceiveAsync(m.Id, qty, cost, FormLotNumber, expiry, FormSupplier,
                _locations?.CurrentLocationId)))
        {
            StatusMessage = string.Format(_loc["Inventory.received"], m.Name);
            FormQty = FormCost = FormLotNumber = FormExpiry = FormSupplier = null;
            ShowReceiveForm = false;
            await LoadAsync();
        }
    }

    private async Task ConfirmAdjustAsync()
    {
        if (SelectedMaterial is not { } m)
        {
            StatusMessage = _loc["Inventory.pickMaterial"];
            return;
        }

        // The service takes the signed change only; the reason and expiry impact are not stored.
        if (!TryDec(FormQty, out var qty))
        {
            StatusMessage = _loc["Inventory.actionFailed"];
            return;
        }

        if (await TryRunAsync(() => _inventory.AdjustAsync(m.Id, qty, _locations?.CurrentLocationId)))
        {
            StatusMessage = string.Format(_loc["Inventory.adjusted"], m.Name);
            FormQty = FormLotNumber = FormExpiry = null;
            ShowAdjustForm = false;
            await LoadAsync();
        }
    }

    /// <summary>Creates a material (with its opening stock) for every parsed CSV row; failing rows are skipped.</summary>
    private async Task ImportCsvAsync()
    {
        if (_fileOpen is null)
        {
            return;
        }

        try
        {
            var file = await _fileOpen.OpenAsync("CSV", ["csv"]);
            if (file is null)
            {
                return;
            }

            var rows = MaterialCsvParser.Parse(Encoding.UTF8.GetString(file.Bytes));
            var imported = 0;
            foreach (var r in rows)
            {
                try
                {
                    await _inventory.CreateMaterialAsync(r.Name, r.Sku, r.Unit ?? string.Empty, r.ReorderLevel, r.Qty,
                        r.UnitCost, _locations?.CurrentLocationId);
                    imported++;
                }
                catch (Exception)
                {
                    // Skip the row, keep going.
                }
            }

            StatusMessage = string.Format(_loc["Inv.imported"], imported, rows.Count);
        }
        catch (Exception)
        {
            StatusMessage = _loc["Inv.importFailed"];
        }

        await LoadAsync();
    }

    /// <summary>Runs a service call; a refused amount shows the action-failed status, any other refusal its reason.</summary>
    private async Task<bool> TryRunAsync(Func<Task> action)
    {
        try
        {
            await action();
            return true;
        }
        catch (Exception ex)
        {
            StatusMessage = ex is ArgumentException ? _loc["Inventory.actionFailed"] : ex.GetBaseException().Message;
            return false;
        }
    }

    /// <summary>Runs a query and applies its result; a query that fails (no database yet) leaves the empty state.</summary>
    private async Task LoadCoreAsync<T>(Func<Task<T>> query, Action<T> apply)
    {
        T result;
        try
        {
            result = await query();
        }
        catch (Exception)
        {
            IsEmpty = Materials.Count == 0;
            return;
        }

        apply(result);
    }

    /// <summary>A blank field reads as zero; otherwise an invariant number ("1,234.5").</summary>
    private static bool TryDec(string? s, out decimal value)
    {
        value = 0m;
        return string.IsNullOrWhiteSpace(s)
            || decimal.TryParse(s.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    private static string Qty(decimal value) => value.ToString("#,##0.##", CultureInfo.InvariantCulture);

    private static string MoneyOrDash(decimal value) => value == 0m ? "—" : MoneyFormatter.Current.Format(value);
}
