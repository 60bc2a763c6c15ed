/*
 * Runs the sales, master-data, code-sequence, barcode, audit and routing services against
 * PostgreSQL, built as the application builds them: the infrastructure registrations plus those
 * added in AppKayitlari. Each test creates its own database, seeds base data with TemelVeriAsync
 * and, where needed, price lists with FiyatListesiAsync. It resolves services through Servis and
 * checks the returned results and amounts. Order DTOs come from SiparisIstegi with one line per
 * tuple. A module initializer turns on Npgsql's legacy timestamp behaviour before any test runs.
 */
using System.Runtime.CompilerServices;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services;
using CYRIVIA.Infrastructure.Services.Core;
using CYRIVIA.Infrastructure.Services.MDM;
using CYRIVIA.Infrastructure.Services.Sales;
using CYRIVIA.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CYRIVIA.Tests.Sales;

/// <summary>
/// Satış, MDM ve kod serisi servislerinin işleri, App'in kurduğu biçimde (AddInfrastructure +
/// App'in kendi kayıtları) PostgreSQL üzerinde.
/// </summary>
public class SalesServicesTests
{
    // App.xaml.cs ile aynı: Npgsql eski zaman damgası davranışı (yerel saatler yazılabilir).
    [ModuleInitializer]
    internal static void NpgsqlZamanDavranisi() => AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

    /// <summary>
    /// Ids of the seeded customer, two products, unit, warehouse, brand and shipping address,
    /// passed to every helper and test.
    /// </summary>
    private sealed record Temel(int MusteriId, int UrunA, int UrunB, int BirimId, int DepoId, int BrandId, int AdresId);

    /// <summary>
    /// Saves in three rounds so that later rows can use generated ids: first currency, unit, tax,
    /// category and brand; then products, customer, warehouse and country; then the address that
    /// refers to the customer.
    /// </summary>
    private static async Task<Temel> TemelVeriAsync(TestDatabase db)
    {
        await using var ctx = await db.Factory.CreateDbContextAsync();
        var para = new Currency { CurrencyCode = "TRY", CurrencyName = "Türk Lirası" };
        var birim = new Unit { UnitCode = "ADT", UnitName = "Adet" };
        // The single 10% tax on both products is where every 10% tax amount in these tests comes
        // from.
        var kdv = new Tax { TaxCode = "KDV10", TaxName = "KDV %10", Rate = 10m };
        var kategori = new ProductCategory { CategoryCode = "K1", CategoryName = "Kuru Gıda" };
        var marka = new Brand { BrandCode = "M1", BrandName = "Marka" };
        ctx.AddRange(para, birim, kdv, kategori, marka);
        await ctx.SaveChangesAsync();

        var urunA = new Product { ProductCode = "U-A", ProductName = "Ürün A", CategoryId = kategori.Id, BrandId = marka.Id, BaseUnitId = birim.Id, TaxId = kdv.Id, CurrencyId = para.Id, ListPrice = 50m };
        var urunB = new Product { ProductCode = "U-B", ProductName = "Ürün B", CategoryId = kategori.Id, BrandId = marka.Id, BaseUnitId = birim.Id, TaxId = kdv.Id, CurrencyId = para.Id, ListPrice = 30m };
        // The customer's code is the one the customer-code test builds on: the next code for "34"
        // becomes 0002.
        var musteri = new BusinessPartner { PartnerCode = "120.34.0001", CompanyName = "Müşteri A.Ş.", CurrencyId = para.Id };
        var depo = new Domain.Entities.MDM.Warehouse { WarehouseCode = "D1", WarehouseName = "Ana Depo" };
        var ulke = new Country { CountryCode = "TR", CountryName = "Türkiye" };
        ctx.AddRange(urunA, urunB, musteri, depo, ulke);
        await ctx.SaveChangesAsync();
        // The default shipping address of the customer; orders and delivery notes are expected to
        // carry its id.
        var adres = new Address
        {
            EntityType = "BusinessPartner", EntityId = musteri.Id, CountryId = ulke.Id, IsShippingAddress = true,
            IsDefault = true, AddressLine1 = "Sanayi Cad. 1",
        };
        ctx.Add(adres);
        await ctx.SaveChangesAsync();
        return new Temel(musteri.Id, urunA.Id, urunB.Id, birim.Id, depo.Id, marka.Id, adres.Id);
    }

    /// <summary>
    /// sahip null gives a general list and a customer id gives that customer's list; varsayilan
    /// sets IsDefault; each tuple adds an item with an optional minimum quantity for tiered prices.
    /// </summary>
    private static async Task<int> FiyatListesiAsync(TestDatabase db, Temel t, int? sahip, bool varsayilan,
        params (int Urun, decimal Fiyat, decimal? Min)[] kalemler)
    {
        await using var ctx = await db.Factory.CreateDbContextAsync();
        // The list uses the first currency found, which after TemelVeriAsync is the only one.
        var para = await ctx.Set<Currency>().FirstAsync();
        var liste = new PriceList
        {
            Code = "FL" + Guid.NewGuid().ToString("N")[..6], Name = "Liste", CurrencyId = para.Id,
            EffectiveDate = DateTime.Today.AddDays(-1), IsDefault = varsayilan, CustomerOwnerId = sahip,
        };
        foreach (var k in kalemler)
            liste.Items.Add(new PriceListItem { ProductId = k.Urun, UnitPrice = k.Fiyat, MinQuantity = k.Min });
        ctx.Add(liste);
        await ctx.SaveChangesAsync();
        return liste.Id;
    }

    /// <summary>App.xaml.cs'in bu servisler için AddInfrastructure'a eklediği kayıtlar.</summary>
    private static void AppKayitlari(IServiceCollection services)
    {
        // These registrations mirror those the desktop app adds on top of AddInfrastructure, so
        // the services resolve with the same dependencies.
        services.AddScoped<ICustomerCodeGenerator, CustomerCodeGenerator>();
        services.AddScoped<ISalesOrderService, SalesOrderService>();
        services.AddScoped<Application.Interfaces.System.ICodeSequenceService, CodeSequenceService>();
        services.AddScoped<ICustomerDiscountService, CustomerDiscountService>();
        services.AddScoped<IFefoLotSelectionService, FefoLotSelectionService>();
        services.AddScoped<ICreditService, CreditService>();
        services.AddScoped<IPriceService, PriceService>();
        services.AddScoped<IBarcodeAllocationService, BarcodeAllocationService>();
        services.AddScoped<IGs1DataAuditService, Gs1DataAuditService>();
        services.AddScoped<ISalesInvoiceService, SalesInvoiceService>();
        services.AddScoped<IDeliveryNoteService, DeliveryNoteService>();
        // Bu testler e-belge göndermez; Gartevia istemcileri yalnız kurulabilsin diye, ayar boşsa
        // adresleri bu makineyi gösterir.
        services.PostConfigure<Infrastructure.Services.Gartevia.GarteviaSettings>(g =>
        {
            // PostConfigure runs after the other configuration steps and fills only empty URLs, so
            // configured values are kept.
            if (string.IsNullOrEmpty(g.BaseUrl)) g.BaseUrl = "http://localhost/";
            if (string.IsNullOrEmpty(g.DespatchUrl)) g.DespatchUrl = "http://localhost/";
        });
    }

    /// <summary>
    /// Each call builds a new test database with the app registrations above.
    /// </summary>
    private static Task<TestDatabase> VeritabaniAsync() => TestDatabase.CreateAsync(AppKayitlari);

    /// <summary>
    /// Every call opens a new scope, so services from separate calls do not share scoped instances.
    /// </summary>
    private static T Servis<T>(TestDatabase db) where T : notnull =>
        db.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// CurrencyId is fixed at 1, the id expected for the single seeded currency; line numbers start
    /// at 1 and follow tuple order.
    /// </summary>
    private static CreateSalesOrderDto SiparisIstegi(Temel t, params (int Urun, decimal Miktar)[] satirlar) => new()
    {
        CustomerId = t.MusteriId,
        CurrencyId = 1,
        RequestedDeliveryDate = DateTime.Today.AddDays(2),
        Details = satirlar.Select((s, i) => new CreateSalesOrderDetailDto
        {
            LineNumber = i + 1, ProductId = s.Urun, OrderedQuantity = s.Miktar, UnitId = t.BirimId,
        }).ToList(),
    };

    [Fact]
    public async Task PriceService_PricesLineFromCustomerList_WithQuantityTier()
    {
        await using var db = await VeritabaniAsync();
        var t = await TemelVeriAsync(db);
        // Default general list: A at 45, B at 28. The customer's own list below has A at 40 and a
        // 36 tier from 100 units.
        await FiyatListesiAsync(db, t, null, true, (t.UrunA, 45m, null), (t.UrunB, 28m, null));
        await FiyatListesiAsync(db, t, t.MusteriId, false, (t.UrunA, 40m, null), (t.UrunA, 36m, 100m));
        var price = Servis<IPriceService>(db);

        // Quantity 10 gets the customer price 40 and quantity 120 reaches the 100 tier, giving 36;
        // B is missing from the customer list, so it falls back to the default list's 28.
        var tekli = await price.GetSalesPriceAsync(t.MusteriId, t.UrunA, 10m);
        var kademeli = await price.GetSalesPriceAsync(t.MusteriId, t.UrunA, 120m);
        var varsayilan = await price.GetSalesPriceAsync(t.MusteriId, t.UrunB, 1m);

        Assert.Equal(40m, tekli.Data!.UnitPrice);
        Assert.Equal(10m, tekli.Data.TaxRate);
        Assert.Equal(36m, kademeli.Data!.UnitPrice);
        Assert.Equal(28m, varsayilan.Data!.UnitPrice);
        // The base price comes from the default list (45), not from the product's ListPrice of 50.
        Assert.Equal(45m, (await price.GetBasePriceAsync(t.UrunA)).Data);
    }

    [Fact]
    public async Task CustomerDiscount_AppliesProductDiscountsInCascade()
    {
        await using var db = await VeritabaniAsync();
        var t = await TemelVeriAsync(db);
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // Product discount for A with 10% then 5%; the general rule below gives 3% on anything
            // else.
            ctx.Add(new CustomerDiscount
            {
                CustomerId = t.MusteriId, DiscountType = CustomerDiscountType.PRODUCT, ProductId = t.UrunA,
                Discount1Percentage = 10m, Discount2Percentage = 5m, EffectiveDate = DateTime.Today.AddDays(-1),
            });
            ctx.Add(new CustomerDiscount
            {
                CustomerId = t.MusteriId, DiscountType = CustomerDiscountType.GENERAL, Discount1Percentage = 3m,
                EffectiveDate = DateTime.Today.AddDays(-1),
            });
            await ctx.SaveChangesAsync();
        }
        var discount = Servis<ICustomerDiscountService>(db);

        // Cascade on A: 100 less 10% is 90, then less 5% is 85.50. B has only the general rule:
        // 100 less 3% is 97.
        var urunIskontosu = await discount.CalculateDiscountAsync(t.MusteriId, t.UrunA, 100m, 5m);
        var genelIskonto = await discount.CalculateDiscountAsync(t.MusteriId, t.UrunB, 100m, 5m);

        Assert.Equal(85.50m, urunIskontosu.Data!.FinalPrice);
        Assert.Equal(97m, genelIskonto.Data!.FinalPrice);
    }

    [Fact]
    public async Task CustomerDiscount_TwoMatchingProductRules_HigherPriorityWins()
    {
        await using var db = await VeritabaniAsync();
        var t = await TemelVeriAsync(db);
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // Two product rules for A, saved separately: 5% at priority 10 and 20% at priority
            // 200.
            ctx.Add(new CustomerDiscount
            {
                CustomerId = t.MusteriId, DiscountType = CustomerDiscountType.PRODUCT, ProductId = t.UrunA,
                Discount1Percentage = 5m, Priority = 10, EffectiveDate = DateTime.Today.AddDays(-1),
            });
            await ctx.SaveChangesAsync();
            ctx.Add(new CustomerDiscount
            {
                CustomerId = t.MusteriId, DiscountType = CustomerDiscountType.PRODUCT, ProductId = t.UrunA,
                Discount1Percentage = 20m, Priority = 200, EffectiveDate = DateTime.Today.AddDays(-1),
            });
            await ctx.SaveChangesAsync();
        }

        var sonuc = await Servis<ICustomerDiscountService>(db).CalculateDiscountAsync(t.MusteriId, t.UrunA, 100m, 5m);

        // Only the higher-priority 20% applies: 100 becomes 80, not a cascade of both rules.
        Assert.Equal(80m, sonuc.Data!.FinalPrice);
    }

    [Fact]
    public async Task BulkOrderTotals_UnitLayout_CountsPalletsFromCases()
    {
        await using var db = await VeritabaniAsync();
        // In UNIT layout the cell value 240 counts units: 240 / 12 = 20 cases, and 20 / 10 = 2
        // pallets.
        var onizleme = new BulkOrderImportPreview
        {
            Layout = new BulkOrderTemplateLayout { QuantityUnit = "UNIT" },
            Products = { new BulkImportProductColumn { ColumnIndex = 1, UnitsPerCase = 12m, CasesPerPallet = 10m, UnitPrice = 2m } },
            Stores = { new BulkImportStoreRow { CasesByColumn = { [1] = 240m } } },
        };

        // RecalculateTotals is synchronous and writes the totals into the preview's store rows.
        Servis<IBulkOrderImportService>(db).RecalculateTotals(onizleme);

        var magaza = onizleme.Stores[0];
        Assert.Equal((20m, 240m, 2m, 2), (magaza.TotalCases, magaza.TotalUnits, magaza.TotalPallets, magaza.PalletLineQty));
    }

    [Fact]
    public async Task SalesOrder_CreateFromPriceList_ThenChangeAndConfirm()
    {
        await using var db = await VeritabaniAsync();
        var t = await TemelVeriAsync(db);
        await FiyatListesiAsync(db, t, t.MusteriId, false, (t.UrunA, 40m, null), (t.UrunB, 25m, null));
        var orders = Servis<ISalesOrderService>(db);

        // 10 × 40 + 4 × 25 = 500 subtotal, 10% tax = 50, total 550; a new order starts as Draft.
        var olusan = await orders.CreateOrderAsync(SiparisIstegi(t, (t.UrunA, 10m), (t.UrunB, 4m)));
        Assert.True(olusan.IsSuccess, olusan.ErrorMessage);
        var siparis = olusan.Data!;
        Assert.Equal(500m, siparis.Subtotal);
        Assert.Equal(50m, siparis.TaxAmount);
        Assert.Equal(550m, siparis.TotalAmount);
        Assert.Equal(OrderStatus.Draft, siparis.Status);

        // The update sends a single line, A × 20, so the B line is dropped: 800 + 80 tax = 880.
        var guncel = await orders.UpdateOrderAsync(siparis.Id, new UpdateSalesOrderDto
        {
            Id = siparis.Id, OrderDate = siparis.OrderDate, CustomerId = t.MusteriId, CurrencyId = 1,
            RequestedDeliveryDate = siparis.RequestedDeliveryDate,
            Details = { new UpdateSalesOrderDetailDto { LineNumber = 1, ProductId = t.UrunA, OrderedQuantity = 20m, UnitId = t.BirimId } },
        });
        Assert.True(guncel.IsSuccess, guncel.ErrorMessage);
        Assert.Single(guncel.Data!.Details);
        Assert.Equal(880m, guncel.Data.TotalAmount);

        // After confirmation the order reads back as Confirmed, and the line removal below is
        // refused.
        Assert.True((await orders.ConfirmOrderAsync(siparis.Id)).IsSuccess);
        Assert.Equal(OrderStatus.Confirmed, (await orders.GetOrderByIdAsync(siparis.Id)).Data!.Status);
        // Onaylı sipariş artık değiştirilemez.
        Assert.False((await orders.RemoveOrderLineAsync(siparis.Id, guncel.Data.Details[0].Id)).IsSuccess);
    }

    [Fact]
    public async Task SalesOrder_ErrorPaths()
    {
        await using var db = await VeritabaniAsync();
        var t = await TemelVeriAsync(db);
        // Customer list prices; the credit limit of 100 is set below so this order cannot fit it.
        await FiyatListesiAsync(db, t, t.MusteriId, false, (t.UrunA, 40m, null), (t.UrunB, 25m, null));
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var m = await ctx.Set<BusinessPartner>().FirstAsync(b => b.Id == t.MusteriId);
            m.CreditLimit = 100m;
            await ctx.SaveChangesAsync();
        }
        var orders = Servis<ISalesOrderService>(db);

        // Kalemsiz sipariş ve olmayan ürün reddedilir.
        Assert.False((await orders.CreateOrderAsync(SiparisIstegi(t))).IsSuccess);
        // Id 99999 is not a product: the whole order is refused, even though its first line is
        // valid.
        Assert.False((await orders.CreateOrderAsync(SiparisIstegi(t, (t.UrunA, 1m), (99999, 1m)))).IsSuccess);

        // Kredi limitini aşan sipariş onaylanmaz; kredi aşımı izniyle onaylanır.
        var siparis = (await orders.CreateOrderAsync(SiparisIstegi(t, (t.UrunA, 3m), (t.UrunB, 2m)))).Data!;
        // 3 × 40 + 2 × 25 = 170 before tax, above the limit of 100, so confirmation fails with a
        // message containing "Kredi".
        var red = await orders.ConfirmOrderAsync(siparis.Id);
        Assert.False(red.IsSuccess);
        Assert.Contains("Kredi", red.ErrorMessage);
        // The same order is confirmed when the credit override is passed along with user 1.
        Assert.True((await orders.ConfirmOrderAsync(siparis.Id, 1, krediOverride: true)).IsSuccess);

        // İptal edilmiş sipariş tekrar iptal edilemez.
        Assert.True((await orders.CancelOrderAsync(siparis.Id, "müşteri vazgeçti")).IsSuccess);
        // The first cancel, with a reason, succeeds; a second cancel of the same order fails.
        Assert.False((await orders.CancelOrderAsync(siparis.Id)).IsSuccess);
    }

    [Fact]
    public async Task CodeSequence_TakesNextNumbers()
    {
        await using var db = await VeritabaniAsync();
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // The default sequence for SalesOrder uses prefix SIP and 4-digit numbers.
            ctx.Add(new CodeSequence { Code = "SIP", Name = "Sipariş", DocumentType = "SalesOrder", Prefix = "SIP", NumberLength = 4, IsDefault = true });
            await ctx.SaveChangesAsync();
        }
        var codes = Servis<Application.Interfaces.System.ICodeSequenceService>(db);

        // Two calls in a row give consecutive numbers padded to four digits: 0001, then 0002.
        var ilk = await codes.GetNextNumberAsync("SalesOrder");
        var ikinci = await codes.GetNextNumberAsync("SalesOrder");

        Assert.EndsWith("0001", ilk.Data);
        Assert.EndsWith("0002", ikinci.Data);
        Assert.StartsWith("SIP", ikinci.Data);
        // A document type with no sequence gives a failed result, not an exception.
        Assert.False((await codes.GetNextNumberAsync("Bilinmeyen")).IsSuccess);
    }

    [Fact]
    public async Task BarcodeAllocation_AllocatesInOrder_UntilRangeExhausted()
    {
        await using var db = await VeritabaniAsync();
        var t = await TemelVeriAsync(db);
        int configId;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var onek = new BarcodePrefix { PrefixCode = "1234", CountryCode = "869", Description = "Firma öneki" };
            ctx.Add(onek);
            await ctx.SaveChangesAsync();
            // The range runs from 1 to 2, so only two sequence numbers can be handed out.
            var cfg = new BrandBarcodeConfig
            {
                BrandId = t.BrandId, BarcodePrefixId = onek.Id, SequenceLength = 5, SequenceFloor = 1,
                SequenceCeiling = 2, IsDefault = true, Purpose = BarcodePurpose.Product,
            };
            ctx.Add(cfg);
            await ctx.SaveChangesAsync();
            configId = cfg.Id;
        }
        var barcodes = Servis<IBarcodeAllocationService>(db);
        // Both allocations use the brand's default config to assign a barcode to product A.
        var istek = new BarcodeAllocationRequest(null, t.BrandId, Niyet: BarcodeTahsisNiyeti.Ata, ProductId: t.UrunA);

        var ilk = await barcodes.AllocateAsync(istek);
        var ikinci = await barcodes.AllocateAsync(istek);
        var ucuncu = await barcodes.AllocateAsync(istek);

        // 869 + 1234 + the 5-digit sequence 00001 + the GS1 check digit: the weighted sum 56 gives
        // (10 - 6) % 10 = 4.
        Assert.Equal("8691234000014", ilk.Barkod);
        Assert.Equal(2, ikinci.Sira);
        Assert.True(await barcodes.IsTakenAsync(ilk.Barkod!));
        // The third request falls outside the ceiling of 2 and fails with PREFIX_EXHAUSTED.
        Assert.False(ucuncu.Basarili);
        Assert.Equal("PREFIX_EXHAUSTED", ucuncu.HataKodu);
        // A config id that does not exist gives NO_CONFIG.
        Assert.Equal("NO_CONFIG", (await barcodes.AllocateAsync(new BarcodeAllocationRequest(configId + 100, null))).HataKodu);
    }

    [Fact]
    public async Task FefoLotSelection_PicksFirstExpiringUsableLotsFirst()
    {
        await using var db = await VeritabaniAsync();
        var t = await TemelVeriAsync(db);
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // Local builder for approved lots of product A in the seeded warehouse, expiring the
            // given number of days from today.
            InventoryLot Lot(string no, int gun, decimal miktar) => new()
            {
                WarehouseId = t.DepoId, ProductId = t.UrunA, UnitId = t.BirimId, LotNumber = no,
                ExpiryDate = DateTime.Today.AddDays(gun), Quantity = miktar, AvailableQuantity = miktar,
                QualityStatus = QualityStatus.Approved, ReceivedDate = DateTime.Today,
            };
            // L-GEC expires in 90 days with 100, L-ERKEN in 10 days with 6, and L-ESKI expired
            // yesterday with 50.
            ctx.AddRange(Lot("L-GEC", 90, 100m), Lot("L-ERKEN", 10, 6m), Lot("L-ESKI", -1, 50m));
            await ctx.SaveChangesAsync();
        }
        var fefo = Servis<IFefoLotSelectionService>(db);

        // 8 units are asked for: all 6 of the earliest usable lot, then 2 from the later lot; the
        // expired lot is skipped.
        var secim = await fefo.SelectLotsAsync(t.UrunA, t.DepoId, 8m);

        Assert.Equal(new[] { "L-ERKEN", "L-GEC" }, secim.Data!.Select(l => l.LotNumber).ToArray());
        Assert.Equal(new[] { 6m, 2m }, secim.Data!.Select(l => l.QuantityToAllocate).ToArray());
        // Süresi geçmiş lot sayılmaz: 106 birim varken 150 istenirse yetersiz stok.
        Assert.False((await fefo.SelectLotsAsync(t.UrunA, t.DepoId, 150m)).IsSuccess);
    }

    [Fact]
    public async Task CustomerCode_GivesNextCustomerAndBranchCodes()
    {
        await using var db = await VeritabaniAsync();
        var t = await TemelVeriAsync(db);
        var codes = Servis<ICustomerCodeGenerator>(db);

        // "34" already has 0001 (the seeded customer), so the next code is 0002; "06" has none, so
        // it starts at 0001.
        Assert.Equal("120.34.0002", await codes.GenerateCodeAsync("34"));
        Assert.Equal("120.06.0001", await codes.GenerateCodeAsync("06"));
        // A branch code is the parent code, a colon, the region code and a branch number starting
        // at 01.
        Assert.Equal("120.34.0001:0601", await codes.GenerateBranchCodeAsync("120.34.0001", "06"));
        // Region code "99" is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => codes.GenerateBranchCodeAsync("120.34.0001", "99"));
    }

    [Fact]
    public async Task BarcodeAudit_FindsFaults_AndRepairsSelectedOnes()
    {
        await using var db = await VeritabaniAsync();
        var t = await TemelVeriAsync(db);
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // First barcode: the valid number with spaces. Second: ends in 9 while GS1 gives 1.
            // Third: its check digit 8 is valid.
            ctx.AddRange(
                new ProductBarcode { ProductId = t.UrunA, Barcode = "869 1234 00001 4" },
                new ProductBarcode { ProductId = t.UrunA, Barcode = "8691234000029" },
                new ProductBarcode { ProductId = t.UrunB, Barcode = "8691234000038" });
            await ctx.SaveChangesAsync();
        }
        var audit = Servis<IGs1DataAuditService>(db);

        var rapor = await audit.AuditAsync();
        // All three rows are scanned; the findings are one spaced barcode and one wrong check
        // digit.
        Assert.Equal(3, rapor.TaranaKayitSayisi);
        Assert.Equal(new[] { Gs1BulguTuru.BosluklıBarkod, Gs1BulguTuru.YanlisKontrolHane },
            rapor.Bulgular.Select(b => b.Tur).OrderBy(x => x).ToArray());

        var anahtarlar = rapor.Bulgular.Select(b => b.Anahtar).ToList();
        // A dry run reports every row as successful but changes nothing, so a new audit still
        // finds both faults.
        Assert.All((await audit.RepairAsync(anahtarlar, kuruCalisma: true)).Satirlar, s => Assert.True(s.Basarili));
        Assert.Equal(2, (await audit.AuditAsync()).Bulgular.Count);

        // A real repair fixes both, the next audit is empty, and repeating the repair finds
        // nothing left to fix.
        var onarim = await audit.RepairAsync(anahtarlar, kuruCalisma: false);
        Assert.Equal(2, onarim.Onarilan);
        Assert.Empty((await audit.AuditAsync()).Bulgular);
        Assert.Equal(0, (await audit.RepairAsync(anahtarlar, kuruCalisma: false)).Onarilan);
    }

    [Fact]
    public void RouteOptimization_VisitsNearestStopFirst_AndPutsStopsWithoutCoordinatesLast()
    {
        // The route service is built directly; it needs no database.
        var route = new RouteOptimizationService();
        var duraklar = new List<RoutePoint>
        {
            new() { Key = 1, CustomerName = "Uzak", Latitude = 41.20m, Longitude = 29.10m, RouteOrder = 1 },
            new() { Key = 2, CustomerName = "Koordinatsız", RouteOrder = 2 },
            new() { Key = 3, CustomerName = "Yakın", Latitude = 41.01m, Longitude = 28.98m, RouteOrder = 3 },
            new() { Key = 4, CustomerName = "Orta", Latitude = 41.10m, Longitude = 29.03m, RouteOrder = 4 },
        };

        // The starting point is the given latitude and longitude; Yakın lies closest to it.
        var sira = route.OptimizeRoute(duraklar, 41.0082m, 28.9784m);

        // Stops with coordinates are ordered nearest first (Yakın, Orta, Uzak); the stop without
        // coordinates goes last.
        Assert.Equal(new[] { 3, 4, 1, 2 }, sira.Select(d => d.Key).ToArray());
        // RouteOrder is renumbered 1 to 4 to match the new order.
        Assert.Equal(new[] { 1, 2, 3, 4 }, sira.Select(d => d.RouteOrder).ToArray());
        // The total distance over the ordered stops is only checked to fall in a range.
        Assert.InRange(route.CalculateTotalDistance(sira), 20, 30);
    }

    [Fact]
    public async Task BranchBulkOrder_CreatesAndConfirmsOneOrderPerBranch()
    {
        await using var db = await VeritabaniAsync();
        var t = await TemelVeriAsync(db);
        await FiyatListesiAsync(db, t, t.MusteriId, false, (t.UrunA, 40m, null), (t.UrunB, 25m, null));
        int sube1, sube2;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // Two branches under the seeded customer, linked by ParentCustomerId.
            var s1 = new BusinessPartner { PartnerCode = "120.34.0001:3401", CompanyName = "Şube Kadıköy", CurrencyId = 1, ParentCustomerId = t.MusteriId };
            var s2 = new BusinessPartner { PartnerCode = "120.34.0001:3402", CompanyName = "Şube Beşiktaş", CurrencyId = 1, ParentCustomerId = t.MusteriId };
            ctx.AddRange(s1, s2);
            await ctx.SaveChangesAsync();
            (sube1, sube2) = (s1.Id, s2.Id);
        }
        var branches = Servis<IBranchBulkOrderService>(db);

        // One commit carries both branches; each is expected to become its own confirmed order.
        var sonuc = await branches.CommitAsync(new BranchBulkOrderCommitOptions
        {
            CustomerId = t.MusteriId,
            Branches =
            {
                new BranchBulkOrderBranchInput { BranchId = sube1, BranchName = "Kadıköy", ShippingAddressId = t.AdresId,
                    Lines = { new() { ProductId = t.UrunA, UnitId = t.BirimId, OrderedQuantity = 5m } } },
                new BranchBulkOrderBranchInput { BranchId = sube2, BranchName = "Beşiktaş", ShippingAddressId = t.AdresId,
                    Lines = { new() { ProductId = t.UrunA, UnitId = t.BirimId, OrderedQuantity = 2m }, new() { ProductId = t.UrunB, UnitId = t.BirimId, OrderedQuantity = 4m } } },
            },
        });

        Assert.Equal(2, sonuc.SuccessCount);
        // Kadıköy: 5 × 40 = 200; Beşiktaş: 2 × 40 + 4 × 25 = 180; with 10% tax, 220 + 198 = 418.
        Assert.Equal(418m, sonuc.BranchResults.Sum(r => r.OrderTotal));
        // A window from yesterday to tomorrow covers the orders just created, so their quantities
        // count as order history.
        var referans = await branches.LoadReferenceAsync(t.MusteriId, new[] { sube1, sube2 }, new[] { t.UrunA, t.UrunB },
            DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1));
        Assert.Equal(5m, referans.Single(r => r.BranchId == sube1 && r.ProductId == t.UrunA).HistOrderQty);
        Assert.Equal(4m, referans.Single(r => r.BranchId == sube2 && r.ProductId == t.UrunB).HistOrderQty);
    }

    [Fact]
    public async Task SalesInvoice_FromShippedDeliveryNote_InvoicesItsLines()
    {
        await using var db = await VeritabaniAsync();
        var t = await TemelVeriAsync(db);
        int sevkli, taslak, satirId;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var siparis = new SalesOrder
            {
                OrderNumber = "SIP-F-1", OrderDate = DateTime.Today, CustomerId = t.MusteriId, CurrencyId = 1, ShippingAddressId = t.AdresId,
                RequestedDeliveryDate = DateTime.Today, Status = OrderStatus.Confirmed,
            };
            // A confirmed order with prices and 10% tax written directly: A 10 × 40 and B 4 × 25.
            siparis.Details.Add(new SalesOrderDetail { LineNumber = 1, ProductId = t.UrunA, UnitId = t.BirimId, OrderedQuantity = 10m, UnitPrice = 40m, TaxRate = 10m });
            siparis.Details.Add(new SalesOrderDetail { LineNumber = 2, ProductId = t.UrunB, UnitId = t.BirimId, OrderedQuantity = 4m, UnitPrice = 25m, TaxRate = 10m });
            ctx.Add(siparis);
            await ctx.SaveChangesAsync();
            // Local builder for a note copying every order line at its full ordered quantity,
            // linked to the order line.
            DeliveryNote Irsaliye(string no, DeliveryNoteStatus durum) => new()
            {
                DeliveryNoteNumber = no, CustomerId = t.MusteriId, SalesOrderId = siparis.Id, ShippingAddressId = t.AdresId, Status = durum,
                Details = siparis.Details.Select(d => new DeliveryNoteDetail
                {
                    LineNumber = d.LineNumber, SalesOrderDetailId = d.Id, ProductId = d.ProductId, UnitId = d.UnitId, QuantityShipped = d.OrderedQuantity,
                }).ToList(),
            };
            // The shipped note is the one to invoice; the draft note covers the same lines and
            // must be refused.
            var n1 = Irsaliye("IRS-1", DeliveryNoteStatus.Shipped);
            var n2 = Irsaliye("IRS-2", DeliveryNoteStatus.Draft);
            ctx.AddRange(n1, n2);
            await ctx.SaveChangesAsync();
            (sevkli, taslak, satirId) = (n1.Id, n2.Id, n1.Details.First().Id);
        }
        var invoices = Servis<ISalesInvoiceService>(db);
        // Birden fazla irsaliye seçilince de taslak irsaliye faturalanmaz.
        Assert.False((await invoices.CreateInvoiceFromDeliveryNotesAsync([sevkli, taslak])).IsSuccess);

        // Invoicing the shipped note gives two lines: 400 + 100 = 500, plus 10% tax, 550.
        var fatura = await invoices.CreateInvoiceFromDeliveryNoteAsync(sevkli);

        Assert.True(fatura.IsSuccess, fatura.ErrorMessage);
        Assert.Equal(2, fatura.Data!.Details.Count);
        Assert.Equal(500m, fatura.Data.Subtotal);
        Assert.Equal(550m, fatura.Data.TotalAmount);
        // Taslak irsaliye faturalanmaz; irsaliye satırındaki miktardan fazlası faturalanmaz.
        Assert.False((await invoices.CreateInvoiceFromDeliveryNoteAsync(taslak)).IsSuccess);
        // 11 units are invoiced against a delivery line that shipped 10.
        var fazla = await invoices.CreateInvoiceAsync(new CreateSalesInvoiceDto
        {
            CustomerId = t.MusteriId, CurrencyId = 1, DueDate = DateTime.Today,
            Details = { new CreateSalesInvoiceDetailDto { DeliveryNoteDetailId = satirId, ProductId = t.UrunA, UnitId = t.BirimId, Quantity = 11m, UnitPrice = 40m, TaxRate = 10m } },
        });
        Assert.False(fazla.IsSuccess);
        // Liste yüklenemezse (burada iptal) boş sayfa değil hata döner.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => invoices.GetInvoicesAsync(new InvoiceFilterDto(), new CancellationToken(true)));
    }

    [Fact]
    public async Task DeliveryNote_FromConfirmedOrder_ShipsOpenQuantities()
    {
        await using var db = await VeritabaniAsync();
        var t = await TemelVeriAsync(db);
        await FiyatListesiAsync(db, t, t.MusteriId, false, (t.UrunA, 40m, null), (t.UrunB, 25m, null));
        var orders = Servis<ISalesOrderService>(db);
        // Draft order, A 10 and B 4; the request sets no shipping address.
        var siparis = (await orders.CreateOrderAsync(SiparisIstegi(t, (t.UrunA, 10m), (t.UrunB, 4m)))).Data!;
        var notes = Servis<IDeliveryNoteService>(db);

        // Taslak sipariş irsaliyeye dönüşmez.
        Assert.False((await notes.CreateDeliveryNoteFromOrderAsync(siparis.Id, new CreateDeliveryNoteDto())).IsSuccess);
        // Only after confirmation can a delivery note be made from the order.
        Assert.True((await orders.ConfirmOrderAsync(siparis.Id)).IsSuccess);

        // The note ships the open quantities 10 and 4 and takes the customer's seeded address id.
        var irsaliye = await notes.CreateDeliveryNoteFromOrderAsync(siparis.Id, new CreateDeliveryNoteDto());
        Assert.True(irsaliye.IsSuccess, irsaliye.ErrorMessage);
        Assert.Equal(new[] { 10m, 4m }, irsaliye.Data!.Details.Select(d => d.QuantityShipped).ToArray());
        Assert.Equal(t.AdresId, irsaliye.Data.ShippingAddressId);
        // Açık miktarın tamamı irsaliyede: ikinci irsaliye çıkmaz.
        Assert.False((await notes.CreateDeliveryNoteFromOrderAsync(siparis.Id, new CreateDeliveryNoteDto())).IsSuccess);

        // Confirming delivery marks the note Shipped and the order fully shipped.
        Assert.True((await notes.ConfirmDeliveryAsync(irsaliye.Data.Id)).IsSuccess);
        Assert.Equal(DeliveryNoteStatus.Shipped, (await notes.GetDeliveryNoteByIdAsync(irsaliye.Data.Id)).Data!.Status);
        Assert.True((await orders.GetOrderByIdAsync(siparis.Id)).Data!.IsFullyShipped);
    }
}
