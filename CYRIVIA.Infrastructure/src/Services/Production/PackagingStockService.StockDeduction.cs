/*
 * Deducts packaging material from stock for the pending lines of a packaging order. For each line
 * it picks a package definition, converts the line quantity to the product's base unit and rounds
 * up to whole packages to get the material needed, then sums that need per material. Each material
 * is then drawn from approved lots of itself or of same-unit alternative-group members, in
 * priority order, and each draw adds a ProductionOut transaction to the context without saving.
 * Deducted cost is spread back over the lines, and warnings are appended to the caller's list.
 */
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.MDM;

namespace CYRIVIA.Infrastructure.Services.Production;

public partial class PackagingStockService : IPackagingStockService
{
    /// <summary>
    /// The result carries the cost per line id, the number of transactions created, their total
    /// cost, and the ids of every material and substitute touched.
    /// </summary>
    public async Task<AmbalajSonucu> AmbalajuStoktanDusAsync(
        CyriviaDbContext ctx, PackagingOrder order, List<PackagingOrderLine> pendingLines,
        int sourceWarehouseId, List<Unit> allUnits, List<string> uyarilar,
        int transactedBy, DateTime now, CancellationToken ct)
    {
        var satirMaliyetleri = new Dictionary<int, decimal>();
        var uyariliTuketim = new HashSet<int>();
        var miktar = 0;
        var tutar = 0m;

        // With no lines, an empty result is returned before any query runs.
        if (pendingLines.Count == 0)
            return new AmbalajSonucu(satirMaliyetleri, miktar, tutar, uyariliTuketim);

        // Tanımlar — hedef ürünlerin KOL birimli ambalaj tanımları
        var targetIds = pendingLines.Select(l => l.TargetProductId).Distinct().ToList();
        var pickedDefIds = pendingLines.Where(l => l.PackageDefinitionId.HasValue)
            .Select(l => l.PackageDefinitionId!.Value).Distinct().ToList();
        // Because && binds tighter than ||, explicitly chosen definitions load whatever their
        // active flag or unit code; only definitions fetched by target product must be active and
        // "KOL".
        var tumAmbalajTanimlari = await ctx.ProductPackageDefinitions
            .Include(d => d.PackageTypeUnit)
            .Include(d => d.PackagingMaterialProduct)
            .AsNoTracking()
            .Where(d => !d.IsDeleted && (pickedDefIds.Contains(d.Id)
                        || (d.IsActive && targetIds.Contains(d.ProductId))
                        && d.PackageTypeUnit!.UnitCode == "KOL"))
            .ToListAsync(ct);

        // Conversions for all target products are loaded once; each line later filters them to its
        // own product.
        var allConversions = await ctx.ProductUnitConversions
            .AsNoTracking()
            .Where(c => targetIds.Contains(c.ProductId))
            .ToListAsync(ct);

        // Hazırlık — her hedef satır için: tanım + gereken ambalaj adedi + malzeme
        var hazirlanan = new List<(int lineId, int materialId, decimal gerekli)>();
        var gerekli = new Dictionary<int, decimal>();     // malzeme -> toplam gerek (UYARI için)
        var malzemeAdi = new Dictionary<int, string>();
        foreach (var line in pendingLines)
        {
            ProductPackageDefinition? k = null;
            if (line.PackageDefinitionId.HasValue)
                k = tumAmbalajTanimlari.FirstOrDefault(d => d.Id == line.PackageDefinitionId.Value);
            // If the chosen definition is missing, or none was chosen, this falls back to the
            // product's active "KOL" definition, preferring IsDefault and then the lowest Id.
            k ??= tumAmbalajTanimlari
                .Where(d => d.ProductId == line.TargetProductId
                            && d.IsActive && d.PackageTypeUnit != null
                            && d.PackageTypeUnit.UnitCode == "KOL")
                .OrderByDescending(d => d.IsDefault).ThenBy(d => d.Id)
                .FirstOrDefault();
            // Such lines are skipped without a warning; the TotalBaseQuantity check also keeps the
            // division below from dividing by zero.
            if (k == null || k.PackagingMaterialProductId == null || k.TotalBaseQuantity <= 0)
                continue;

            decimal qty = line.ActualQuantity;
            var tp = line.TargetProduct;
            // When TargetProduct is not loaded, the quantity is used unconverted.
            if (tp != null && line.UnitId != tp.BaseUnitId)
            {
                var conv = UnitConversionHelper.Convert(line.ActualQuantity, line.UnitId, tp.BaseUnitId,
                    allConversions.Where(c => c.ProductId == tp.Id).ToList(), allUnits);
                if (conv.HasValue && conv.Value > 0) qty = conv.Value;
                else { uyarilar.Add(tp.ProductName + ": satır birimi temel birime çevrilemedi — ambalaj düşümü atlandı"); continue; }
            }
            // Partial packages round up. For example, qty 250, TotalBaseQuantity 24 and
            // MaterialQuantity 1 give ceil(10.42) × 1 = 11; a zero or negative qty gives 0 and is
            // skipped.
            decimal gerek = Math.Ceiling(qty / k.TotalBaseQuantity) * k.MaterialQuantity;
            if (gerek <= 0) continue;
            int matId = k.PackagingMaterialProductId!.Value;
            // Lines sharing a material add their needs together, so the material is drawn once for
            // the total.
            gerekli[matId] = gerekli.TryGetValue(matId, out var g) ? g + gerek : gerek;
            malzemeAdi[matId] = k.PackagingMaterialProduct?.ProductName ?? $"Ürün #{matId}";
            hazirlanan.Add((line.Id, matId, gerek));
        }
        if (gerekli.Count == 0)
            return new AmbalajSonucu(satirMaliyetleri, miktar, tutar, uyariliTuketim);

        // Malzeme grup üyelerinden ikame adayları
        foreach (var materialId in gerekli.Keys)
            uyariliTuketim.Add(materialId);
        // The warehouse list both limits which lots qualify and orders them by its index.
        var whOrder = await GetWarehousePriorityAsync(sourceWarehouseId, ctx, ct);
        var uyeByProduct = await AlternativeGroupResolver.GrupUyeleriAsync(ctx, gerekli.Keys, ct);

        var dusulen = new Dictionary<int, decimal>();
        var bedel = new Dictionary<int, decimal>();
        foreach (var (materialId, missing) in gerekli)
        {
            // The material itself comes first, so its own lots are used before any substitute's.
            var adayIds = new List<int> { materialId };
            if (uyeByProduct.TryGetValue(materialId, out var t1))
                adayIds.AddRange(t1.Where(u => u.ProductId != materialId).Select(u => u.ProductId));

            // Out transaction guard for packaging materials
            var hasOutTx = await ctx.Set<InventoryTransaction>()
                .AnyAsync(t => t.ReferenceType == "PackagingOrder" && t.ReferenceId == order.Id
                               && adayIds.Contains(t.ProductId) && t.TransactionType == InventoryTransactionType.ProductionOut, ct);
            // If this order already has a ProductionOut for any candidate, the whole material is
            // skipped, so a rerun does not deduct twice. Its lines then get no cost.
            if (hasOutTx)
                continue;

            int birincilBirim;
            if (uyeByProduct.TryGetValue(materialId, out var t2))
            {
                var primary = t2.FirstOrDefault(u => u.ProductId == materialId);
                birincilBirim = primary?.BaseUnitId ?? 0;
            }
            else
            {
                // With no group, or the primary missing from its group, the unit stays 0 and no
                // member is filtered out.
                birincilBirim = 0;
            }
            var reddedilenKodlar = new List<string>();
            if (birincilBirim > 0 && uyeByProduct.TryGetValue(materialId, out var ilk))
                foreach (var u in ilk.Where(x => x.ProductId != materialId && x.BaseUnitId != birincilBirim))
                {
                    // Members whose base unit differs from the primary's are dropped, since their
                    // quantities would not be comparable.
                    adayIds.Remove(u.ProductId);
                    reddedilenKodlar.Add(u.ProductCode);       // teşhis: birim uyuşmadı
                }

            // Malzemenin stokları: bu depo, kalite uygun, kullanılabilir > 0 (aday kümesinde)
            var lots = await ctx.InventoryLots
                .Where(l => adayIds.Contains(l.ProductId) && whOrder.Contains(l.WarehouseId)
                            && l.QualityStatus == QualityStatus.Approved && l.AvailableQuantity > 0)
                .ToListAsync(ct);
            // Lots are ordered by candidate, then warehouse priority, then earliest expiry with
            // undated lots last, then oldest manufacture date, then Id.
            var sirali = lots
                .OrderBy(l => adayIds.IndexOf(l.ProductId))
                .ThenBy(l => whOrder.IndexOf(l.WarehouseId))
                .ThenBy(l => l.ExpiryDate ?? DateTime.MaxValue)
                .ThenBy(l => l.ManufacturingDate)
                .ThenBy(l => l.Id)
                .ToList();

            var kalan = missing;
            var ikameKullanilan = new HashSet<int>();
            foreach (var lot in sirali)
            {
                if (kalan <= 0) break;
                // The query only required AvailableQuantity > 0, so the usable amount subtracts
                // reservations here; fully reserved lots give al ≤ 0 and are passed over.
                var al = Math.Min(lot.AvailableQuantity - lot.ReservedQuantity, kalan);
                if (al <= 0) continue;

                LottanDus(lot, al);
                kalan -= al;
                // Substitutes are added here so the caller sees every product actually consumed.
                uyariliTuketim.Add(lot.ProductId);
                if (lot.ProductId != materialId) ikameKullanilan.Add(lot.ProductId);

                // A lot without UnitCost adds zero cost, and its transaction records a null
                // TotalCost.
                var maliyet = al * (lot.UnitCost ?? 0);
                bedel[materialId] = bedel.GetValueOrDefault(materialId) + maliyet;
                dusulen[materialId] = dusulen.GetValueOrDefault(materialId) + al;

                ctx.Set<InventoryTransaction>().Add(new InventoryTransaction
                {
                    TransactionDate = now,
                    TransactionType = InventoryTransactionType.ProductionOut,
                    ProductId = lot.ProductId,
                    WarehouseId = lot.WarehouseId,
                    LotNumber = lot.LotNumber,
                    Quantity = -al,
                    UnitId = lot.UnitId,
                    ReferenceType = "PackagingOrder",
                    ReferenceId = order.Id,
                    TransactedBy = transactedBy,
                    CreatedDate = now,
                    UnitCost = lot.UnitCost,
                    TotalCost = lot.UnitCost != null ? -maliyet : null
                });
                // This counts transactions, not units deducted.
                miktar++;
                tutar += maliyet;
            }

            if (ikameKullanilan.Count > 0)
                uyarilar.Add(malzemeAdi[materialId] + ": yerine kullanılabilir ambalajdan düşüldü (" +
                             (uyeByProduct.TryGetValue(materialId, out var u) ? string.Join(", ",
                                 u.Where(x => ikameKullanilan.Contains(x.ProductId)).Select(x => x.ProductCode))
                              : string.Join(", ", ikameKullanilan)) + ")");
            if (reddedilenKodlar.Count > 0)
                uyarilar.Add(malzemeAdi[materialId] + ": birim uyuşmadığı için kullanılamayan grup üyeleri: " + string.Join(", ", reddedilenKodlar));
            // For example, a need of 20 with 15 found reports "gerekli 20, düşülen 15".
            if (kalan > 0)
                uyarilar.Add($"{malzemeAdi[materialId]} ve yerine kullanılabilirleri: gerekli {missing:N0}, " +
                             $"düşülen {missing - kalan:N0} (stok yetersiz)");
        }

        // Satır düzeyi maliyet: her satır, malzemesinin düşülen birim maliyeti üzerinden gerçekten düşülen payını alır
        foreach (var (lineId, materialId, gerek) in hazirlanan)
        {
            // Materials with nothing deducted, including those skipped by the guard, give their
            // lines no cost.
            decimal d = dusulen.GetValueOrDefault(materialId), g = gerekli.GetValueOrDefault(materialId);
            if (d <= 0 || g <= 0) continue;
            // oran is the average unit cost across all lots drawn for the material.
            decimal oran = bedel.GetValueOrDefault(materialId) / d;
            // This is the share of the need actually covered, capped at 1. For example, need 20
            // split 12/8, with 15 deducted for 30: oran 2, share 0.75, so the lines get 18 and 12,
            // which sum to 30.
            decimal dusenOran = Math.Min(1m, d / g);
            satirMaliyetleri.TryGetValue(lineId, out var c);
            // The cost is added, so a line id seen more than once builds up its total.
            satirMaliyetleri[lineId] = c + gerek * dusenOran * oran;   // gerçekten düşülen payın maliyeti
        }
        return new AmbalajSonucu(satirMaliyetleri, miktar, tutar, uyariliTuketim);
    }
}
