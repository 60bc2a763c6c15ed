using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Purchasing;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Production;

/// <summary>
/// Reçete kalemlerinin stoktan karşılanabilirliği. Karar miktarı (KararMevcut) kalite onaylı,
/// aktif lotların kullanılabilir eksi rezerve miktarıdır; lot birimi kalemin birimine ürünün
/// dönüşümleriyle çevrilir. Depo verilirse yalnız o depo sayılır.
/// </summary>
public static class MaterialAvailability
{
    /// <summary>İhtiyaç kalemi: ürün, kalem birimindeki miktar, birim ve reçete satırı.</summary>
    public sealed record MalzemeKalemi(int ProductId, decimal RequiredQuantity, int UnitId, int? BOMDetailId);

    /// <summary>Bir ürünün toplam ihtiyacı ve karşılanabilir miktarı (kalem biriminde).</summary>
    public sealed record MalzemeDurumu(int ProductId, string ProductCode, string ProductName, decimal RequiredQuantity,
        decimal KararMevcut, int UnitId, string? UnitCode)
    {
        public decimal Eksik => Math.Max(0, RequiredQuantity - KararMevcut);
    }

    public static async Task<List<MalzemeDurumu>> HesaplaAsync(CyriviaDbContext ctx, IReadOnlyList<MalzemeKalemi> kalemler,
        int? warehouseId, CancellationToken ct = default)
    {
        var sonuc = new List<MalzemeDurumu>();
        if (kalemler.Count == 0) return sonuc;

        var urunIds = kalemler.Select(k => k.ProductId).Distinct().ToList();
        var urunler = await ctx.Products.AsNoTracking().Where(p => urunIds.Contains(p.Id))
            .Select(p => new { p.Id, p.ProductCode, p.ProductName }).ToDictionaryAsync(p => p.Id, ct);
        var lotlar = await ctx.Set<InventoryLot>().AsNoTracking()
            .Where(l => urunIds.Contains(l.ProductId) && l.IsActive && !l.IsDeleted
                        && l.QualityStatus == QualityStatus.Approved
                        && (warehouseId == null || l.WarehouseId == warehouseId))
            .Select(l => new { l.ProductId, l.UnitId, Miktar = l.AvailableQuantity - l.ReservedQuantity })
            .ToListAsync(ct);
        var donusumler = await ctx.ProductUnitConversions.AsNoTracking().Where(c => urunIds.Contains(c.ProductId)).ToListAsync(ct);
        var birimler = await ctx.Units.AsNoTracking().ToListAsync(ct);

        // Aynı ürün birden çok kalemde geçebilir; ilk kalemin birimi esas alınır.
        foreach (var grup in kalemler.GroupBy(k => k.ProductId))
        {
            var birimId = grup.First().UnitId;
            var ihtiyac = grup.Sum(k => OrderQuantityMath.Cevir(k.RequiredQuantity, k.UnitId, birimId, grup.Key, donusumler, birimler));
            var mevcut = lotlar.Where(l => l.ProductId == grup.Key && l.Miktar > 0)
                .Sum(l => OrderQuantityMath.Cevir(l.Miktar, l.UnitId, birimId, grup.Key, donusumler, birimler));
            urunler.TryGetValue(grup.Key, out var urun);
            sonuc.Add(new MalzemeDurumu(grup.Key, urun?.ProductCode ?? "", urun?.ProductName ?? "", ihtiyac, mevcut,
                birimId, birimler.FirstOrDefault(b => b.Id == birimId)?.UnitCode));
        }
        return sonuc;
    }
}
