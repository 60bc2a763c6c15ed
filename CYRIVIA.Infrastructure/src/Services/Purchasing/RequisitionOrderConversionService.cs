/*
 * Turns an approved purchase requisition into purchase orders inside a single transaction. Open
 * lines (catalog product, still active) are grouped by preferred supplier, and each group becomes
 * one Confirmed order delivered to the main warehouse in the default currency. Each copied line is
 * made inactive, and the requisition is marked Converted only when no open line remains, so lines
 * without a supplier keep it open for a later run. The outcome, including the first order created
 * and a summary message, is returned in DonusumSonucu.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

/// <summary>
/// Failure results set only Basarili = false and Mesaj; success results also fill the order count
/// and the first order's number and id.
/// </summary>
public sealed class DonusumSonucu
{
    public bool Basarili { get; set; }
    public int OlusanSiparisSayisi { get; set; }
    /// <summary>
    /// With several orders, only the first saved group's order is identified here; the others are
    /// reported only through OlusanSiparisSayisi.
    /// </summary>
    public string? IlkSiparisNo { get; set; }
    public int? IlkSiparisId { get; set; }
    public string Mesaj { get; set; } = "";
}

/// <summary>
/// Satınalma talebi → Satınalma siparişi dönüşümü. (ADSUOS §15)
///
/// Atanan tedarikçilerin (PreferredSupplierId) her biri için AYRI bir
/// PurchaseOrder, ana depoya teslim olarak oluşturulur.
/// Tedarikçi atanmamış kalemler açık kalır.
/// </summary>
public sealed class RequisitionOrderConversionService : IRequisitionOrderConversionService
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public RequisitionOrderConversionService(IDbContextFactory<CyriviaDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<DonusumSonucu> ConvertAsync(int requisitionId, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        await using var transaction = await context.Database.BeginTransactionAsync(ct);

        var simdi = DateTime.UtcNow;
        var talep = await context.Set<PurchaseRequisition>()
            .Include(r => r.Department)
            .FirstOrDefaultAsync(r => r.Id == requisitionId && !r.IsDeleted, ct);
        if (talep is null) return new() { Basarili = false, Mesaj = "Talep bulunamadı." };
        // A partially converted requisition stays Approved, so this can run again after suppliers
        // are assigned. Lines copied on an earlier run are inactive and are skipped.
        if (talep.Status != RequisitionStatus.Approved)
            return new() { Basarili = false, Mesaj = $"Yalnızca Onaylandı durumundaki talepler siparişe dönüştürülebilir. (Durumu: {talep.Status})" };

        // Siparişe aktarılmış satır pasif (IsActive = false) olur; açık kalemler katalog ürünü olan
        // aktif satırlardır.
        var kalemler = await context.Set<PurchaseRequisitionDetail>()
            .Where(d => d.RequisitionId == requisitionId && !d.IsDeleted)
            .ToListAsync(ct);
        var atananKalemler = kalemler
            .Where(d => d.ProductId.HasValue && d.IsActive)
            .ToList();

        // These are open catalog lines with no supplier; they create no order and are only counted
        // in the messages.
        var atanmamis = atananKalemler
            .Where(d => !d.PreferredSupplierId.HasValue)
            .ToList();

        var tedarikciGruplari = atananKalemler
            .Where(d => d.PreferredSupplierId.HasValue)
            .GroupBy(d => d.PreferredSupplierId!.Value)
            .ToList();

        // Sipariş bir tedarikçiye yazılır; tedarikçisi atanmamış kalem açık kalır ve mesajda
        // bildirilir.
        var olusacakSiparisSayisi = tedarikciGruplari.Count;
        // This and the other early returns happen before anything is written, so leaving the
        // transaction uncommitted discards nothing.
        if (olusacakSiparisSayisi == 0)
            return new()
            {
                Basarili = false,
                Mesaj = atanmamis.Count > 0
                    ? $"{atanmamis.Count} kalemin tedarikçisi atanmamış — önce tedarikçi seçin."
                    : "Aktarılacak açık kalem yok."
            };

        // Varsayılan PB — yoksa TRY
        var varsayilanPb = await context.Set<Currency>()
            .Where(c => c.IsDefault)
            .Select(c => c.Id)
            .FirstOrDefaultAsync(ct);
        // FirstOrDefaultAsync on an int projection yields 0 when no row matches, which is why 0
        // means "no default currency" before the lookup by the TRY code.
        if (varsayilanPb == 0)
            varsayilanPb = await context.Set<Currency>()
                .Where(c => c.CurrencyCode == "TRY")
                .Select(c => c.Id)
                .FirstOrDefaultAsync(ct);

        var anaDepo = await context.Set<Domain.Entities.MDM.Warehouse>()
            .Where(w => w.IsMainWarehouse)
            .Select(w => w.Id)
            .FirstOrDefaultAsync(ct);
        if (anaDepo == 0)
            return new() { Basarili = false, Mesaj = "Ana depo tanımlı değil — siparişin teslim deposu belirlenemedi." };

        // KDV oranı ürünün vergisinden; tanımsızsa sipariş ekranının varsayılanı (%20).
        var urunIdleri = atananKalemler.Select(d => d.ProductId!.Value).Distinct().ToList();
        // Maps each product id to its tax rate, using 20 when the product has no Tax. A product
        // missing from the dictionary also gets 20, through GetValueOrDefault below.
        var kdvOranlari = await context.Set<Domain.Entities.MDM.Product>()
            .Where(p => urunIdleri.Contains(p.Id))
            .Select(p => new { p.Id, Oran = p.Tax != null ? (decimal?)p.Tax.Rate : null })
            .ToDictionaryAsync(p => p.Id, p => p.Oran ?? 20m, ct);

        var ilkSiparisNo = string.Empty;
        int? ilkSiparisId = null;

        // === Tedarikçi bazlı gruplar ===
        foreach (var grup in tedarikciGruplari)
        {
            // A new sequence value is taken for each order, and D6 zero-pads it; for example, 42
            // becomes "PO000042".
            var seq = await CyriviaDbContext.NextSequenceBaseAsync(context, "OrderSeq", ct);
            var siparis = new PurchaseOrder
            {
                OrderNumber = $"PO{seq:D6}",
                OrderDate = simdi,
                RequestedDeliveryDate = talep.RequiredDate,
                SupplierId = grup.Key,
                DeliveryWarehouseId = anaDepo,
                CurrencyId = varsayilanPb,
                Status = OrderStatus.Confirmed,
                CreatedBy = talep.RequestedById,
                Notes = $"Satınalma talebinden oluşturuldu: {talep.RequisitionNumber}",
            };

            var satirNo = 0;
            foreach (var d in grup.OrderBy(x => x.LineNumber))
            {
                // A missing estimated price becomes 0. Example: quantity 3, price 12.50 and rate
                // 20 give LineTotal 37.50 and TaxAmount 7.50. Math.Round uses banker's rounding by
                // default, so 0.125 becomes 0.12.
                var fiyat = d.EstimatedUnitPrice ?? 0m;
                var kdv = kdvOranlari.GetValueOrDefault(d.ProductId!.Value, 20m);
                siparis.Details.Add(new PurchaseOrderDetail
                {
                    LineNumber = ++satirNo,
                    ProductId = d.ProductId!.Value,
                    OrderedQuantity = d.RequestedQuantity,
                    UnitId = d.UnitId,
                    UnitPrice = fiyat,
                    LineTotal = d.RequestedQuantity * fiyat,
                    TaxRate = kdv,
                    TaxAmount = Math.Round(d.RequestedQuantity * fiyat * kdv / 100m, 2),
                });
                // Once a line has been copied to an order it is made inactive, and that keeps
                // it out of the remaining-lines check further down.
                d.IsActive = false;
            }
            // Header totals are sums of the line values, so the order's tax is the sum of taxes
            // already rounded per line.
            siparis.Subtotal = siparis.Details.Sum(x => x.LineTotal);
            siparis.TaxAmount = siparis.Details.Sum(x => x.TaxAmount);
            siparis.TotalAmount = siparis.Subtotal + siparis.TaxAmount;

            await context.AddAsync(siparis, ct);
            // Saving each order here makes the generated siparis.Id available for the first-order
            // fields below. It also writes the IsActive changes tracked so far, all still inside
            // the uncommitted transaction.
            await context.SaveChangesAsync(ct);

            if (string.IsNullOrEmpty(ilkSiparisNo))
            {
                ilkSiparisNo = siparis.OrderNumber;
                ilkSiparisId = siparis.Id;
            }
        }

        // Bekleyen kalem kalmadıysa talep Dönüştürüldü olur.
        var acikKalemler = kalemler.Where(d => d.ProductId.HasValue && d.IsActive).ToList();
        // ??= keeps an order id set by an earlier partial conversion rather than overwriting it.
        talep.ConvertedToOrderId ??= ilkSiparisId;
        // Every grouped line is now inactive, so the remaining open lines are exactly the
        // unassigned ones, and the status becomes Converted only when there were none. With 2
        // orders the note reads "(1 talep → 2 sipariş)".
        if (acikKalemler.Count == 0)
        {
            talep.Status = RequisitionStatus.Converted;
            talep.Notes = (talep.Notes == null ? "" : talep.Notes + " ") + $"Siparişe dönüştürüldü (1 talep → {olusacakSiparisSayisi} sipariş).";
        }
        talep.ModifiedDate = simdi;

        // This flushes the detail rows and the state change before the single commit.
        await context.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);

        // For example, 2 orders with 1 unassigned line give "2 sipariş oluşturuldu." followed by
        // the open-line sentence.
        var mesaj = olusacakSiparisSayisi == 1
            ? $"Sipariş oluşturuldu: {ilkSiparisNo}"
            : $"{olusacakSiparisSayisi} sipariş oluşturuldu.";
        if (atanmamis.Count > 0)
            mesaj += $" {atanmamis.Count} kalem tedarikçisi atanmadığı için açık kaldı.";
        return new()
        {
            Basarili = true,
            OlusanSiparisSayisi = olusacakSiparisSayisi,
            IlkSiparisNo = ilkSiparisNo,
            IlkSiparisId = ilkSiparisId,
            Mesaj = mesaj,
        };
    }
}
