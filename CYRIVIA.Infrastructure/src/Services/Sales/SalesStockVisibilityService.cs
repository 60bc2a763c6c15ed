/*
 * Builds a read-only picture of sellable stock for one or more products, converted into a chosen
 * unit. The single-product overload wraps the batch overload. The batch method opens its own
 * context and loads everything up front in separate queries: products, units, conversions,
 * sales-eligible warehouses, lots, open production and packaging quantities, unconverted plan
 * lines, and same-group members with their lots. It then aggregates all of it in memory for each
 * requested id. Every quantity passes through Cevir, and records it cannot convert are counted
 * into warnings instead of failing the call. Any exception is logged and returned as a failed
 * Result.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Sales;

/// <summary>
/// <see cref="ISalesStockVisibilityService"/> uygulaması — <b>YALNIZCA OKUR</b>.
///
/// •  Net stok = Σ (MusaitMiktar − RezerveMiktar), lot başına hedef birime çevrilerek;
///    yalnız satışa uygun depolardaki satılabilir ve SKT'si geçmemiş lotlar sayılır
///    (<see cref="InventoryLotPredicates.Satilabilir"/>).
/// •  Çevrim sözleşmesi: AYNI birim = çevirimsiz. Çevrimi tanımsız lotlar sayılmaz,
///    uyarı olarak bildirilir.
/// •  Üretim/paketleme emirlerinde KALAN miktar (<see cref="SatisStokDurumu.Uretimde"/>),
///    henüz emre dönüşmemiş plan satırları ayrı toplam (<see cref="SatisStokDurumu.Planlanan"/>);
///    iptal/tamamlanmış planlar sayılmaz.
/// •  Aynı gruptaki (ana ürün) diğer aktif ürünlerin net stoku alternatif olarak listelenir.
/// </summary>
public class SalesStockVisibilityService : ISalesStockVisibilityService
{
    /// <summary>
    /// A new context is created and disposed inside each batch call (see the await using below), so
    /// the service keeps no context between calls.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly ILogger<SalesStockVisibilityService> _logger;

    /// <summary>"Yakın SKT" eşiği (gün).</summary>
    private const int SktUyariGunu = 30;

    /// <summary>Sıfır eşiği — toz miktarları yok saymak için.</summary>
    private static readonly decimal Tolerans = 0.0001m;

    public SalesStockVisibilityService(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        ILogger<SalesStockVisibilityService> logger)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<Result<SatisStokDurumu>> DurumGetirAsync(
        int productId,
        int? hedefBirimId = null,
        int? warehouseId = null,
        CancellationToken ct = default)
    {
        // Tek ürün yolu: toplu uca ince sarıcı (tüm mantık oradan).
        var hedefBirimIds = hedefBirimId is null
            ? null
            : new Dictionary<int, int> { [productId] = hedefBirimId.Value };

        // A one-element batch; a failure message from the batch call is passed through unchanged.
        var sonuc = await DurumGetirAsync([productId], hedefBirimIds, warehouseId, ct);
        if (!sonuc.IsSuccess)
            return Result<SatisStokDurumu>.Failure(sonuc.ErrorMessage!);

        // The batch returns an empty list when the id is not positive or no product row exists,
        // and both cases become the "not found" failure here.
        var durum = sonuc.Data!.FirstOrDefault();
        return durum is null
            ? Result<SatisStokDurumu>.Failure($"Ürün bulunamadı. ID: {productId}")
            : Result<SatisStokDurumu>.Success(durum);
    }

    /// <inheritdoc />
    public async Task<Result<List<SatisStokDurumu>>> DurumGetirAsync(
        IReadOnlyCollection<int> productIds,
        IReadOnlyDictionary<int, int>? hedefBirimIds = null,
        int? warehouseId = null,
        CancellationToken ct = default)
    {
        // Covers every query and the whole aggregation; any exception falls to the catch at the
        // end.
        try
        {
            // A null collection is treated as empty, non-positive ids are dropped and duplicates
            // removed, so [5, 0, 5, -1] becomes [5]. The order of pids fixes the order of the
            // output.
            var pids = productIds?.Where(x => x > 0).Distinct().ToList() ?? new List<int>();
            if (pids.Count == 0)
                return Result<List<SatisStokDurumu>>.Success(new List<SatisStokDurumu>());

            // Disposed when the method returns, after all data has been read into lists.
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            // Local date at midnight, so a lot expiring today still passes the ExpiryDate >= bugun
            // filter.
            var bugun = DateTime.Today;
            // Bypasses any global query filters on Products for the requested ids; the member
            // query further down does not bypass them.
            var urunler = await ctx.Products.AsNoTracking().IgnoreQueryFilters()
                .Where(p => pids.Contains(p.Id))
                .Select(p => new { p.Id, p.ProductCode, p.ProductName, p.BaseUnitId, p.MasterProductId })
                .ToListAsync(ct);
            // No matching products gives an empty success, not a failure.
            if (urunler.Count == 0)
                return Result<List<SatisStokDurumu>>.Success(new List<SatisStokDurumu>());

            // Birimler: silinmemiş tüm birim satırları.
            var birimler = await ctx.Units.AsNoTracking().Where(u => !u.IsDeleted).ToListAsync(ct);

            // Ürün başına çevrim seti — toplu, tek okuma.
            var urunCevrimleri = await ctx.ProductUnitConversions.AsNoTracking()
                .Where(c => !c.IsDeleted && pids.Contains(c.ProductId))
                .ToListAsync(ct);

            // SADECE satışa uygun depolarda sayılır.
            var depoQ = ctx.Warehouses.AsNoTracking().Where(WarehouseFilters.SatisaUygunExpr());
            // Narrows the sales-eligible set instead of replacing it, so an ineligible warehouse
            // id leaves depoIds empty and triggers the no-warehouse warning.
            if (warehouseId.HasValue)
                depoQ = depoQ.Where(w => w.Id == warehouseId.Value);
            var depoIds = await depoQ.Select(w => w.Id).ToListAsync(ct);

            List<LotSatiri> lotlar;
            // Skips the lot query entirely when there is no warehouse to count in.
            if (depoIds.Count == 0)
            {
                lotlar = [];
            }
            else
            {
                // Lots are projected to LotSatiri, with quantities still in each lot's own unit.
                // Expired lots are excluded here on top of the Satilabilir predicate.
                lotlar = await ctx.InventoryLots.AsNoTracking()
                    .Where(InventoryLotPredicates.Satilabilir)
                    .Where(l => pids.Contains(l.ProductId) && depoIds.Contains(l.WarehouseId)
                                && (l.ExpiryDate == null || l.ExpiryDate >= bugun))
                    .Select(l => new LotSatiri
                    {
                        ProductId = l.ProductId, WarehouseId = l.WarehouseId,
                        UnitId = l.UnitId, Available = l.AvailableQuantity,
                        Reserved = l.ReservedQuantity, ExpiryDate = l.ExpiryDate
                    })
                    .ToListAsync(ct);
            }

            // Üretim ile paketleme emirlerinde kalan (planlanan − gerçekleşen) miktar.
            var uretimKalanlari = await ctx.ProductionOrders.AsNoTracking()
                .Where(o => !o.IsDeleted && pids.Contains(o.ProductId)
                            && (o.Status == ProductionStatus.Planned
                                || o.Status == ProductionStatus.InProgress
                                || o.Status == ProductionStatus.Released))
                .Select(o => new { o.ProductId, o.UnitId, o.PlannedQuantity, o.ActualQuantity })
                .ToListAsync(ct);
            // Lines are joined to their headers so that header status, line status and both
            // soft-delete flags can be checked in one query.
            var paketlemeKalanlari = await ctx.PackagingOrderLines.AsNoTracking()
                    .Join(ctx.PackagingOrders.AsNoTracking(), l => l.PackagingOrderId,
                          o => o.Id, (l, o) => new { l, o })
                    .Where(x => !x.l.IsDeleted && !x.o.IsDeleted
                                && pids.Contains(x.l.TargetProductId)
                                && (x.o.Status == PackagingOrderStatus.Released
                                    || x.o.Status == PackagingOrderStatus.InProgress
                                    || x.o.Status == PackagingOrderStatus.Planned)
                                && x.l.Status != PackagingLineStatus.Cancelled)
                    .Select(x => new
                    {
                        x.l.TargetProductId, x.l.UnitId, x.l.PlannedQuantity,
                        x.l.ActualQuantity
                    })
                    .ToListAsync(ct);

            // Henüz üretim/paketleme emrine dönüşmemiş plan satırları — emre dönüşenler
            // yukarıda sayıldığı için çift sayım olmaz.
            var planSatirlari = await ctx.ProductionPlanDetails.AsNoTracking()
                .Join(ctx.ProductionPlans.AsNoTracking(), d => d.ProductionPlanId,
                      p => p.Id, (d, p) => new { d, p })
                .Where(x => !x.d.IsDeleted && !x.p.IsDeleted
                            && pids.Contains(x.d.ProductId)
                            && x.d.ProductionOrderId == null
                            && x.d.PackagingOrderId == null
                            && x.p.Status != ProductionPlanStatus.Cancelled
                            && x.p.Status != ProductionPlanStatus.Completed)
                .Select(x => new { x.d.ProductId, x.d.UnitId, x.d.PlannedQuantity, x.d.NetRequirement })
                .ToListAsync(ct);

            // Grup üyeleri: aynı ana ürüne bağlı diğer aktif ürünler.
            var grupAnahtarlari = urunler
                .Select(u => u.MasterProductId ?? u.Id)
                .Distinct()
                .ToList();
            // Matches the master itself (its id is a key) and its children (their master is a
            // key), keeps only active products and excludes the requested ids. For example,
            // requested product 7 with master 3 gives key 3 and returns product 3 plus other
            // children of 3, but not 7.
            var uyeler = await ctx.Products.AsNoTracking()
                .Where(p => p.IsActive
                            && (grupAnahtarlari.Contains(p.Id)
                                || (p.MasterProductId != null && grupAnahtarlari.Contains(p.MasterProductId.Value)))
                            && !pids.Contains(p.Id))
                .Select(p => new { p.Id, p.ProductCode, p.ProductName, p.BaseUnitId, p.MasterProductId })
                .ToListAsync(ct);
            var uyeIds = uyeler.Select(x => x.Id).ToList();
            // Member conversions are queried only when there are members.
            var uyeCevrimleri = uyeIds.Count == 0
                ? new List<ProductUnitConversion>()
                : await ctx.ProductUnitConversions.AsNoTracking()
                    .Where(c => !c.IsDeleted && uyeIds.Contains(c.ProductId))
                    .ToListAsync(ct);

            List<LotSatiri> uyeLotlari;
            // No member lots are needed without members, and none can be counted without
            // warehouses.
            if (uyeIds.Count == 0 || depoIds.Count == 0)
            {
                uyeLotlari = [];
            }
            else
            {
                uyeLotlari = await ctx.InventoryLots.AsNoTracking()
                    .Where(InventoryLotPredicates.Satilabilir)
                    .Where(l => uyeIds.Contains(l.ProductId) && depoIds.Contains(l.WarehouseId)
                                && (l.ExpiryDate == null || l.ExpiryDate >= bugun))
                    .Select(l => new LotSatiri
                    {
                        ProductId = l.ProductId, WarehouseId = l.WarehouseId,
                        UnitId = l.UnitId, Available = l.AvailableQuantity,
                        Reserved = l.ReservedQuantity, ExpiryDate = l.ExpiryDate
                    })
                    .ToListAsync(ct);
            }

            // Capacity is only a hint; ids without a product row are skipped below, so the list
            // may hold fewer entries than pids.
            var sonuc = new List<SatisStokDurumu>(urunler.Count);
            foreach (var pid in pids)
            {
                var urun = urunler.FirstOrDefault(u => u.Id == pid);
                if (urun is null)
                    continue;

                // A positive requested unit for this id wins; otherwise the base unit is used.
                // With hedefBirimIds {5: 12}, product 5 is shown in unit 12 and product 6 in its
                // base unit.
                var hedefBirim = hedefBirimIds != null && hedefBirimIds.TryGetValue(pid, out var istenenBirim) && istenenBirim > 0
                    ? istenenBirim
                    : urun.BaseUnitId;

                // BirimKodu becomes an empty string when the target unit is not among the
                // non-deleted units.
                var durum = new SatisStokDurumu
                {
                    ProductId = pid,
                    ProductCode = urun.ProductCode,
                    ProductName = urun.ProductName,
                    BirimId = hedefBirim,
                    BirimKodu = birimler.FirstOrDefault(u => u.Id == hedefBirim)?.UnitCode ?? ""
                };
                // Production and plan quantities are still calculated after this warning; only lot
                // stock is empty.
                if (depoIds.Count == 0)
                    durum.Uyarilar.Add("Satışa uygun depo bulunamadı — stok gösterilemiyor.");

                // Only this product's conversions are passed to Cevir.
                var cevrimler = urunCevrimleri.Where(c => c.ProductId == pid).ToList();

                // Lotlar
                var cevrilemeyenLot = 0;
                var depolar = new HashSet<int>();
                DateTime? enYakinSkt = null;
                foreach (var lot in lotlar.Where(l => l.ProductId == pid))
                {
                    // Converts 1 to get a factor, then scales both quantities by it. A lot in
                    // boxes with factor 12 to pieces, available 10 and reserved 4, gives 120 − 48
                    // = 72. A null or non-positive factor skips the lot and counts it.
                    var carpan = Cevir(1m, lot.UnitId, hedefBirim, cevrimler, birimler);
                    if (carpan is null || carpan.Value <= 0m)
                    {
                        cevrilemeyenLot++;
                        continue;
                    }

                    var musait = lot.Available * carpan.Value;
                    var rezerve = lot.Reserved * carpan.Value;
                    var net = musait - rezerve;
                    // The totals take every convertible lot, including over-reserved ones.
                    // Available 5 with reserved 8 adds to both totals but not to NetSatilabilir,
                    // so ToplamMusait − Rezerve can be lower than NetSatilabilir.
                    durum.ToplamMusait += musait;
                    durum.Rezerve += rezerve;
                    // Only lots with a net above the tolerance feed the lot count, the warehouse
                    // count and the nearest expiry.
                    if (net > Tolerans)
                    {
                        durum.NetSatilabilir += net;
                        durum.LotSayisi++;
                        depolar.Add(lot.WarehouseId);
                        if (lot.ExpiryDate.HasValue && (enYakinSkt is null || lot.ExpiryDate < enYakinSkt))
                            enYakinSkt = lot.ExpiryDate;
                    }
                }

                durum.DepoSayisi = depolar.Count;
                durum.EnYakinSKT = enYakinSkt;
                // Uses whole days between dates. Expired lots were filtered out, so the value is
                // zero or more; an expiry three days from today gives 3.
                durum.EnYakinSKTKalanGun = enYakinSkt is null
                    ? null
                    : (int)(enYakinSkt.Value.Date - bugun).TotalDays;
                // Reported together with the target unit code so the warning shows which unit had
                // no conversion.
                if (cevrilemeyenLot > 0)
                {
                    durum.Uyarilar.Add(
                        $"{cevrilemeyenLot} lot birim çevrimi tanımsız olduğu için sayılamadı " +
                        $"(hedef birim: {durum.BirimKodu}). Gerçek stok gösterilenden FAZLA olabilir.");
                }

                // Üretim / paketleme / plan
                var cevrilemeyenKayit = 0;
                foreach (var emir in uretimKalanlari.Where(x => x.ProductId == pid))
                {
                    // A missing actual counts as 0, and overproduction is floored at zero. Planned
                    // 100 with actual 40 leaves 60; with actual 130 the order is skipped.
                    var kalan = Math.Max(0m, emir.PlannedQuantity - (emir.ActualQuantity ?? 0m));
                    if (kalan <= Tolerans)
                        continue;
                    // Unlike lots, the whole remaining quantity is converted directly and only a
                    // null result is counted as unconvertible.
                    var cevrilmis = Cevir(kalan, emir.UnitId, hedefBirim, cevrimler, birimler);
                    if (cevrilmis is null)
                        cevrilemeyenKayit++;
                    else
                        durum.UretimEmirlerinden += cevrilmis.Value;
                }

                foreach (var satir in paketlemeKalanlari.Where(x => x.TargetProductId == pid))
                {
                    // PlannedQuantity is cast to decimal; ActualQuantity is used as is, with no
                    // null fallback.
                    var kalan = Math.Max(0m, (decimal)satir.PlannedQuantity - satir.ActualQuantity);
                    if (kalan <= Tolerans)
                        continue;
                    var cevrilmis = Cevir(kalan, satir.UnitId, hedefBirim, cevrimler, birimler);
                    if (cevrilmis is null)
                        cevrilemeyenKayit++;
                    else
                        durum.PaketlemeEmirlerinden += cevrilmis.Value;
                }

                // The sum is taken before rounding and each part is rounded separately later.
                // Parts of 0.0004 each round to 0.000, while their sum 0.0008 rounds to 0.001.
                durum.Uretimde = durum.UretimEmirlerinden + durum.PaketlemeEmirlerinden;

                foreach (var plan in planSatirlari.Where(x => x.ProductId == pid))
                {
                    // NetRequirement is used whenever it is not null, so a NetRequirement of 0
                    // skips the line even if PlannedQuantity is positive.
                    var miktar = plan.NetRequirement ?? plan.PlannedQuantity;
                    if (miktar <= Tolerans)
                        continue;
                    var cevrilmis = Cevir(miktar, plan.UnitId, hedefBirim, cevrimler, birimler);
                    if (cevrilmis is null)
                        cevrilemeyenKayit++;
                    else
                        durum.Planlanan += cevrilmis.Value;
                }

                // One warning covers production, packaging and plan records together.
                if (cevrilemeyenKayit > 0)
                {
                    durum.Uyarilar.Add(
                        $"{cevrilemeyenKayit} üretim/plan kaydı birim çevrimi tanımsız olduğu için sayılamadı.");
                }

                // Alternatifler — aynı gruptaki üyeler, kendi temel birimlerinde.
                var anahtar = urun.MasterProductId ?? urun.Id;
                // Uses the same group key as the member query. Two requested products in the same
                // group get the same alternatives, and neither appears as an alternative of the
                // other.
                foreach (var uye in uyeler.Where(u => (u.MasterProductId ?? u.Id) == anahtar))
                {
                    // Each lot is converted to the member's base unit; lots without a conversion
                    // are not counted. Each lot's net is clamped at zero, so an over-reserved lot
                    // cannot reduce the total. The unit label shown is the member's base unit.
                    var uyeCevrimler = uyeCevrimleri.Where(c => c.ProductId == uye.Id).ToList();
                    var uyeNet = uyeLotlari
                        .Where(l => l.ProductId == uye.Id)
                        .Sum(l =>
                        {
                            // Same factor approach as for the main lots, but a missing conversion
                            // silently contributes 0 and adds no warning.
                            var uyeCarpan = Cevir(1m, l.UnitId, uye.BaseUnitId, uyeCevrimler, birimler);
                            return uyeCarpan is null || uyeCarpan.Value <= 0m
                                ? 0m
                                : Math.Max(0m, l.Available - l.Reserved) * uyeCarpan.Value;
                        });
                    // Members with nothing above the tolerance are left out of the list.
                    if (uyeNet <= Tolerans)
                        continue;

                    durum.Alternatifler.Add(new AlternatifStokSatiri
                    {
                        ProductId = uye.Id,
                        ProductCode = uye.ProductCode,
                        ProductName = uye.ProductName,
                        NetSatilabilir = Math.Round(uyeNet, 3),
                        BirimKodu = birimler.FirstOrDefault(u => u.Id == uye.BaseUnitId)?.UnitCode ?? ""
                    });
                }

                // Rounding happens only after all accumulation, using Math.Round's default
                // midpoint-to-even rule, so 2.0005 becomes 2.000.
                durum.NetSatilabilir = Math.Round(durum.NetSatilabilir, 3);
                durum.Rezerve = Math.Round(durum.Rezerve, 3);
                durum.ToplamMusait = Math.Round(durum.ToplamMusait, 3);
                durum.Uretimde = Math.Round(durum.Uretimde, 3);
                durum.UretimEmirlerinden = Math.Round(durum.UretimEmirlerinden, 3);
                durum.PaketlemeEmirlerinden = Math.Round(durum.PaketlemeEmirlerinden, 3);
                durum.Planlanan = Math.Round(durum.Planlanan, 3);
                sonuc.Add(durum);
            }

            return Result<List<SatisStokDurumu>>.Success(sonuc);
        }
        catch (Exception ex)
        {
            // The exception message is also placed in the returned failure text.
            _logger.LogError(ex, "Satış stok durumu hesaplanamadı.");
            return Result<List<SatisStokDurumu>>.Failure(
                $"Stok durumu getirilirken hata oluştu: {ex.Message}");
        }
    }

    /// <summary>Aynı birimde çevrimsiz; aksi halde ürün çevrimi, tanımsızsa null.</summary>
    private static decimal? Cevir(
        decimal miktar,
        int fromUnitId,
        int toUnitId,
        IEnumerable<ProductUnitConversion> urunCevrimleri,
        IEnumerable<Unit> birimler)
    {
        // Same-unit records never touch the conversion tables, so a product with no conversions
        // still works when every record uses the target unit.
        if (fromUnitId == toUnitId)
            return miktar;

        // Callers treat a null result as "cannot be counted" and add it to their warning counters.
        return UnitConversionHelper.Convert(miktar, fromUnitId, toUnitId, urunCevrimleri, birimler);
    }

    /// <summary>
    /// Lightweight projection shared by both lot queries so that requested and member lots go
    /// through the same code. Available and Reserved are in the lot's own UnitId.
    /// </summary>
    private sealed class LotSatiri
    {
        public int ProductId { get; set; }
        public int WarehouseId { get; set; }
        public int UnitId { get; set; }
        public decimal Available { get; set; }
        public decimal Reserved { get; set; }
        public DateTime? ExpiryDate { get; set; }
    }
}
