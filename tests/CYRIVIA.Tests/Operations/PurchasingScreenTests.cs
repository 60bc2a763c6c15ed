/*
 * These tests cover the purchasing screens: quotations, order and invoice editing, goods receipt
 * and requisition conversion. Each builds the shared fixture and writes its setup rows straight to
 * the database. It then runs a view model save, or the conversion service, and reads the results
 * back in a new context. TalepAsync, BekleAsync and Kullanici come from WarehouseScreenTests
 * through the static import. Totals are checked against hand-worked sums of quantity × price plus
 * each line's VAT.
 */
using CYRIVIA.Application.Interfaces.Purchasing;
using CYRIVIA.Desktop.ViewModels.Purchasing;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Services.Purchasing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static CYRIVIA.Tests.Operations.OperationsFixture;
using static CYRIVIA.Tests.Operations.WarehouseScreenTests;
using OrderStatus = CYRIVIA.Domain.Enums.OrderStatus;
using PurchaseRequisition = CYRIVIA.Domain.Entities.Purchasing.PurchaseRequisition;

namespace CYRIVIA.Tests.Operations;

/// <summary>Satın alma ekranlarının işleri, ekranın view model'i üzerinden.</summary>
public class PurchasingScreenTests
{
    /// <summary>
    /// Inserts one purchase order for the fixture's supplier, main warehouse and currency, with the
    /// given status and lines. The number is always "PO-T1", so each test can create only one. The
    /// entity is returned after the save, so its Id is filled in.
    /// </summary>
    private static async Task<PurchaseOrder> SiparisAsync(Tests.Support.TestDatabase db, Temel t, OrderStatus durum, params PurchaseOrderDetail[] satirlar)
    {
        await using var ctx = await db.Factory.CreateDbContextAsync();
        var po = new PurchaseOrder
        {
            OrderNumber = "PO-T1", OrderDate = DateTime.Today, SupplierId = t.Tedarikci, DeliveryWarehouseId = t.AnaDepo,
            RequestedDeliveryDate = DateTime.Today, CurrencyId = t.Para, Status = durum
        };
        foreach (var s in satirlar) po.Details.Add(s);
        ctx.Add(po);
        await ctx.SaveChangesAsync();
        return po;
    }

    [Fact]
    public async Task HandEnteredQuotations_AllReachTheComparison()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        var talepId = await TalepAsync(db, t, RequisitionStatus.Approved);
        foreach (var no in new[] { "PQ-4026", "PQ-4004" })
        {
            // Kayıttan sonra geri dönüş ana pencereyi ister; burada yok, teklif yine kaydedilmiş olmalı.
            var form = new PurchaseQuotationFormViewModel(db.Factory, sp);
            await form.InitializeForNewAsync(talepId);
            form.QuotationNumber = no;
            // The fixture has a single supplier, so Single picks it and would throw if there were
            // more.
            form.SelectedSupplier = form.Suppliers.Single();
            await form.SaveCommand.ExecuteAsync(null);
        }
        // The second constructor argument is passed as null and is not used by this path.
        var karsilastirma = new QuotationComparisonViewModel(db.Factory, null!, sp.GetRequiredService<IRequisitionOrderConversionService>());

        await karsilastirma.InitializeForRequisitionAsync(talepId);

        // Both hand-entered quotations must appear as columns, in the order they were saved.
        Assert.Equal(new[] { "PQ-4026", "PQ-4004" }, karsilastirma.Sutunlar.Select(s => s.Teklif.QuotationNumber));
    }

    [Fact]
    public async Task EditingAPurchaseOrder_KeepsEachLinesVat()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        var po = await SiparisAsync(db, t, OrderStatus.Draft,
            new PurchaseOrderDetail { LineNumber = 1, ProductId = t.Un, OrderedQuantity = 100m, UnitId = t.Kg, UnitPrice = 15m, LineTotal = 1500m, TaxRate = 20m, TaxAmount = 300m },
            new PurchaseOrderDetail { LineNumber = 2, ProductId = t.Seker, OrderedQuantity = 20m, UnitId = t.Kg, UnitPrice = 30m, LineTotal = 600m, TaxRate = 10m, TaxAmount = 60m });
        var vm = new EditPurchaseOrderViewModel(db.Factory, sp);
        await vm.InitializeForEditAsync(po.Id);

        // Only Un's quantity changes, from 100 to 110; Şeker's 10% line must keep its rate and not
        // take Un's or a default rate.
        vm.EditingDetails.Single(d => d.ProductId == t.Un).OrderedQuantity = 110m;
        await vm.SaveCommand.ExecuteAsync(null);

        await using var ctx = await db.Factory.CreateDbContextAsync();
        var kayit = await ctx.PurchaseOrders.Include(p => p.Details).SingleAsync(p => p.Id == po.Id);
        // 110 × 15 = 1650 (%20 → 330) + 20 × 30 = 600 (%10 → 60)
        Assert.Equal((2250m, 390m, 2640m), (kayit.Subtotal, kayit.TaxAmount, kayit.TotalAmount));
        // Un's line keeps its 20% rate, and its VAT is recomputed from 1650 to 330.
        Assert.Equal((20m, 330m), kayit.Details.Where(d => d.ProductId == t.Un).Select(d => (d.TaxRate, d.TaxAmount)).Single());
    }

    [Fact]
    public async Task CreateGoodsReceipt_RefusesMoreThanTheOrderHasOpen()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        await SiparisAsync(db, t, OrderStatus.Confirmed,
            new PurchaseOrderDetail { LineNumber = 1, ProductId = t.Un, OrderedQuantity = 40m, ReceivedQuantity = 25m, UnitId = t.Kg, UnitPrice = 12m });
        var vm = new CreateGoodsReceiptViewModel(db.Factory, new Kullanici());
        await vm.InitializeAsync();
        vm.SelectedOrder = vm.OpenOrders.Single();
        // Selecting an order fills Lines without being awaited, so the test polls until one line
        // has appeared.
        await BekleAsync(() => vm.Lines.Count == 1);
        // The open 15 is offered as the default accepted quantity.
        Assert.Equal(15m, vm.Lines[0].AcceptedQuantity);

        // Both received and accepted are raised to 50, above the 15 still open.
        vm.Lines[0].ReceivedQuantity = vm.Lines[0].AcceptedQuantity = 50m;
        await vm.SaveCommand.ExecuteAsync(null);

        Assert.Contains("sipariş kalanı aşıldı", vm.ErrorMessage);
        await using var ctx = await db.Factory.CreateDbContextAsync();
        // The refused save must not leave a goods receipt behind.
        Assert.False(await ctx.GoodsReceipts.AnyAsync());
    }

    [Fact]
    public async Task EditingAPurchaseInvoice_RecomputesVatFromTheChosenRateAndPrice()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        int faturaId, kdv10Id;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // Two tax rows exist so the line can switch from the 20% tax to the 10% one.
            var kdv20 = new Tax { TaxCode = "KDV20", TaxName = "KDV %20", Rate = 20m };
            var kdv10 = new Tax { TaxCode = "KDV10", TaxName = "KDV %10", Rate = 10m };
            ctx.AddRange(kdv20, kdv10);
            await ctx.SaveChangesAsync();
            var fatura = new PurchaseInvoice { InvoiceNumber = "AF-1", InvoiceDate = DateTime.Today, SupplierId = t.Tedarikci, CurrencyId = t.Para, Status = PurchaseInvoiceStatus.Draft };
            // The line starts at 10 × 12 = 120 with 20% VAT, which is 24.
            fatura.Details.Add(new PurchaseInvoiceDetail { LineNumber = 1, ProductId = t.Un, Quantity = 10m, UnitId = t.Kg, UnitPrice = 12m, LineTotal = 120m, TaxId = kdv20.Id, TaxAmount = 24m, IsActive = true });
            ctx.Add(fatura);
            await ctx.SaveChangesAsync();
            (faturaId, kdv10Id) = (fatura.Id, kdv10.Id);
        }
        var vm = new EditPurchaseInvoiceViewModel(db.Factory, sp);
        await vm.InitializeForEditAsync(faturaId);

        var satir = vm.EditingDetails.Single();
        (satir.UnitPrice, satir.TaxId) = (15m, kdv10Id);
        await vm.SaveCommand.ExecuteAsync(null);

        await using var kontrol = await db.Factory.CreateDbContextAsync();
        var kayit = await kontrol.PurchaseInvoices.Include(i => i.Details).SingleAsync(i => i.Id == faturaId);
        // 10 × 15 = 150, %10 → 15
        Assert.Equal((15m, 15m, 165m), (kayit.Details.Single().TaxAmount, kayit.TaxAmount, kayit.TotalAmount));
    }

    [Fact]
    public async Task RequisitionConversion_WritesOrderVatFromTheProductsTax()
    {
        var (db, sp, t) = await KurAsync();
        await using var _ = db;
        // TalepAsync creates an approved requisition with Un 25 and Şeker 5.
        var talepId = await TalepAsync(db, t, RequisitionStatus.Approved);
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var kdv10 = new Tax { TaxCode = "KDV10", TaxName = "KDV %10", Rate = 10m };
            ctx.Add(kdv10);
            await ctx.SaveChangesAsync();
            (await ctx.Products.FindAsync(t.Un))!.TaxId = kdv10.Id;
            await ctx.SaveChangesAsync();
        }

        var donusum = await sp.GetRequiredService<IRequisitionOrderConversionService>().ConvertAsync(talepId);

        Assert.True(donusum.Basarili, donusum.Mesaj);
        await using var kontrol = await db.Factory.CreateDbContextAsync();
        // IlkSiparisId is the first order the conversion created; its header totals must include
        // both lines' VAT.
        var po = await kontrol.PurchaseOrders.SingleAsync(p => p.Id == donusum.IlkSiparisId);
        // Un 25 × 12 = 300 (%10 → 30), şeker 5 × 30 = 150 (vergisi yok, %20 → 30)
        Assert.Equal((450m, 60m, 510m), (po.Subtotal, po.TaxAmount, po.TotalAmount));
    }
}
