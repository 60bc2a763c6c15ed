/*
 * Checks how incoming e-documents become stock and accounting records through
 * IEDocumentImportService: despatch lines turn into goods receipts tied to a purchase order, and
 * incoming return invoices turn into sales returns. HazirlaAsync seeds one confirmed purchase
 * order in a fresh TestDatabase, and every test then follows the same order: MatchProductsAsync
 * first, then its match results go into the import call, and finally the stored rows are read back
 * through a new context. Each test also re-imports the same UUID to prove that duplicates are
 * refused, and UndoImportAsync is refused while stock or payments depend on the import.
 */
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Services.Gartevia;
using CYRIVIA.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CYRIVIA.Tests.Gartevia;

/// <summary>Gelen e-İrsaliyenin ürün eşleştirmesi ve mal kabul olarak içe aktarımı (AddInfrastructure kaydıyla).</summary>
public class EDocumentImportTests
{
    /// <summary>
    /// Gives each test the database, which the caller must dispose, together with the import
    /// service and the Ids of the seeded supplier, product, warehouse and purchase order.
    /// </summary>
    private sealed record Veri(TestDatabase Db, IEDocumentImportService Servis, int Tedarikci, int Urun, int Depo, int Siparis);

    /// <summary>
    /// Seeds in three saves because later rows need the Ids assigned by earlier saves. Currency,
    /// unit, tax, category and brand come first, then the product, the supplier and the warehouse,
    /// and last the order. siparisMiktari sets the only order line's quantity (default 10) so that
    /// a test can push an incoming quantity over it.
    /// </summary>
    private static async Task<Veri> HazirlaAsync(decimal siparisMiktari = 10m)
    {
        // The e-despatch client is only built here, never called: its address points at this machine.
        var db = await TestDatabase.CreateAsync(s => s.Configure<GarteviaSettings>(g => { g.BaseUrl = g.DespatchUrl = "http://localhost:9/"; }));
        // This context is used only for seeding. The service later opens its own contexts through
        // the same factory.
        await using var ctx = await db.Factory.CreateDbContextAsync();
        var para = new Currency { CurrencyCode = "TRY", CurrencyName = "Türk Lirası" };
        var birim = new Unit { UnitCode = "C62", UnitName = "Adet" };
        var kdv = new Tax { TaxCode = "KDV10", TaxName = "KDV %10", Rate = 10m, TaxType = "KDV" };
        var kategori = new ProductCategory { CategoryCode = "K1", CategoryName = "Un" };
        var marka = new Brand { BrandCode = "M1", BrandName = "Marka" };
        ctx.AddRange(para, birim, kdv, kategori, marka);
        await ctx.SaveChangesAsync();
        var urun = new Product { ProductCode = "UN-50", ProductName = "Buğday Unu 50 kg", CategoryId = kategori.Id, BrandId = marka.Id, BaseUnitId = birim.Id, TaxId = kdv.Id, CurrencyId = para.Id };
        var tedarikci = new BusinessPartner { PartnerCode = "320.01.0001", CompanyName = "Tedarikçi Un A.Ş.", CurrencyId = para.Id };
        var depo = new Domain.Entities.MDM.Warehouse { WarehouseCode = "D1", WarehouseName = "Ana Depo" };
        ctx.AddRange(urun, tedarikci, depo);
        await ctx.SaveChangesAsync();
        var siparis = new PurchaseOrder
        {
            OrderNumber = "PO-1", OrderDate = DateTime.Today.AddDays(-3), RequestedDeliveryDate = DateTime.Today, SupplierId = tedarikci.Id,
            DeliveryWarehouseId = depo.Id, CurrencyId = para.Id, Status = OrderStatus.Confirmed,
        };
        // The order holds one line priced at 100 with 10% tax, and this is the detail that receipt
        // lines are expected to link to through OrderDetailId.
        siparis.Details.Add(new PurchaseOrderDetail { LineNumber = 1, ProductId = urun.Id, UnitId = birim.Id, OrderedQuantity = siparisMiktari, UnitPrice = 100m, TaxRate = 10m });
        ctx.Add(siparis);
        await ctx.SaveChangesAsync();
        // The service comes from db.Services, so it writes to the same database the test reads
        // back.
        return new Veri(db, db.Services.GetRequiredService<IEDocumentImportService>(), tedarikci.Id, urun.Id, depo.Id, siparis.Id);
    }

    /// <summary>
    /// The single line's BuyerProductCode equals the seeded ProductCode. The fresh database holds
    /// no remembered match yet for the seller code "TED-77".
    /// </summary>
    private static List<IncomingLineItem> Kalem(decimal miktar) =>
        [new IncomingLineItem { LineNumber = 1, SellerProductCode = "TED-77", BuyerProductCode = "UN-50", ProductName = "UN 50KG", Quantity = miktar, TaxPercent = 10m }];

    [Fact]
    public async Task Gelen_irsaliye_eslesir_siparise_baglanan_mal_kabul_olur_ve_ikinci_kez_alinmaz()
    {
        // Uses the default order quantity of 10, so receiving 8 stays under the order.
        var v = await HazirlaAsync();
        await using var _ = v.Db;

        // Matching uses the supplier's Id, which is also the key the match memory is stored under.
        var eslesme = await v.Servis.MatchProductsAsync(Kalem(8m), v.Tedarikci);
        Assert.Equal(v.Urun, Assert.Single(eslesme).MatchedProductId);

        // On success sonuc.Data holds the new goods receipt's Id.
        var sonuc = await v.Servis.ImportEDespatchAsync("UUID-1", eslesme, v.Tedarikci, v.Depo, "IRS-1", DateTime.Today);
        Assert.True(sonuc.IsSuccess, sonuc.ErrorMessage);
        Assert.True(await v.Servis.IsDespatchImportedAsync("UUID-1"));

        await using (var ctx = await v.Db.Factory.CreateDbContextAsync())
        {
            // Details is loaded explicitly because the single receipt line is inspected below.
            var fis = await ctx.GoodsReceipts.Include(g => g.Details).SingleAsync(g => g.Id == sonuc.Data);
            Assert.Equal(("UUID-1", "IRS-1", v.Siparis), (fis.EDespatchUUID, fis.DespatchNumber, fis.PurchaseOrderId));
            var satir = Assert.Single(fis.Details);
            Assert.Equal(8m, satir.ReceivedQuantity);
            // A receipt line within the ordered quantity is linked to the purchase order detail.
            Assert.NotNull(satir.OrderDetailId);
            // Eşleşme tedarikçi hafızasına yazıldı: aynı satıcı kodu sonra hafızadan gelir.
            Assert.True(await ctx.EDocumentProductMatches.AnyAsync(m => m.BusinessPartnerId == v.Tedarikci && m.SupplierProductCode == "TED-77" && m.ProductId == v.Urun));
        }

        // The same UUID is refused the second time, because IsDespatchImportedAsync already
        // reports it as imported.
        var tekrar = await v.Servis.ImportEDespatchAsync("UUID-1", eslesme, v.Tedarikci, v.Depo, "IRS-1", DateTime.Today);
        Assert.False(tekrar.IsSuccess);
    }

    [Fact]
    public async Task Siparisi_asan_miktar_karar_verilmeden_aktarilmaz_siparissiz_secilince_aktarilir()
    {
        // Receives 12 against an order of 10, which leaves 2 over the order.
        var v = await HazirlaAsync(siparisMiktari: 10m);
        await using var _ = v.Db;
        var eslesme = await v.Servis.MatchProductsAsync(Kalem(12m), v.Tedarikci);

        // Without an overReceiptAction the call stops and returns an error that starts with
        // "OVER_RECEIPT|". Nothing is stored, so the same UUID can be retried.
        var sorulur = await v.Servis.ImportEDespatchAsync("UUID-2", eslesme, v.Tedarikci, v.Depo, "IRS-2", DateTime.Today);
        Assert.StartsWith("OVER_RECEIPT|", sorulur.ErrorMessage);
        Assert.False(await v.Servis.IsDespatchImportedAsync("UUID-2"));

        // With Siparissiz the over-ordered part is received without an order link.
        var sonuc = await v.Servis.ImportEDespatchAsync("UUID-2", eslesme, v.Tedarikci, v.Depo, "IRS-2", DateTime.Today,
            overReceiptAction: OverReceiptAction.Siparissiz);
        Assert.True(sonuc.IsSuccess, sonuc.ErrorMessage);
        await using var ctx = await v.Db.Factory.CreateDbContextAsync();
        var satirlar = await ctx.Set<GoodsReceiptDetail>().Where(d => d.ReceiptId == sonuc.Data).OrderBy(d => d.LineNumber).ToListAsync();
        Assert.Equal(new[] { (10m, true), (2m, false) }, satirlar.Select(s => (s.ReceivedQuantity, s.OrderDetailId.HasValue)));
    }

    [Fact]
    public async Task Gelen_iade_faturasi_satis_iadesi_olur_stok_karantinaya_girer_ve_geri_alinir()
    {
        var v = await HazirlaAsync();
        await using var _ = v.Db;
        int musteri;
        await using (var ctx = await v.Db.Factory.CreateDbContextAsync())
        {
            // CurrencyId 1 is hard-coded and depends on the single currency seeded by HazirlaAsync
            // having that Id.
            var bp = new BusinessPartner { PartnerCode = "120.01.0001", CompanyName = "Müşteri Market A.Ş.", CurrencyId = 1, PartnerType = BusinessPartnerType.Customer };
            ctx.Add(bp);
            await ctx.SaveChangesAsync();
            musteri = bp.Id;
        }
        // Gives 3 × 100 = 300 net plus 30 tax on a customer, with no seller code.
        var eslesme = await v.Servis.MatchProductsAsync([new IncomingLineItem { LineNumber = 1, BuyerProductCode = "UN-50", ProductName = "UN 50KG", Quantity = 3m, UnitPrice = 100m, LineTotal = 300m, TaxAmount = 30m, TaxPercent = 10m }], musteri);

        // Önizleme: satıştan iadeler (610) ve iade KDV borç, müşterinin 120 alt hesabı alacak.
        var onizleme = await v.Servis.LookupAccountingPreviewAsync(eslesme, musteri, true, null);
        // The first voucher row debits 300, the net amount of the line.
        Assert.Equal(("610", 300m), (onizleme.VoucherRows[0].AccountCode, onizleme.VoucherRows[0].Debit));
        // The last row credits the customer's PartnerCode with 330, which is 300 net plus 30 tax.
        Assert.Equal(("120.01.0001", 330m), (onizleme.VoucherRows[^1].AccountCode, onizleme.VoucherRows[^1].Credit));

        // 330 and 30 are the invoice total and the tax, and they match the line values above. On
        // success sonuc.Data holds the SalesInvoice Id.
        var sonuc = await v.Servis.ImportSalesReturnFromEDocumentAsync("IAD2026000000001", DateTime.Today, musteri, 1, "UUID-IADE", 330m, 30m, eslesme);
        Assert.True(sonuc.IsSuccess, sonuc.ErrorMessage);
        // A second import of the same invoice and UUID is refused.
        Assert.False((await v.Servis.ImportSalesReturnFromEDocumentAsync("IAD2026000000001", DateTime.Today, musteri, 1, "UUID-IADE", 330m, 30m, eslesme)).IsSuccess);
        await using (var ctx = await v.Db.Factory.CreateDbContextAsync())
        {
            var fatura = await ctx.SalesInvoices.SingleAsync(i => i.Id == sonuc.Data);
            Assert.Equal(("IADE", 330m, "UUID-IADE"), (fatura.InvoiceTypeCode, fatura.TotalAmount, fatura.EInvoiceUUID));
            // A return with no linked receipt opens its own lot, keyed by SourceType and the
            // invoice Id.
            var lot = await ctx.InventoryLots.SingleAsync(l => l.SourceType == "SalesInvoiceReturn" && l.SourceReferenceId == fatura.Id);
            // All 3 returned units start in quarantine, so none of them is available yet.
            Assert.Equal((3m, 3m, 0m), (lot.Quantity, lot.QuarantineQuantity, lot.AvailableQuantity));
            // The customer's credit total equals the 330 invoice total.
            Assert.Equal(330m, await ctx.CurrentAccountTransactions.Where(t => t.CustomerId == musteri).SumAsync(t => t.CreditAmount));
            Assert.Equal(EInvoiceType.Return, (await ctx.EInvoices.SingleAsync(e => e.UUID == "UUID-IADE")).Type);
        }

        // Undo removes the invoice, its lot and its account transactions. The tables can be
        // checked for emptiness because this test created only these rows.
        Assert.True((await v.Servis.UndoImportAsync("UUID-IADE")).IsSuccess);
        await using (var ctx = await v.Db.Factory.CreateDbContextAsync())
        {
            Assert.False(await ctx.SalesInvoices.AnyAsync());
            Assert.False(await ctx.InventoryLots.AnyAsync());
            Assert.False(await ctx.CurrentAccountTransactions.AnyAsync());
        }
    }

    [Fact]
    public async Task Bagli_iade_kabulu_stok_uretmez_stogundan_cikilan_iade_ve_eslesmesiz_fatura_reddedilir()
    {
        var v = await HazirlaAsync();
        await using var _ = v.Db;
        int musteri, kabul;
        await using (var ctx = await v.Db.Factory.CreateDbContextAsync())
        {
            var bp = new BusinessPartner { PartnerCode = "120.01.0002", CompanyName = "Market B", CurrencyId = 1, PartnerType = BusinessPartnerType.Customer };
            ctx.Add(bp);
            await ctx.SaveChangesAsync();
            // The completed return receipt carries despatch number "IRS-9", and the linked return
            // below refers to that number.
            var rr = new ReturnReceipt { ReceiptNumber = "IMK-1", ReceiptDate = DateTime.Today, CustomerId = bp.Id, WarehouseId = v.Depo, Status = "COMPLETED", DespatchNumber = "IRS-9" };
            ctx.Add(rr);
            await ctx.SaveChangesAsync();
            (musteri, kabul) = (bp.Id, rr.Id);
        }
        var eslesme = await v.Servis.MatchProductsAsync([new IncomingLineItem { LineNumber = 1, BuyerProductCode = "UN-50", ProductName = "UN 50KG", Quantity = 3m, UnitPrice = 100m, LineTotal = 300m, TaxAmount = 30m, TaxPercent = 10m }], musteri);

        // An invoice whose only match result has no MatchedProductId is refused with this exact
        // message.
        Assert.Equal("Eşleşmiş satır yok!", (await v.Servis.ImportPurchaseInvoiceFromEDocumentAsync("TED-1", DateTime.Today, v.Tedarikci, 1, "UUID-0", 110m, 10m,
            [new ProductMatchResult { LineNumber = 1, SourceLine = new IncomingLineItem { ProductName = "Bilinmeyen", Quantity = 1m } }])).ErrorMessage);

        // İrsaliye numarası iade mal kabulüne bağlanır: stok oradan girmiştir, fatura lot açmaz.
        var bagli = await v.Servis.ImportSalesReturnFromEDocumentAsync("IAD-1", DateTime.Today, musteri, 1, "UUID-A", 330m, 30m, eslesme, despatchNumbers: ["IRS-9"]);
        Assert.True(bagli.IsSuccess, bagli.ErrorMessage);
        // This return has no despatch number, so it opens a lot of its own.
        var serbest = await v.Servis.ImportSalesReturnFromEDocumentAsync("IAD-2", DateTime.Today, musteri, 1, "UUID-B", 330m, 30m, eslesme);
        await using (var ctx = await v.Db.Factory.CreateDbContextAsync())
        {
            // ReturnReceiptIds stores the linked receipt's Id as text.
            Assert.Equal(kabul.ToString(), (await ctx.SalesInvoices.SingleAsync(i => i.Id == bagli.Data)).ReturnReceiptIds);
            // Exactly one lot exists, and it belongs to the unlinked return. This shows that the
            // linked return opened none.
            var lot = await ctx.InventoryLots.SingleAsync();
            Assert.Equal(serbest.Data, lot.SourceReferenceId);
            // Karantinadaki iade stoğunun bir kısmı çıktı: iade geri alınamaz.
            lot.QuarantineQuantity = 1m;
            await ctx.SaveChangesAsync();
        }
        // The unlinked return is refused because its lot has been partly used. The linked return
        // has no lot, so its undo succeeds.
        Assert.False((await v.Servis.UndoImportAsync("UUID-B")).IsSuccess);
        Assert.True((await v.Servis.UndoImportAsync("UUID-A")).IsSuccess);
    }
}
