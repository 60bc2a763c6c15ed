/*
 * Tests that production, quality and maintenance screen actions, run through the same view models
 * and services the screens call, change stored data as expected. Completions must consume the
 * recipe's flour and sugar from their lots and create a finished product lot, and recall must
 * trace that lot back to the consumed lots. Entered line actuals must replace recipe amounts, and
 * an order's own reservation must be used up. Equipment validation, OEE edit loading and BOM
 * copying are also checked. Results are always read back through new contexts from db.Factory, so
 * assertions see saved rows.
 */
using CYRIVIA.Application.DTOs.Production;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Desktop.ViewModels.Maintenance;
using CYRIVIA.Desktop.ViewModels.Production;
using CYRIVIA.Desktop.ViewModels.Quality;
using CYRIVIA.Domain.Entities.Maintenance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static CYRIVIA.Tests.Operations.OperationsFixture;

namespace CYRIVIA.Tests.Operations;

/// <summary>Üretim ve kalite ekranlarının işleri, ekranların çağırdığı yoldan (Baklava: 10 kg'da 4 Un + 2 Şeker).</summary>
public class ProductionScreenTests
{
    /// <summary>
    /// Checks that both Quantity and AvailableQuantity equal the expected amount, so a lot still
    /// holding a reservation fails even when its quantity is right.
    /// </summary>
    private static async Task LotAsync(TestDatabase db, int lotId, decimal miktar)
    {
        // A new context reads from the database and not from entities tracked by the context that
        // made the change.
        await using var ctx = await db.Factory.CreateDbContextAsync();
        var lot = await ctx.InventoryLots.FindAsync(lotId);
        Assert.Equal((miktar, miktar), (lot!.Quantity, lot.AvailableQuantity));
    }

    /// <summary>Tamamlamanın öntanımlı hedefi: sanal üretim ara deposu (URT-ARA) ve rafı.</summary>
    private static async Task<int> AraRafAsync(TestDatabase db)
    {
        await using var ctx = await db.Factory.CreateDbContextAsync();
        // The warehouse is saved before the location is built, because the location needs ara.Id
        // and that only exists after the first SaveChangesAsync.
        var ara = new Warehouse { WarehouseCode = "URT-ARA", WarehouseName = "Üretim Ara", WarehouseType = WarehouseType.Production, IsVirtual = true, City = "İstanbul" };
        ctx.Add(ara);
        await ctx.SaveChangesAsync();
        var raf = new WarehouseLocation { WarehouseId = ara.Id, LocationCode = "ARA-01", Zone = "STORAGE" };
        ctx.Add(raf);
        await ctx.SaveChangesAsync();
        // Tests compare this location id with the finished lot's LocationId.
        return raf.Id;
    }

    // Liste görünüm modeli kök sağlayıcıdan gelir: tamamlama servisi ve bağlamı oturum boyu aynıdır.
    [Fact]
    public async Task TwoCompletionsInOneSession_EachConsumeBomAndLowerLotQuantity()
    {
        // KurAsync returns the database, the service provider and the fixture's ids, and the next
        // line disposes the database when the test ends.
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        // One resolved service instance serves both completions, so they share one session.
        var tamamla = sp.GetRequiredService<IProductionCompletionService>();

        // Orders for 10 and 20 consume 4+8 flour and 2+4 sugar: 100−12 leaves 88 and 50−6 leaves
        // 44.
        var ilk = await tamamla.CompleteOrderAsync(await UretimEmriAsync(sp, t, 10m), 10m, t.AnaDepo, t.AnaRaf);
        var ikinci = await tamamla.CompleteOrderAsync(await UretimEmriAsync(sp, t, 20m), 20m, t.AnaDepo, t.AnaRaf);

        Assert.True(ilk.IsSuccess, ilk.ErrorMessage);
        Assert.True(ikinci.IsSuccess, ikinci.ErrorMessage);
        await LotAsync(db, t.UnLot, 100m - 4m - 8m);
        await LotAsync(db, t.SekerLot, 50m - 2m - 4m);
        await using var ctx = await db.Factory.CreateDbContextAsync();
        // Ordering by Quantity makes the check independent of insertion order; one finished lot is
        // expected per completion.
        Assert.Equal(new[] { 10m, 20m }, await ctx.InventoryLots.Where(l => l.ProductId == t.Baklava).OrderBy(l => l.Quantity).Select(l => l.Quantity).ToArrayAsync());
    }

    [Fact]
    public async Task DetailComplete_ConsumesMaterialsAndMakesALotInTheIntermediateWarehouse()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        var araRaf = await AraRafAsync(db);
        var emirId = await UretimEmriAsync(sp, t, 10m, baslat: true);
        // The detail view model gets the context factory, the order service and the provider.
        var vm = new ProductionOrderDetailViewModel(db.Factory, sp.GetRequiredService<IProductionOrderService>(), sp);
        await vm.InitializeAsync(emirId);

        await vm.CompleteCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        Assert.Equal(ProductionStatus.Completed, vm.Order!.Status);
        await LotAsync(db, t.UnLot, 96m);
        await LotAsync(db, t.SekerLot, 48m);
        await using var ctx2 = await db.Factory.CreateDbContextAsync();
        var mamul = await ctx2.InventoryLots.SingleAsync(l => l.ProductId == t.Baklava);
        // The finished lot must sit on the rack made by AraRafAsync, not on AnaRaf, even though
        // the completion call here passes no location.
        Assert.Equal((10m, araRaf), (mamul.Quantity, mamul.LocationId!.Value));
    }

    // Takip ekranının Tamamla'sı da aynı yoldan: 0 reddedilir, girilen Tamamlanan tüketir ve lot yapar.
    [Fact]
    public async Task TrackingComplete_RefusesZero_ThenConsumesMaterialsAndMakesALot()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        var araRaf = await AraRafAsync(db);
        var emirId = await UretimEmriAsync(sp, t, 10m, baslat: true);
        // The third constructor argument is passed as null.
        var vm = new ProductionTrackingViewModel(db.Factory, sp.GetRequiredService<IProductionOrderService>(), null, sp);
        await vm.LoadDataAsync();
        // The complete command acts on SelectedOrder, so it is picked from ActiveOrders after
        // LoadDataAsync fills them.
        vm.SelectedOrder = vm.ActiveOrders.Single(o => o.Id == emirId);

        vm.CompletedQuantity = 0m;
        await vm.CompleteOrderCommand.ExecuteAsync(null);
        // The later checks expect 96 and 48, so the rejected zero run must consume nothing.
        Assert.Equal("Üretilen miktar sıfırdan büyük olmalı.", vm.ErrorMessage);
        vm.CompletedQuantity = 10m;
        await vm.CompleteOrderCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        await LotAsync(db, t.UnLot, 96m);
        await LotAsync(db, t.SekerLot, 48m);
        await using var ctx = await db.Factory.CreateDbContextAsync();
        var mamul = await ctx.InventoryLots.SingleAsync(l => l.ProductId == t.Baklava);
        Assert.Equal((10m, araRaf), (mamul.Quantity, mamul.LocationId!.Value));
    }

    [Fact]
    public async Task Recall_TracesTheProducedLotToTheConsumedMaterialLots()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        // A 20 kg completion consumes 8 flour and 4 sugar.
        var sonuc = await sp.GetRequiredService<IProductionCompletionService>().CompleteOrderAsync(await UretimEmriAsync(sp, t, 20m), 20m, t.AnaDepo, t.AnaRaf);
        Assert.True(sonuc.IsSuccess, sonuc.ErrorMessage);
        // The lot number returned by the completion is the recall's starting point.
        var vm = new RecallViewModel(db.Factory) { LotNumber = sonuc.Data!.CreatedLotNumber! };

        await vm.TraceCommand.ExecuteAsync(null);

        // Sorting by descending quantity puts flour (8) before sugar (4), which keeps the
        // comparison order fixed.
        Assert.Equal(new[] { ("UN-001", 8m), ("SKR-001", 4m) },
            vm.Sources.OrderByDescending(s => s.Quantity).Select(s => (s.LotNumber, s.Quantity)));
    }

    // Satırlara girilen gerçekleşen (Un 5) tüketilir, girilmeyen (Şeker) reçeteden; tamamlama satırlara yazar.
    [Fact]
    public async Task Completion_UsesEnteredLineActuals_AndWritesTheLinesActuals()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        var emirId = await UretimEmriAsync(sp, t, 10m, baslat: true);
        var satirlar = new ProductionOrderLinesViewModel(db.Factory);
        await satirlar.LoadForOrderAsync(emirId);
        // Flour gets an actual of 5 instead of the recipe's 4, and sugar is left empty so it falls
        // back to the recipe.
        satirlar.ConsumptionLines.Single(l => l.ProductId == t.Un).ActualQuantity = 5m;
        await satirlar.SaveActualsCommand.ExecuteAsync(null);

        var sonuc = await sp.GetRequiredService<IProductionCompletionService>().CompleteOrderAsync(emirId, 10m, t.AnaDepo, t.AnaRaf);
        // The lines are reloaded so the totals reflect the actuals that the completion wrote.
        await satirlar.LoadForOrderAsync(emirId);

        Assert.True(sonuc.IsSuccess, sonuc.ErrorMessage);
        // Flour drops by the entered 5 (100→95) and sugar by the recipe's 2 (50→48).
        await LotAsync(db, t.UnLot, 95m);
        await LotAsync(db, t.SekerLot, 48m);
        // Consumption 7 is 5 flour plus 2 sugar, and output 10 is the completed amount.
        Assert.Equal((7m, 10m), (satirlar.TotalActualConsumption, satirlar.TotalActualOutput));
    }

    // Emrin serbest bırakmada aldığı kendi rezervi (Un 75 / 100) tamamlamayı engellemez ve ardında kalmaz.
    [Fact]
    public async Task Completion_ConsumesTheOrdersOwnReservation_AndLeavesNoneBehind()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        // At 0.4 flour and 0.2 sugar per kg, 187.5 kg needs 75 of the 100 flour and 37.5 of the 50
        // sugar. Starting the order reserves that flour, so an outside reservation would leave
        // only 25 available.
        var emirId = await UretimEmriAsync(sp, t, 187.5m, baslat: true);

        var sonuc = await sp.GetRequiredService<IProductionCompletionService>().CompleteOrderAsync(emirId, 187.5m, t.AnaDepo, t.AnaRaf);

        Assert.True(sonuc.IsSuccess, sonuc.ErrorMessage);
        await using var ctx = await db.Factory.CreateDbContextAsync();
        var un = await ctx.InventoryLots.FindAsync(t.UnLot);
        // 100−75 leaves 25 on hand, and no reserved amount may stay on the lot.
        Assert.Equal((25m, 0m), (un!.Quantity, un.ReservedQuantity));
        // A reservation with no ReleasedDate is still held, and none may remain for this order.
        Assert.False(await ctx.ProductionOrderReservations.AnyAsync(r => r.ProductionOrderId == emirId && r.ReleasedDate == null));
    }

    [Fact]
    public async Task Equipment_IsNotSavedWithoutACategory()
    {
        // A bare database without fixture data has no categories to pick.
        await using var db = await TestDatabase.CreateAsync();
        var vm = new EquipmentViewModel(db.Factory);
        vm.NewEquipmentCommand.Execute(null);
        vm.EditingEquipment.EquipmentName = "Fırın";

        await vm.SaveEquipmentCommand.ExecuteAsync(null);

        Assert.Equal("Kategori seçilmeli!", vm.ErrorMessage);
        await using var ctx = await db.Factory.CreateDbContextAsync();
        // The rejected save must leave no Equipment row behind.
        Assert.False(await ctx.Set<Equipment>().AnyAsync());
    }

    [Fact]
    public async Task OeeRecord_OpenedForEdit_KeepsItsGoodCount()
    {
        await using var db = await TestDatabase.CreateAsync();
        int kayitId;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var depo = new Warehouse { WarehouseCode = "URT", WarehouseName = "Üretim", WarehouseType = WarehouseType.Production, City = "İstanbul" };
            ctx.Add(depo);
            await ctx.SaveChangesAsync();
            var hat = new Domain.Entities.Production.ProductionLine { LineCode = "H1", LineName = "Hat 1", WarehouseId = depo.Id };
            ctx.Add(hat);
            await ctx.SaveChangesAsync();
            // GoodCount 470 differs from ActualProducedCount minus DefectCount (480), so the
            // assertion tells the stored value apart from a recomputed one.
            var kayit = new Domain.Entities.Production.OEERecord { ProductionLineId = hat.Id, RecordDate = DateTime.Today, PlannedProductionTime = 480, ActualProducedCount = 500, GoodCount = 470, DefectCount = 20 };
            ctx.Add(kayit);
            await ctx.SaveChangesAsync();
            kayitId = kayit.Id;
        }

        var vm = new CreateEditOEERecordViewModel(db.Factory);
        await vm.InitializeAsync(kayitId);

        // Loading must raise no error and show the stored good count.
        Assert.Equal((null, 470), (vm.ErrorMessage, vm.EditingGoodCount));
    }

    [Fact]
    public async Task BomCopy_KeepsTheBomType()
    {
        var (db, sp, _) = await KurAsync();
        await using var __ = db;
        var vm = new BillOfMaterialsViewModel(db.Factory, sp.GetRequiredService<IBOMService>());
        await vm.LoadDataAsync();
        // Single requires the fixture to hold exactly one BOM.
        vm.SelectedBOM = vm.Boms.Single();

        await vm.CopyBOMCommand.ExecuteAsync(null);

        // The copy adds one BOM, and the next line requires the copy to keep the original's
        // "Production" type.
        Assert.Equal(2, vm.Boms.Count);
        Assert.All(vm.Boms, b => Assert.Equal("Production", b.BOMType));
    }

    [Fact]
    public async Task BomCopy_CarriesTheProductionSteps()
    {
        var (db, sp, t) = await KurAsync();
        await using var __ = db;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // Only StepName, TargetTemperature and OvenType are checked on the copy; the other
            // text fields are given empty values.
            ctx.Add(new Domain.Entities.Production.BOMProductionParameter { BOMId = t.BaklavaBom, StepOrder = 1, StepName = "Pişirme", StepType = Domain.Entities.Production.ProductionStepType.Baking, TargetTemperature = 180m,
                MixingType = "", FermentationType = "", OvenType = "Taş", CoolingMethod = "", CCPDescription = "", CorrectiveAction = "", Instructions = "", EquipmentRequirements = "", Notes = "" });
            await ctx.SaveChangesAsync();
        }

        var kopya = await sp.GetRequiredService<IBOMService>().CopyBOMAsync(t.BaklavaBom, "2");

        Assert.True(kopya.IsSuccess, kopya.ErrorMessage);
        await using var kontrol = await db.Factory.CreateDbContextAsync();
        // SingleAsync on the copy's id requires exactly one step to be copied to the new BOM.
        var adim = await kontrol.Set<Domain.Entities.Production.BOMProductionParameter>().SingleAsync(p => p.BOMId == kopya.Data!.Id);
        Assert.Equal(("Pişirme", 180m, "Taş"), (adim.StepName, adim.TargetTemperature, adim.OvenType));
    }
}
