using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

/// <summary>
/// Sipariş bazlı rezerve (kabul edilen) hesabında
/// sipariş birimine dönüştürme yardımcıları:
/// - <see cref="Cevir"/>: Domain'deki tenant-bağımsız çekirdek etrafında ince sarmalayıcı.
/// - <see cref="RezerveByOrderDetailAsync"/>: Bir listedeki sipariş detayları için
///   SİPARİŞ biriminde rezerve sözlüğü.
/// </summary>
public static class OrderQuantityMath
{
    /// <summary>
    /// Tenant-bağımsız çekirdekten gelen dönüşüm (null veya pozitif olmayan sonuç) → orijinal değere düş.
    /// </summary>
    public static decimal Cevir(
        decimal miktar,
        int kaynakBirimId,
        int hedefBirimId,
        int productId,
        IEnumerable<ProductUnitConversion> pucs,
        IEnumerable<Unit> units)
    {
        // Same unit or zero quantity needs no conversion, so the helper is not called.
        if (kaynakBirimId == hedefBirimId || miktar == 0m)
            return miktar;

        decimal? sonuc = Domain.Helpers.UnitConversionHelper.Convert(
            miktar, kaynakBirimId, hedefBirimId,
            pucs.Where(c => c.ProductId == productId), units);

        // A null or non-positive conversion result falls back to the unconverted quantity, so an
        // unknown conversion silently keeps the source unit's number.
        return sonuc is { } d && d > 0m ? d : miktar;
    }

    /// <summary>
    /// Verilen sipariş detayları için <c>sipariş_detay → SİPARİŞ birimindeki rezerve miktar</c>
    /// sözlüğü. Rezerve = henüz stok lotuna bağlanmamış aktif fiş kalemlerinin <c>AcceptedQuantity</c>
    /// toplamı (silinmiş/iptal edilmiş fişler ve isteğe bağlı hariç tutulan fiş dışında); dönüşüm
    /// çekirdeği üzerinden <c>detay.UnitId → sipariş birimi</c>. Birimler farklı değilse dönüşüm
    /// sorgusu yapılmaz. Dönüşüm bilinmiyorsa orijinal değere sessiz düşüş.
    /// </summary>
    public static async Task<Dictionary<int, decimal>> RezerveByOrderDetailAsync(
        CyriviaDbContext context,
        IEnumerable<int> orderDetailIds,
        int? haricReceiptId = null,
        CancellationToken ct = default)
    {
        // A null or empty id list returns an empty dictionary without touching the database;
        // duplicates are removed before the query.
        var ids = orderDetailIds?.Distinct().ToList() ?? new List<int>();
        if (ids.Count == 0)
            return new Dictionary<int, decimal>();
        int haric = haricReceiptId ?? 0;

        // Only receipt lines not yet tied to a stock lot, not deleted, and on a receipt that is
        // neither deleted nor CANCELLED count as reserved; haric of 0 or less disables the receipt
        // exclusion.
        var raw = await context.Set<GoodsReceiptDetail>()
            .Where(d => d.OrderDetailId != null && ids.Contains(d.OrderDetailId.Value)
                        && d.InventoryLotId == null
                        && !d.IsDeleted
                        && (haric <= 0 || d.ReceiptId != haric)
                        && !d.GoodsReceipt.IsDeleted
                        && d.GoodsReceipt.Status != "CANCELLED")
            .Select(d => new { DetailId = d.OrderDetailId!.Value, d.ProductId, d.UnitId, d.AcceptedQuantity })
            .AsNoTracking()
            .ToListAsync(ct);

        // With no reserved receipt lines there is nothing to convert, so the order-unit lookup is
        // skipped.
        if (raw.Count == 0)
            return new Dictionary<int, decimal>();

        var siparisBirimById = await context.PurchaseOrderDetails
            .AsNoTracking()
            .Where(d => ids.Contains(d.Id))
            .Select(d => new { d.Id, d.UnitId })
            .ToListAsync(ct);
        var siparisBirimByDetail = siparisBirimById.ToDictionary(x => x.Id, x => x.UnitId);

        // Conversions and units are loaded only when at least one receipt line's unit differs from
        // its order line's unit; otherwise the empty lists are never consulted because Cevir
        // returns early.
        bool birimFarkliVarmi = raw.Any(x => siparisBirimByDetail.TryGetValue(x.DetailId, out var sb) && sb != x.UnitId);
        List<ProductUnitConversion> pucs = new();
        List<Unit> units = new();
        if (birimFarkliVarmi)
        {
            var pids = raw.Select(x => x.ProductId).Distinct().ToList();
            pucs = await context.ProductUnitConversions
                .Where(c => !c.IsDeleted && pids.Contains(c.ProductId))
                .AsNoTracking()
                .ToListAsync(ct);
            units = await context.Units.Where(u => !u.IsDeleted).AsNoTracking().ToListAsync(ct);
        }

        var rezerve = new Dictionary<int, decimal>();
        foreach (var r in raw)
        {
            // An order line missing from the lookup falls back to the receipt unit, so Cevir
            // returns the quantity unchanged.
            int siparisBirimi = siparisBirimByDetail.TryGetValue(r.DetailId, out var sb) ? sb : r.UnitId;
            decimal donusum = Cevir(r.AcceptedQuantity, r.UnitId, siparisBirimi, r.ProductId, pucs, units);
            // Several receipt lines for the same order line are summed after conversion, e.g. 2
            // boxes of 12 plus 6 pieces gives 30 pieces.
            rezerve[r.DetailId] = (rezerve.TryGetValue(r.DetailId, out var eski) ? eski : 0m) + donusum;
        }
        return rezerve;
    }

    /// <summary>
    /// Tek bir miktarı <c>kaynakBirimId</c>'den <c>hedefBirimId</c>'ye çevirir; dönüşüm
    /// yapılamıyorsa (helper null döndürür veya sonuç pozitif değilse) orijinal <paramref name="miktar"/>
    /// sessizce döndürülür. Aynı birim veya sıfırsa işlem yapılmaz.
    /// </summary>
    public static async Task<decimal> SiparisBirimineCevirAsync(
        CyriviaDbContext context,
        int productId,
        decimal miktar,
        int kaynakBirimId,
        int hedefBirimId,
        CancellationToken ct = default)
    {
        if (kaynakBirimId == hedefBirimId || miktar == 0m)
            return miktar;

        // Conversions are loaded for this product only; units are loaded in full because the
        // conversion may go through any unit.
        int pid = productId;
        var pucs = await context.ProductUnitConversions
            .Where(c => !c.IsDeleted && c.ProductId == pid)
            .AsNoTracking()
            .ToListAsync(ct);
        var units = await context.Units
            .Where(u => !u.IsDeleted)
            .AsNoTracking()
            .ToListAsync(ct);
        return Cevir(miktar, kaynakBirimId, hedefBirimId, productId, pucs, units);
    }
}
