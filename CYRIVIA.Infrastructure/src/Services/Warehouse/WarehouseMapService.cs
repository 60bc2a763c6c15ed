/*
 * Builds read-only warehouse map views: the cell layout with per-cell occupancy summaries, the
 * stock lots in one cell, the cells holding a given product, and the empty cells. Each public
 * method opens its own short-lived context and queries without tracking. Stock is always filtered
 * through InventoryLotPredicates.RaftaDuruyor, so every view shares one definition of shelved
 * stock. GetMapAsync loads the cells first and then passes them to GozOzetleriniDoldurAsync, which
 * fills the occupancy fields on those same MapCellInfo objects in place. Quantities are formatted
 * with one shared culture.
 */
using System.Globalization;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Infrastructure.Services.Warehouse
{
    /// <summary>
    /// Depo ekranları için hücre düzeyi tasarım + doluluk özetini üretir.
    /// Bkz. IWarehouseMapService.
    /// </summary>
    public class WarehouseMapService : IWarehouseMapService
    {
        /// <summary>
        /// Each method creates and disposes its own context from this factory, so no DbContext
        /// state is kept or shared between calls.
        /// </summary>
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

        public WarehouseMapService(IDbContextFactory<CyriviaDbContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }

        /// <inheritdoc />
        public async Task<WarehouseMapInfo> GetMapAsync(int warehouseId, CancellationToken ct = default)
        {
            // GozOzetleriniDoldurAsync reuses this context, so it must finish before the context
            // is disposed at the end of this method; awaiting it below guarantees that.
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // Depo adı (hedef label / üst bar için)
            var ad = await context.Warehouses
                .AsNoTracking()
                .Where(w => w.Id == warehouseId)
                .Select(w => new { w.Id, w.WarehouseName })
                .FirstOrDefaultAsync(ct);
            // An unknown warehouse id yields null rather than an empty map, so callers must tell
            // that apart from a warehouse that has no cells.
            if (ad is null) return null!;

            // 1) Tasarım: aktif, silinmemiş hücreler (tipten bağımsız — kapı/bant da geri dönsün)
            var hucreler = await context.WarehouseLocations
                .AsNoTracking()
                .Where(l => l.WarehouseId == warehouseId && l.IsActive && !l.IsDeleted)
                .Select(l => new MapCellInfo
                {
                    Id = l.Id,
                    Code = l.LocationCode,
                    Name = l.LocationName,
                    Zone = l.Zone,
                    LocationType = l.LocationType,
                    Floor = l.Floor,
                    Aisle = l.Aisle,
                    RackNumber = l.RackNumber,
                    Level = l.Level,
                    Position = l.Position,
                    DepthPosition = l.DepthPosition,
                    Temperature = l.Temperature,
                    MaxWeight = l.MaxWeight,
                    WidthCm = l.WidthCm,
                    DepthCm = l.DepthCm,
                    HeightCm = l.HeightCm
                })
                .ToListAsync(ct);

            // The map is only built once the warehouse is known to exist.
            var map = new WarehouseMapInfo { WarehouseId = ad.Id, WarehouseName = ad.WarehouseName };

            // With no cells there is nothing to attach stock to, so the summary query is skipped
            // and Cells keeps its default.
            if (hucreler.Count == 0)
                return map;

            // 2) Özet: konumlandırılmış stok satırlarından hücre bazlı gruplanmış doluluk
            //    (Quantity toplamı, ürün sayısı, rezerve, karantina, en eski giriş, birim kırılımlı miktar metni).
            await GozOzetleriniDoldurAsync(context, warehouseId, hucreler, ct);

            // Sorting happens after the summary fill, which does not depend on order. Null
            // coordinates sort as 0, so a cell with no Floor lands among the floor-0 cells and
            // ahead of floor 1.
            map.Cells = hucreler
                .OrderBy(c => c.Floor ?? 0)
                .ThenBy(c => c.Aisle)
                .ThenBy(c => c.RackNumber ?? 0)
                .ThenBy(c => c.Level ?? 0)
                .ThenBy(c => c.Position ?? 0)
                .ThenBy(c => c.DepthPosition ?? 0)
                .ToList();

            return map;
        }

        /// <inheritdoc />
        public async Task<List<MapCellLotInfo>> GetCellLotsAsync(int locationId, CancellationToken ct = default)
        {
            // The cell is addressed by location id alone, with no warehouse or cell-active check.
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // O hücredeki rafta duran stok: bkz. InventoryLotPredicates.RaftaDuruyor.
            var loglar = await context.InventoryLots
                .AsNoTracking()
                .Where(InventoryLotPredicates.RaftaDuruyor)
                .Where(l => l.LocationId == locationId)
                .Select(l => new MapCellLotInfo
                {
                    LotId = l.Id,
                    ProductId = l.ProductId,
                    ProductCode = l.Product.ProductCode,
                    ProductName = l.Product.ProductName ?? "-",
                    LotNumber = l.LotNumber,
                    Miktar = l.Quantity,
                    BirimKodu = l.Unit.UnitCode ?? "-",
                    Skt = l.ExpiryDate,
                    UretimTarihi = l.ManufacturingDate,
                    GirisTarihi = l.ReceivedDate,
                    KaliteDurumu = l.QualityStatus,
                    RezerveMiktar = l.ReservedQuantity,
                    KarantinaMi = l.QualityStatus != Domain.Enums.QualityStatus.Onaylandi || l.QuarantineQuantity > 0
                })
                .ToListAsync(ct);

            // The text fields are filled after materialization, outside the query projection, so
            // GetDescription and Sayi run on plain objects. The ordering below puts dated lots
            // first with the nearest expiry on top, then breaks ties by received date and a
            // case-insensitive lot number.
            foreach (var l in loglar)
            {
                l.KaliteDurumMetni = l.KaliteDurumu.GetDescription();
                // For example, Miktar 1234.5 with unit "Adet" gives "1.234,5 Adet" under tr-TR and
                // "1,234.5 Adet" under the invariant fallback.
                l.MiktarMetni = $"{Sayi(l.Miktar)} {l.BirimKodu}";
            }

            // Önce SKT'si olanlar (en yakın tarih en üstte), SKT'siz olanlar sonda
            return loglar
                .OrderBy(l => l.Skt is null ? 1 : 0)
                .ThenBy(l => l.Skt ?? DateTime.MaxValue)
                .ThenBy(l => l.GirisTarihi)
                .ThenBy(l => l.LotNumber, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <inheritdoc />
        public async Task<HashSet<int>> FindProductCellIdsAsync(int warehouseId, int productId, CancellationToken ct = default)
        {
            // Lots with no LocationId are excluded. The result holds each cell id once, even when
            // several lots of the product share that cell.
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            // INVARYANT: bkz. InventoryLotPredicates.RaftaDuruyor — stok tanımının tek kaynağı.
            var ids = await context.InventoryLots
                .AsNoTracking()
                .Where(InventoryLotPredicates.RaftaDuruyor)
                .Where(l => l.WarehouseId == warehouseId && l.ProductId == productId && l.LocationId != null)
                .Select(l => l.LocationId!.Value)
                .Distinct()
                .ToListAsync(ct);
            // A product with no shelved stock in this warehouse yields an empty set, not null.
            return ids.ToHashSet();
        }

        /// <inheritdoc />
        public async Task<List<MapCellInfo>> GetEmptyCellsAsync(int warehouseId, int? floor, CancellationToken ct = default)
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // 1) Aktif hücreler: (kat?) filtreli aday liste
            var adaylar = await context.WarehouseLocations
                .AsNoTracking()
                .Where(l => l.WarehouseId == warehouseId && l.IsActive && !l.IsDeleted)
                .Where(l => floor == null || l.Floor == floor)
                .Select(l => new MapCellInfo
                {
                    Id = l.Id,
                    Code = l.LocationCode,
                    Name = l.LocationName,
                    Zone = l.Zone,
                    LocationType = l.LocationType,
                    Floor = l.Floor,
                    Aisle = l.Aisle,
                    RackNumber = l.RackNumber,
                    Level = l.Level,
                    Position = l.Position,
                    DepthPosition = l.DepthPosition,
                    Temperature = l.Temperature,
                    MaxWeight = l.MaxWeight,
                    WidthCm = l.WidthCm,
                    DepthCm = l.DepthCm,
                    HeightCm = l.HeightCm
                })
                .ToListAsync(ct);

            // With no candidate cells, the stock query is skipped.
            if (adaylar.Count == 0)
                return adaylar;

            // 2) O depodaki konumlandırılmış aktif stok hücrelerini ve özel alanları çıkar
            // INVARYANT: bkz. InventoryLotPredicates.RaftaDuruyor — stok tanımının tek kaynağı.
            var doluIds = await context.InventoryLots
                .AsNoTracking()
                .Where(InventoryLotPredicates.RaftaDuruyor)
                .Where(l => l.WarehouseId == warehouseId && l.LocationId != null)
                .Select(l => l.LocationId!.Value)
                .Distinct()
                .ToListAsync(ct);

            // The set makes each per-cell occupancy check a constant-time lookup.
            var doluSet = doluIds.ToHashSet();

            // A cell counts as empty only if no shelved lot points at it and
            // SpecialAreas.IsSpecialZone rejects its zone. Unlike GetMapAsync, special zones are
            // dropped here. The ordering matches the map's.
            return adaylar
                .Where(c => !SpecialAreas.IsSpecialZone(c.Zone) && !doluSet.Contains(c.Id))
                .OrderBy(c => c.Floor ?? 0)
                .ThenBy(c => c.Aisle)
                .ThenBy(c => c.RackNumber ?? 0)
                .ThenBy(c => c.Level ?? 0)
                .ThenBy(c => c.Position ?? 0)
                .ThenBy(c => c.DepthPosition ?? 0)
                .ToList();
        }

        /// <summary>
        /// This is resolved once per type and used by Sayi, so every number formatted by the
        /// service follows the same culture.
        /// </summary>
        private static readonly CultureInfo Tr = KulturuAl();

        private static CultureInfo KulturuAl()
        {
            // If the runtime lacks tr-TR culture data, this falls back to invariant formatting
            // instead of failing type initialization.
            try { return CultureInfo.GetCultureInfo("tr-TR"); }
            catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; } // kapsayıcıda ICU culture yoksa invariant geri düşsün
        }

        /// <summary>Sayısal gösterim: tr kültürüyle binlik ayraçlı, en fazla 2 ondalık basamak.</summary>
        private static string Sayi(decimal deger) => deger.ToString("#,0.##", Tr);

        /// <summary>"5 Adet · 2 Kutu" gibi miktar metni: sıfır olmayan kalemler, en çoktan aza.</summary>
        private static string MiktarMetniKur(IEnumerable<(string UnitCode, decimal Toplam)> kirilim)
        {
            // Zero totals are dropped, and negative ones stay and sort last. Ties are broken by
            // unit code, ignoring case. For example, (Kutu, 2), (Adet, 5), (Paket, 0) gives "5
            // Adet · 2 Kutu".
            var parcalar = kirilim
                .Where(x => x.Toplam != 0)
                .OrderByDescending(x => x.Toplam)
                .ThenBy(x => x.UnitCode, StringComparer.OrdinalIgnoreCase)
                .Select(x => $"{Sayi(x.Toplam)} {x.UnitCode}");
            // With no input, or all totals zero, the result is an empty string.
            return string.Join(" · ", parcalar);
        }

        /// <summary>
        /// O depodaki konumlandırılmış aktif stok satırlarından hücre bazlı gruplanmış doluluk özetini doldurur
        /// (Quantity toplamı + ürün sayısı + rezerve toplamı + karantina + en eski giriş
        /// tarihi + birim kırılımlı miktar metni, örn. "5 Adet · 2 Kutu").
        /// </summary>
        private static async Task GozOzetleriniDoldurAsync(
            CyriviaDbContext context,
            int whId,
            List<MapCellInfo> hucreler,
            CancellationToken ct)
        {
            // The database returns one row per cell, unit and product. A cell holding one product
            // in two units yields two rows, which are folded back per cell below. KarantinaAdet
            // counts the lots whose QualityStatus is not Onaylandi or whose QuarantineQuantity is
            // positive.
            var gozler = await context.InventoryLots
                .AsNoTracking()
                .Where(InventoryLotPredicates.RaftaDuruyor)
                .Where(l => l.WarehouseId == whId && l.LocationId != null)
                .GroupBy(l => new { LocationId = l.LocationId!.Value, UnitId = l.UnitId, ProductId = l.ProductId })
                .Select(g => new
                {
                    g.Key.LocationId,
                    g.Key.UnitId,
                    g.Key.ProductId,
                    Toplam = g.Sum(x => x.Quantity),
                    Rezerve = g.Sum(x => x.ReservedQuantity),
                    KarantinaAdet = g.Count(x => x.QualityStatus != Domain.Enums.QualityStatus.Onaylandi || x.QuarantineQuantity > 0),
                    EnEskiGiris = g.Min(x => x.ReceivedDate),
                })
                .ToListAsync(ct);

            // With no shelved stock, every cell keeps its default, unoccupied values.
            if (gozler.Count == 0)
                return;

            // Göz satırlarındaki birim kodlarını tek seferde çözümle — MiktarMetni için.
            var birimIdler = gozler.Select(g => g.UnitId).Distinct().ToList();
            // Unit codes for all rows are fetched in one query rather than per row.
            var birimKodlari = await context.Units
                .AsNoTracking()
                .Where(u => birimIdler.Contains(u.Id))
                .Select(u => new { u.Id, u.UnitCode })
                .ToDictionaryAsync(u => u.Id, u => u.UnitCode, ct);

            // ToDictionary throws on a duplicate key, so each cell Id is expected to appear once
            // in the list.
            var hucreHaritasi = hucreler.ToDictionary(h => h.Id);

            // The rows are regrouped in memory, one group per cell.
            foreach (var grup in gozler.GroupBy(g => g.LocationId))
            {
                // Stock in cells absent from the list, such as inactive or deleted cells, is left
                // out of the summary.
                if (!hucreHaritasi.TryGetValue(grup.Key, out var hucre))
                    continue; // silinmiş/pasif hücredeki stok — bu sorgunun konusu dışında

                hucre.Dolu = true;
                // DoluGoz is 1 for any occupied cell, however many lots or products it holds.
                hucre.DoluGoz = 1; // dolu hücre = 1 dolu göz
                // Quantities in different units are added as raw numbers here; the per-unit
                // breakdown is kept only in MiktarMetni.
                hucre.Miktar = grup.Sum(x => x.Toplam);
                // A product stored in two units counts once. For example, product A in Adet and
                // Kutu plus product B gives 2.
                hucre.UrunSayisi = grup.Select(x => x.ProductId).Distinct().Count();
                // This is the sum of ReservedQuantity over every shelved lot in the cell.
                hucre.RezerveMiktar = grup.Sum(x => x.Rezerve);
                // One quarantined lot is enough to flag the whole cell.
                hucre.KarantinaVar = grup.Any(x => x.KarantinaAdet > 0);
                // The minimum of the per-group minima is the oldest received date in the cell.
                hucre.EnEskiGirisTarihi = grup.Min(x => x.EnEskiGiris);
                // A missing or blank unit code becomes "-". Rows are then merged by code, so
                // different products in the same unit add together. For example, (Adet, 3), (Adet,
                // 2), (Kutu, 2) gives "5 Adet · 2 Kutu".
                hucre.MiktarMetni = MiktarMetniKur(
                    grup.Select(x => (Kod: birimKodlari.TryGetValue(x.UnitId, out var k2) && !string.IsNullOrWhiteSpace(k2) ? k2 : "-", x.Toplam))
                        .GroupBy(x => x.Kod)
                        .Select(bg => (bg.Key, bg.Sum(x => x.Toplam))));
            }
        }
    }
}
