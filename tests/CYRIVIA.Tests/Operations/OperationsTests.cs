/*
 * Drives the warehouse, production, purchasing and quality services against PostgreSQL through the
 * container that OperationsFixture.KurAsync builds. KurAsync also hands back seeded ids for
 * warehouses, shelves, products, lots, a BOM, the currency and a supplier. Each test calls the
 * services in the order the flow requires (create, confirm, ship, receive; approve, then roll
 * back; count, then apply). It then reads rows back through fresh contexts to check quantities and
 * statuses, including that refused calls left stock unchanged. The assertions fix the starting
 * stock: the Un lot holds 100 and the Seker lot 50, and the Baklava BOM uses 0.4 of Un and 0.2 of
 * Seker per unit produced.
 */
using CYRIVIA.Application.DTOs.Production;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.DTOs.Warehouse;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Application.Interfaces.Purchasing;
using CYRIVIA.Application.Interfaces.Quality;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Quality;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Services.Purchasing;
using CYRIVIA.Infrastructure.Services.Warehouse;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static CYRIVIA.Tests.Operations.OperationsFixture;
using OrderStatus = CYRIVIA.Domain.Enums.OrderStatus;
using PurchaseRequisition = CYRIVIA.Domain.Entities.Purchasing.PurchaseRequisition;

namespace CYRIVIA.Tests.Operations;

/// <summary>
/// Depo, üretim, satın alma ve kalite işleri PostgreSQL üzerinde, App'in kurduğu servislerle.
/// </summary>
public class OperationsTests
{
    /// <summary>
    /// Creates a confirmed purchase order into the main warehouse for 40 kg of t.Un at 12 and 20 kg
    /// of t.Seker at 30. It then creates a PENDING goods receipt accepting both quantities in full,
    /// with supplier lot numbers and expiry dates. The order is saved first so its detail rows have
    /// ids for OrderDetailId. The receipt is left unapproved for callers to approve or roll back.
    /// </summary>
    private static async Task<int> MalKabulAsync(Microsoft.EntityFrameworkCore.IDbContextFactory<Infrastructure.Data.CyriviaDbContext> f, Temel t)
    {
        await using var ctx = await f.CreateDbContextAsync();
        var po = new PurchaseOrder
        {
            OrderNumber = "PO-T1", OrderDate = DateTime.Today, SupplierId = t.Tedarikci, DeliveryWarehouseId = t.AnaDepo,
            RequestedDeliveryDate = DateTime.Today, CurrencyId = t.Para, Status = OrderStatus.CONFIRMED
        };
        po.Details.Add(new PurchaseOrderDetail { LineNumber = 1, ProductId = t.Un, OrderedQuantity = 40m, UnitId = t.Kg, UnitPrice = 12m });
        po.Details.Add(new PurchaseOrderDetail { LineNumber = 2, ProductId = t.Seker, OrderedQuantity = 20m, UnitId = t.Kg, UnitPrice = 30m });
        ctx.Add(po);
        await ctx.SaveChangesAsync();
        var gr = new GoodsReceipt
        {
            ReceiptNumber = "MK-T1", ReceiptDate = DateTime.Today, PurchaseOrderId = po.Id, SupplierId = t.Tedarikci,
            WarehouseId = t.AnaDepo, ReceivedBy = 1, Status = "PENDING"
        };
        // Sorted by LineNumber, so index 0 is the Un line and index 1 the Seker line, matching the
        // receipt lines below.
        var satirlar = po.Details.OrderBy(d => d.LineNumber).ToList();
        gr.Details.Add(new GoodsReceiptDetail { LineNumber = 1, OrderDetailId = satirlar[0].Id, ProductId = t.Un, ReceivedQuantity = 40m, AcceptedQuantity = 40m, UnitId = t.Kg, SupplierLotNumber = "D-UN-7", ExpiryDate = DateTime.Today.AddDays(300) });
        gr.Details.Add(new GoodsReceiptDetail { LineNumber = 2, OrderDetailId = satirlar[1].Id, ProductId = t.Seker, ReceivedQuantity = 20m, AcceptedQuantity = 20m, UnitId = t.Kg, SupplierLotNumber = "D-SK-3", ExpiryDate = DateTime.Today.AddDays(300) });
        ctx.Add(gr);
        await ctx.SaveChangesAsync();
        return gr.Id;
    }

    [Fact]
    public async Task EveryOperationsServiceAppUses_ResolvesFromTheContainer()
    {
        // KurAsync returns the database, the container and the seeded ids; the database is
        // disposed through _db when the test ends.
        var (db, sp, _) = await KurAsync();
        await using var _db = db;
        Type[] servisler =
        [
            typeof(IProductionStockService), typeof(IPackagingStockService), typeof(IBOMService), typeof(IProductLineageService),
            typeof(IProductionOrderService), typeof(IMRPService), typeof(IPackagingOrderService), typeof(IPlanReleaseService),
            typeof(IProductionCompletionService), typeof(IRoutingService), typeof(IWorkCenterService), typeof(IOEEService),
            typeof(IInventoryService), typeof(IWarehouseReceivingService), typeof(IStockTransferService), typeof(IStockCountService),
            typeof(ILocationTransferService), typeof(IWarehouseZoneResolver), typeof(IReturnReceiptService),
            typeof(IGoodsReceiptApprovalService), typeof(IGoodsReceiptRollbackService), typeof(IGoodsReceiptPutawayService),
            typeof(IRequisitionApprovalService), typeof(IRequisitionOrderConversionService), typeof(IQuoteRequestLinkService),
            typeof(IQuotationRevisionService), typeof(IPurchaseHistoryLookupService), typeof(IProductLinkMetadataService),
            typeof(IQualityGateService), typeof(IQualityPhotoService)
        ];
        // GetRequiredService throws for a missing registration, so the loop fails on the first
        // service the container cannot build.
        foreach (var servis in servisler)
            Assert.NotNull(sp.GetRequiredService(servis));
    }

    [Fact]
    public async Task GoodsReceipt_Approve_PutsLotsInQuarantineWithInspections_AndRollbackUndoesIt()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        var grId = await MalKabulAsync(db.Factory, t);

        // Approves the receipt as user 1. The result carries the new receipt status and the number
        // of lines that received lots.
        var onay = await sp.GetRequiredService<IGoodsReceiptApprovalService>().ApproveAsync(grId, 1);

        Assert.True(onay.IsSuccess, onay.ErrorMessage);
        // Approval moves the receipt to WAITING_QC instead of completing it, and both lines get
        // lots.
        Assert.Equal("WAITING_QC", onay.Data!.ReceiptStatus);
        Assert.Equal(2, onay.Data.LottedLineCount);
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var lotlar = await ctx.InventoryLots.Where(l => l.SourceType == "GoodsReceipt" && l.SourceReferenceId == grId).ToListAsync();
            // One lot per receipt line, holding 40 and 20, both traced back by SourceType and
            // SourceReferenceId.
            Assert.Equal(new[] { 20m, 40m }, lotlar.Select(l => l.Quantity).OrderBy(q => q));
            Assert.All(lotlar, l => Assert.Equal(QualityStatus.Pending, l.QualityStatus));
            // New lots are pending quality and sit on the fixture's quarantine shelf, each with
            // its own inspection order.
            Assert.All(lotlar, l => Assert.Equal(t.KarantinaRaf, l.LocationId));
            Assert.Equal(2, await ctx.Set<InspectionOrder>().CountAsync(i => i.GoodsReceiptId == grId));
            Assert.Equal(40m, (await ctx.PurchaseOrderDetails.SingleAsync(d => d.ProductId == t.Un)).ReceivedQuantity);
        }

        // Rollback as user 1 must undo everything approval did.
        var geri = await sp.GetRequiredService<IGoodsReceiptRollbackService>().RollbackAsync(grId, 1);

        Assert.True(geri.IsSuccess, geri.ErrorMessage);
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // The receipt, its lots and the inspection orders are deleted, and the order line's
            // ReceivedQuantity drops from 40 back to 0.
            Assert.False(await ctx.GoodsReceipts.AnyAsync(r => r.Id == grId));
            Assert.False(await ctx.InventoryLots.AnyAsync(l => l.SourceType == "GoodsReceipt"));
            Assert.False(await ctx.Set<InspectionOrder>().AnyAsync());
            Assert.Equal(0m, (await ctx.PurchaseOrderDetails.SingleAsync(d => d.ProductId == t.Un)).ReceivedQuantity);
        }
    }

    [Fact]
    public async Task GoodsReceipt_RollbackIsRefused_OnceALotIsUsed_AndApprovalOnlyOnce()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        var grId = await MalKabulAsync(db.Factory, t);
        var onay = sp.GetRequiredService<IGoodsReceiptApprovalService>();
        // A second approval of the same receipt is refused.
        Assert.True((await onay.ApproveAsync(grId, 1)).IsSuccess);
        Assert.False((await onay.ApproveAsync(grId, 1)).IsSuccess);
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var lot = await ctx.InventoryLots.FirstAsync(l => l.SourceType == "GoodsReceipt" && l.ProductId == t.Un);
            // Using 5 kg of the Un lot makes it differ from what the receipt brought in, which is
            // what the rollback below runs into.
            lot.Quantity -= 5m;
            lot.AvailableQuantity -= 5m;
            await ctx.SaveChangesAsync();
        }

        // The rollback is refused once a lot has been used, and the receipt row is still there
        // afterwards.
        var geri = await sp.GetRequiredService<IGoodsReceiptRollbackService>().RollbackAsync(grId, 1);

        Assert.False(geri.IsSuccess);
        await using var kontrol = await db.Factory.CreateDbContextAsync();
        Assert.True(await kontrol.GoodsReceipts.AnyAsync(r => r.Id == grId));
    }

    [Fact]
    public async Task StockTransfer_ShipsFromSourceLots_AndReceivesIntoTargetWarehouse()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        var svc = sp.GetRequiredService<IStockTransferService>();
        // Both lines name a specific source lot: 30 kg from the Un lot and 10 kg from the Seker
        // lot, moved from the main warehouse to Depo2.
        var yeni = await svc.CreateAsync(new CreateStockTransferDto
        {
            TransferDate = DateTime.Today, FromWarehouseId = t.AnaDepo, ToWarehouseId = t.Depo2,
            Details = new()
            {
                new CreateTransferDetailDto { ProductId = t.Un, InventoryLotId = t.UnLot, RequestedQuantity = 30m, UnitId = t.Kg },
                new CreateTransferDetailDto { ProductId = t.Seker, InventoryLotId = t.SekerLot, RequestedQuantity = 10m, UnitId = t.Kg },
            }
        });
        Assert.True(yeni.IsSuccess, yeni.ErrorMessage);
        var id = yeni.Data!.Id;
        // The flow here is create, confirm, ship, receive; confirmation is by user 1.
        Assert.True((await svc.ConfirmAsync(id, 1)).IsSuccess);

        var detaylar = await DetaylarAsync(db, id);
        // Detail ids are read back from the database, and each line ships and is received in full
        // at its requested quantity.
        var sevk = await svc.ShipAsync(id, new ShipTransferDto { Details = detaylar.Select(d => new ShipDetailDto { DetailId = d.Id, ShippedQuantity = d.RequestedQuantity }).ToList() });
        // Receipt puts the goods on the Depo2 shelf given by ToLocationId.
        var kabul = await svc.ReceiveAsync(id, new ReceiveTransferDto { ToLocationId = t.Depo2Raf, Details = detaylar.Select(d => new ReceiveDetailDto { DetailId = d.Id, ReceivedQuantity = d.RequestedQuantity }).ToList() });

        Assert.True(sevk.IsSuccess, sevk.ErrorMessage);
        Assert.True(kabul.IsSuccess, kabul.ErrorMessage);
        await using var ctx = await db.Factory.CreateDbContextAsync();
        // Source lots drop by the shipped amounts: 100 − 30 = 70 and 50 − 10 = 40.
        Assert.Equal(70m, (await ctx.InventoryLots.FindAsync(t.UnLot))!.Quantity);
        Assert.Equal(40m, (await ctx.InventoryLots.FindAsync(t.SekerLot))!.Quantity);
        var hedef = await ctx.InventoryLots.Where(l => l.WarehouseId == t.Depo2).ToListAsync();
        Assert.Equal(30m, hedef.Single(l => l.ProductId == t.Un).Quantity);
        // The Un lot in Depo2 holds 30 kg and keeps the source lot number, and the transfer ends
        // in Received.
        Assert.Equal("UN-001", hedef.Single(l => l.ProductId == t.Un).LotNumber);
        Assert.Equal(TransferStatus.Received, (await ctx.StockTransfers.FindAsync(id))!.Status);
    }

    [Fact]
    public async Task StockTransfer_RefusesToShipMoreThanInStock_AndLeavesStockUntouched()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        var svc = sp.GetRequiredService<IStockTransferService>();
        // No source lot is named, and 150 kg is requested while the Un lot holds 100. Creation and
        // confirmation still go through.
        var yeni = await svc.CreateAsync(new CreateStockTransferDto
        {
            TransferDate = DateTime.Today, FromWarehouseId = t.AnaDepo, ToWarehouseId = t.Depo2,
            Details = new() { new CreateTransferDetailDto { ProductId = t.Un, RequestedQuantity = 150m, UnitId = t.Kg } }
        });
        var id = yeni.Data!.Id;
        Assert.True((await svc.ConfirmAsync(id, 1)).IsSuccess);
        var d = (await DetaylarAsync(db, id)).Single();

        // Shipping 150 against 100 in stock is refused.
        var sevk = await svc.ShipAsync(id, new ShipTransferDto { Details = new() { new ShipDetailDto { DetailId = d.Id, ShippedQuantity = 150m } } });
        // A transfer whose source and target are the same warehouse is refused at creation.
        var ayniDepo = await svc.CreateAsync(new CreateStockTransferDto { TransferDate = DateTime.Today, FromWarehouseId = t.AnaDepo, ToWarehouseId = t.AnaDepo });

        Assert.False(sevk.IsSuccess);
        Assert.False(ayniDepo.IsSuccess);
        await using var ctx = await db.Factory.CreateDbContextAsync();
        // After the refused shipment the lot still holds 100, and the transfer never reached
        // Shipped.
        Assert.Equal(100m, (await ctx.InventoryLots.FindAsync(t.UnLot))!.Quantity);
        Assert.NotEqual(TransferStatus.Shipped, (await ctx.StockTransfers.FindAsync(id))!.Status);
    }

    /// <summary>
    /// Reads a transfer's detail rows through a fresh context, ordered by LineNumber so they line
    /// up with the creation order.
    /// </summary>
    private static async Task<List<StockTransferDetail>> DetaylarAsync(Tests.Support.TestDatabase db, int transferId)
    {
        await using var ctx = await db.Factory.CreateDbContextAsync();
        return await ctx.Set<StockTransferDetail>().Where(d => d.StockTransferId == transferId).OrderBy(d => d.LineNumber).ToListAsync();
    }

    [Fact]
    public async Task StockCount_PostsCountedDifferenceToLots_AndCancelledCountTakesNoEntries()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        var svc = sp.GetRequiredService<IStockCountService>();
        // Opens a count for the main warehouse; Data identifies the count in the calls below.
        var sayim = await svc.CreateCountAsync(t.AnaDepo, "Ay sonu");
        Assert.True(sayim.IsSuccess, sayim.ErrorMessage);

        // Set replaces the counted quantity: the Un lot is counted at 95 against 100 on hand.
        Assert.True((await svc.SetCountedQuantityAsync(sayim.Data, null, t.Un, "UN-001", 95m)).IsSuccess);
        Assert.True((await svc.AddCountedQuantityAsync(sayim.Data, null, t.Seker, "SKR-001", 50m)).IsSuccess);
        // Add accumulates on the same lot: 50 + 2 = 52 for Seker, which has 50 on hand.
        Assert.True((await svc.AddCountedQuantityAsync(sayim.Data, null, t.Seker, "SKR-001", 2m)).IsSuccess);
        var esitle = await svc.ApplyStockCountAdjustmentAsync(sayim.Data, 1);

        Assert.True(esitle.IsSuccess, esitle.ErrorMessage);
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // Applying the count posts the differences, −5 and +2, so the lots end at the counted
            // 95 and 52.
            Assert.Equal(95m, (await ctx.InventoryLots.FindAsync(t.UnLot))!.Quantity);
            Assert.Equal(52m, (await ctx.InventoryLots.FindAsync(t.SekerLot))!.Quantity);
        }

        // Aynı lot iki rafta sayılır (anlık görüntüsüz spot sayım): toplam 95, lot 95 kalır.
        var spot = await svc.CreateCountAsync(t.AnaDepo, "Raf", StockCountType.Spot);
        // Each Set is keyed by location as well, so the second shelf's 35 is added to the first
        // shelf's 60 instead of overwriting it.
        Assert.True((await svc.SetCountedQuantityAsync(spot.Data, null, t.Un, "UN-001", 60m, locationId: t.AnaRaf)).IsSuccess);
        Assert.True((await svc.SetCountedQuantityAsync(spot.Data, null, t.Un, "UN-001", 35m, locationId: t.KarantinaRaf)).IsSuccess);
        Assert.True((await svc.ApplyStockCountAdjustmentAsync(spot.Data, 1)).IsSuccess);
        await using (var ctx = await db.Factory.CreateDbContextAsync())
            Assert.Equal(95m, (await ctx.InventoryLots.FindAsync(t.UnLot))!.Quantity);

        // A count cancelled by user 1 accepts no further entries.
        var iptal = await svc.CreateCountAsync(t.Depo2, "İptal");
        Assert.True((await svc.CancelCountAsync(iptal.Data, 1)).IsSuccess);
        Assert.False((await svc.SetCountedQuantityAsync(iptal.Data, null, t.Un, "UN-001", 1m)).IsSuccess);
        // A negative counted quantity is refused as well.
        Assert.False((await svc.SetCountedQuantityAsync(sayim.Data, null, t.Un, "UN-001", -1m)).IsSuccess);
    }

    [Fact]
    public async Task ProductionOrder_CompletesFromBom_ConsumingMaterialsAndMakingAProductLot()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        // UretimEmriAsync from the fixture opens a production order for quantity 20 and returns
        // its id.
        var emirId = await UretimEmriAsync(sp, t, 20m);

        // Completes the full 20 onto the main warehouse's shelf. The one call consumes materials
        // from stock and creates a product lot.
        var sonuc = await sp.GetRequiredService<IProductionCompletionService>().CompleteOrderAsync(emirId, 20m, t.AnaDepo, t.AnaRaf);

        Assert.True(sonuc.IsSuccess, sonuc.ErrorMessage);
        Assert.Equal(2, sonuc.Data!.ConsumptionCount);
        await using var ctx = await db.Factory.CreateDbContextAsync();
        // Consumption follows the BOM per produced quantity: 20 takes 8 from the Un lot (100 → 92)
        // and 4 from the Seker lot (50 → 46), that is 0.4 and 0.2 per unit.
        Assert.Equal(92m, (await ctx.InventoryLots.FindAsync(t.UnLot))!.AvailableQuantity);
        Assert.Equal(46m, (await ctx.InventoryLots.FindAsync(t.SekerLot))!.AvailableQuantity);
        var mamul = await ctx.InventoryLots.SingleAsync(l => l.ProductId == t.Baklava);
        Assert.Equal(20m, mamul.Quantity);
        // The result's CreatedLotId is the lot holding the 20 produced, and the order is
        // Completed.
        Assert.Equal(sonuc.Data.CreatedLotId, mamul.Id);
        Assert.Equal(ProductionStatus.Completed, (await ctx.ProductionOrders.FindAsync(emirId))!.Status);
    }

    [Fact]
    public async Task ProductionOrder_CompletionFails_WhenMaterialsAreShort_AndOrderStaysOpen()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        // An order for 500 would need 500 × 0.4 = 200 of Un against 100 in stock.
        var emirId = await UretimEmriAsync(sp, t, 500m);
        var tamamla = sp.GetRequiredService<IProductionCompletionService>();

        // Completion fails on the shortfall, and a zero quantity is refused too.
        var eksik = await tamamla.CompleteOrderAsync(emirId, 500m, t.AnaDepo, t.AnaRaf);
        var sifir = await tamamla.CompleteOrderAsync(emirId, 0m, t.AnaDepo, t.AnaRaf);

        Assert.False(eksik.IsSuccess);
        Assert.False(sifir.IsSuccess);
        await using var ctx = await db.Factory.CreateDbContextAsync();
        // The failed attempts leave no trace: the Un lot still has 100 available, no product lot
        // or production batch exists, and the order is not Completed.
        Assert.Equal(100m, (await ctx.InventoryLots.FindAsync(t.UnLot))!.AvailableQuantity);
        Assert.False(await ctx.InventoryLots.AnyAsync(l => l.ProductId == t.Baklava));
        Assert.False(await ctx.ProductionBatches.AnyAsync());
        Assert.NotEqual(ProductionStatus.Completed, (await ctx.ProductionOrders.FindAsync(emirId))!.Status);
    }

    [Fact]
    public async Task Mrp_ShowsShortfallOfRawMaterial_ForALargeBatch()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;

        // Requirement for a batch of 300 of the Baklava BOM.
        var ihtiyac = await sp.GetRequiredService<IMRPService>().CalculateMaterialRequirementsAsync(t.BaklavaBom, 300m);

        Assert.True(ihtiyac.IsSuccess, ihtiyac.ErrorMessage);
        var un = ihtiyac.Data!.Single(r => r.MaterialId == t.Un);
        var seker = ihtiyac.Data.Single(r => r.MaterialId == t.Seker);
        // Gross for Un is 300 × 0.4 = 120; net subtracts the 100 in stock, giving 20.
        Assert.Equal(120m, un.GrossRequirement);
        Assert.Equal(20m, un.NetRequirement);
        // Seker's net of 10 is its gross of 300 × 0.2 = 60 minus the 50 in stock. Un is marked as
        // purchased.
        Assert.Equal(10m, seker.NetRequirement);
        Assert.True(un.IsPurchased);
        // An unknown BOM id gives a failed result.
        Assert.False((await sp.GetRequiredService<IMRPService>().CalculateMaterialRequirementsAsync(-1, 1m)).IsSuccess);
    }

    [Fact]
    public async Task MrpRun_SharedComponent_NetsStockOnceAgainstTheSummedDemand()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var baklava = (await ctx.Products.FindAsync(t.Baklava))!;
            var kadayif = new Domain.Entities.MDM.Product { ProductCode = "MM-KDY", ProductName = "Kadayıf", ProductType = "Mamul", CategoryId = baklava.CategoryId, BrandId = baklava.BrandId, BaseUnitId = t.Kg, CurrencyId = t.Para };
            var ulke = new Domain.Entities.MDM.Country { CountryCode = "TR", CountryName = "Türkiye" };
            var musteri = new Domain.Entities.MDM.BusinessPartner { PartnerCode = "120.01", CompanyName = "C1", PartnerType = BusinessPartnerType.Customer, CurrencyId = t.Para };
            ctx.AddRange(kadayif, ulke, musteri);
            await ctx.SaveChangesAsync();
            // A second finished product that shares Un: its BOM uses 4 of Un per batch of 10, so
            // 200 of it needs 80.
            var bom = new BillOfMaterials { BOMCode = "R-KDY", BOMVersion = "1", BOMType = "Production", ProductId = kadayif.Id, BatchSize = 10m, BatchSizeUnitId = t.Kg, ValidFrom = DateTime.Today.AddDays(-30), IsActive = true };
            bom.Details.Add(new BOMDetail { ItemSequence = 1, ComponentProductId = t.Un, Quantity = 4m, UnitId = t.Kg });
            // This address row serves as the sales order's shipping address, linked to the
            // customer by EntityType and EntityId.
            var adres = new Domain.Entities.MDM.Address { EntityType = "BusinessPartner", EntityId = musteri.Id, CountryId = ulke.Id, IsShippingAddress = true, AddressLine1 = "Merkez 1" };
            ctx.AddRange(bom, adres);
            await ctx.SaveChangesAsync();
            // A confirmed sales order asking 200 of each finished product is the demand that
            // RunMRPAsync nets here.
            var siparis = new Domain.Entities.Sales.SalesOrder { OrderNumber = "SO-1", OrderDate = DateTime.Today, CustomerId = musteri.Id, ShippingAddressId = adres.Id, CurrencyId = t.Para, RequestedDeliveryDate = DateTime.Today, Status = OrderStatus.Confirmed };
            siparis.Details.Add(new Domain.Entities.Sales.SalesOrderDetail { LineNumber = 1, ProductId = t.Baklava, UnitId = t.Kg, OrderedQuantity = 200m });
            siparis.Details.Add(new Domain.Entities.Sales.SalesOrderDetail { LineNumber = 2, ProductId = kadayif.Id, UnitId = t.Kg, OrderedQuantity = 200m });
            ctx.Add(siparis);
            await ctx.SaveChangesAsync();
        }

        // Runs with default parameters; MaterialRequirements must hold a single Un row that sums
        // both products' demand.
        var mrp = await sp.GetRequiredService<IMRPService>().RunMRPAsync(new MRPParameters());

        Assert.True(mrp.IsSuccess, mrp.ErrorMessage);
        // İki mamul 200'er kg: un 80 + 80 = 160 kg, stok 100 kg bir kez düşülür → 60 kg eksik.
        var un = mrp.Data!.MaterialRequirements.Single(r => r.MaterialId == t.Un);
        Assert.Equal((160m, 60m), (un.GrossRequirement, un.NetRequirement));
    }

    [Fact]
    public async Task PackagingOrder_OpensFromPackagingBom_AndMovesThroughReleaseStartCancel()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        int bomId, hatId, merkezId;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // A production line in the main warehouse and a work center on it, for the packaging
            // order to be assigned to.
            var hat = new ProductionLine { LineCode = "PKT-H1", LineName = "Paketleme Hattı 1", WarehouseId = t.AnaDepo };
            ctx.Add(hat);
            await ctx.SaveChangesAsync();
            var merkez = new WorkCenter { Code = "IM-PKT", Name = "Paketleme", ProductionLineId = hat.Id };
            ctx.Add(merkez);
            var kutu = new Domain.Entities.MDM.Product { ProductCode = "MM-BKL-1", ProductName = "Baklava 1 kg Kutu", ProductType = "Mamul", CategoryId = (await ctx.Products.FindAsync(t.Baklava))!.CategoryId, BrandId = (await ctx.Products.FindAsync(t.Baklava))!.BrandId, BaseUnitId = t.Kg, CurrencyId = t.Para };
            ctx.Add(kutu);
            await ctx.SaveChangesAsync();
            // Packaging BOM for the box product: a batch of 10 consumes 10 of t.Baklava and yields
            // 10 boxes as its primary output at 100 percent yield.
            var bom = new BillOfMaterials { BOMCode = "P-BKL", BOMVersion = "1", BOMType = "Packaging", ProductId = kutu.Id, BatchSize = 10m, BatchSizeUnitId = t.Kg, ValidFrom = DateTime.Today.AddDays(-1), IsActive = true };
            bom.Details.Add(new BOMDetail { ItemSequence = 1, ComponentProductId = t.Baklava, Quantity = 10m, UnitId = t.Kg });
            bom.Outputs.Add(new BOMOutput { ProductId = kutu.Id, OutputQuantity = 10m, UnitId = t.Kg, IsPrimaryOutput = true, YieldPercentage = 100m });
            ctx.Add(bom);
            await ctx.SaveChangesAsync();
            bomId = bom.Id;
            hatId = hat.Id;
            merkezId = merkez.Id;
        }
        var svc = sp.GetRequiredService<IPackagingOrderService>();

        // Creates the order from the BOM with a source quantity of 20, with the work center and
        // line given up front.
        var emir = await svc.CreateFromBomAsync(new CreatePackagingOrderFromBomDto
        {
            BOMId = bomId, SourceQuantity = 20m, SourceWarehouseId = t.AnaDepo, WorkCenterId = merkezId, ProductionLineId = hatId
        });

        Assert.True(emir.IsSuccess, emir.ErrorMessage);
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // Read with its lines: the source is the BOM's component, planned at 20, and the
            // number carries the PKT- prefix.
            var order = await ctx.PackagingOrders.Include(o => o.Lines).SingleAsync(o => o.Id == emir.Data);
            Assert.Equal(t.Baklava, order.SourceProductId);
            Assert.Equal(20m, order.PlannedSourceQuantity);
            Assert.StartsWith("PKT-", order.OrderNumber);
            Assert.NotEmpty(order.Lines);
        }
        // Release, then start, succeed; once the order has started, releasing it again is refused.
        Assert.True((await svc.ReleaseAsync(emir.Data)).IsSuccess);
        Assert.True((await svc.StartAsync(emir.Data)).IsSuccess);
        Assert.False((await svc.ReleaseAsync(emir.Data)).IsSuccess);
        // Teslime tamamlama: çıktı lotları hedef deponun rafına yazılır.
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // Actual quantities are written straight onto the order lines, equal to planned, so
            // the handoff completion below has output to post.
            foreach (var l in await ctx.PackagingOrderLines.Where(l => l.PackagingOrderId == emir.Data).ToListAsync()) l.ActualQuantity = l.PlannedQuantity;
            await ctx.SaveChangesAsync();
        }
        // Completes to handoff from the main warehouse to Depo2 as user 1.
        var teslim = await sp.GetRequiredService<IPackagingStockService>().CompletePackagingToHandoffAsync(emir.Data, t.AnaDepo, t.Depo2, 1);
        Assert.True(teslim.IsSuccess, teslim.ErrorMessage);
        // Exactly one output lot exists, in Depo2 on its shelf.
        await using (var ctx = await db.Factory.CreateDbContextAsync())
            Assert.Equal(new[] { (t.Depo2, (int?)t.Depo2Raf) },
                (await ctx.InventoryLots.Where(l => l.SourceType == "PackagingOrder").ToListAsync()).Select(l => (l.WarehouseId, l.LocationId)));
        // Cancellation with a reason still succeeds after the handoff.
        Assert.True((await svc.CancelAsync(emir.Data, "test")).IsSuccess);
        // Creating from the production BOM with no quantity or warehouse is refused.
        Assert.False((await svc.CreateFromBomAsync(new CreatePackagingOrderFromBomDto { BOMId = t.BaklavaBom })).IsSuccess);

        // İş merkezi ve hat atanmamış emir serbest bırakılamaz.
        var atamasiz = await svc.CreateFromBomAsync(new CreatePackagingOrderFromBomDto { BOMId = bomId, SourceQuantity = 10m, SourceWarehouseId = t.AnaDepo });
        // Without a work center and line the order is still created; only its release is refused
        // below.
        Assert.True(atamasiz.IsSuccess, atamasiz.ErrorMessage);
        var red = await svc.ReleaseAsync(atamasiz.Data);
        Assert.False(red.IsSuccess);
        Assert.Contains("İş Merkezi", red.ErrorMessage);
    }

    [Fact]
    public async Task PackagingOrder_SourceIsConsumedOnce_ASecondCallIsRefused()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        int emirId;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // An in-progress packaging order for 10 of Un, taken straight from the main warehouse
            // and created without a BOM.
            var emir = new PackagingOrder
            {
                OrderNumber = "PKT-T1", SourceProductId = t.Un, PlannedSourceQuantity = 10m, SourceUnitId = t.Kg,
                SourceWarehouseId = t.AnaDepo, Status = PackagingOrderStatus.InProgress
            };
            ctx.Add(emir);
            await ctx.SaveChangesAsync();
            emirId = emir.Id;
        }
        var stok = sp.GetRequiredService<IPackagingStockService>();

        // The same consumption is requested twice in a row.
        var ilk = await stok.ConsumeSourceMaterialAsync(emirId, t.AnaDepo);
        var ikinci = await stok.ConsumeSourceMaterialAsync(emirId, t.AnaDepo);

        Assert.True(ilk.IsSuccess, ilk.ErrorMessage);
        Assert.False(ikinci.IsSuccess);
        await using var kontrol = await db.Factory.CreateDbContextAsync();
        // Only the first consumption is booked: the Un lot's 100 available drops once, to 90.
        Assert.Equal(90m, (await kontrol.InventoryLots.SingleAsync(l => l.Id == t.UnLot)).AvailableQuantity);
    }

    [Fact]
    public async Task Requisition_IsApprovedAndConvertedIntoAPurchaseOrder_ButNotByItsOwnRequester()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        // TalepAsync from the fixture inserts a requisition in Draft and returns its id.
        var talepId = await TalepAsync(db, t, RequisitionStatus.Draft);
        var onay = sp.GetRequiredService<IRequisitionApprovalService>();

        // Submitted by user 5. The same user's approval is refused, and conversion is refused
        // while the requisition is unapproved.
        Assert.True((await onay.SubmitAsync(talepId, 5)).IsSuccess);
        Assert.False((await onay.ApproveAsync(talepId, 5)).IsSuccess);
        Assert.False((await sp.GetRequiredService<IRequisitionOrderConversionService>().ConvertAsync(talepId)).Basarili);
        // Approval by a different user, 7, goes through.
        Assert.True((await onay.ApproveAsync(talepId, 7)).IsSuccess);
        // Conversion creates one purchase order for the fixture supplier, with line totals of 450,
        // and marks the requisition Converted.
        var donusum = await sp.GetRequiredService<IRequisitionOrderConversionService>().ConvertAsync(talepId);

        Assert.True(donusum.Basarili, donusum.Mesaj);
        Assert.Equal(1, donusum.OlusanSiparisSayisi);
        await using var kontrol = await db.Factory.CreateDbContextAsync();
        var po = await kontrol.PurchaseOrders.Include(p => p.Details).SingleAsync(p => p.Id == donusum.IlkSiparisId);
        Assert.Equal(t.Tedarikci, po.SupplierId);
        Assert.Equal(450m, po.Details.Sum(d => d.LineTotal));
        Assert.Equal(RequisitionStatus.Converted, (await kontrol.PurchaseRequisitions.FindAsync(talepId))!.Status);
    }

    [Fact]
    public async Task Lineage_TracesComponentsUpstream_AndPackagedProductDownstream()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var baklava = (await ctx.Products.FindAsync(t.Baklava))!;
            var kutu = new Domain.Entities.MDM.Product { ProductCode = "MM-BKL-1", ProductName = "Baklava Kutu", ProductType = "Mamul", CategoryId = baklava.CategoryId, BrandId = baklava.BrandId, BaseUnitId = t.Kg, CurrencyId = t.Para };
            ctx.Add(kutu);
            await ctx.SaveChangesAsync();
            // Packaging BOM that consumes Baklava to make the box, which places the box one level
            // downstream of Baklava.
            var bom = new BillOfMaterials { BOMCode = "P-BKL", BOMVersion = "1", BOMType = "Packaging", ProductId = kutu.Id, BatchSize = 1m, BatchSizeUnitId = t.Kg, ValidFrom = DateTime.Today.AddDays(-1), IsActive = true };
            bom.Details.Add(new BOMDetail { ItemSequence = 1, ComponentProductId = t.Baklava, Quantity = 1m, UnitId = t.Kg });
            ctx.Add(bom);
            await ctx.SaveChangesAsync();
        }

        // Lineage is requested by the Baklava BOM's id and centres on that BOM's product; the
        // second call caps the graph at 2 nodes.
        var soy = await sp.GetRequiredService<IProductLineageService>().GetLineageAsync(t.BaklavaBom);
        var dar = await sp.GetRequiredService<IProductLineageService>().GetLineageAsync(t.BaklavaBom, new LineageOptions(MaxNodes: 2));

        Assert.True(soy.IsSuccess, soy.ErrorMessage);
        Assert.Equal(t.Baklava, soy.Data!.CenterProductId);
        // Level −1 holds the BOM's components, Un and Seker, compared as sorted ids; level 1 holds
        // the box.
        Assert.Equal(new[] { t.Seker, t.Un }.OrderBy(x => x), soy.Data.NodesByLevel[-1].Select(n => n.ProductId).OrderBy(x => x));
        Assert.Equal("MM-BKL-1", soy.Data.NodesByLevel[1].Single().ProductCode);
        Assert.True(soy.Data.NodesByLevel[-1].All(n => n.Direction == LineageDirection.Upstream && n.Badges.IsRawMaterial));
        Assert.False(soy.Data.WasTruncated);
        // With MaxNodes 2 the result is cut to 2 nodes and sets WasTruncated; the uncapped call
        // does not.
        Assert.True(dar.Data!.WasTruncated);
        Assert.Equal(2, dar.Data.Nodes.Count);
    }

    [Fact]
    public async Task QualityGate_HoldsALotInQuarantine_ThenRejectsOrReleasesIt()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        var kapi = sp.GetRequiredService<IQualityGateService>();

        // Quarantine and rejection each take a reason and a user id.
        Assert.True((await kapi.QuarantineInventoryAsync(t.UnLot, "Nem şüphesi", 1)).IsSuccess);
        Assert.True((await kapi.RejectInventoryAsync(t.SekerLot, "Yabancı madde", 1)).IsSuccess);
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            Assert.Equal(QualityStatus.Quarantine, (await ctx.InventoryLots.FindAsync(t.UnLot))!.QualityStatus);
            Assert.Equal(QualityStatus.Rejected, (await ctx.InventoryLots.FindAsync(t.SekerLot))!.QualityStatus);
        }
        // Approval moves the quarantined Un lot to Approved.
        Assert.True((await kapi.ApproveInventoryAsync(t.UnLot, 1)).IsSuccess);
        // An unknown lot id gives a failed result.
        Assert.False((await kapi.QuarantineInventoryAsync(-1, "yok", 1)).IsSuccess);
        await using var kontrol = await db.Factory.CreateDbContextAsync();
        Assert.Equal(QualityStatus.Approved, (await kontrol.InventoryLots.FindAsync(t.UnLot))!.QualityStatus);
    }
}
