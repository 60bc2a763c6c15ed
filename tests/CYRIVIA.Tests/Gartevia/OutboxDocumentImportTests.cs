using CYRIVIA.Application.Interfaces;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Services.Gartevia;
using CYRIVIA.Infrastructure.Services.MDM;
using CYRIVIA.Stubs.Gartevia;
using CYRIVIA.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CYRIVIA.Tests.Gartevia;

/// <summary>Giden kutusundaki e-İrsaliyelerin içeri alınması: kendi depo transferi ve müşteriye giden irsaliye.</summary>
public class OutboxDocumentImportTests
{
    private const string Biz = "1111111111", Musteri = "2222222222";

    private sealed record Veri(GarteviaStandIn G, TestDatabase Db, IOutboxDocumentImportService Servis, int Urun, int DepoA, int DepoB, int Cari);

    private static async Task<Veri> HazirlaAsync()
    {
        var g = GarteviaStandIn.Start(new StandInData
        {
            Username = "cyrivia", Password = "gizli",
            Taxpayers = { new StandInTaxpayer(Biz, "Biz Gıda A.Ş.", true, true), new StandInTaxpayer(Musteri, "Müşteri Market A.Ş.", true, true) }
        });
        var db = await TestDatabase.CreateAsync(s =>
        {
            s.Configure<GarteviaSettings>(o => { o.BaseUrl = g.BaseUrl; o.DespatchUrl = g.DespatchUrl; o.Username = "cyrivia"; o.Password = "gizli"; o.CompanyVkn = Biz; o.CompanyName = "Biz Gıda A.Ş."; });
            s.AddScoped<ICustomerCodeGenerator, CustomerCodeGenerator>();
        });
        await using var ctx = await db.Factory.CreateDbContextAsync();
        var para = new Currency { CurrencyCode = "TRY", CurrencyName = "Türk Lirası", IsDefault = true };
        var birim = new Unit { UnitCode = "C62", UnitName = "Adet" };
        var kdv = new Tax { TaxCode = "KDV1", TaxName = "KDV %1", Rate = 1m, TaxType = "KDV" };
        var kategori = new ProductCategory { CategoryCode = "K1", CategoryName = "Bakliyat" };
        var marka = new Brand { BrandCode = "M1", BrandName = "Marka" };
        ctx.AddRange(para, birim, kdv, kategori, marka, new Country { CountryCode = "TR", CountryName = "Türkiye" });
        ctx.IntegratorSettings.Add(new IntegratorSettings { Type = IntegratorType.Gartevia, Name = "Gartevia", IsDefault = true, CompanyVkn = Biz, CompanyName = "Biz Gıda A.Ş." });
        await ctx.SaveChangesAsync();
        var urun = new Product { ProductCode = "BLG-1", ProductName = "Bulgur 1 kg", CategoryId = kategori.Id, BrandId = marka.Id, BaseUnitId = birim.Id, TaxId = kdv.Id, CurrencyId = para.Id };
        var depoA = new Domain.Entities.MDM.Warehouse { WarehouseCode = "GAZ", WarehouseName = "Gaziantep Depo", IsActive = true };
        var depoB = new Domain.Entities.MDM.Warehouse { WarehouseCode = "IST", WarehouseName = "İstanbul Depo", IsActive = true };
        var cari = new BusinessPartner { PartnerCode = "120.27.0001", CompanyName = "Müşteri Market A.Ş.", TaxNumber = Musteri, CurrencyId = para.Id, IsActive = true };
        ctx.AddRange(urun, depoA, depoB, cari);
        await ctx.SaveChangesAsync();
        return new Veri(g, db, db.Services.GetRequiredService<IOutboxDocumentImportService>(), urun.Id, depoA.Id, depoB.Id, cari.Id);
    }

    /// <summary>Entegratöre bir e-İrsaliye gönderir ve giden kutusundaki özetini döndürür.</summary>
    private static async Task<EDespatchSummary> GonderAsync(Veri v, string no, string vkn, string unvan)
    {
        var irsaliye = v.Db.Services.GetRequiredService<IEDespatchService>();
        var not = new EDeliveryNote { UUID = Guid.NewGuid().ToString(), NoteNumber = no, Type = EDeliveryNoteType.Outgoing, PartnerVKN = vkn, PartnerName = unvan, NoteDate = DateTime.Today, VehiclePlate = "27XYZ99" };
        var sonuc = await irsaliye.SendDespatchAsync(not, [new DespatchLineInput { ProductName = "Bulgur 1 kg", Quantity = 40m, UnitCode = "C62", SellerProductCode = "BLG-1" }]);
        Assert.True(sonuc.IsSuccess, sonuc.Message);
        var liste = await irsaliye.GetOutboxDespatchesAsync(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1));
        return liste.Data!.Single(d => d.DespatchNumber == no);
    }

    [Fact]
    public async Task Kendi_transferi_onizlenir_tarihsel_transfer_olarak_alinir_ve_eslestirilir()
    {
        var v = await HazirlaAsync();
        using var _g = v.G;
        await using var _ = v.Db;
        var ozet = await GonderAsync(v, "IRS2026000000031", Biz, "Biz Gıda A.Ş.");

        var onizleme = await v.Servis.PreviewSelfTransferAsync(ozet);
        Assert.True(onizleme.Success, onizleme.Error);
        Assert.Equal(v.Urun, Assert.Single(onizleme.MatchedLines).MatchedProductId);

        var aktar = await v.Servis.ImportHistoricalSelfTransferAsync(ozet, v.DepoA, v.DepoB, onizleme.MatchedLines, 1);
        Assert.True(aktar.Success, aktar.Error);
        await using (var ctx = await v.Db.Factory.CreateDbContextAsync())
        {
            var transfer = await ctx.Set<StockTransfer>().Include(t => t.Details).SingleAsync(t => t.Id == aktar.MatchedStockTransferId);
            Assert.Equal(("IRS2026000000031", ozet.Uuid, v.DepoA, v.DepoB), (transfer.TransferNumber, transfer.EDispatchUUID, transfer.FromWarehouseId, transfer.ToWarehouseId));
            Assert.Equal(40m, Assert.Single(transfer.Details).ShippedQuantity);
        }

        Assert.True((await v.Servis.PreviewSelfTransferAsync(ozet)).AlreadyExists);
        // Toplu aktarımda kendi irsaliyemiz satış irsaliyesi olmaz, mevcut transferle eşleşir.
        var toplu = await v.Servis.ImportOutboxDespatchAsync(ozet, 1);
        Assert.True(toplu.IsSelfDespatch);
        Assert.Equal(aktar.MatchedStockTransferId, toplu.MatchedStockTransferId);
        Assert.StartsWith("Depo transferi — senkronize", toplu.StatusText);
    }

    [Fact]
    public async Task Musteriye_giden_irsaliye_satis_irsaliyesi_olarak_alinir_ikinci_kez_atlanir()
    {
        var v = await HazirlaAsync();
        using var _g = v.G;
        await using var _ = v.Db;
        var ozet = await GonderAsync(v, "IRS2026000000032", Musteri, "Müşteri Market A.Ş.");

        var sonuc = await v.Servis.ImportOutboxDespatchAsync(ozet, 1);
        Assert.True(sonuc.Success, sonuc.Error);
        Assert.False(sonuc.IsSelfDespatch);
        await using (var ctx = await v.Db.Factory.CreateDbContextAsync())
        {
            var not = await ctx.Set<Domain.Entities.Sales.DeliveryNote>().Include(d => d.Details).SingleAsync(d => d.Id == sonuc.CreatedInvoiceId);
            Assert.Equal(("IRS2026000000032", ozet.Uuid, v.Cari, "27XYZ99"), (not.DeliveryNoteNumber, not.EDispatchUUID, not.CustomerId, not.VehiclePlate));
            var satir = Assert.Single(not.Details);
            Assert.Equal((v.Urun, 40m), (satir.ProductId, satir.QuantityShipped));
            var eIrsaliye = await ctx.EDeliveryNotes.SingleAsync(e => e.UUID == ozet.Uuid);
            Assert.Equal((not.Id, EDeliveryNoteStatus.Sent), (eIrsaliye.DeliveryNoteId, eIrsaliye.Status));
        }

        var tekrar = await v.Servis.ImportOutboxDespatchAsync(ozet, 1);
        Assert.True(tekrar.Skipped);
    }
}
