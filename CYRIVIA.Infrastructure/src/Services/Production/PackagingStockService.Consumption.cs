/*
 * Deducts the extra packaging components of a Packaging-type bill of materials for a packaging
 * order, scaled by how much source product was consumed. TuketAsync checks the order and recipe,
 * converts the batch size into the order's source unit, and drops components that are the source
 * product, semi-finished, order outputs or already handled by the carton channel. Each remaining
 * need is drawn from approved lots in warehouse priority and FIFO order, and each draw adds a
 * Consume transaction referencing the order. The summed cost is spread over the pending lines, and
 * problems are reported through the caller's warning list. The method only adds to the context and
 * never calls SaveChanges, so the caller must persist the changes.
 */
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Quality;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Application.Interfaces.Production;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Production;

/// <summary>
/// Ambalaj emrinin depo/stok/tüketim bacakları.
/// <para>
/// Ambalajlama reçetesindeki ek malzeme (koli, ambalaj, etiket...) <b>emrin depo sırasına göre, LOT/FIFO</b>
/// olarak düşülür (<see cref="InventoryTransactionType.Consume"/>, referans = ambalaj emri); oluşan maliyet
/// bekleyen satırlara dağıtılır.
/// </para>
/// </summary>
public partial class PackagingStockService : IPackagingStockService
{
    /// <summary>Packaging tipli reçete + parti boyu varsa ek malzeme tüketilen kaynak miktarına göre reçeteden
    /// türetilip düşülür; aksi halde uyarı yazılır ve hiçbir şey düşülmez.</summary>
    public async Task<AmbalajSonucu> TuketAsync(
        CyriviaDbContext ctx,
        IList<PackagingOrderLine> pendingLines,
        PackagingOrder order,
        decimal tuketilenKaynak,
        int sourceWarehouseId,
        int transactedBy,
        DateTime now,
        HashSet<int> koliKanaliUrunIds,
        IList<Unit> allUnits,
        List<string> uyarilar,
        CancellationToken ct)
    {
        // These accumulators go into every returned AmbalajSonucu, so an early exit hands back
        // zero cost, no movements and no deducted products.
        decimal toplamMaliyet = 0m;
        var paketMaliyeti = new Dictionary<int, decimal>();
        int hareketSayisi = 0;
        var dusulenProduct = new HashSet<int>();
        // With no pending lines, no recipe or nothing consumed, there is nothing to scale the
        // recipe by, so it returns without any warning.
        if (pendingLines.Count == 0 || order.BOMId == null || tuketilenKaynak <= 0m)
            return new AmbalajSonucu(paketMaliyeti, hareketSayisi, toplamMaliyet, dusulenProduct);

        var bom = await ctx.BillOfMaterials.AsNoTracking()
            .FirstOrDefaultAsync(b => b.Id == order.BOMId.Value && !b.IsDeleted, ct);
        if (bom == null)
            return new AmbalajSonucu(paketMaliyeti, hareketSayisi, toplamMaliyet, dusulenProduct);

        // The type check ignores case, so "packaging" also passes; any other type only adds a
        // warning.
        if (!string.Equals(bom.BOMType, "Packaging", StringComparison.OrdinalIgnoreCase))
        {
            uyarilar.Add(
                $"'{bom.BOMCode}' reçetesi Packaging tipli değil ({bom.BOMType}) — reçete " +
                "ambalaj bileşenleri düşülmedi (üretim reçetesi ayrı emirde tüketiliyor).");
            return new AmbalajSonucu(paketMaliyeti, hareketSayisi, toplamMaliyet, dusulenProduct);
        }

        // A zero batch size would make the multiplier a division by zero, so this is rejected
        // before any deduction.
        if (bom.BatchSize <= 0m)
        {
            uyarilar.Add(
                $"'{bom.BOMCode}' reçetesinde parti boyu (BatchSize) tanımsız — reçete ambalaj " +
                "bileşenleri düşülmedi. Reçeteyi düzenleyip parti boyunu girin.");
            return new AmbalajSonucu(paketMaliyeti, hareketSayisi, toplamMaliyet, dusulenProduct);
        }

        var batchSize = bom.BatchSize;
        if (bom.BatchSizeUnitId != order.SourceUnitId)
        {
            // Parti boyu emrin kaynak biriminden farklıysa kaynak ürünün dönüşümleriyle emrin kaynak birimine çevir.
            var convs = await ctx.ProductUnitConversions.AsNoTracking()
                .Where(c => c.ProductId == order.SourceProductId && !c.IsDeleted)
                .ToListAsync(ct);
            var cevirili = UnitConversionHelper.Convert(batchSize, bom.BatchSizeUnitId, order.SourceUnitId, convs, allUnits);
            // A missing or non-positive conversion stops the whole consumption, because the
            // multiplier would be meaningless in mixed units.
            if (cevirili == null || cevirili.Value <= 0m)
            {
                var fromC = allUnits.FirstOrDefault(u => u.Id == bom.BatchSizeUnitId)?.UnitCode ?? "?";
                var toC = allUnits.FirstOrDefault(u => u.Id == order.SourceUnitId)?.UnitCode ?? "?";
                uyarilar.Add(
                    $"'{bom.BOMCode}' parti birimi ({fromC}) emrin kaynak birimine " +
                    $"({toC}) çevrilemedi — reçete ambalaj bileşenleri düşülmedi. " +
                    "Ana Veri > Birim Dönüşümleri ekranından tanımlayın.");
                return new AmbalajSonucu(paketMaliyeti, hareketSayisi, toplamMaliyet, dusulenProduct);
            }
            batchSize = cevirili.Value;
        }

        // The multiplier is the number of recipe batches consumed: 500 consumed against a batch
        // size of 1000 gives 0.5, so a recipe row of 4 needs 2.
        var multiplier = tuketilenKaynak / batchSize;
        if (multiplier <= 0m)
            return new AmbalajSonucu(paketMaliyeti, hareketSayisi, toplamMaliyet, dusulenProduct);

        // Rows are ordered by ItemSequence then Id, and grouping keeps first-occurrence order, so
        // this order decides which unit wins when a product appears with several units.
        var log = await ctx.BOMDetails.AsNoTracking()
            .Include(d => d.ComponentProduct)
            .Where(d => d.BOMId == bom.Id && !d.IsDeleted && d.Quantity > 0)
            .OrderBy(d => d.ItemSequence)
            .ThenBy(d => d.Id)
            .ToListAsync(ct);

        if (log.Count == 0)
            return new AmbalajSonucu(paketMaliyeti, hareketSayisi, toplamMaliyet, dusulenProduct);

        // Döngü koruması: emrin çıktısı olan ürün bileşen olarak yine seçilemez.
        var hedefUrunIds = order.Lines.Select(l => l.TargetProductId).ToHashSet();
        var sourceProductId = order.SourceProductId;
        var bilesenler = new List<BOMDetail>();
        var muafBilesenleri = new List<string>();
        var donguDosyalari = new List<string>();
        var devirAmbalajlari = new List<string>();
        // The checks run in a fixed order, so each row lands in at most one warning list. Rows for
        // the source product are skipped without any warning.
        foreach (var d in log)
        {
            var ad = d.ComponentProduct?.ProductCode ?? $"#{d.ComponentProductId}";
            if (d.ComponentProductId == sourceProductId)
                continue;
            if (string.Equals(d.ComponentProduct?.ProductType, "YariMamul", StringComparison.OrdinalIgnoreCase))
            {
                // Dökme girdi emrin kaynak ürünü üzerinden tüketilir — ikinci düşüm YOK.
                muafBilesenleri.Add(ad);
                continue;
            }
            if (hedefUrunIds.Contains(d.ComponentProductId))
            {
                donguDosyalari.Add(ad);
                continue;
            }
            // Products in koliKanaliUrunIds are deducted through the carton definition supplied by
            // the caller, and are skipped here to avoid a second deduction.
            if (koliKanaliUrunIds.Contains(d.ComponentProductId))
            {
                devirAmbalajlari.Add(ad);
                continue;
            }
            bilesenler.Add(d);
        }

        if (muafBilesenleri.Count > 0)
            uyarilar.Add(
                $"'{bom.BOMCode}' reçetesindeki yarımamul bileşen(ler) düşülmedi " +
                $"({string.Join(", ", muafBilesenleri)}) — dökme girdi emrin KAYNAK ürünü " +
                "üzerinden tüketilir. Reçete ile emrin kaynak ürünü uyuşmuyor olabilir.");
        if (donguDosyalari.Count > 0)
            uyarilar.Add(
                $"'{bom.BOMCode}': emrin çıktısı olan ürün(ler) bileşen olarak yazılmış " +
                $"({string.Join(", ", donguDosyalari)}) — döngüsel olduğu için düşülmedi.");
        if (devirAmbalajlari.Count > 0)
            uyarilar.Add(
                $"Ambalaj hem koli tanımında hem reçetede tanımlı ({string.Join(", ", devirAmbalajlari)}) — " +
                "ÇİFT DÜŞÜM olmaması için yalnız koli tanımından düşüldü. Tanımlardan birini kaldırın.");
        if (bilesenler.Count == 0)
            return new AmbalajSonucu(paketMaliyeti, hareketSayisi, toplamMaliyet, dusulenProduct);

        // Collecting distinct component ids lets every component's unit conversions load in one
        // query.
        var compIds = bilesenler.Select(d => d.ComponentProductId).Distinct().ToList();

        // whOrder limits the warehouses the lots are searched in, and a warehouse's position in
        // the list sets its priority.
        var whOrder = await GetWarehousePriorityAsync(sourceWarehouseId, ctx, ct);

        var convs2 = await ctx.ProductUnitConversions.AsNoTracking()
            .Where(c => compIds.Contains(c.ProductId) && !c.IsDeleted)
            .ToListAsync(ct);

        // Rows with the same product and unit are summed into one need. The same product with a
        // different unit becomes a separate group.
        var ihtiyaclar = bilesenler
            .GroupBy(d => new { d.ComponentProductId, d.UnitId })
            .Select(g => new
            {
                UrunId = g.Key.ComponentProductId,
                BirimId = g.Key.UnitId,
                Ad = g.Select(d => d.ComponentProduct?.ProductCode).FirstOrDefault(s => s != null)
                     ?? $"#{g.Key.ComponentProductId}",
                Ihtiyac = g.Sum(d => d.Quantity * multiplier)
            })
            .Where(x => x.Ihtiyac > 0m)
            .ToList();

        foreach (var ih in ihtiyaclar)
        {
            // HashSet.Add returns false for the second group of a product. For example, a carton
            // listed in both pieces and boxes is deducted only in the unit that came first.
            if (!dusulenProduct.Add(ih.UrunId))
            {
                uyarilar.Add(
                    $"{ih.Ad}: reçetede aynı bileşen farklı birimlerle birden fazla kez yazılmış — " +
                    "çift düşüm olmaması için yalnız ilk satır düşüldü. Reçeteyi düzeltin.");
                continue;
            }
            var unitCode = allUnits.FirstOrDefault(u => u.Id == ih.BirimId)?.UnitCode ?? string.Empty;
            // Idempotency: bu emir için bileşen zaten düşüldüyse tekrar düşülmez.
            if (await ctx.Set<InventoryTransaction>().AnyAsync(t =>
                    t.ReferenceType == "PackagingOrder" &&
                    t.ReferenceId == order.Id &&
                    t.ProductId == ih.UrunId &&
                    t.TransactionType == InventoryTransactionType.Consume, ct))
            {
                continue;
            }

            // Emrin depo sırası önce, sonra son kullanma / üretim tarihi (FIFO).
            var lots = (await ctx.InventoryLots
                    .Where(l => l.ProductId == ih.UrunId &&
                                whOrder.Contains(l.WarehouseId) &&
                                l.QualityStatus == QualityStatus.Approved &&
                                l.AvailableQuantity > 0m)
                    .ToListAsync(ct))
                .OrderBy(l => whOrder.IndexOf(l.WarehouseId))
                .ThenBy(l => l.ExpiryDate ?? DateTime.MaxValue)
                .ThenBy(l => l.ManufacturingDate)
                .ThenBy(l => l.Id)
                .ToList();
            // Only this product's conversions are used to translate lot units.
            var urunConvs = convs2.Where(c => c.ProductId == ih.UrunId).ToList();
            var kullanilamayanLotlar = new List<string>();

            // kalan is tracked in the recipe row's unit, not the lot's.
            var kalan = ih.Ihtiyac;
            foreach (var lot in lots)
            {
                if (kalan <= 0m) break;

                // Lot'un birimi ≠ ihtiyacın birimi ise ürüne özel dönüşümle çevir; çevrilemeyen lot kullanılmaz.
                var oran = 1m;
                if (lot.UnitId != ih.BirimId)
                {
                    // oran is the number of lot units per recipe unit. For example, with a box of
                    // 12 pieces, a need in boxes against a lot in pieces gives 12.
                    var cevir = UnitConversionHelper.Convert(1m, ih.BirimId, lot.UnitId, urunConvs, allUnits);
                    if (cevir == null || cevir.Value <= 0m)
                    {
                        kullanilamayanLotlar.Add(lot.LotNumber);
                        continue;
                    }
                    oran = cevir.Value;
                }

                // Reserved stock is held back, so only the unreserved part of the available
                // quantity can be taken.
                var uygun = lot.AvailableQuantity - lot.ReservedQuantity;
                if (uygun <= 0m) continue;

                // dus is in recipe units. For example, a need of 5 boxes against 30 free pieces at
                // oran 12 takes 2.5 boxes, which is 30 pieces from the lot, leaving 2.5 boxes
                // still to find.
                var dus = Math.Min(uygun / oran, kalan);
                if (dus <= 0m) continue;

                var lotTuketim = dus * oran;

                // The lot is passed the quantity in its own unit.
                LottanDus(lot, lotTuketim);

                // A lot without a unit cost adds nothing to the total cost, and its transaction
                // gets a null TotalCost.
                var tuketilenMaliyet = lotTuketim * (lot.UnitCost ?? 0m);
                toplamMaliyet += tuketilenMaliyet;
                // Quantity and TotalCost are negative because a consumption lowers stock and
                // value. The stored unit is the lot's unit.
                ctx.Set<InventoryTransaction>().Add(new InventoryTransaction
                {
                    TransactionDate = now,
                    TransactionType = InventoryTransactionType.Consume,
                    ProductId = lot.ProductId,
                    WarehouseId = lot.WarehouseId,
                    LotNumber = lot.LotNumber,
                    Quantity = -lotTuketim,
                    UnitId = lot.UnitId,
                    ReferenceType = "PackagingOrder",
                    ReferenceId = order.Id,
                    TransactedBy = transactedBy,
                    CreatedDate = now,
                    UnitCost = lot.UnitCost,
                    TotalCost = lot.UnitCost == null ? null : -tuketilenMaliyet
                });
                hareketSayisi++;

                kalan -= dus;
            }

            if (kullanilamayanLotlar.Count > 0)
                uyarilar.Add($"{ih.Ad} (reçete): birim çevrilemediği için kullanılamayan lotlar: " +
                             string.Join(", ", kullanilamayanLotlar));
            // The small tolerance keeps decimal division leftovers from being reported as a stock
            // shortage.
            if (kalan > 0.0001m)
                uyarilar.Add($"{ih.Ad} (reçete): gerekli {ih.Ihtiyac:N2} {unitCode}, " +
                             $"düşülen {ih.Ihtiyac - kalan:N2} {unitCode} (stok yetersiz)");
        }

        // Toplam maliyet satırlara net ağırlık (yoksa adet) oranında dağıtılır.
        if (toplamMaliyet > 0m)
        {
            // Each line's weight is its actual quantity times the target's net weight in kg.
            // ToDictionary would throw if two pending lines shared an Id.
            var agirliklar = pendingLines.ToDictionary(
                l => l.Id,
                l => (decimal)l.ActualQuantity * NetWeightKg(l.TargetProduct));
            var toplamAgirlik = agirliklar.Values.Sum();
            if (toplamAgirlik <= 0m)
            {
                // If no line has a positive net weight, plain quantities are used instead, so cost
                // is shared by count.
                agirliklar = pendingLines.ToDictionary(l => l.Id, l => (decimal)l.ActualQuantity);
                toplamAgirlik = agirliklar.Values.Sum();
            }
            if (toplamAgirlik > 0m)
            {
                // Each line gets a proportional share: a cost of 90 with weights 20 and 10 gives
                // 60 and 30. If every weight is zero, the cost stays in the total and no line
                // receives any.
                foreach (var (lineId, agirlik) in agirliklar)
                    paketMaliyeti[lineId] = paketMaliyeti.GetValueOrDefault(lineId) + toplamMaliyet * agirlik / toplamAgirlik;
            }
        }

        // The returned set of deducted products includes products skipped by the idempotency
        // check, because they were added before that check.
        return new AmbalajSonucu(paketMaliyeti, hareketSayisi, toplamMaliyet, dusulenProduct);
    }
}
