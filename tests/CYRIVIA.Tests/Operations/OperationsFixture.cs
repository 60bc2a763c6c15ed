/*
 * Builds the shared setup for the operations tests. KurAsync registers the services through
 * AppKayitlari, creates a fresh test database, seeds it with TemelVeriAsync and returns the
 * database, a scoped service provider and the seeded ids packed in a Temel record. UretimEmriAsync
 * and TalepAsync add a production order or a purchase requisition on top of that seed, so tests
 * can reach those states without repeating the setup. Every seeded id in a test comes from the
 * Temel returned by KurAsync, so each test must call KurAsync before using the other helpers.
 */
using System.Runtime.CompilerServices;
using CYRIVIA.Application.DTOs.Production;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Application.Interfaces.Purchasing;
using CYRIVIA.Application.Interfaces.Quality;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Services.Gartevia;
using CYRIVIA.Infrastructure.Services.Production;
using CYRIVIA.Infrastructure.Services.Purchasing;
using CYRIVIA.Infrastructure.Services.Quality;
using CYRIVIA.Infrastructure.Services.Warehouse;
using CYRIVIA.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using PurchaseRequisition = CYRIVIA.Domain.Entities.Purchasing.PurchaseRequisition;

namespace CYRIVIA.Tests.Operations;

/// <summary>
/// Depo, üretim, satın alma ve kalite servisleri App'in kaydettiği biçimde; testlerin ortak ana verisi.
/// </summary>
internal static class OperationsFixture
{
    // App ile aynı: Npgsql eski zaman damgası davranışı.
    [ModuleInitializer]
    internal static void NpgsqlZamanDavranisi() => AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

    /// <summary>App.xaml.cs'in bu servisler için yaptığı kayıtlar.</summary>
    internal static void AppKayitlari(IServiceCollection services)
    {
        // All registrations are scoped, so services resolved from the one scope KurAsync returns
        // share scoped state within a test, and separate tests never share instances. The
        // resolution test in OperationsTests lists these same interfaces, so adding or removing a
        // registration here means updating that list.
        services.AddScoped<IProductionStockService, ProductionStockService>();
        services.AddScoped<IPackagingStockService, PackagingStockService>();
        services.AddScoped<IBOMService, BOMService>();
        services.AddScoped<IProductLineageService, ProductLineageService>();
        services.AddScoped<IProductionOrderService, ProductionOrderService>();
        services.AddScoped<IMRPService, MRPService>();
        services.AddScoped<IPackagingOrderService, PackagingOrderService>();
        services.AddScoped<IPlanReleaseService, PlanReleaseService>();
        services.AddScoped<IProductionCompletionService, ProductionCompletionService>();
        services.AddScoped<IRoutingService, RoutingService>();
        services.AddScoped<IWorkCenterService, WorkCenterService>();
        services.AddScoped<IOEEService, OEEService>();
        services.AddScoped<IInventoryService, InventoryService>();
        services.AddScoped<IWarehouseReceivingService, WarehouseReceivingService>();
        services.AddScoped<IStockTransferService, StockTransferService>();
        services.AddScoped<IStockCountService, StockCountService>();
        services.AddScoped<ILocationTransferService, LocationTransferService>();
        services.AddScoped<IWarehouseZoneResolver, WarehouseZoneResolver>();
        services.AddScoped<IReturnReceiptService, ReturnReceiptService>();
        services.AddScoped<IGoodsReceiptApprovalService, GoodsReceiptApprovalService>();
        services.AddScoped<IGoodsReceiptRollbackService, GoodsReceiptRollbackService>();
        services.AddScoped<IRequisitionApprovalService, RequisitionApprovalService>();
        services.AddScoped<IRequisitionOrderConversionService, RequisitionOrderConversionService>();
        services.AddScoped<IQuoteRequestLinkService, QuoteRequestLinkService>();
        services.AddScoped<IQuotationRevisionService, QuotationRevisionService>();
        services.AddScoped<IPurchaseHistoryLookupService, PurchaseHistoryLookupService>();
        services.AddScoped<IProductLinkMetadataService, ProductLinkMetadataService>();
        services.AddScoped<IQualityGateService, QualityGateService>();
        services.AddScoped<IQualityPhotoService, QualityPhotoService>();
        // appsettings.json'daki Gartevia adresleri yerine bu makinede kullanılmayan bir adres;
        // testler e-İrsaliye göndermez, servis yalnız kurulur.
        services.Configure<GarteviaSettings>(s => { s.BaseUrl = "http://127.0.0.1:9"; s.DespatchUrl = "http://127.0.0.1:9/despatch"; });
    }

    /// <summary>
    /// Each call builds its own database, so a test can assert exact quantities without counting
    /// rows left by other tests. The caller owns the returned TestDatabase and disposes it; the
    /// tests do this with `await using`.
    /// </summary>
    internal static async Task<(TestDatabase Db, IServiceProvider Services, Temel T)> KurAsync()
    {
        // AppKayitlari is passed as a callback, so TestDatabase decides when the registrations run
        // against its service collection.
        var db = await TestDatabase.CreateAsync(AppKayitlari);
        // Seeding goes through db.Factory rather than the returned scope, so the data is already
        // committed when the first service call runs.
        var t = await TemelVeriAsync(db);
        // The scope's provider is returned, not the root one, because scoped registrations are
        // resolved through a scope.
        return (db, db.Services.CreateScope().ServiceProvider, t);
    }

    /// <summary>
    /// The record is positional, so the argument order in TemelVeriAsync's `new Temel(...)` must
    /// match this parameter list exactly; several fields are ints and a swapped pair would still
    /// compile.
    /// </summary>
    internal sealed record Temel(int Kg, int Para, int Un, int Seker, int Baklava, int AnaDepo, int AnaRaf, int KarantinaRaf,
        int Depo2, int Depo2Raf, int Tedarikci, int Departman, int UnLot, int SekerLot, int BaklavaBom);

    /// <summary>
    /// İki hammadde (un 100 kg, şeker 50 kg, onaylı lotlarla ana depoda), bir mamul (baklava, 10 kg
    /// partide 4 kg un + 2 kg şeker), iki depo, bir tedarikçi ve bir departman.
    /// </summary>
    private static async Task<Temel> TemelVeriAsync(TestDatabase db)
    {
        // One context seeds everything and is disposed when the method returns, so tests never get
        // tracked seed entities back.
        await using var ctx = await db.Factory.CreateDbContextAsync();
        var para = new Currency { CurrencyCode = "TRY", CurrencyName = "Türk Lirası", IsDefault = true };
        var kg = new Unit { UnitCode = "KG", UnitName = "Kilogram" };
        var kategori = new ProductCategory { CategoryCode = "K1", CategoryName = "Tatlı" };
        var marka = new Brand { BrandCode = "M1", BrandName = "Marka" };
        var departman = new Department { DepartmentCode = "URT", DepartmentName = "Üretim" };
        ctx.AddRange(para, kg, kategori, marka, departman);
        // This save comes first because the rows created below need the database-generated Ids of
        // the currency, unit, category and brand.
        await ctx.SaveChangesAsync();

        // The local function reads kategori.Id, marka.Id, kg.Id and para.Id when it is called, so
        // it only works after the save above has filled them in.
        Product Urun(string kod, string ad, string tip) => new()
        {
            ProductCode = kod, ProductName = ad, ProductType = tip, CategoryId = kategori.Id, BrandId = marka.Id,
            BaseUnitId = kg.Id, CurrencyId = para.Id, StandardCost = 10m
        };
        var un = Urun("HM-UN", "Un", "Hammadde");
        var seker = Urun("HM-SKR", "Şeker", "Hammadde");
        var baklava = Urun("MM-BKL", "Baklava", "Mamul");
        // Only D1 is marked as the main warehouse and it is the raw-material store; D2 is the
        // finished-goods target the transfer tests move stock into.
        var anaDepo = new Warehouse { WarehouseCode = "D1", WarehouseName = "Ana Depo", IsMainWarehouse = true, WarehouseType = WarehouseType.RawMaterial, City = "İstanbul" };
        var depo2 = new Warehouse { WarehouseCode = "D2", WarehouseName = "Şube Depo", WarehouseType = WarehouseType.FinishedGoods, City = "Ankara" };
        var tedarikci = new BusinessPartner { PartnerCode = "320.01", CompanyName = "Değirmen A.Ş.", PartnerType = BusinessPartnerType.Supplier, CurrencyId = para.Id };
        ctx.AddRange(un, seker, baklava, anaDepo, depo2, tedarikci);
        await ctx.SaveChangesAsync();

        // Locations need warehouse Ids from the previous save. The QUARANTINE-zone location is the
        // one the goods-receipt test expects incoming lots to land in.
        var anaRaf = new WarehouseLocation { WarehouseId = anaDepo.Id, LocationCode = "A-01", Zone = "STORAGE" };
        var karantina = new WarehouseLocation { WarehouseId = anaDepo.Id, LocationCode = "KAR-01", Zone = "QUARANTINE" };
        var depo2Raf = new WarehouseLocation { WarehouseId = depo2.Id, LocationCode = "B-01", Zone = "STORAGE" };
        ctx.AddRange(anaRaf, karantina, depo2Raf);
        await ctx.SaveChangesAsync();

        // Every seeded lot starts with Quantity equal to AvailableQuantity and is Approved,
        // received five days ago and expiring in 200 days, so consumption, transfer and quality
        // tests start from usable stock at A-01.
        InventoryLot Lot(Product p, string no, decimal miktar) => new()
        {
            WarehouseId = anaDepo.Id, LocationId = anaRaf.Id, ProductId = p.Id, LotNumber = no, Quantity = miktar,
            AvailableQuantity = miktar, UnitId = kg.Id, QualityStatus = QualityStatus.Approved, UnitCost = 10m,
            ReceivedDate = DateTime.Today.AddDays(-5), ExpiryDate = DateTime.Today.AddDays(200), SourceType = "Test"
        };
        // These starting amounts drive the expected figures in the tests, for example 100 kg of un
        // less 8 kg consumed for a 20 kg order leaves 92.
        var unLot = Lot(un, "UN-001", 100m);
        var sekerLot = Lot(seker, "SKR-001", 50m);
        // A 10 kg batch uses 4 kg un and 2 kg seker, so demand scales per 10 kg: 300 kg gives 30
        // batches, which is 120 kg un and 60 kg seker.
        var bom = new BillOfMaterials
        {
            BOMCode = "R-BKL", BOMVersion = "1", BOMType = "Production", ProductId = baklava.Id, BatchSize = 10m,
            BatchSizeUnitId = kg.Id, ExpectedYield = 100m, ValidFrom = DateTime.Today.AddDays(-30), IsActive = true
        };
        bom.Details.Add(new BOMDetail { ItemSequence = 1, ComponentProductId = un.Id, Quantity = 4m, UnitId = kg.Id });
        bom.Details.Add(new BOMDetail { ItemSequence = 2, ComponentProductId = seker.Id, Quantity = 2m, UnitId = kg.Id });
        // The lots and the BOM are saved together in one final save because both need product and
        // location Ids from the earlier saves.
        ctx.AddRange(unLot, sekerLot, bom);
        await ctx.SaveChangesAsync();

        return new Temel(kg.Id, para.Id, un.Id, seker.Id, baklava.Id, anaDepo.Id, anaRaf.Id, karantina.Id, depo2.Id, depo2Raf.Id,
            tedarikci.Id, departman.Id, unLot.Id, sekerLot.Id, bom.Id);
    }

    /// <summary>Baklava için serbest bırakılmış (istenirse başlatılmış) bir üretim emri.</summary>
    internal static async Task<int> UretimEmriAsync(IServiceProvider sp, Temel t, decimal miktar, bool baslat = false)
    {
        // The order is created through the service rather than inserted directly, so it gets
        // whatever defaults and numbering the service applies.
        var emirler = sp.GetRequiredService<IProductionOrderService>();
        var emir = await emirler.CreateOrderAsync(new CreateProductionOrderDto
        {
            ProductId = t.Baklava, BOMId = t.BaklavaBom, PlannedQuantity = miktar, UnitId = t.Kg,
            PlannedStartDate = DateTime.Today, PlannedEndDate = DateTime.Today.AddDays(1)
        });
        // The assert sits inside the helper so a failed setup stops the calling test with the
        // service's error message instead of a later null reference.
        Assert.True(emir.IsSuccess, emir.ErrorMessage);
        // Release always happens and Start is optional, which leaves the order in the released
        // state that CompleteOrderAsync is called against in the tests.
        Assert.True((await emirler.ReleaseOrderAsync(emir.Data!.Id)).IsSuccess);
        if (baslat) Assert.True((await emirler.StartOrderAsync(emir.Data.Id)).IsSuccess);
        return emir.Data.Id;
    }

    /// <summary>Un 25 kg ve şeker 5 kg isteyen, tedarikçisi önerilmiş bir satın alma talebi.</summary>
    internal static async Task<int> TalepAsync(TestDatabase db, Temel t, RequisitionStatus durum)
    {
        // A direct insert is used here instead of the approval service so the requisition can
        // start in any RequisitionStatus the caller chooses.
        await using var ctx = await db.Factory.CreateDbContextAsync();
        // RequestedById is 5, and the approval test relies on this: approving as user 5 is refused
        // and approving as user 7 succeeds.
        var talep = new PurchaseRequisition
        {
            RequisitionNumber = "TAL-0001", RequisitionDate = DateTime.Today, RequestedById = 5, DepartmentId = t.Departman,
            RequiredDate = DateTime.Today.AddDays(7), Status = durum
        };
        ctx.Add(talep);
        // The header is saved first so its generated Id can be set on the detail rows.
        await ctx.SaveChangesAsync();
        // Both lines name the same preferred supplier, so conversion produces one purchase order
        // worth 25×12 + 5×30 = 450.
        ctx.PurchaseRequisitionDetails.AddRange(
            new PurchaseRequisitionDetail { RequisitionId = talep.Id, LineNumber = 1, ProductId = t.Un, RequestedQuantity = 25m, UnitId = t.Kg, EstimatedUnitPrice = 12m, PreferredSupplierId = t.Tedarikci },
            new PurchaseRequisitionDetail { RequisitionId = talep.Id, LineNumber = 2, ProductId = t.Seker, RequestedQuantity = 5m, UnitId = t.Kg, EstimatedUnitPrice = 30m, PreferredSupplierId = t.Tedarikci });
        await ctx.SaveChangesAsync();
        return talep.Id;
    }
}
