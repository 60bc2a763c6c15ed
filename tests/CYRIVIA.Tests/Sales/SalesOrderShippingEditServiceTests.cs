/*
 * Checks the service that edits where a sales order ships. The test seeds a customer with one
 * branch, one default shipping address for each, and two confirmed orders. It also seeds a
 * dispatch list in Preparing that holds the second order's line. It then expects that order to be
 * locked under the list's number and the first order to switch to the branch and its default
 * address. The branch and address lookups are expected to return the branch's address.
 */
using System.Runtime.CompilerServices;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Services.Sales;
using CYRIVIA.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CYRIVIA.Tests.Sales;

public class SalesOrderShippingEditServiceTests
{
    /// <summary>
    /// Runs once when the test assembly loads, before any test, so the Npgsql legacy timestamp
    /// switch applies to every test in the assembly, not only this class. Values such as
    /// DateTime.Today are then stored under the older DateTime mapping.
    /// </summary>
    [ModuleInitializer]
    internal static void NpgsqlZamanDavranisi() => AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

    [Fact]
    public async Task Sevk_kilidi_ve_sube_degisimi()
    {
        await using var db = await TestDatabase.CreateAsync();
        await using var ctx = await db.Factory.CreateDbContextAsync();
        var para = new Currency { CurrencyCode = "TRY", CurrencyName = "TL" };
        var birim = new Unit { UnitCode = "ADT", UnitName = "Adet" };
        var ulke = new Country { CountryCode = "TR", CountryName = "Türkiye" };
        var kdv = new Tax { TaxCode = "KDV10", TaxName = "KDV %10", Rate = 10m };
        var kategori = new ProductCategory { CategoryCode = "K1", CategoryName = "Kuru Gıda" };
        var marka = new Brand { BrandCode = "M1", BrandName = "Marka" };
        ctx.AddRange(para, birim, ulke, kdv, kategori, marka);
        await ctx.SaveChangesAsync();
        var urun = new Product { ProductCode = "U", ProductName = "U", BaseUnitId = birim.Id, CurrencyId = para.Id, TaxId = kdv.Id, CategoryId = kategori.Id, BrandId = marka.Id };
        var musteri = new BusinessPartner { PartnerCode = "M1", CompanyName = "Müşteri", CurrencyId = para.Id };
        var depo = new Domain.Entities.MDM.Warehouse { WarehouseCode = "D1", WarehouseName = "Depo" };
        ctx.AddRange(urun, musteri, depo);
        await ctx.SaveChangesAsync();
        // The branch is saved after its parent customer because ParentCustomerId needs the
        // customer's generated Id.
        var sube = new BusinessPartner { PartnerCode = "M1-S1", CompanyName = "Şube 1", CurrencyId = para.Id, ParentCustomerId = musteri.Id };
        ctx.Add(sube);
        await ctx.SaveChangesAsync();
        var a1 = new Address { EntityType = "BusinessPartner", EntityId = musteri.Id, CountryId = ulke.Id, IsShippingAddress = true, IsDefault = true, AddressLine1 = "Merkez 1" };
        // Each partner has exactly one default shipping address, and the branch switch is expected
        // to pick the branch's one.
        var a2 = new Address { EntityType = "BusinessPartner", EntityId = sube.Id, CountryId = ulke.Id, IsShippingAddress = true, IsDefault = true, AddressLine1 = "Şube Cad. 2" };
        ctx.AddRange(a1, a2);
        await ctx.SaveChangesAsync();
        SalesOrder Siparis(string no)
        {
            var s = new SalesOrder { OrderNumber = no, OrderDate = DateTime.Today, CustomerId = musteri.Id, CurrencyId = para.Id, ShippingAddressId = a1.Id, RequestedDeliveryDate = DateTime.Today, Status = OrderStatus.Confirmed };
            s.Details.Add(new SalesOrderDetail { LineNumber = 1, ProductId = urun.Id, UnitId = birim.Id, OrderedQuantity = 5m, UnitPrice = 10m });
            return s;
        }
        var s1 = Siparis("S1"); var s2 = Siparis("S2");
        ctx.AddRange(s1, s2);
        await ctx.SaveChangesAsync();
        // A list in Preparing that holds S2's only line is what locks S2. S1 has no dispatch item.
        var liste = new DispatchList { DispatchNumber = "CL-1", WarehouseId = depo.Id, Status = DispatchListStatus.Preparing };
        liste.Items.Add(new DispatchListItem { SalesOrderId = s2.Id, SalesOrderDetailId = s2.Details.First().Id, CustomerId = musteri.Id, ProductId = urun.Id, UnitId = birim.Id, OrderedQuantity = 5m });
        ctx.Add(liste);
        await ctx.SaveChangesAsync();

        // The service is built directly on the context used for seeding, not resolved from the
        // container.
        var servis = new SalesOrderShippingEditService(ctx, "Test");
        var kilitler = await servis.SevkKilitleriAsync(new[] { s1.Id, s2.Id });
        Assert.True(kilitler.IsSuccess, kilitler.ErrorMessage);
        Assert.False(kilitler.Data![s1.Id].Kilitli);
        Assert.True(kilitler.Data[s2.Id].Kilitli);
        Assert.Equal("CL-1", kilitler.Data[s2.Id].ListeNo);

        // With the remaining arguments null, S1 is expected to move to the branch and take the
        // branch's default address, a2.
        var r = await servis.SiparisSubesiGuncelleAsync(s1.Id, sube.Id, null, null, "test");
        Assert.True(r.IsSuccess, r.ErrorMessage);
        Assert.True(r.Data!.SubeDegisti);
        Assert.Equal(a2.Id, r.Data.YeniAdresId);
        // S2 is refused because its line sits on the Preparing list.
        var kilitli = await servis.SiparisSubesiGuncelleAsync(s2.Id, sube.Id, null, null, "test");
        Assert.False(kilitli.IsSuccess);

        var subeler = await servis.MusteriSubeleriAsync(musteri.Id);
        // The customer has exactly one branch, and that branch's default shipping address is a2.
        Assert.Equal(a2.Id, Assert.Single(subeler.Data!).VarsayilanSevkAdresiId);
        var adresler = await servis.MusteriSevkAdresleriAsync(musteri.Id, sube.Id);
        Assert.Equal(a2.Id, Assert.Single(adresler.Data!).AddressId);
        // Reads S1's shipping address after the switch. The address line comes from a2, which
        // shows the change was stored.
        var icerik = await servis.SevkAdresiIcerigiAsync(s1.Id);
        Assert.True(icerik.IsSuccess, icerik.ErrorMessage);
        Assert.Equal("Şube Cad. 2", icerik.Data!.AddressLine1);
    }
}
