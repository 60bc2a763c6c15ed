/*
 * Drives the warehouse desktop view models through their commands against a database seeded by the
 * fixture's KurAsync, then reads stored lot quantities and rows back to check the outcome. Each
 * test gets its own database, service provider and seeded ids, and disposes the database when it
 * ends. Each test builds a view model over the context factory and services, sets its properties
 * and runs its commands in the order the screen expects. Loads that a view model starts without
 * awaiting are waited out with BekleAsync. Lot quantities are read through a fresh context in
 * LotMiktariAsync, so what the view model holds in memory cannot hide what was actually saved.
 */
using CYRIVIA.Application.DTOs.Warehouse;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Desktop.ViewModels.Quality;
using CYRIVIA.Desktop.ViewModels.Warehouse;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Identity;
using CYRIVIA.Infrastructure.Services.Gartevia;
using CYRIVIA.Infrastructure.Services.Sales;
using CYRIVIA.Infrastructure.Services.Warehouse;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static CYRIVIA.Tests.Operations.OperationsFixture;

namespace CYRIVIA.Tests.Operations;

/// <summary>
/// Depo ekranlarının işleri, ekranın view model'i üzerinden (un 100 kg, şeker 50 kg ana depoda).
/// </summary>
public class WarehouseScreenTests
{
    /// <summary>
    /// Fixed current user (id 1, name "depo1", source "TEST") for view models that record who
    /// performed an action, so no login is needed.
    /// </summary>
    internal sealed class Kullanici : ICurrentUserProvider
    {
        public int? UserId => 1;
        public string? Username => "depo1";
        public string? Source => "TEST";
    }

    /// <summary>Ekranın beklemeden başlattığı yüklemeler için.</summary>
    internal static async Task BekleAsync(Func<bool> kosul)
    {
        // Polls at most 100 times, 50 ms apart (about 5 seconds), and stops as soon as the
        // condition holds; the Assert after the loop fails the test if it never held, so later
        // steps never run on a half-loaded screen.
        for (var i = 0; i < 100 && !kosul(); i++) await Task.Delay(50);
        Assert.True(kosul());
    }

    private static async Task<decimal> LotMiktariAsync(Tests.Support.TestDatabase db, int lotId)
    {
        // A new context for every read, so the value comes from the database and not from an
        // entity already tracked elsewhere.
        await using var ctx = await db.Factory.CreateDbContextAsync();
        // The lot is assumed to exist; a missing id would throw on the null-forgiving dereference
        // rather than return zero.
        return (await ctx.InventoryLots.FindAsync(lotId))!.Quantity;
    }

    [Fact]
    public async Task ManualStockEntry_AdjustmentChoosesTheLot_AndAddsToIt()
    {
        // db owns the database and is disposed by the next line's await using; sp resolves
        // services; t carries the seeded ids such as lots, warehouses and units.
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        // Kayıttan sonraki listeye dönüş ana pencereyi ister; burada yok, stok yine yazılmış olmalı.
        var vm = new CreateInventoryTransactionViewModel(db.Factory, sp.GetRequiredService<IInventoryService>(), null!);
        await vm.InitializeAsync();

        // Adjustment is chosen first because the step that follows loads lots for this type rather
        // than asking for a new lot number.
        vm.SelectedTransactionType = InventoryTransactionType.Adjustment;
        vm.NextStepCommand.Execute(null);
        // Choosing the product starts the lot lookup without awaiting it, hence the wait on
        // SelectedLot before the unit and quantity are set.
        vm.SelectedProduct = vm.Products.Single(p => p.Id == t.Seker);
        await BekleAsync(() => vm.SelectedLot != null);
        vm.SelectedUnit = vm.Units.Single(u => u.Id == t.Kg);
        vm.Quantity = 5m;
        // The two NextStep calls move from the entry step through the remaining step to the point
        // where SaveTransaction runs.
        vm.NextStepCommand.Execute(null);
        vm.NextStepCommand.Execute(null);
        await vm.SaveTransactionCommand.ExecuteAsync(null);

        // The adjustment adds to the chosen sugar lot: 50 + 5 = 55.
        Assert.Equal(55m, await LotMiktariAsync(db, t.SekerLot));
    }

    [Fact]
    public async Task ScanCount_PostsOnlyTheDifferenceFromStock()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        // The view model gets both the whole provider and the count service; the test's user is
        // passed for recording who counted.
        var vm = new StockCountScanViewModel(db.Factory, sp, sp.GetRequiredService<IStockCountService>(), new Kullanici());
        await vm.InitializeAsync(0);
        vm.SelectedWarehouse = vm.Warehouses.Single(w => w.Id == t.AnaDepo);
        // Create and then start: scans are only processed once a count is running for the selected
        // warehouse.
        await vm.CreateCountCommand.ExecuteAsync(null);
        await vm.StartCountCommand.ExecuteAsync(null);

        // Flour is scanned twice (60 and 30 pieces, 90 in total), and sugar once with 50, which
        // equals its stock.
        foreach (var (kod, adet) in new[] { ("HM-UN", "60"), ("HM-UN", "30"), ("HM-SKR", "50") })
        {
            vm.ScanInput = kod;
            await vm.ProcessScanCommand.ExecuteAsync(null);
            (vm.KoliCountText, vm.AdetCountText) = ("0", adet);
            await vm.AddCountCommand.ExecuteAsync(null);
        }
        // Sync posts the count; flour goes from 100 to 90 (a difference of -10), while sugar's
        // difference is zero, so its lot stays at 50.
        await vm.SyncCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        Assert.Equal(90m, await LotMiktariAsync(db, t.UnLot));
        Assert.Equal(50m, await LotMiktariAsync(db, t.SekerLot));
    }

    [Fact]
    public async Task ProductionReceiving_AcceptPutsTheHandoffIntoStock()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // The handoff is written straight to the database in Ready status: 118 kg of the
            // seeded product bound for Depo2, with lot URT-001.
            ctx.Add(new ProductionWarehouseHandoff
            {
                HandoffNumber = "TES-001", SourceType = "PackagingOrder", ProductId = t.Baklava, LotNumber = "URT-001",
                ProducedQuantity = 118m, UnitId = t.Kg, TargetWarehouseId = t.Depo2, Status = HandoffStatus.Ready
            });
            await ctx.SaveChangesAsync();
        }
        var vm = new ProductionReceivingViewModel(sp.GetRequiredService<IWarehouseReceivingService>(), db.Factory, new Kullanici());
        await vm.InitializeAsync();
        // Exactly one pending handoff is expected; selecting it starts the location load that the
        // next line waits for.
        vm.SelectedHandoff = vm.PendingHandoffs.Single();
        await BekleAsync(() => vm.SelectedLocation != null);

        await vm.AcceptCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        await using var kontrol = await db.Factory.CreateDbContextAsync();
        var lot = await kontrol.InventoryLots.SingleAsync(l => l.LotNumber == "URT-001");
        // Accepting creates a lot in Depo2 on its rack location with the full produced quantity,
        // and the handoff then leaves the pending list.
        Assert.Equal((t.Depo2, t.Depo2Raf, 118m), (lot.WarehouseId, lot.LocationId!.Value, lot.Quantity));
        Assert.Empty(vm.PendingHandoffs);
    }

    [Fact]
    public async Task ProductionReceiving_RejectedHandoffStillListed_IsNotTakenIntoStock()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // Same setup as above, but the handoff is already Rejected and dated.
            ctx.Add(new ProductionWarehouseHandoff
            {
                HandoffNumber = "TES-003", SourceType = "PackagingOrder", ProductId = t.Baklava, LotNumber = "URT-003",
                ProducedQuantity = 50m, UnitId = t.Kg, TargetWarehouseId = t.Depo2, Status = HandoffStatus.Rejected, RejectedDate = DateTime.UtcNow
            });
            await ctx.SaveChangesAsync();
        }
        var vm = new ProductionReceivingViewModel(sp.GetRequiredService<IWarehouseReceivingService>(), db.Factory, new Kullanici());
        await vm.InitializeAsync();
        // The rejected handoff still shows up in the pending list, so it can be selected.
        vm.SelectedHandoff = vm.PendingHandoffs.Single();
        await BekleAsync(() => vm.SelectedLocation != null);

        // Confirm must fail with an error message and must not create any lot numbered URT-003.
        await vm.ConfirmCommand.ExecuteAsync(null);

        Assert.NotNull(vm.ErrorMessage);
        await using var kontrol = await db.Factory.CreateDbContextAsync();
        Assert.False(await kontrol.InventoryLots.AnyAsync(l => l.LotNumber == "URT-003"));
    }

    [Fact]
    public async Task ProductionReceiving_QcHandoff_ApprovedOnPackagingQuality_ThenConfirmedIntoStock()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // QcRequired makes acceptance route the handoff through packaging quality before it
            // reaches stock.
            ctx.Add(new ProductionWarehouseHandoff
            {
                HandoffNumber = "TES-002", SourceType = "PackagingOrder", ProductId = t.Baklava, LotNumber = "URT-002",
                ProducedQuantity = 120m, UnitId = t.Kg, TargetWarehouseId = t.Depo2, Status = HandoffStatus.Ready, QcRequired = true
            });
            await ctx.SaveChangesAsync();
        }
        var kabul = new ProductionReceivingViewModel(sp.GetRequiredService<IWarehouseReceivingService>(), db.Factory, new Kullanici());
        await kabul.InitializeAsync();
        kabul.SelectedHandoff = kabul.PendingHandoffs.Single();
        await BekleAsync(() => kabul.SelectedLocation != null);
        // For a QC handoff, Accept does not stock the goods; afterwards the handoff must appear in
        // the quality screen's QcHandoffs.
        await kabul.AcceptCommand.ExecuteAsync(null);

        var kalite = new PackagingQualityViewModel(db.Factory, sp.GetRequiredService<IWarehouseReceivingService>());
        await kalite.InitializeAsync();
        kalite.SelectedHandoff = kalite.QcHandoffs.Single();
        // Approving on the quality screen removes the handoff from that screen's list.
        await kalite.ApproveHandoffCommand.ExecuteAsync(null);
        Assert.Null(kalite.ErrorMessage);
        Assert.Empty(kalite.QcHandoffs);

        // The same receiving view model, not reloaded, still lists the handoff; it is selected
        // again so that Confirm acts on it.
        kabul.SelectedHandoff = kabul.PendingHandoffs.Single();
        // Waits until the location list has loaded again before confirming.
        await BekleAsync(() => kabul.Locations.Count > 0);
        await kabul.ConfirmCommand.ExecuteAsync(null);

        Assert.Null(kabul.ErrorMessage);
        await using var kontrol = await db.Factory.CreateDbContextAsync();
        var lot = await kontrol.InventoryLots.SingleAsync(l => l.LotNumber == "URT-002");
        // Only after approval and Confirm does the 120 kg lot appear in Depo2 on its rack.
        Assert.Equal((t.Depo2, t.Depo2Raf, 120m), (lot.WarehouseId, lot.LocationId!.Value, lot.Quantity));
        Assert.Empty(kabul.PendingHandoffs);
    }

    [Fact]
    public async Task ProductionTransferRequest_IsPreparedAndShippedFromItsLines()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        var svc = sp.GetRequiredService<IStockTransferService>();
        // The request is created through the service, not the screen: 30 kg of flour from the main
        // warehouse to Depo2.
        var talep = await svc.CreateProductionRequestAsync(new CreateStockTransferDto
        {
            TransferDate = DateTime.Today, FromWarehouseId = t.AnaDepo, ToWarehouseId = t.Depo2,
            Details = new() { new CreateTransferDetailDto { ProductId = t.Un, RequestedQuantity = 30m, UnitId = t.Kg } }
        });
        // The service's error message is shown if creation fails.
        Assert.True(talep.IsSuccess, talep.ErrorMessage);
        var vm = new ProductionTransferRequestsViewModel(svc, new Kullanici());
        await vm.LoadDataAsync();

        // The three steps run in this order; the single item is selected again before each step
        // and each step must leave no error.
        foreach (var adim in new[] { vm.StartPreparingCommand, vm.MarkPreparedCommand, vm.ShipCommand })
        {
            vm.SelectedItem = vm.Items.Single();
            await adim.ExecuteAsync(null);
            Assert.Null(vm.ErrorMessage);
        }

        // Shipping takes the 30 kg from the flour lot: 100 - 30 = 70.
        Assert.Equal(70m, await LotMiktariAsync(db, t.UnLot));
        Assert.Equal(TransferStatus.Shipped, vm.Items.Single().Status);
    }

    [Fact]
    public async Task DispatchPreparation_SplitsALineOverTwoFefoLots_AndPreparesBoth()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // The existing flour lot is read only to date the new lot 30 days after its expiry.
            var unLot = (await ctx.InventoryLots.FindAsync(t.UnLot))!;
            // UN-002 (50 kg, approved) expires later than UN-001, so first-expiry-first-out order
            // takes UN-001 first.
            ctx.Add(new InventoryLot
            {
                WarehouseId = t.AnaDepo, LocationId = t.AnaRaf, ProductId = t.Un, LotNumber = "UN-002", Quantity = 50m, AvailableQuantity = 50m,
                UnitId = t.Kg, QualityStatus = QualityStatus.Approved, ReceivedDate = DateTime.Today, ExpiryDate = unLot.ExpiryDate!.Value.AddDays(30)
            });
            // A country and a shipping address are created because the sales order below refers to
            // a shipping address.
            var ulke = new Domain.Entities.MDM.Country { CountryCode = "TR", CountryName = "Türkiye" };
            ctx.Add(ulke);
            await ctx.SaveChangesAsync();
            var adres = new Domain.Entities.MDM.Address { EntityType = "BusinessPartner", EntityId = t.Tedarikci, CountryId = ulke.Id, IsShippingAddress = true, AddressLine1 = "Merkez 1" };
            ctx.Add(adres);
            await ctx.SaveChangesAsync();
            var siparis = new SalesOrder { OrderNumber = "S-1", OrderDate = DateTime.Today, CustomerId = t.Tedarikci, CurrencyId = t.Para, ShippingAddressId = adres.Id, RequestedDeliveryDate = DateTime.Today, Status = OrderStatus.Confirmed };
            // 120 kg is ordered, more than UN-001's 100 kg, so one lot cannot cover the line.
            siparis.Details.Add(new SalesOrderDetail { LineNumber = 1, ProductId = t.Un, UnitId = t.Kg, OrderedQuantity = 120m, UnitPrice = 10m });
            ctx.Add(siparis);
            await ctx.SaveChangesAsync();
            var liste = new DispatchList { DispatchNumber = "CL-1", DispatchDate = DateTime.Today, WarehouseId = t.AnaDepo, Status = DispatchListStatus.Confirmed };
            // The dispatch list starts with one item for the full 120 kg, with no lot assigned.
            liste.Items.Add(new DispatchListItem { SalesOrderId = siparis.Id, SalesOrderDetailId = siparis.Details.Single().Id, CustomerId = t.Tedarikci, ProductId = t.Un, UnitId = t.Kg, OrderedQuantity = 120m });
            ctx.Add(liste);
            await ctx.SaveChangesAsync();
        }
        // ActivatorUtilities builds the FEFO service with its dependencies taken from sp.
        var vm = new DispatchPreparationViewModel(db.Factory, ActivatorUtilities.CreateInstance<FefoLotSelectionService>(sp));
        await vm.LoadDataAsync();
        // Waits until the single preparation line has loaded with its warehouse filled in.
        await BekleAsync(() => vm.PrepLines.Count == 1 && vm.PrepLines[0].WarehouseId == t.AnaDepo);

        await vm.AutoAssignLotsCommand.ExecuteAsync(null);
        await vm.MarkAllPreparedCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        await using var kontrol = await db.Factory.CreateDbContextAsync();
        var kalemler = await kontrol.DispatchListItems.OrderBy(i => i.Id).ToListAsync();
        // After auto-assignment the item is split into two rows, ordered by id: 100 from UN-001
        // and the remaining 20 from UN-002, each prepared in full.
        Assert.Equal(new[] { ("UN-001", 100m, 100m), ("UN-002", 20m, 20m) }, kalemler.Select(i => (i.LotNumber!, i.OrderedQuantity, i.PreparedQuantity)));
        // Both rows are Prepared and point to the main warehouse rack where both lots lie.
        Assert.All(kalemler, i => Assert.Equal((DispatchItemStatus.Prepared, (int?)t.AnaRaf), (i.ItemStatus, i.WarehouseLocationId)));
        // Each row's InventoryLotId points to the lot whose number it carries, in the same order.
        Assert.Equal(new[] { "UN-001", "UN-002" }, kalemler.Select(i => kontrol.InventoryLots.Single(l => l.Id == i.InventoryLotId).LotNumber));
    }

    [Fact]
    public async Task ShelfLife_ShowsProductCategoryAndWarehouse_AndSearchFindsByCode()
    {
        var (db, _, t) = await KurAsync();
        await using var _db = db;
        // Searching by product code must find the flour row.
        var vm = new ShelfLifeViewModel(db.Factory) { SearchText = "HM-UN" };

        await vm.SearchCommand.ExecuteAsync(null);

        var satir = Assert.Single(vm.ShelfLifeItems);
        // The row carries the seeded product name, category, warehouse name and unit code, not
        // just ids.
        Assert.Equal(("Un", "Tatlı", "Ana Depo", "KG"), (satir.ProductName, satir.CategoryName, satir.WarehouseName, satir.UnitCode));
    }

    [Fact]
    public async Task Warehouses_EditingTheMainWarehouse_KeepsItMainWarehouse()
    {
        var (db, _, t) = await KurAsync();
        await using var _db = db;
        var vm = new WarehousesViewModel(db.Factory, null!);
        await vm.LoadDataCommand.ExecuteAsync(null);
        vm.SelectedItem = vm.Items.Single(w => w.Id == t.AnaDepo);
        // The main warehouse is opened for editing and only its name is changed.
        await vm.EditRecordCommand.ExecuteAsync(null);
        vm.EditingEntity.WarehouseName = "Merkez Depo";

        await vm.SaveCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        await using var kontrol = await db.Factory.CreateDbContextAsync();
        var depo = await kontrol.Warehouses.SingleAsync(w => w.Id == t.AnaDepo);
        // The new name is saved and the main-warehouse flag is kept true.
        Assert.Equal(("Merkez Depo", true), (depo.WarehouseName, depo.IsMainWarehouse));
    }

    [Fact]
    public async Task ReturnReceipt_ApprovedAsSaleable_ShowsSaleableOnTheReturnsScreen()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        var svc = sp.GetRequiredService<IReturnReceiptService>();
        // One matched return line: flour in kg, lot IA-1, disposition SALEABLE; the despatch line
        // said 10 and the paired 8 is what the screen later shows as accepted.
        var satir = (new ProductMatchResult { LineNumber = 1, MatchedProductId = t.Un, MatchedUnitId = t.Kg, ReturnLotNumber = "IA-1", ReturnDispositionCode = "SALEABLE",
            SourceLine = new IncomingLineItem { ProductName = "Un", Quantity = 10 } }, 8m);
        // The receipt is built from the despatch data for the seeded partner into the main
        // warehouse, by user 1.
        var fis = await svc.CreateReturnReceiptFromDespatchAsync(t.Tedarikci, t.AnaDepo, "uuid-9", "IRS-9", DateTime.Today, null, null, 1, new() { satir });
        Assert.True(fis.IsSuccess, fis.ErrorMessage);
        // Approval takes the id the creation returned.
        var onay = await svc.ApproveAsync(fis.Data, 1);
        Assert.True(onay.IsSuccess, onay.ErrorMessage);
        var vm = new IadeMalKabuluViewModel(db.Factory, new Kullanici());

        await vm.LoadAsync();

        var row = Assert.Single(vm.Satirlar);
        // The returns screen shows the saleable label and the 8 accepted, not the 10 on the
        // despatch.
        Assert.Equal(("Satışa Uygun", 8m), (row.Durum, row.KabulEdilenMiktar));
    }

    [Fact]
    public async Task ManualStockEntry_OffersEachTypeOnce_AndEveryOfferedTypeMovesTheLot()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        // Options are read from a view model that has not been initialised.
        var tipler = new CreateInventoryTransactionViewModel(db.Factory, sp.GetRequiredService<IInventoryService>(), null!).TransactionTypeOptions;
        // No transaction type may be offered twice.
        Assert.Equal(tipler.Count, tipler.Select(o => o.Value).Distinct().Count());

        // Each type runs on a fresh view model against the same database, so changes to the sugar
        // lot add up from one type to the next; only a change is checked.
        foreach (var tip in tipler.Select(o => o.Value))
        {
            // Kayıttan sonraki listeye dönüş ana pencereyi ister; burada yok, stok yine yazılmış olmalı.
            var vm = new CreateInventoryTransactionViewModel(db.Factory, sp.GetRequiredService<IInventoryService>(), null!);
            await vm.InitializeAsync();
            vm.SelectedTransactionType = tip;
            vm.NextStepCommand.Execute(null);
            vm.SelectedProduct = vm.Products.Single(p => p.Id == t.Seker);
            // Receipt types take a typed lot number; other types use the lot that the product
            // selection loads.
            if (vm.IsReceiptType) vm.LotNumber = "SKR-001";
            else await BekleAsync(() => vm.SelectedLot != null);
            vm.SelectedUnit = vm.Units.Single(u => u.Id == t.Kg);
            vm.Quantity = 1m;
            vm.NextStepCommand.Execute(null);
            vm.NextStepCommand.Execute(null);
            // The quantity is read just before saving, so the assertion sees only this type's
            // effect.
            var once = await LotMiktariAsync(db, t.SekerLot);

            await vm.SaveTransactionCommand.ExecuteAsync(null);

            // The failure message names the type that left stock unchanged.
            Assert.True(once != await LotMiktariAsync(db, t.SekerLot), $"{tip} stoğu değiştirmedi");
        }
    }

    [Fact]
    public async Task ManualStockEntry_ReceiptLotNumberTypedLast_EnablesNext()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        var vm = new CreateInventoryTransactionViewModel(db.Factory, sp.GetRequiredService<IInventoryService>(), null!);
        await vm.InitializeAsync();
        // A receipt with product, unit and quantity set but no lot number yet.
        vm.SelectedTransactionType = InventoryTransactionType.Receipt;
        vm.NextStepCommand.Execute(null);
        vm.SelectedProduct = vm.Products.Single(p => p.Id == t.Seker);
        vm.SelectedUnit = vm.Units.Single(u => u.Id == t.Kg);
        vm.Quantity = 5m;

        // Filling the lot number last must enable Next, so changing the lot number has to re-check
        // whether the step can continue.
        vm.GenerateLotNumberCommand.Execute(null);

        Assert.True(vm.CanGoNext);
    }

    [Fact]
    public async Task ManualStockEntry_IssueFromALotNumberNotInStock_SavesNoMovement()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        var vm = new CreateInventoryTransactionViewModel(db.Factory, sp.GetRequiredService<IInventoryService>(), null!);
        await vm.InitializeAsync();
        vm.SelectedTransactionType = InventoryTransactionType.Issue;
        vm.NextStepCommand.Execute(null);
        vm.SelectedProduct = vm.Products.Single(p => p.Id == t.Seker);
        await BekleAsync(() => vm.SelectedLot != null);
        (vm.SelectedUnit, vm.Quantity, vm.LotNumber) = (vm.Units.Single(u => u.Id == t.Kg), 5m, "SKR-YOK");
        vm.NextStepCommand.Execute(null);
        vm.NextStepCommand.Execute(null);

        await vm.SaveTransactionCommand.ExecuteAsync(null);

        // The error names the missing lot, and no movement with that lot number is stored.
        Assert.Contains("SKR-YOK", vm.ErrorMessage);
        await using var kontrol = await db.Factory.CreateDbContextAsync();
        Assert.False(await kontrol.InventoryTransactions.AnyAsync(m => m.LotNumber == "SKR-YOK"));
    }

    /// <summary>
    /// Both issue and quarantine take stock out of a lot, so both must refuse more than the lot
    /// holds.
    /// </summary>
    [Theory]
    [InlineData(InventoryTransactionType.Issue)]
    [InlineData(InventoryTransactionType.Quarantine)]
    public async Task ManualStockEntry_TakingMoreThanTheLotHas_SavesNothing(InventoryTransactionType tip)
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        var vm = new CreateInventoryTransactionViewModel(db.Factory, sp.GetRequiredService<IInventoryService>(), null!);
        await vm.InitializeAsync();
        vm.SelectedTransactionType = tip;
        vm.NextStepCommand.Execute(null);
        vm.SelectedProduct = vm.Products.Single(p => p.Id == t.Seker);
        await BekleAsync(() => vm.SelectedLot != null);
        (vm.SelectedUnit, vm.Quantity) = (vm.Units.Single(u => u.Id == t.Kg), 60m);
        vm.NextStepCommand.Execute(null);
        vm.NextStepCommand.Execute(null);

        await vm.SaveTransactionCommand.ExecuteAsync(null);

        // The save fails with an insufficient-stock message, the lot stays at 50 and no 60 kg
        // movement is stored.
        Assert.Contains("Yetersiz stok", vm.ErrorMessage);
        Assert.Equal(50m, await LotMiktariAsync(db, t.SekerLot));
        await using var kontrol = await db.Factory.CreateDbContextAsync();
        Assert.False(await kontrol.InventoryTransactions.AnyAsync(m => m.Quantity == 60m));
    }
}
