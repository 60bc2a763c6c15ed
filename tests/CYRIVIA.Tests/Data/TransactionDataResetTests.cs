/*
 * Seeds a test database with master data plus a few transaction rows, then runs the
 * transaction-data reset service taken from the container. TohumlaAsync saves in stages so that
 * later entities can copy ids generated by earlier saves, and it returns the product and customer
 * ids the tests look up afterwards. The first test checks that the preview counts match what the
 * reset deletes, that master rows survive and that balances are zeroed. The second test checks
 * that reseeding restarts transaction ids while master-data ids keep counting.
 */
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Services.Admin;
using CYRIVIA.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CYRIVIA.Tests.Data;

/// <summary>Hareket verisi sıfırlama (AddInfrastructure kaydıyla), PostgreSQL üzerinde.</summary>
public class TransactionDataResetTests
{
    /// <summary>
    /// Returns the generated ids of the one product and one customer, read after the final save so
    /// both are real keys.
    /// </summary>
    private static async Task<(int Urun, int Musteri)> TohumlaAsync(TestDatabase db)
    {
        await using var ctx = await db.Factory.CreateDbContextAsync();
        var para = new Currency { CurrencyCode = "TRY", CurrencyName = "Türk Lirası" };
        var birim = new Unit { UnitCode = "ADT", UnitName = "Adet" };
        var kdv = new Tax { TaxCode = "KDV10", TaxName = "KDV %10", Rate = 10m };
        var kategori = new ProductCategory { CategoryCode = "K1", CategoryName = "Kuru Gıda" };
        var marka = new Brand { BrandCode = "M1", BrandName = "Marka" };
        ctx.AddRange(para, birim, kdv, kategori, marka);
        // This save must come before the next group is built: the product, customer and others
        // copy kategori.Id, para.Id and the rest, which only hold generated keys once this batch
        // is stored.
        await ctx.SaveChangesAsync();
        var urun = new Product { ProductCode = "U-A", ProductName = "Ürün A", CategoryId = kategori.Id, BrandId = marka.Id, BaseUnitId = birim.Id, TaxId = kdv.Id, CurrencyId = para.Id };
        // CreditUsed of 440 and the cash register's 250 give the reset exactly two nonzero
        // balances, which is why the test expects BalanceResets to be 2.
        var musteri = new BusinessPartner { PartnerCode = "120.34.0001", CompanyName = "Müşteri A.Ş.", CurrencyId = para.Id, CreditUsed = 440m };
        var depo = new Domain.Entities.MDM.Warehouse { WarehouseCode = "D1", WarehouseName = "Ana Depo" };
        var ulke = new Country { CountryCode = "TR", CountryName = "Türkiye" };
        ctx.AddRange(urun, musteri, depo, ulke, new CashRegister { Code = "K1", Name = "Merkez Kasa", CurrentBalance = 250m });
        await ctx.SaveChangesAsync();
        // The address is saved on its own because both orders below need adres.Id as their
        // ShippingAddressId.
        var adres = new Address { EntityType = "BusinessPartner", EntityId = musteri.Id, CountryId = ulke.Id, IsShippingAddress = true, AddressLine1 = "Sanayi Cad. 1" };
        ctx.Add(adres);
        await ctx.SaveChangesAsync();
        var siparis = new SalesOrder { OrderNumber = "SIP-1", OrderDate = DateTime.Today, CustomerId = musteri.Id, CurrencyId = para.Id, ShippingAddressId = adres.Id, RequestedDeliveryDate = DateTime.Today };
        siparis.Details.Add(new SalesOrderDetail { LineNumber = 1, ProductId = urun.Id, UnitId = birim.Id, OrderedQuantity = 10m, UnitPrice = 40m, TaxRate = 10m });
        // SIP-2 is marked IsDeleted, yet the preview counts two sales orders, so the service
        // counts soft-deleted rows too.
        ctx.AddRange(siparis,
            new SalesOrder { OrderNumber = "SIP-2", OrderDate = DateTime.Today, CustomerId = musteri.Id, CurrencyId = para.Id, ShippingAddressId = adres.Id, RequestedDeliveryDate = DateTime.Today, IsDeleted = true },
            new InventoryLot { WarehouseId = depo.Id, ProductId = urun.Id, UnitId = birim.Id, LotNumber = "L1", Quantity = 5m, AvailableQuantity = 5m, ReceivedDate = DateTime.Today });
        await ctx.SaveChangesAsync();
        return (urun.Id, musteri.Id);
    }

    [Fact]
    public async Task Reset_DeletesTransactions_KeepsMasterData_AndZeroesBalances()
    {
        await using var db = await TestDatabase.CreateAsync();
        var (urunId, musteriId) = await TohumlaAsync(db);
        var servis = db.Services.GetRequiredService<ITransactionDataResetService>();

        // The preview is taken before the reset so its counts can be compared with the rows the
        // reset reports as deleted.
        var onizleme = await servis.GetPreviewAsync();
        Assert.Equal(2, onizleme.Tables.Single(t => t.Table == "SalesOrders").Rows);
        Assert.Equal(4, onizleme.TotalRows);   // 2 sipariş + 1 kalem + 1 lot
        Assert.DoesNotContain(onizleme.Tables, t => t.Table is "Products" or "BusinessPartners" or "Warehouses" or "Users");

        // With reseedIdentity false the id counters are left alone, and the result reports
        // Reseeded as false.
        var sonuc = await servis.ResetAsync(reseedIdentity: false);
        Assert.True(sonuc.IsSuccess, sonuc.ErrorMessage);
        // The deleted row count must equal the preview total of 4: two orders, one detail line and
        // one lot.
        Assert.Equal(4, sonuc.Data!.DeletedRows);
        Assert.Equal(2, sonuc.Data.BalanceResets);
        Assert.False(sonuc.Data.Reseeded);

        await using var ctx = await db.Factory.CreateDbContextAsync();
        // IgnoreQueryFilters makes soft-deleted rows visible as well, so an empty result shows
        // SIP-2 was physically removed rather than hidden.
        Assert.False(await ctx.SalesOrders.IgnoreQueryFilters().AnyAsync());
        Assert.False(await ctx.SalesOrderDetails.IgnoreQueryFilters().AnyAsync());
        Assert.False(await ctx.InventoryLots.IgnoreQueryFilters().AnyAsync());
        Assert.True(await ctx.Products.AnyAsync(p => p.Id == urunId));
        // The customer row itself stays; only its CreditUsed goes from 440 to 0.
        Assert.Equal(0m, (await ctx.BusinessPartners.SingleAsync(p => p.Id == musteriId)).CreditUsed);
        Assert.Equal(0m, (await ctx.CashRegisters.SingleAsync()).CurrentBalance);
        Assert.Equal(1, await ctx.Set<Domain.Entities.MDM.Warehouse>().CountAsync());
    }

    [Fact]
    public async Task Reset_WithReseed_RestartsIdsFromOne()
    {
        await using var db = await TestDatabase.CreateAsync();
        var (urunId, musteriId) = await TohumlaAsync(db);

        // The same seed is used, but this time the reset also restarts identity counters.
        var sonuc = await db.Services.GetRequiredService<ITransactionDataResetService>().ResetAsync(reseedIdentity: true);
        Assert.True(sonuc.IsSuccess, sonuc.ErrorMessage);
        Assert.True(sonuc.Data!.Reseeded);

        await using var ctx = await db.Factory.CreateDbContextAsync();
        // In a fresh database the seeded currency and address are the first rows of their tables,
        // so the literal 1 refers to them, and both survive the reset.
        var yeni = new SalesOrder { OrderNumber = "SIP-3", OrderDate = DateTime.Today, CustomerId = musteriId, CurrencyId = 1, ShippingAddressId = 1, RequestedDeliveryDate = DateTime.Today };
        ctx.Add(yeni);
        await ctx.SaveChangesAsync();
        // Before the reset, SIP-1 and SIP-2 had used ids 1 and 2; an id of 1 shows the sales-order
        // counter was restarted.
        Assert.Equal(1, yeni.Id);
        // Tanım tablolarının sayacına dokunulmaz.
        var urun = new Product { ProductCode = "U-B", ProductName = "Ürün B", CategoryId = 1, BrandId = 1, BaseUnitId = 1, TaxId = 1, CurrencyId = 1 };
        ctx.Add(urun);
        await ctx.SaveChangesAsync();
        // The product counter was not restarted, so the next product gets the seeded product's id
        // plus one.
        Assert.Equal(urunId + 1, urun.Id);
    }
}
