/*
 * Resolves product alternative groups from the Products table, where group membership is the key
 * that AlternativeGroups.GrupAnahtari returns for a product's MasterProductId and Id, and
 * AyniGrupta builds the query filter for a set of such keys. GrupUyeleriAsync maps each requested
 * product to its group members. GrupStokuAsync reuses it to collect member ids, then sums sellable
 * lot quantities per product, warehouse and unit, and GrupDokumu turns those rows into one line of
 * text. AdaylarAsync separately builds an ordered candidate list for each BOM line. Every method
 * reads with AsNoTracking and keeps no state between calls.
 */
using CYRIVIA.Application.DTOs.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Warehouse;

namespace CYRIVIA.Infrastructure.Services.MDM;

/// <summary>
/// Ürün alternatif gruplarını çözer: grup üyeleri, BOM satırı için aday ürünler ve grubun satılabilir stoğu.
/// </summary>
public static class AlternativeGroupResolver
{
    /// <summary>
    /// Verilen ürünlerin grup üyelerini çözer.
    /// Dönüş: productId → aynı gruptaki aktif ürünler (sorulan ürün her zaman dahil), önce ana ürün, sonra koda göre.
    /// </summary>
    public static async Task<Dictionary<int, List<GrupUyesi>>> GrupUyeleriAsync(
        CyriviaDbContext context,
        IEnumerable<int> productIds,
        CancellationToken ct = default)
    {
        // Duplicates and ids of zero or less are dropped, and a null input becomes an empty list,
        // so the method returns an empty dictionary without touching the database.
        var ids = productIds?.Distinct().Where(i => i > 0).ToList() ?? new List<int>();
        var sonuc = new Dictionary<int, List<GrupUyesi>>();
        if (ids.Count == 0) return sonuc;

        var rows = await context.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.MasterProductId })
            .ToListAsync(ct);
        // Requested ids that match no product get no entry in the result dictionary.
        if (rows.Count == 0) return sonuc;

        // Products that share a group yield a single key. All members of those groups, including
        // inactive and deleted ones, come back in one query and are filtered in memory below.
        var anahtarlar = rows.Select(p => AlternativeGroups.GrupAnahtari(p.MasterProductId, p.Id)).Distinct().ToList();
        var ayniGruptaki = await context.Products.AsNoTracking()
            .Where(AlternativeGroups.AyniGrupta(anahtarlar))
            .Select(p => new
            {
                p.Id,
                p.ProductCode,
                p.ProductName,
                p.BaseUnitId,
                p.IsActive,
                p.IsDeleted,
                p.MasterProductId
            })
            .ToListAsync(ct);

        foreach (var p in rows)
        {
            var anahtar = AlternativeGroups.GrupAnahtari(p.MasterProductId, p.Id);
            // The requested product is kept even when it is inactive or deleted, while other
            // members must be active and not deleted. Sorting descending on the missing
            // MasterProductId puts the group head first, because true sorts after false. Ties are
            // then ordered by code. Example: asking for an inactive variant returns the head, then
            // the variant and other active members by code, with the variant flagged as not
            // active.
            sonuc[p.Id] = ayniGruptaki
                .Where(u => AlternativeGroups.GrupAnahtari(u.MasterProductId, u.Id) == anahtar)
                .Where(u => u.Id == p.Id || (u.IsActive && !u.IsDeleted))
                .OrderByDescending(u => !u.MasterProductId.HasValue)
                .ThenBy(u => u.ProductCode)
                .Select(u => new GrupUyesi(u.Id, u.ProductCode, u.ProductName, u.BaseUnitId,
                    u.IsActive && !u.IsDeleted, !u.MasterProductId.HasValue))
                .ToList();
        }
        return sonuc;
    }

    /// <summary>
    /// BOM satırları için aday ürünleri çözer.
    /// Sıra: bileşenin kendisi, öncelik sırasıyla tanımlı alternatifler (geçersiz kılınmış miktar satır birimine çevrilerek),
    /// ardından aynı gruptaki diğer aktif ürünler koda göre. Satır birimine çevrilemeyen adaylar atlanır.
    /// Dönüş: BOM satırı kimliği → aday listesi.
    /// </summary>
    public static async Task<Dictionary<int, List<AdayUrun>>> AdaylarAsync(
        CyriviaDbContext context,
        IReadOnlyCollection<BOMDetail> details,
        decimal multiplier,
        CancellationToken ct = default)
    {
        var sonuc = new Dictionary<int, List<AdayUrun>>();
        // A null or empty detail collection returns an empty dictionary before any query runs.
        if (details == null || details.Count == 0) return sonuc;

        var primaryIds = details.Select(d => d.ComponentProductId).Distinct().ToList();
        // Only active, non-deleted alternatives are collected, which matches the filter applied in
        // the per-line loop.
        var altIds = details.SelectMany(d => d.Alternatives)
            .Where(a => a.IsActive && !a.IsDeleted)
            .Select(a => a.AlternativeProductId)
            .Distinct()
            .ToList();

        var satirlar = await context.Products.AsNoTracking()
            .Where(p => primaryIds.Contains(p.Id))
            .Select(p => new { p.Id, p.ProductCode, p.ProductName, p.MasterProductId, p.BaseUnitId })
            .ToListAsync(ct);
        var anahtarlar = satirlar.Select(p => AlternativeGroups.GrupAnahtari(p.MasterProductId, p.Id)).Distinct().ToList();
        // Only active, non-deleted group members are loaded here. The component itself does not
        // depend on this list, because it is added from satirlar.
        var projeksiyonlar = anahtarlar.Count == 0
            ? new List<ProjeksiyonUrun>()
            : await context.Products.AsNoTracking()
                .Where(AlternativeGroups.AyniGrupta(anahtarlar))
                .Where(p => p.IsActive && !p.IsDeleted)
                .Select(p => new ProjeksiyonUrun
                {
                    Id = p.Id,
                    ProductCode = p.ProductCode,
                    ProductName = p.ProductName,
                    MasterProductId = p.MasterProductId,
                    BaseUnitId = p.BaseUnitId
                }).ToListAsync(ct);
        // Defined alternatives are loaded by id without an active check on the product, so they
        // are offered whatever the product's own status.
        var gonderilenAltUrunler = altIds.Count == 0
            ? new List<ProjeksiyonUrun>()
            : await context.Products.AsNoTracking()
                .Where(p => altIds.Contains(p.Id))
                .Select(p => new ProjeksiyonUrun
                {
                    Id = p.Id,
                    ProductCode = p.ProductCode,
                    ProductName = p.ProductName,
                    MasterProductId = p.MasterProductId,
                    BaseUnitId = p.BaseUnitId
                }).ToListAsync(ct);

        var tumAdayIds = primaryIds
            .Concat(projeksiyonlar.Select(p => p.Id))
            .Concat(gonderilenAltUrunler.Select(p => p.Id))
            .Distinct()
            .ToList();
        // Conversions for every possible candidate are loaded in one query, and all units are
        // loaded too, so the convertibility checks inside the loop run in memory.
        var pucs = await context.ProductUnitConversions.AsNoTracking()
            .Where(c => tumAdayIds.Contains(c.ProductId))
            .ToListAsync(ct);
        var units = await context.Units.AsNoTracking().ToListAsync(ct);

        foreach (var d in details)
        {
            var theProduct = satirlar.FirstOrDefault(p => p.Id == d.ComponentProductId);
            // When the component product is not found, its id alone forms the key and no primary
            // candidate is added, but alternatives and group members can still be listed.
            var anahtar = AlternativeGroups.GrupAnahtari(theProduct?.MasterProductId, theProduct?.Id ?? d.ComponentProductId);
            var satirBirimi = d.UnitId;
            var liste = new List<AdayUrun>();

            // Converts one unit of the line unit into the product's unit. The same unit passes at
            // once, and a null or non-positive ratio counts as not convertible.
            bool Cevrilebilir(int productId, int urunBirimi)
            {
                if (urunBirimi == satirBirimi) return true;
                var oran = UnitConversionHelper.Convert(
                    1m, satirBirimi, urunBirimi,
                    pucs.Where(c => c.ProductId == productId).ToList(), units);
                return oran.HasValue && oran.Value > 0;
            }

            void EkleAday(int id, string code, string name, int urunBirimi, bool isPrimary, bool acik, decimal? overrideQty)
            {
                // The first addition of a product wins. A defined alternative that is also a group
                // member therefore keeps acik true and its override quantity, so the order of the
                // calls below sets priority.
                if (liste.Any(c => c.ProductId == id)) return;
                // The component itself is never checked for unit conversion.
                if (!isPrimary && !Cevrilebilir(id, urunBirimi)) return;
                liste.Add(new AdayUrun(id, code, name, urunBirimi, isPrimary, acik, overrideQty));
            }

            if (theProduct != null)
                EkleAday(theProduct.Id, theProduct.ProductCode, theProduct.ProductName, theProduct.BaseUnitId, true, false, null);

            // tanımlı alternatifler öncelik sırasıyla
            foreach (var a in d.Alternatives.Where(a => a.IsActive && !a.IsDeleted).OrderBy(a => a.Priority))
            {
                var altUrun = gonderilenAltUrunler.FirstOrDefault(p => p.Id == a.AlternativeProductId);
                if (altUrun == null) continue;
                decimal? qty = null;
                if (a.QuantityOverride.HasValue && a.QuantityOverride.Value > 0)
                {
                    // Override quantity is scaled by the multiplier and scrap. Example: override
                    // 2, multiplier 5 and scrap 10 give 2 × 5 × 1.10 = 11 in the override unit.
                    qty = a.QuantityOverride.Value * multiplier * (1 + d.ScrapPercentage / 100m);
                    // An override without its own unit is taken to be in the line unit.
                    var overrideUnitId = a.OverrideUnitId ?? satirBirimi;
                    if (overrideUnitId != satirBirimi)
                    {
                        var salt = UnitConversionHelper.Convert(
                            qty.Value, overrideUnitId, satirBirimi,
                            pucs.Where(c => c.ProductId == a.AlternativeProductId).ToList(), units);
                        // If the override quantity cannot be converted to a positive amount in the
                        // line unit, the whole alternative is skipped rather than added without an
                        // override.
                        if (!salt.HasValue || salt.Value <= 0) continue;
                        qty = salt.Value;
                    }
                }
                EkleAday(altUrun.Id, altUrun.ProductCode, altUrun.ProductName, altUrun.BaseUnitId, false, acik: true, overrideQty: qty);
            }

            // Remaining active group members, excluding the component itself, are added by code
            // with acik false and no override, which separates them from defined alternatives.
            foreach (var al in projeksiyonlar.Where(p => AlternativeGroups.GrupAnahtari(p.MasterProductId, p.Id) == anahtar && p.Id != d.ComponentProductId).OrderBy(p => p.ProductCode))
                EkleAday(al.Id, al.ProductCode, al.ProductName, al.BaseUnitId, false, acik: false, overrideQty: null);

            sonuc[d.Id] = liste;
        }
        return sonuc;
    }

    /// <summary>
    /// Verilen ürünlerin grup üyelerinin satılabilir stoğu: ürün/depo/birim bazında serbest miktar (mevcut − rezerve),
    /// yalnız pozitif olanlar, miktara göre azalan. Depo verilmezse tüm depolar.
    /// </summary>
    public static async Task<List<GrupStokSatiri>> GrupStokuAsync(
        CyriviaDbContext context,
        IEnumerable<int> productIds,
        int? warehouseId = null,
        CancellationToken ct = default)
    {
        var uyeler = await GrupUyeleriAsync(context, productIds, ct);
        var uyeIds = uyeler.Values.SelectMany(v => v).Select(u => u.ProductId).Distinct().ToList();
        if (uyeIds.Count == 0) return new();

        // A null or non-positive warehouse id means every warehouse is included.
        var wh = warehouseId ?? 0;
        var lotlar = await context.InventoryLots.AsNoTracking()
            .Where(InventoryLotPredicates.Satilabilir)
            .Where(l => uyeIds.Contains(l.ProductId) && (wh <= 0 || l.WarehouseId == wh))
            .Select(l => new { l.ProductId, l.WarehouseId, l.AvailableQuantity, l.ReservedQuantity, l.UnitId })
            .ToListAsync(ct);
        // With no sellable lots for any member, an empty list is returned before product and unit
        // lookups run.
        if (lotlar.Count == 0) return new();

        var urunler = await context.Products.AsNoTracking()
            .Where(p => uyeIds.Contains(p.Id))
            .Select(p => new { p.Id, p.ProductCode, p.ProductName })
            .ToListAsync(ct);
        var birimler = await context.Units.AsNoTracking()
            .Select(u => new { u.Id, u.UnitCode })
            .ToListAsync(ct);

        // Lots are grouped per product, warehouse and unit, and free quantity is the sum of
        // available minus reserved. Example: lots of 10 with 3 reserved and 5 with none give 12.
        // Rows at zero or below are dropped. A product missing from the lookup shows its id as its
        // code.
        return lotlar
            .GroupBy(l => new { l.ProductId, l.WarehouseId, l.UnitId })
            .Select(g =>
            {
                var urun = urunler.FirstOrDefault(p => p.Id == g.Key.ProductId);
                return new GrupStokSatiri(
                    g.Key.ProductId,
                    urun?.ProductCode ?? g.Key.ProductId.ToString(),
                    urun?.ProductName ?? string.Empty,
                    g.Sum(x => x.AvailableQuantity - x.ReservedQuantity),
                    birimler.FirstOrDefault(x => x.Id == g.Key.UnitId)?.UnitCode ?? string.Empty,
                    g.Key.WarehouseId);
            })
            .Where(r => r.Miktar > 0)
            .OrderByDescending(r => r.Miktar)
            .ToList();
    }

    /// <summary>
    /// Birincil ürün dışındaki grup stoğunu tek satırlık metne döker; stok yoksa boş metin.
    /// </summary>
    public static string GrupDokumu(IEnumerable<GrupStokSatiri> satirlar, int birincilProductId)
    {
        // The primary product is excluded, and each remaining product and unit is summed across
        // warehouses. Amounts are formatted with two decimals in the current culture.
        var parcalar = satirlar
            .Where(s => s.ProductId != birincilProductId)
            .GroupBy(s => new { s.ProductId, s.ProductCode, s.ProductName, s.UnitCode })
            .Select(g => $"{g.Key.ProductCode} {g.Key.ProductName} → {g.Sum(x => x.Miktar):N2} {g.Key.UnitCode}")
            .ToList();
        // An empty result stays empty so callers can test it without the label prefix.
        if (parcalar.Count == 0) return string.Empty;
        return "Aynı grupta: " + string.Join(" · ", parcalar);
    }

    /// <summary>
    /// Shared projection type, so the group-member and defined-alternative queries return the same
    /// kind of list.
    /// </summary>
    private sealed class ProjeksiyonUrun
    {
        public int Id { get; init; }
        public string ProductCode { get; init; } = string.Empty;
        public string ProductName { get; init; } = string.Empty;
        public int? MasterProductId { get; init; }
        public int BaseUnitId { get; init; }
    }
}
