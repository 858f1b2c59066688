using Microsoft.EntityFrameworkCore;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Inventory;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using Xunit;

namespace PelviTro.Tests.Money;

public class InventoryTests
{
    [Fact]
    public async Task Receive_lots_consume_earliest_expiry_first_expired_last_and_flag_low_stock()
    {
        // With a null regime, no clinic settings row is written.
        using var w = new MoneyWorld(regime: null);
        var inv = new EfInventoryService(w.Db, w.Clock);
        // 5 on hand is already flagged low (see below), while 11 is not.
        var glove = await inv.CreateMaterialAsync("Doreza", "gl-1", "copë", 5m, 0m, 0m);
        await inv.ReceiveAsync(glove, 10m, 2m, "LATE", new DateOnly(2026, 9, 1));
        await inv.ReceiveAsync(glove, 10m, 4m, "SOON", new DateOnly(2026, 4, 1));
        // OLD expired on 1 March, before MoneyWorld.Today (10 March).
        await inv.ReceiveAsync(glove, 3m, 1m, "OLD", new DateOnly(2026, 3, 1));

        // 12 takes all 10 of SOON, then 2 of LATE. SOON, now empty, is absent from the lot list.
        var r = await inv.ConsumeAsync(glove, 12m);
        Assert.False(r.IsLowStock);
        var lots = (await new EfInventoryQueries(w.Db).ListLotsAsync(glove)).ToDictionary(l => l.LotNumber, l => l.QtyOnHand);
        // SOON goes first, then LATE; the expired OLD lot is left for last.
        Assert.Equal(new Dictionary<string, decimal> { ["LATE"] = 8m, ["OLD"] = 3m }, lots);

        // The 6 comes out of LATE (8 → 2) before OLD is touched, leaving 2 + 3 = 5.
        r = await inv.ConsumeAsync(glove, 6m);
        Assert.Equal((5m, true), (r.QtyOnHand, r.IsLowStock));
        Assert.Contains(await new EfInventoryQueries(w.Db).ListAsync(), m => m.Id == glove && m.IsLowStock);
    }

    [Fact]
    public async Task Bill_of_materials_is_consumed_once_when_its_service_is_invoiced()
    {
        using var w = new MoneyWorld(regime: null);
        var inv = new EfInventoryService(w.Db, w.Clock);
        // Opens with 10 on hand. Two fillings at 2 each take 4, leaving 6.
        var composite = await inv.CreateMaterialAsync("Kompozit", "cmp", "g", 1m, 10m, 3m);
        var filling = await new EfServiceCatalogService(w.Db).AddAsync("Mbushje", "F1", 40m);
        var bom = new EfBillOfMaterialsService(w.Db, w.Clock);
        await bom.SetForServiceAsync(filling, [new BomLineInput(composite, 2m)]);

        var dentist = w.Dentist("Dr. Ana Ruiz");
        var patient = w.Patient("Ana", "Krasniqi");
        await w.IssueAsync(patient, 40m, provider: dentist);
        var visit = Guid.NewGuid();
        var used = await bom.ConsumeForVisitAsync(visit, patient, dentist, [new BomServiceQty(filling, 2)]);
        // Both fillings are booked as a single movement.
        Assert.Equal((true, 1), (used.Consumed, used.MovementCount));
        Assert.Equal(6m, (await w.Db.Materials.SingleAsync()).QtyOnHand);
        // The same visit id a second time consumes nothing, so only the one movement of 4 stays.
        Assert.False((await bom.ConsumeForVisitAsync(visit, patient, dentist, [new BomServiceQty(filling, 2)])).Consumed);
        Assert.Equal(4m, (await w.Db.StockMovements.SingleAsync(m => m.Kind == MovementKind.ConsumeMaterial)).Qty);
    }
}
