using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Tests.Desktop;
using Xunit;

namespace PelviTro.Tests.Screens;

public sealed class InventoryScreenTests : IDisposable
{
    private readonly TestDb _t = new();
    private readonly ServiceProvider _sp;
    private readonly IServiceScope _scope;
    /// <summary>
    /// A separate instance, passed to the view models and used for the expected texts.
    /// </summary>
    private readonly LocalizationService _loc = new();

    public InventoryScreenTests()
    {
        _sp = DesktopTestServices.On(_t.Path);
        _sp.GetRequiredService<ClinicContext>().CurrentClinicId = Guid.NewGuid();
        _scope = _sp.CreateScope();
    }

    public void Dispose()
    {
        _scope.Dispose();
        _sp.Dispose();
        _t.Dispose();
    }

    /// <summary>The screen as App.CreateScreen builds it, on the scope's services.</summary>
    private InventoryViewModel Screen(string? csv = null)
    {
        var s = _scope.ServiceProvider;
        return new InventoryViewModel(s.GetRequiredService<IInventoryService>(), s.GetRequiredService<IInventoryQueries>(),
            s.GetRequiredService<IBillOfMaterialsService>(), s.GetRequiredService<IServiceCatalogQueries>(), _loc,
            s.GetRequiredService<LocationContext>(), csv is null ? null : new TestFiles(csv));
    }

    private static async Task AddAsync(InventoryViewModel vm, string name, string sku, string reorder, string qty)
    {
        (vm.NewName, vm.NewSku, vm.NewUnit, vm.NewReorder, vm.NewQty, vm.NewCost) = (name, sku, "copë", reorder, qty, "1.5");
        await vm.ConfirmAddCommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task A_material_added_low_is_flagged_and_receiving_a_lot_clears_the_flag()
    {
        var vm = Screen();
        await vm.LoadAsync();
        Assert.True(vm.IsEmpty);

        await AddAsync(vm, "Doreza", "gl-1", "5", "2");
        var row = Assert.Single(vm.Materials);
        // The SKU is stored upper-cased. Stock 2 against a reorder level of 5 is low.
        Assert.Equal(("GL-1", "2", true, "Low", 1), (row.Sku, row.Stock, row.IsLow, row.StockStatusLabel, vm.LowStockCount));

        vm.SelectedMaterial = row;
        (vm.FormQty, vm.FormCost, vm.FormLotNumber, vm.FormExpiry) = ("10", "2", "L-7", "01/02/2030");
        await vm.ConfirmReceiveCommand.ExecuteAsync(null);
        Assert.Equal(_loc["Inventory.badExpiry"], vm.StatusMessage);
        Assert.Equal("2", vm.Materials[0].Stock);

        vm.FormExpiry = "2030-02-01";
        await vm.ConfirmReceiveCommand.ExecuteAsync(null);
        row = Assert.Single(vm.Materials);
        // 2 + 10 = 12, above the reorder level of 5.
        Assert.Equal(("12", false, "Healthy", 0), (row.Stock, row.IsLow, row.StockStatusLabel, vm.LowStockCount));
        Assert.Equal(string.Format(_loc["Inventory.received"], "Doreza"), vm.StatusMessage);
        // The dated lot comes first (FEFO); the opening stock has no expiry.
        Assert.Equal(["L-7", "—"], vm.Lots.Select(l => l.LotNumber));

        vm.SelectedMaterial = vm.Materials[0];
        // −12 takes the 12 in stock to 0, which shows as Out.
        vm.FormQty = "-12";
        await vm.ConfirmAdjustCommand.ExecuteAsync(null);
        Assert.Equal(("0", true, "Out"), (vm.Materials[0].Stock, vm.Materials[0].IsOut, vm.Materials[0].StockStatusLabel));
        vm.SelectedStatus = "Healthy";
        await vm.LoadAsync();
        // An empty material at 0 does not match the Healthy filter.
        Assert.True(vm.IsEmpty);
    }

    [Fact]
    public async Task A_refused_duplicate_sku_shows_its_reason_and_leaves_nothing_pending_for_the_till()
    {
        var vm = Screen();
        await AddAsync(vm, "Doreza", "gl-1", "5", "2");
        // "GL-1" clashes with "gl-1" once upper-cased, hitting the per-clinic unique SKU.
        await AddAsync(vm, "Doreza M", "GL-1", "5", "2");
        Assert.Contains("UNIQUE constraint failed: Materials.ClinicId, Materials.Sku", vm.StatusMessage);

        var s = _scope.ServiceProvider;
        // Same scope and so the same context as the screen. The refused material must not go out
        // again with the till's save.
        var till = new CashboxViewModel(s.GetRequiredService<ICashboxService>(), s.GetRequiredService<ICashboxQueries>(),
            s.GetRequiredService<IClinicSettingsService>(), s.GetRequiredService<IFileSaveService>(), _loc,
            s.GetRequiredService<TimeProvider>());
        await till.OpenTillCommand.ExecuteAsync(null);
        (till.AmountText, till.ReasonText) = ("50", "kusur");
        await till.CashInCommand.ExecuteAsync(null);
        Assert.Equal((null, 1), (till.Message, till.Movements.Count));
    }

    [Fact]
    public async Task Csv_import_adds_the_parsed_rows_and_skips_rows_without_a_name_or_a_number()
    {
        // x-1 has no name and x-2's quantity is not a number, so both are skipped. The quoted name
        // keeps its comma.
        var vm = Screen("SKU,Name,Unit,Qty,Reorder,Cost\ncmp-1,Kompozit,g,10,2,3.5\nx-1,,g,1,0,0\nann-2,\"Anestezi, 2%\",ml,1,4,0.8\nx-2,Frezë,copë,shumë,1,1\n");
        await vm.ImportCsvCommand.ExecuteAsync(null);

        // 2 rows imported, 2 skipped.
        Assert.Equal(string.Format(_loc["Inv.imported"], 2, 2), vm.StatusMessage);
        // Listed by name, so Anestezi comes before Kompozit.
        Assert.Equal(["Anestezi, 2%", "Kompozit"], vm.Materials.Select(m => m.Name));
        Assert.Equal(("10", "Reorder at 2"), (vm.Materials[1].Stock, vm.Materials[1].Reorder));
        // Anestezi: quantity 1 against a reorder level of 4.
        Assert.True(vm.Materials[0].IsLow);
    }

    [Fact]
    public async Task Bill_of_materials_line_is_saved_for_the_picked_service()
    {
        var service = await _scope.ServiceProvider.GetRequiredService<IServiceCatalogService>().AddAsync("Mbushje", "F1", 40m);
        var vm = Screen();
        await AddAsync(vm, "Kompozit", "cmp", "1", "10");

        vm.SelectedBomService = Assert.Single(vm.BomServices);
        vm.BomMaterial = vm.Materials[0];
        vm.BomQty = "abc";
        // A quantity that does not parse adds no line.
        vm.AddBomLineCommand.Execute(null);
        Assert.Empty(vm.BomLines);
        vm.BomQty = "0.25";
        vm.AddBomLineCommand.Execute(null);
        await vm.SaveBomCommand.ExecuteAsync(null);

        Assert.Equal(string.Format(_loc["Inventory.bom.saved"], "Mbushje"), vm.StatusMessage);
        var saved = Assert.Single(await _scope.ServiceProvider.GetRequiredService<IBillOfMaterialsService>().GetForServiceAsync(service));
        Assert.Equal((vm.Materials[0].Id, 0.25m), (saved.MaterialId, saved.Qty));
        // 0.25 × 1.5 = 0.375, shown rounded as €0.38.
        Assert.Equal("€0.38", Assert.Single(vm.BomLines).LineCostDisplay);
    }
}
