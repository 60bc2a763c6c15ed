using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Enums.Purchasing;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

/// <summary>
/// This is the outcome of a conversion. IlkSiparisNo and IlkSiparisId point to the first order
/// created, and they stay empty on failure.
/// </summary>
public sealed class DonusumSonucu
{
    public bool Basarili { get; set; }
    public int OlusanSiparisSayisi { get; set; }
    public string? IlkSiparisNo { get; set; }
    public int? IlkSiparisId { get; set; }
    public string Mesaj { get; set; } = "";
}

/// <summary>
/// Satınalma talebi → Satınalma siparişi dönüşümü. (ADSUOS §15)
///
/// Atanan tedarikçilerin (PreferredSupplierId) her biri için AYRI bir
/// PurchaseOrder oluşturulur.
/// Tedarikçi atanmamış kalemler için ana depoya tek bir fiyatsız
/// sipariş oluşturulur.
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
        // All orders, detail rows and the request state change share one transaction. Returning
        // early without a commit discards everything written up to that point.
        await using var transaction = await context.Database.BeginTransactionAsync(ct);

        var simdi = DateTime.UtcNow;
        var talep = await context.Set<PurchaseRequisition>()
            .Include(r => r.Details)
            .ThenInclude(d => d.Product)
            .Include(r => r.Department)
            .FirstOrDefaultAsync(r => r.Id == requisitionId && r.RecordStatus == RecordStatus.Active, ct);
        if (talep is null) return new() { Basarili = false, Mesaj = "Talep bulunamadı." };
        if (talep.OnaylamaDurumu != OnaylamaDurumu.Onaylandi)
            return new() { Basarili = false, Mesaj = $"Yalnızca Onaylandı durumundaki talepler siparişe dönüştürülebilir. (Durumu: {talep.OnaylamaDurumu})" };

        // Atanan tedarikçileri grupla
        var atananKalemler = talep.Details
            .Where(d => d.ProductId.HasValue && !d.ConvertedToOrderDetailId.HasValue)
            .ToList();

        var atanmamis = atananKalemler
            .Where(d => !d.PreferredSupplierId.HasValue)
            .ToList();

        var tedarikciGruplari = atananKalemler
            .Where(d => d.PreferredSupplierId.HasValue)
            .GroupBy(d => d.PreferredSupplierId!.Value)
            .ToList();

        // Example: two suppliers plus some unassigned lines gives 2 + 1 = 3 orders.
        var olusacakSiparisSayisi =
            tedarikciGruplari.Count + (atanmamis.Count > 0 ? 1 : 0);
        if (olusacakSiparisSayisi == 0)
            return new() { Basarili = false, Mesaj = "Aktarılacak açık kalem yok." };

        // Varsayılan PB — yoksa TRY
        var varsayilanPb = await context.Set<Currency>()
            .Where(c => c.IsDefault)
            .Select(c => c.Id)
            .FirstOrDefaultAsync(ct);
        // A result of 0 means no default currency row was found, so the code tries the row with
        // code TRY instead. If neither exists, the value stays 0.
        if (varsayilanPb == 0)
            varsayilanPb = await context.Set<Currency>()
                .Where(c => c.CurrencyCode == "TRY")
                .Select(c => c.Id)
                .FirstOrDefaultAsync(ct);

        var ilkSiparisNo = string.Empty;
        int? ilkSiparisId = null;

        // === Tedarikçi bazlı gruplar ===
        foreach (var grup in tedarikciGruplari)
        {
            // Fiyat/PB bilgisi varsayılandan alınır.
            var siparis = new PurchaseOrder
            {
                Id = default,
                RecordStatus = RecordStatus.Active,
                RecordDate = simdi,
                CreatedByUserId = talep.RequestedById,
                ConvertedFromRequisitionId = requisitionId,
                OrderDate = simdi,
                DeliveryDate = simdi,
                SupplierId = grup.Key,
                CurrencyId = varsayilanPb,
                FaturaTipi = FaturaTipi.Faturali,
                Notes = $"Satınalma talebinden oluşturuldu: {talep.RequisitionNumber}",
            };

            var seq = await CyriviaDbContext.NextSequenceBaseAsync(context, "OrderSeq", ct);
            // The order number is the part of the requisition number before the first ':'
            // multiplied by 1000, plus the sequence value, padded to six digits. For example, 12
            // and 34 give "012034". int.Parse throws if that part is not numeric.
            siparis.PurchaseOrderNumber = (int.Parse(talep.RequisitionNumber.Split(':')[0]) * 1000 + seq).ToString("D6");

            await context.AddAsync(siparis, ct);
            // This save gives the order its Id before the detail rows that reference it are built.
            await context.SaveChangesAsync(ct);

            foreach (var d in grup)
            {
                var detail = new PurchaseOrderDetail
                {
                    Id = default,
                    RecordStatus = RecordStatus.Active,
                    RecordDate = simdi,
                    CreatedByUserId = talep.RequestedById,
                    PurchaseOrderId = siparis.Id,
                    ProductId = d.ProductId!.Value,
                    Quantity = d.RequestedQty,
                    Description = d.Product?.ProductName ?? d.CustomDescription ?? "",
                };
                await context.AddAsync(detail, ct);
                // Once a line has been copied to an order it is marked Cancelled, and that keeps
                // it out of the remaining-lines check further down.
                d.RecordStatus = RecordStatus.Cancelled;
            }

            if (string.IsNullOrEmpty(ilkSiparisNo))
            {
                ilkSiparisNo = siparis.PurchaseOrderNumber;
                ilkSiparisId = siparis.Id;
            }
        }

        // === Tedarikçi atanmamış kalemler ===
        if (atanmamis.Count > 0)
        {
            var acikDepo = await context.Set<Warehouse>()
                .Where(w => w.IsMainWarehouse)
                .Select(w => w.Id)
                .FirstOrDefaultAsync(ct);
            // This early return happens after the supplier orders were saved but before the
            // commit, so those orders are rolled back when the transaction is disposed.
            if (acikDepo == 0)
                return new() { Basarili = false, Mesaj = "Sistem ayarlarında Lokasyon[0] bulunamadı." };

            // Fiyatsız sipariş — ana depoya.
            var siparis = new PurchaseOrder
            {
                Id = default,
                RecordStatus = RecordStatus.Active,
                RecordDate = simdi,
                CreatedByUserId = talep.RequestedById,
                ConvertedFromRequisitionId = requisitionId,
                OrderDate = simdi,
                DeliveryDate = simdi,
                WarehouseId = acikDepo,
                CurrencyId = varsayilanPb,
                FaturaTipi = FaturaTipi.Faturali,
                Notes = $"Satınalma talebinden oluşturuldu (tedarikçi atanmamış): {talep.RequisitionNumber}",
            };

            var seqF = await CyriviaDbContext.NextSequenceBaseAsync(context, "OrderSeq", ct);
            // This order splits the requisition number on '.', while the supplier orders split it
            // on ':'. The same requisition number can therefore produce different prefixes here.
            siparis.PurchaseOrderNumber = (int.Parse(talep.RequisitionNumber.Split('.')[0]) * 1000 + seqF).ToString("D6");

            await context.AddAsync(siparis, ct);
            await context.SaveChangesAsync(ct);

            foreach (var d in atanmamis)
            {
                if (d.ProductId == null) continue;
                var detail = new PurchaseOrderDetail
                {
                    Id = default,
                    RecordStatus = RecordStatus.Active,
                    RecordDate = simdi,
                    CreatedByUserId = talep.RequestedById,
                    PurchaseOrderId = siparis.Id,
                    ProductId = d.ProductId.Value,
                    Quantity = d.RequestedQty,
                    Description = d.Product?.ProductName ?? d.CustomDescription ?? "",
                };
                await context.AddAsync(detail, ct);
                d.RecordStatus = RecordStatus.Cancelled;
            }

            if (string.IsNullOrEmpty(ilkSiparisNo))
            {
                ilkSiparisNo = siparis.PurchaseOrderNumber;
                ilkSiparisId = siparis.Id;
            }
        }

        // Bekleyen kalem kalmadıysa talebi Donusturuldu (ConvertedToOrder) yap
        var actirilacakKalemler = talep.Details
            .Where(d => d.ProductId.HasValue && !d.ConvertedToOrderDetailId.HasValue && d.RecordStatus != RecordStatus.Cancelled)
            .ToList();
        if (actirilacakKalemler.Count == 0)
        {
            // This filter checks only the id, not the current state. The Onaylandi check made at
            // load time is what guards the transition.
            await CyriviaDbContext.TrySetStateAsync(context, transaction, requisitionId, "PurchaseRequisition",
                from: context.Set<PurchaseRequisition>().Where(r => r.Id == requisitionId),
                configure: r =>
                {
                    r.OnaylamaDurumu = OnaylamaDurumu.Donusturuldu;
                    r.ClosedByUserId = talep.RequestedById;
                    r.ClosedDate = simdi;
                    r.Notes = (r.Notes == null ? "" : r.Notes + " ") + $"Siparişe dönüştürüldü (1 talep → {olusacakSiparisSayisi} sipariş).";
                });
        }

        // This flushes the detail rows and the Cancelled markings before the single commit.
        await context.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);

        return new()
        {
            Basarili = true,
            OlusanSiparisSayisi = olusacakSiparisSayisi,
            IlkSiparisNo = ilkSiparisNo,
            IlkSiparisId = ilkSiparisId,
            Mesaj = olusacakSiparisSayisi == 1
                ? $"Sipariş oluşturuldu: {ilkSiparisNo}"
                : $"{olusacakSiparisSayisi} sipariş oluşturuldu.",
        };
    }
}
