/*
 * Picks inventory lots for a product in a warehouse, in earliest-expiry order or in receipt order
 * for FIFO, and splits a required quantity across them. It also lists available, soon-expiring and
 * expired lots and reports one lot's free quantity. Free stock per lot is AvailableQuantity minus
 * ReservedQuantity. When a sales order id is given, that order's own unreleased reservations are
 * added back, so selecting again for the same order does not treat its own holds as taken. Each
 * public method catches exceptions and returns a failed Result instead of throwing.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Interfaces;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

/// <summary>
/// FEFO (First Expired First Out) prensibine göre lot seçimi yapan servis
/// Son kullanma tarihi en yakın lotları önceliklendirir
/// </summary>
public class FefoLotSelectionService : IFefoLotSelectionService
{
    /// <summary>
    /// The context serves the join, include and filter queries; the repository is used only for the
    /// single-lot lookup by id.
    /// </summary>
    private readonly CyriviaDbContext _context;
    private readonly IRepository<InventoryLot> _lotRepository;
    private readonly IUnitOfWork _unitOfWork;

    public FefoLotSelectionService(
        CyriviaDbContext context,
        IRepository<InventoryLot> lotRepository,
        IUnitOfWork unitOfWork)
    {
        _context = context;
        _lotRepository = lotRepository;
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// Siparişin kendi açık (serbest bırakılmamış) rezervasyonlarını lot bazında döndürür.
    /// Bu miktarlar, siparişin kendisi için kullanılabilir stoğa geri eklenir:
    /// Available - ReservedQuantity + kendiAcikRezerv.
    /// </summary>
    private async Task<Dictionary<int, decimal>> KendiAcikRezerviAsync(int? excludeSalesOrderId, int productId, CancellationToken ct)
    {
        // A null, zero or negative order id returns an empty map, so callers add nothing back to
        // any lot.
        int soId = excludeSalesOrderId ?? 0;
        if (soId <= 0) return new Dictionary<int, decimal>();
        // Joins reservations to lots to keep only this product's lots and skips reservations with
        // a ReleasedDate. It then sums Quantity minus ReleasedQuantity per lot. Example: on lot 7,
        // a reservation of 10 with 3 released and one of 5 with none released gives 7 plus 5, so 7
        // maps to 12.
        return await _context.SalesOrderReservations
            .Join(_context.InventoryLots, rez => rez.InventoryLotId, lot => lot.Id, (rez, lot) => new { rez, lot })
            .Where(x => x.rez.SalesOrderId == excludeSalesOrderId!.Value && x.rez.ReleasedDate == null && x.lot.ProductId == productId)
            .GroupBy(x => x.rez.InventoryLotId, x => x.rez)
            .Select(g => new { LotId = g.Key, Acik = g.Sum(x => x.Quantity - x.ReleasedQuantity) })
            .AsNoTracking()
            .ToDictionaryAsync(x => x.LotId, x => x.Acik, ct);
    }

    /// <summary>
    /// Belirli bir ürün ve depo için FEFO sırasına göre lotları seçer
    /// </summary>
    /// <param name="productId">Ürün ID</param>
    /// <param name="warehouseId">Depo ID</param>
    /// <param name="requiredQuantity">Gerekli miktar</param>
    /// <param name="cancellationToken">İptal token'ı</param>
    /// <param name="excludeSalesOrderId">Açık rezervleri kullanılabilir sayılacak satış siparişi ID'si (opsiyonel)</param>
    /// <returns>FEFO sırasına göre seçilmiş lotlar</returns>
    public async Task<Result<List<LotAllocationDto>>> SelectLotsAsync(
        int productId,
        int warehouseId,
        decimal requiredQuantity,
        CancellationToken cancellationToken = default,
        int? excludeSalesOrderId = null)
    {
        // Both expiry and quality exclusions are always on here. Strategy is not set, so it keeps
        // the DTO's default, and any value other than FIFO sorts by expiry.
        var filter = new LotSelectionFilterDto
        {
            ProductId = productId,
            WarehouseId = warehouseId,
            RequiredQuantity = requiredQuantity,
            ExcludeExpired = true,
            ExcludeQuarantined = true,
            ExcludeSalesOrderId = excludeSalesOrderId
        };

        return await SelectLotsAsync(filter, cancellationToken);
    }

    /// <summary>
    /// Filtre ile lot seçimi yapar
    /// </summary>
    /// <param name="filter">Lot seçim filtresi</param>
    /// <param name="cancellationToken">İptal token'ı</param>
    /// <returns>Filtreye uygun lotlar</returns>
    public async Task<Result<List<LotAllocationDto>>> SelectLotsAsync(
        LotSelectionFilterDto filter,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The order's own reservations are loaded first because two later steps need them. The
            // lot filter keeps a lot with no free pool stock if this order holds part of it, and
            // the allocation loop adds the held amount back to the lot's free figure.
            var kendiRezerv = await KendiAcikRezerviAsync(filter.ExcludeSalesOrderId, filter.ProductId, cancellationToken);
            var kendiLotIds = kendiRezerv.Keys.ToList();

            var query = _context.InventoryLots
                .Include(l => l.Product)
                .Include(l => l.Warehouse)
                .Include(l => l.Location)
                .Where(l => l.ProductId == filter.ProductId
                         && l.WarehouseId == filter.WarehouseId
                         && l.IsActive
                         && !l.IsDeleted);

            // Süresi geçmiş lotları hariç tut
            if (filter.ExcludeExpired)
            {
                // A lot with no expiry date counts as never expiring; the cut-off is the local
                // DateTime.Now, time of day included.
                query = query.Where(l => l.ExpiryDate == null || l.ExpiryDate >= DateTime.Now);
            }

            // Karantina lotlarını hariç tut
            if (filter.ExcludeQuarantined)
            {
                // Only Approved lots remain, so every other quality status is dropped as well, not
                // only quarantine.
                query = query.Where(l => l.QualityStatus == QualityStatus.Approved);
            }

            // Minimum SKT tarihini kontrol et
            if (filter.MinExpiryDate.HasValue)
            {
                // A lot with a null ExpiryDate fails this comparison, so lots without expiry are
                // left out whenever MinExpiryDate is set.
                query = query.Where(l => l.ExpiryDate >= filter.MinExpiryDate.Value);
            }

            // KENDİ acik bucket'ımız ToList'a dahil — sadece tahsislerimiz + diğer işlerin boş havuz stoğu
            if (kendiLotIds.Count > 0)
                query = query.Where(l => l.AvailableQuantity - l.ReservedQuantity > 0 || kendiLotIds.Contains(l.Id));
            else
                query = query.Where(l => l.AvailableQuantity - l.ReservedQuantity > 0);

            // Stratejiye göre sırala
            query = filter.Strategy switch
            {
                LotSelectionStrategy.FIFO => query
                    .OrderBy(l => l.ReceivedDate)
                    .ThenBy(l => l.ExpiryDate)
                    .ThenBy(l => l.LotNumber),

                _ => query
                    .OrderBy(l => l.ExpiryDate == null ? 1 : 0) // Null'lar sonda
                    .ThenBy(l => l.ExpiryDate)
                    .ThenBy(l => l.ManufacturingDate)
                    .ThenBy(l => l.LotNumber)
            };

            // By this point the rows are sorted. FIFO orders by received date, then expiry and lot
            // number. The default puts lots without expiry last, then orders by earliest expiry,
            // manufacturing date and lot number.
            var lots = await query.ToListAsync(cancellationToken);

            // Fails before allocating when no lot passes the filters, naming the product id.
            if (!lots.Any())
            {
                return Result<List<LotAllocationDto>>.Failure(
                    $"Ürün için kullanılabilir lot bulunamadı. Ürün ID: {filter.ProductId}");
            }

            // FEFO seçimi yap
            var selectedLots = new List<LotAllocationDto>();
            // If RequiredQuantity is zero or negative, the loop breaks at once and an empty list
            // is returned as success, provided at least one lot was found.
            var remainingQuantity = filter.RequiredQuantity;

            // Greedy pass in sort order: takes as much as each lot can give until the requirement
            // is covered. Example: 50 required, lots with 30 and 40 free give 30 from the first
            // and 20 from the second, and later lots are untouched.
            foreach (var lot in lots)
            {
                if (remainingQuantity <= 0)
                    break;

                // Adds back this order's own open hold. Example: Available 100 and Reserved 90, of
                // which 20 belong to this order, gives 10 + 20 = 30.
                var lotAvailable = lot.AvailableQuantity - lot.ReservedQuantity + kendiRezerv.GetValueOrDefault(lot.Id);
                // Skips a lot whose combined figure is still zero or below, for example one where
                // other reservations exceed the stock.
                if (lotAvailable <= 0)
                    continue;

                var quantityToAllocate = Math.Min(remainingQuantity, lotAvailable);

                // Passing the own hold makes the DTO's ActualAvailable equal the lotAvailable used
                // here.
                var lotDto = MapToDto(lot, kendiRezerv.GetValueOrDefault(lot.Id));
                lotDto.QuantityToAllocate = quantityToAllocate;

                selectedLots.Add(lotDto);
                remainingQuantity -= quantityToAllocate;
            }

            // Yeterli lot yoksa uyarı ver
            if (remainingQuantity > 0)
            {
                // A partial allocation is discarded rather than returned. The message reports how
                // much could be covered; for example, 50 required with 15 left over reports 35.
                return Result<List<LotAllocationDto>>.Failure(
                    $"Yetersiz stok. İstenen: {filter.RequiredQuantity}, Mevcut: {filter.RequiredQuantity - remainingQuantity}");
            }

            return Result<List<LotAllocationDto>>.Success(selectedLots);
        }
        catch (Exception ex)
        {
            // Every exception becomes a failure message, including the cancellation exception
            // raised through the token.
            return Result<List<LotAllocationDto>>.Failure(
                $"FEFO lot seçimi sırasında hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// Mevcut lotları getirir (kullanılabilir olanlar)
    /// </summary>
    /// <param name="productId">Ürün ID</param>
    /// <param name="warehouseId">Depo ID</param>
    /// <param name="cancellationToken">İptal token'ı</param>
    /// <param name="strategy">Seçim stratejisi</param>
    /// <returns>Kullanılabilir lotlar</returns>
    public async Task<Result<List<LotAllocationDto>>> GetAvailableLotsAsync(
        int productId,
        int warehouseId,
        CancellationToken cancellationToken = default,
        LotSelectionStrategy strategy = LotSelectionStrategy.FEFO)
    {
        try
        {
            // Uses the same fixed filters as the selection path with both exclusions on, but adds
            // back no order's reservations. The expiry-order branch has no lot number tie-break.
            var query = _context.InventoryLots
                .Include(l => l.Product)
                .Include(l => l.Warehouse)
                .Include(l => l.Location)
                .Where(l => l.ProductId == productId
                         && l.WarehouseId == warehouseId
                         && l.IsActive
                         && !l.IsDeleted
                         && (l.ExpiryDate == null || l.ExpiryDate >= DateTime.Now)
                         && l.QualityStatus == QualityStatus.Approved
                         && l.AvailableQuantity - l.ReservedQuantity > 0);

            // Stratejiye göre sırala
            query = strategy == LotSelectionStrategy.FIFO
                ? query
                    .OrderBy(l => l.ReceivedDate)
                    .ThenBy(l => l.ExpiryDate)
                    .ThenBy(l => l.LotNumber)
                : query
                    .OrderBy(l => l.ExpiryDate == null ? 1 : 0) // Null'lar sonda
                    .ThenBy(l => l.ExpiryDate)
                    .ThenBy(l => l.ManufacturingDate);

            // Read-only listing, so change tracking is turned off.
            var lots = await query
                .AsNoTracking()
                .ToListAsync(cancellationToken);
            // No own reservation is passed, so ActualAvailable is simply AvailableQuantity minus
            // ReservedQuantity.
            var dtos = lots.Select(l => MapToDto(l)).ToList();

            return Result<List<LotAllocationDto>>.Success(dtos);
        }
        catch (Exception ex)
        {
            return Result<List<LotAllocationDto>>.Failure(
                $"Lotlar getirilirken hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// Belirli bir lotun mevcut miktarını kontrol eder
    /// </summary>
    /// <param name="lotId">Lot ID</param>
    /// <param name="cancellationToken">İptal token'ı</param>
    /// <returns>Lot mevcut miktarı</returns>
    public async Task<Result<decimal>> GetLotAvailableQuantityAsync(
        int lotId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Goes through the repository rather than the context, so no navigation properties are
            // loaded, and none are needed here.
            var lot = await _lotRepository.GetByIdAsync(lotId, cancellationToken);

            if (lot == null)
            {
                return Result<decimal>.Failure($"Lot bulunamadı. ID: {lotId}");
            }

            // Plain subtraction with no clamp or expiry or quality check, so the result can be
            // zero or negative.
            var availableQuantity = lot.AvailableQuantity - lot.ReservedQuantity;
            return Result<decimal>.Success(availableQuantity);
        }
        catch (Exception ex)
        {
            return Result<decimal>.Failure(
                $"Lot miktarı hesaplanırken hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// Yaklaşan son kullanma tarihli lotları getirir
    /// </summary>
    /// <param name="productId">Ürün ID (opsiyonel)</param>
    /// <param name="warehouseId">Depo ID (opsiyonel)</param>
    /// <param name="daysThreshold">Gün eşiği</param>
    /// <param name="cancellationToken">İptal token'ı</param>
    /// <returns>Yaklaşan SKT'li lotlar</returns>
    public async Task<Result<List<LotAllocationDto>>> GetExpiringSoonLotsAsync(
        int? productId = null,
        int? warehouseId = null,
        int daysThreshold = 30,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The window runs from now up to now plus daysThreshold days, and a zero or negative
            // threshold yields an empty list. Lots without expiry fail both comparisons, and
            // quality status is not checked, so unapproved lots can appear.
            var thresholdDate = DateTime.Now.AddDays(daysThreshold);

            var query = _context.InventoryLots
                .Include(l => l.Product)
                .Include(l => l.Warehouse)
                .Include(l => l.Location)
                .Where(l => l.IsActive
                         && !l.IsDeleted
                         && l.ExpiryDate >= DateTime.Now
                         && l.ExpiryDate <= thresholdDate
                         && l.AvailableQuantity - l.ReservedQuantity > 0);

            // A null productId or warehouseId leaves that dimension unfiltered, spanning all
            // products or all warehouses.
            if (productId.HasValue)
            {
                query = query.Where(l => l.ProductId == productId.Value);
            }

            if (warehouseId.HasValue)
            {
                query = query.Where(l => l.WarehouseId == warehouseId.Value);
            }

            var lots = await query
                .OrderBy(l => l.ExpiryDate)
                .AsNoTracking()
                .ToListAsync(cancellationToken);

            var dtos = lots.Select(l => MapToDto(l)).ToList();

            return Result<List<LotAllocationDto>>.Success(dtos);
        }
        catch (Exception ex)
        {
            return Result<List<LotAllocationDto>>.Failure(
                $"Süre dolan lotlar getirilirken hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// Süresi geçmiş lotları getirir
    /// </summary>
    /// <param name="productId">Ürün ID (opsiyonel)</param>
    /// <param name="warehouseId">Depo ID (opsiyonel)</param>
    /// <param name="cancellationToken">İptal token'ı</param>
    /// <returns>Süresi geçmiş lotlar</returns>
    public async Task<Result<List<LotAllocationDto>>> GetExpiredLotsAsync(
        int? productId = null,
        int? warehouseId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Keeps lots with any stock on hand, using AvailableQuantity alone, so fully reserved
            // expired stock is still listed; quality status is not checked.
            var query = _context.InventoryLots
                .Include(l => l.Product)
                .Include(l => l.Warehouse)
                .Include(l => l.Location)
                .Where(l => l.IsActive
                         && !l.IsDeleted
                         && l.ExpiryDate < DateTime.Now
                         && l.AvailableQuantity > 0);

            if (productId.HasValue)
            {
                query = query.Where(l => l.ProductId == productId.Value);
            }

            if (warehouseId.HasValue)
            {
                query = query.Where(l => l.WarehouseId == warehouseId.Value);
            }

            var lots = await query
                .OrderBy(l => l.ExpiryDate)
                .AsNoTracking()
                .ToListAsync(cancellationToken);

            var dtos = lots.Select(l => MapToDto(l)).ToList();

            return Result<List<LotAllocationDto>>.Success(dtos);
        }
        catch (Exception ex)
        {
            return Result<List<LotAllocationDto>>.Failure(
                $"Süresi geçmiş lotlar getirilirken hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// InventoryLot entity'sini LotAllocationDto'ya dönüştürür
    /// </summary>
    private LotAllocationDto MapToDto(InventoryLot lot, decimal kendiAcikRezerv = 0m)
    {
        // Counts whole calendar days by comparing date parts only; for example, expiry on the 12th
        // seen on the 10th gives 2. Expired lots give negative values, and a lot with no expiry
        // also gives 0, the same as one expiring today.
        var daysUntilExpiry = lot.ExpiryDate.HasValue
            ? (lot.ExpiryDate.Value.Date - DateTime.Now.Date).Days
            : 0;

        var actualAvailable = lot.AvailableQuantity - lot.ReservedQuantity + kendiAcikRezerv;

        // Missing dates become DateTime.MinValue and missing navigations become empty strings.
        // QuantityToAllocate starts at zero and only the selection loop sets it.
        return new LotAllocationDto
        {
            InventoryLotId = lot.Id,
            LotNumber = lot.LotNumber,
            ProductId = lot.ProductId,
            ProductCode = lot.Product?.ProductCode ?? "",
            ProductName = lot.Product?.ProductName ?? "",
            WarehouseId = lot.WarehouseId,
            WarehouseName = lot.Warehouse?.WarehouseName ?? "",
            WarehouseLocationId = lot.LocationId,
            WarehouseLocationCode = lot.Location?.LocationCode,
            ProductionDate = lot.ManufacturingDate ?? DateTime.MinValue,
            ExpiryDate = lot.ExpiryDate ?? DateTime.MinValue,
            DaysUntilExpiry = daysUntilExpiry,
            AvailableQuantity = lot.AvailableQuantity,
            AllocatedQuantity = 0m,
            ReservedQuantity = lot.ReservedQuantity,
            ActualAvailable = actualAvailable,
            QualityStatus = lot.QualityStatus.ToString(),
            QuantityToAllocate = 0m
        };
    }
}
