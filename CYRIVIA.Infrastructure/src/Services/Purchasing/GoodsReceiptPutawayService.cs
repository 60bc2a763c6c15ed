/*
 * Supports putting a goods receipt's lots away into locations of the receipt's warehouse. GetAsync
 * reads the receipt, its lots and the active locations of its warehouse. It drops locations
 * already holding other stock and lets AssignSuggestedLocations propose shelves.
 * AssignLocationAsync moves one lot to a chosen location and keeps the IsOccupied flags in step.
 * CompleteAsync closes a QC_APPROVED receipt by releasing the quarantine on its approved lots.
 * Each public method opens and disposes its own context from the factory, so no tracked state
 * carries over between calls.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Purchasing;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

/// <summary>
/// Mal kabul yerleştirme: kabulün lot'larını ve depodaki uygun rafları
/// listeler, onaylı lot'lara raf önerir, lot'u rafa atar ve kabulü tamamlar.
/// </summary>
public class GoodsReceiptPutawayService : IGoodsReceiptPutawayService
{
    /// <summary>
    /// Every public method creates its own short-lived context from this factory, so the service
    /// keeps no DbContext between calls.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Optional, and every use goes through ?., so the service runs without a logger.
    /// </summary>
    private readonly ILogger<GoodsReceiptPutawayService>? _logger;

    public GoodsReceiptPutawayService(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        ILogger<GoodsReceiptPutawayService>? logger = null)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<PutawayInfo?> GetAsync(int receiptId, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        var rid = receiptId;
        var receipt = await context.GoodsReceipts.AsNoTracking()
            .Where(r => r.Id == rid)
            .Select(r => new
            {
                r.Id, r.ReceiptNumber, r.Status, WarehouseId = r.WarehouseId,
                SupplierName = r.Supplier != null ? r.Supplier.CompanyName ?? "-" : "-",
                r.Warehouse.WarehouseName
            }).FirstOrDefaultAsync(ct);
        if (receipt is null) return null;

        var whId = receipt.WarehouseId;
        // Lots are linked to the receipt only by SourceType "GoodsReceipt" plus SourceReferenceId.
        // AssignedLocationId is the lot's current LocationId, and the suggestion and holding-area
        // fields are filled in further down this method.
        var lots = await context.InventoryLots.AsNoTracking()
            .Where(l => l.SourceType == "GoodsReceipt" && l.SourceReferenceId == rid)
            .Select(l => new PutawayLotInfo
            {
                LotId = l.Id,
                ProductId = l.ProductId,
                ProductCode = l.Product!.ProductCode,
                ProductName = l.Product.ProductName ?? "-",
                LotNumber = l.LotNumber,
                Quantity = l.Quantity,
                UnitCode = l.Unit!.UnitCode ?? "-",
                QualityStatus = l.QualityStatus,
                RequiresTemperatureControl = l.Product.RequiresTemperatureControl,
                AssignedLocationId = l.LocationId,
                AssignedLocationCode = l.Location != null ? l.Location.LocationCode : null
            }).ToListAsync(ct);

        // Only active, non-deleted locations of the receipt's warehouse form the pool, so inactive
        // ones never appear in AvailableLocations and are never suggested.
        var warehouseLocations = await context.WarehouseLocations.AsNoTracking()
            .Where(wl => wl.WarehouseId == whId && wl.IsActive && !wl.IsDeleted)
            .Select(wl => new { wl.Id, wl.LocationCode, wl.LocationName, wl.Zone, wl.Temperature })
            .ToListAsync(ct);

        // Rafta fiilen stok duran lokasyonlar dolu sayılır.
        var occupiedSet = (await context.InventoryLots.AsNoTracking()
            .Where(InventoryLotPredicates.RaftaDuruyor)
            .Where(l => l.WarehouseId == whId && l.LocationId != null)
            .Select(l => l.LocationId!.Value)
            .Distinct()
            .ToListAsync(ct))
            .ToHashSet();

        // Locations held by this receipt's own lots stay in the list even when occupied, so the
        // current assignment can still be seen and kept.
        var assignedIds = lots
            .Where(l => l.AssignedLocationId.HasValue)
            .Select(l => l.AssignedLocationId!.Value)
            .ToHashSet();

        // Bekleme alanları, bu kabulün lot'larına atanmış raflar ve boş raflar
        // listelenir; bekleme alanları en sonda.
        var locations = warehouseLocations
            .Select(wl => new PutawayLocationInfo
            {
                Id = wl.Id, Code = wl.LocationCode, Name = wl.LocationName, Zone = wl.Zone, Temperature = wl.Temperature,
                IsBeklemeAlani = SpecialAreas.IsSpecialZone(wl.Zone)
            })
            .Where(l => l.IsBeklemeAlani || assignedIds.Contains(l.Id) || !occupiedSet.Contains(l.Id))
            .OrderBy(l => l.IsBeklemeAlani ? 1 : 0)
            .ThenBy(l => l.Code, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Built from the full warehouse list, but special zones always pass the filter above, so
        // the ids match either way. The flag set below lets AssignSuggestedLocations treat lots
        // parked in a holding area as still needing a real shelf.
        var beklemeAlaniIdler = warehouseLocations
            .Where(wl => SpecialAreas.IsSpecialZone(wl.Zone))
            .Select(wl => wl.Id).ToHashSet();
        foreach (var lot in lots)
            lot.AtanmisBeklemeAlaniMi = lot.AssignedLocationId.HasValue
                                        && beklemeAlaniIdler.Contains(lot.AssignedLocationId.Value);

        // Must run after AtanmisBeklemeAlaniMi is set, because NeedsSuggestion reads it.
        AssignSuggestedLocations(lots, locations);

        return new PutawayInfo
        {
            ReceiptId = receipt.Id,
            ReceiptNumber = receipt.ReceiptNumber,
            Status = receipt.Status,
            SupplierName = receipt.SupplierName,
            WarehouseId = receipt.WarehouseId,
            WarehouseName = receipt.WarehouseName,
            Lots = lots,
            AvailableLocations = locations
        };
    }

    /// <summary>
    /// Rafa bağlanmamış ya da bekleme alanında / liste dışı bir rafta duran
    /// onaylı lot'lara, henüz kullanılmamış ve bekleme alanı olmayan raflardan
    /// öneri verir: önce STORAGE bölgesi, sonra sıcaklık uyumu, sonra kod sırası.
    /// </summary>
    private static void AssignSuggestedLocations(
        List<PutawayLotInfo> lots, List<PutawayLocationInfo> locations)
    {
        // The pool is the filtered list from GetAsync. A lot whose location is not an active,
        // non-deleted location of this warehouse counts as unplaced and gets a suggestion.
        var havuzIdler = locations.Select(l => l.Id).ToHashSet();

        bool NeedsSuggestion(PutawayLotInfo l) =>
            !l.AssignedLocationId.HasValue || l.AtanmisBeklemeAlaniMi
            || !havuzIdler.Contains(l.AssignedLocationId.Value);

        var used = new HashSet<int>(
            lots.Where(l => l.AssignedLocationId.HasValue && !l.AtanmisBeklemeAlaniMi &&
                            havuzIdler.Contains(l.AssignedLocationId.Value))
                .Select(l => l.AssignedLocationId!.Value));
        // Only lots with IsApproved set get a suggestion. Lots are handled in list order, so
        // earlier lots take the better-ranked shelves.
        foreach (var lot in lots.Where(l => l.IsApproved && NeedsSuggestion(l)))
        {
            // In a descending sort true comes before false, so STORAGE zones rank first.
            // Temperature fit ranks next: temperature-controlled products prefer COLD or FROZEN,
            // and others prefer an empty value or AMBIENT. A shelf that does not fit can still be
            // picked when no fitting one is left.
            var pick = locations
                .Where(l => !used.Contains(l.Id) && !l.IsBeklemeAlani)
                .OrderByDescending(l => string.Equals(l.Zone, "STORAGE", StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(l =>
                    lot.RequiresTemperatureControl
                        ? string.Equals(l.Temperature, "COLD", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(l.Temperature, "FROZEN", StringComparison.OrdinalIgnoreCase)
                        : string.IsNullOrEmpty(l.Temperature)
                            || string.Equals(l.Temperature, "AMBIENT", StringComparison.OrdinalIgnoreCase))
                .ThenBy(l => l.Code)
                .FirstOrDefault();
            // Once every non-holding location is used, the remaining lots stay without a
            // suggestion.
            if (pick != null)
            {
                lot.SuggestedLocationId = pick.Id;
                lot.SuggestedLocationCode = pick.Code;
                used.Add(pick.Id);
            }
        }
    }

    /// <inheritdoc />
    public async Task<Result> AssignLocationAsync(int lotId, int locationId, CancellationToken ct = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            var lot = await context.InventoryLots
                .FirstOrDefaultAsync(l => l.Id == lotId, ct);
            if (lot == null)
                return Result.Failure("Lot bulunamadı.");
            // Aynı rafa tekrar atama: no-op.
            if (lot.LocationId == locationId)
                return Result.Success();
            // Karantina sözleşmesi: rafa yalnız KALİTE-ONAYLI lot girer.
            if (lot.QualityStatus != QualityStatus.Approved)
                return Result.Failure("Yalnız KK GEÇEN (onaylı) lot rafa yerleştirilebilir — bu lot karantinada kalır.");
            var target = await context.WarehouseLocations
                .FirstOrDefaultAsync(wl => wl.Id == locationId && wl.IsActive && !wl.IsDeleted, ct);
            if (target == null)
                return Result.Failure("Hedef lokasyon bulunamadı veya pasif.");
            if (target.WarehouseId != lot.WarehouseId)
                return Result.Failure("Hedef lokasyon lotun deposunda değil (aynı depo şartı).");
            // The previous location is kept so its IsOccupied flag can be rechecked after the
            // move.
            var oldLocationId = lot.LocationId;
            lot.LocationId = locationId;
            target.IsOccupied = true;
            // Eski raf artık başka stokla dolu değilse boşalt.
            if (oldLocationId.HasValue)
            {
                var oldId = oldLocationId.Value;
                var movingLotId = lot.Id;
                // The moving lot is excluded because its new LocationId is set only in memory, so
                // the database still shows it on the old shelf.
                var stillHolds = await context.InventoryLots
                    .Where(InventoryLotPredicates.RaftaDuruyor)
                    .AnyAsync(l => l.LocationId == oldId && l.Id != movingLotId, ct);
                if (!stillHolds)
                {
                    var oldLoc = await context.WarehouseLocations
                        .FirstOrDefaultAsync(wl => wl.Id == oldId, ct);
                    // A missing old location row is ignored, and the move still succeeds.
                    if (oldLoc != null) oldLoc.IsOccupied = false;
                }
            }
            // One SaveChanges writes the lot move and both occupancy flags together.
            await context.SaveChangesAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            // Every exception is logged and turned into a failed Result carrying its message, so
            // callers get a Result instead of an exception.
            _logger?.LogError(ex, "Lot rafa atanamadı (lot #{LotId} → loc #{LocationId})", lotId, locationId);
            return Result.Failure("Raf atama hatası: " + ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task<Result> CompleteAsync(int receiptId, int userId, CancellationToken ct = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            var receipt = await context.GoodsReceipts
                .FirstOrDefaultAsync(r => r.Id == receiptId, ct);
            if (receipt == null)
                return Result.Failure("Kayıt bulunamadı!");
            // Only QC_APPROVED receipts pass, so a receipt already set to COMPLETED fails here and
            // cannot be completed twice.
            if (receipt.Status != "QC_APPROVED")
                return Result.Failure($"Mal kabul yerleştirmeye uygun değil (durum: {receipt.Status}).");

            var rid = receipt.Id;

            // Tracked, so the quantity changes made in the loop are saved.
            var lots = await context.InventoryLots
                .Where(l => l.SourceType == "GoodsReceipt" && l.SourceReferenceId == rid)
                .ToListAsync(ct);
            foreach (var lot in lots)
            {
                // Yalnız onaylı lot serbest bırakılır; onaysız lot karantinada kalır.
                if (lot.QualityStatus == QualityStatus.Approved)
                {
                    // An approved lot with no location is still released; only lots that have a
                    // location mark that shelf occupied.
                    if (lot.LocationId.HasValue)
                    {
                        var locId = lot.LocationId.Value;
                        var raf = await context.WarehouseLocations
                            .FirstOrDefaultAsync(wl => wl.Id == locId, ct);
                        if (raf != null) raf.IsOccupied = true;
                    }
                    // Example: a lot with Quantity 40 ends with AvailableQuantity 40 and
                    // QuarantineQuantity 0. Lots that are not approved keep both values unchanged.
                    lot.AvailableQuantity = lot.Quantity;
                    lot.QuarantineQuantity = 0;
                }
            }

            // The status changes even when some lots stay in quarantine or have no location.
            receipt.Status = "COMPLETED";
            // The receipt status, shelf flags and lot quantities are all saved in this one call.
            await context.SaveChangesAsync(ct);
            _logger?.LogInformation(
                "Mal kabul yerleştirme tamamlandı: #{ReceiptId} ({ReceiptNumber}) by user {UserId}",
                receipt.Id, receipt.ReceiptNumber, userId);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Mal kabul yerleştirme tamamlanamadı (#{ReceiptId})", receiptId);
            return Result.Failure("Tamamlama hatası: " + ex.Message);
        }
    }
}
