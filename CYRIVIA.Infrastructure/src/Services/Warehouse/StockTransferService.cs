/*
 * Handles warehouse stock transfers: creating, editing, deleting, reading, paging and confirming
 * them. Each public method opens its own DbContext from the factory, loads what it needs, saves,
 * logs, and returns a Result. Any exception is logged and turned into a failure result, or into an
 * empty page for paging. Create and Update build detail lines numbered from 1 with shipped and
 * received quantities at zero, then call ApplyLotManufacturingDatesAsync before saving. Update,
 * Delete and Confirm only act on Draft transfers, and Confirm is the step here that moves a
 * transfer from Draft to Confirmed after checking lot stock.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Warehouse;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

public partial class StockTransferService : IStockTransferService
{
    /// <summary>
    /// Creates a Draft transfer with a freshly generated number, retrying the save when that number
    /// collides with an existing one, then reloads the saved row so the returned DTO carries its
    /// navigation data.
    /// </summary>
    public async Task<Result<StockTransferDto>> CreateAsync(CreateStockTransferDto dto, CancellationToken cancellationToken = default)
    {
        try
        {
            // The context lives only for this call and is disposed by await using, so the returned
            // DTO is detached from it.
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Validate warehouses
            var fromWarehouse = await context.Set<Domain.Entities.MDM.Warehouse>()
                .FirstOrDefaultAsync(w => w.Id == dto.FromWarehouseId, cancellationToken);
            if (fromWarehouse == null)
                return Result<StockTransferDto>.Failure($"Kaynak depo bulunamadı: {dto.FromWarehouseId}");

            var toWarehouse = await context.Set<Domain.Entities.MDM.Warehouse>()
                .FirstOrDefaultAsync(w => w.Id == dto.ToWarehouseId, cancellationToken);
            if (toWarehouse == null)
                return Result<StockTransferDto>.Failure($"Hedef depo bulunamadı: {dto.ToWarehouseId}");

            // Both lookups run before this comparison, so equal IDs that match no warehouse report
            // "not found" rather than "same warehouse".
            if (dto.FromWarehouseId == dto.ToWarehouseId)
                return Result<StockTransferDto>.Failure("Kaynak ve hedef depo aynı olamaz");

            // The number is taken before anything is saved, so two concurrent creates can get the
            // same value; the retry loop below deals with that.
            var numberResult = await GenerateTransferNumberAsync(cancellationToken);
            if (!numberResult.IsSuccess)
                return Result<StockTransferDto>.Failure(numberResult.ErrorMessage!);

            var transfer = new StockTransfer
            {
                TransferNumber = numberResult.Data!,
                TransferDate = dto.TransferDate,
                FromWarehouseId = dto.FromWarehouseId,
                FromLocationId = dto.FromLocationId,
                ToWarehouseId = dto.ToWarehouseId,
                ToLocationId = dto.ToLocationId,
                Status = TransferStatus.Draft,
                TransferType = dto.TransferType,
                Description = dto.Description,
                Notes = dto.Notes,
                ProductionOrderId = dto.ProductionOrderId,
                PackagingOrderId = dto.PackagingOrderId,
                CreatedBy = dto.CreatedById,
                CreatedDate = DateTime.UtcNow
            };

            // Lines are numbered 1, 2, 3… in the order of dto.Details. An empty list still creates
            // a transfer with no lines, which ConfirmAsync later refuses.
            var lineNumber = 1;
            foreach (var detailDto in dto.Details)
            {
                var detail = new StockTransferDetail
                {
                    LineNumber = lineNumber++,
                    ProductId = detailDto.ProductId,
                    InventoryLotId = detailDto.InventoryLotId,
                    LotNumber = detailDto.LotNumber,
                    ExpiryDate = detailDto.ExpiryDate,
                    UnitId = detailDto.UnitId,
                    RequestedQuantity = detailDto.RequestedQuantity,
                    ShippedQuantity = 0,
                    ReceivedQuantity = 0,
                    Notes = detailDto.Notes
                };
                transfer.Details.Add(detail);
            }

            // Lot'ların Üretim/Paketleme Tarihi kaynak lot'tan burada doldurulur.
            await ApplyLotManufacturingDatesAsync(context, transfer.Details, cancellationToken);

            context.Set<StockTransfer>().Add(transfer);
            context.Denetle("Depo", "Create", "StockTransfer", null,
                $"Depo transferi oluşturuldu: {transfer.TransferNumber} " +
                $"({fromWarehouse.WarehouseName} → {toWarehouse.WarehouseName}, {transfer.Details.Count} kalem)",
                transfer.TransferNumber);

            // TransferNumber için unique index (IX_StockTransfers_TransferNumber)
            // var — eşzamanlı iki üretimde çakışma olursa yeniden üret ve tekrar dene.
            for (var deneme = 1; ; deneme++)
            {
                // There are at most three save attempts: a unique violation on attempts 1 or 2
                // regenerates the number and loops. Any other error, or a violation on attempt 3,
                // reaches the outer catch and becomes a failure result.
                try
                {
                    await context.SaveChangesAsync(cancellationToken);
                    break;
                }
                catch (DbUpdateException ex) when (deneme < 3 && IsUniqueViolation(ex))
                {
                    var yenidenNumara = await GenerateTransferNumberAsync(cancellationToken);
                    // If a new number cannot be produced, the original DbUpdateException is
                    // rethrown and ends up in the outer catch.
                    if (!yenidenNumara.IsSuccess) throw;
                    // The transfer is still tracked as Added, so changing its number and looping
                    // saves it again with the new value.
                    transfer.TransferNumber = yenidenNumara.Data!;
                    // The logged attempt number is the one about to run, so the first retry logs
                    // 2.
                    _logger.LogWarning("Transfer numarası çakıştı, yeniden üretildi: {TransferNumber} (deneme {Deneme})",
                        transfer.TransferNumber, deneme + 1);
                }
            }
            _logger.LogInformation("Transfer oluşturuldu: {TransferNumber}", transfer.TransferNumber);

            // The save assigns transfer.Id, which this reload uses to fetch the transfer with the
            // includes MapToDto needs.
            var fullTransfer = await GetTransferWithIncludesAsync(context, transfer.Id, cancellationToken);
            return Result<StockTransferDto>.Success(MapToDto(fullTransfer!));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Transfer oluşturulurken hata");
            return Result<StockTransferDto>.Failure($"Transfer oluşturulamadı: {ex.Message}");
        }
    }

    /// <summary>
    /// Applies a partial update to a Draft transfer and returns the DTO mapped from the tracked
    /// entity, without reloading it.
    /// </summary>
    public async Task<Result<StockTransferDto>> UpdateAsync(int id, UpdateStockTransferDto dto, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            // Loading through GetTransferWithIncludesAsync tracks the existing Details, so they
            // can be removed below.
            var transfer = await GetTransferWithIncludesAsync(context, id, cancellationToken);
            if (transfer == null)
                return Result<StockTransferDto>.Failure($"Transfer bulunamadı: {id}");

            if (transfer.Status != TransferStatus.Draft)
                return Result<StockTransferDto>.Failure("Sadece taslak durumundaki transferler güncellenebilir");

            // Null or empty fields in the DTO leave the stored value unchanged. For example, a
            // null Description keeps the old text, so these fields cannot be cleared to null
            // through this method.
            if (dto.TransferDate.HasValue) transfer.TransferDate = dto.TransferDate.Value;
            if (dto.FromWarehouseId.HasValue) transfer.FromWarehouseId = dto.FromWarehouseId.Value;
            if (dto.FromLocationId.HasValue) transfer.FromLocationId = dto.FromLocationId;
            if (dto.ToWarehouseId.HasValue) transfer.ToWarehouseId = dto.ToWarehouseId.Value;
            if (dto.ToLocationId.HasValue) transfer.ToLocationId = dto.ToLocationId;
            if (dto.Description != null) transfer.Description = dto.Description;
            if (dto.Notes != null) transfer.Notes = dto.Notes;

            // Update details if provided
            if (dto.Details != null)
            {
                // Remove existing details
                var existingDetails = transfer.Details.ToList();
                // A non-null Details list replaces every existing line, and an empty list removes
                // them all. The old rows are marked for deletion and the collection is cleared, so
                // only the new lines remain.
                context.Set<StockTransferDetail>().RemoveRange(existingDetails);
                transfer.Details.Clear();

                // Line numbers restart at 1 for the replacement lines, whatever numbers the
                // removed lines had.
                var lineNumber = 1;
                foreach (var detailDto in dto.Details)
                {
                    var detail = new StockTransferDetail
                    {
                        LineNumber = lineNumber++,
                        ProductId = detailDto.ProductId,
                        InventoryLotId = detailDto.InventoryLotId,
                        LotNumber = detailDto.LotNumber,
                        ExpiryDate = detailDto.ExpiryDate,
                        UnitId = detailDto.UnitId,
                        RequestedQuantity = detailDto.RequestedQuantity,
                        ShippedQuantity = 0,
                        ReceivedQuantity = 0,
                        Notes = detailDto.Notes
                    };
                    transfer.Details.Add(detail);
                }

                // Lot'ların Üretim/Paketleme Tarihi kaynak lot'tan burada doldurulur.
                await ApplyLotManufacturingDatesAsync(context, transfer.Details, cancellationToken);
            }

            transfer.ModifiedDate = DateTime.UtcNow;

            // Deletes of the old lines, inserts of the new ones and header changes all go out in
            // this one SaveChangesAsync.
            await context.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Transfer güncellendi: {TransferNumber}", transfer.TransferNumber);

            return Result<StockTransferDto>.Success(MapToDto(transfer));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Transfer güncellenirken hata: TransferId={TransferId}", id);
            return Result<StockTransferDto>.Failure($"Transfer güncellenemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// Removes a Draft transfer together with its detail lines; any other status is refused.
    /// </summary>
    public async Task<Result> DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            // Only Details is included, because this method needs only the lines and the status.
            var transfer = await context.Set<StockTransfer>()
                .Include(t => t.Details)
                .FirstOrDefaultAsync(t => t.Id == id, cancellationToken);

            if (transfer == null)
                return Result.Failure($"Transfer bulunamadı: {id}");

            if (transfer.Status != TransferStatus.Draft)
                return Result.Failure("Sadece taslak durumundaki transferler silinebilir");

            // The lines are removed explicitly next to the header, so both deletes go in the same
            // save.
            context.Set<StockTransferDetail>().RemoveRange(transfer.Details);
            context.Set<StockTransfer>().Remove(transfer);

            await context.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Transfer silindi: {TransferNumber}", transfer.TransferNumber);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Transfer silinirken hata: TransferId={TransferId}", id);
            return Result.Failure($"Transfer silinemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the fuller StockTransferDetailDto built by MapToDetailDto, unlike the other methods,
    /// which return StockTransferDto.
    /// </summary>
    public async Task<Result<StockTransferDetailDto>> GetByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            // The same include-loading helper is used by Create, Update and Confirm.
            var transfer = await GetTransferWithIncludesAsync(context, id, cancellationToken);

            if (transfer == null)
                return Result<StockTransferDetailDto>.Failure($"Transfer bulunamadı: {id}");

            return Result<StockTransferDetailDto>.Success(MapToDetailDto(transfer));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Transfer detayı getirilirken hata: TransferId={TransferId}", id);
            return Result<StockTransferDetailDto>.Failure($"Transfer detayı getirilemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds one filtered query, counts it, then sorts and pages it. On error it returns an empty
    /// page with a total of 0.
    /// </summary>
    public async Task<PagedResult<StockTransferListDto>> GetPagedAsync(StockTransferFilterDto filter, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // The warehouses are included for name sorting and list mapping, and Details for
            // MapToListDto.
            var query = context.Set<StockTransfer>()
                .Include(t => t.FromWarehouse)
                .Include(t => t.ToWarehouse)
                .Include(t => t.Details)
                .AsQueryable();

            // Apply filters
            if (!string.IsNullOrWhiteSpace(filter.SearchText))
            {
                // Both sides are lowercased inside the query, so the match ignores case. A search
                // term matches the transfer number or a non-null description anywhere in the text.
                var searchLower = filter.SearchText.ToLower();
                query = query.Where(t =>
                    t.TransferNumber.ToLower().Contains(searchLower) ||
                    (t.Description != null && t.Description.ToLower().Contains(searchLower)));
            }

            if (filter.FromWarehouseId.HasValue)
                query = query.Where(t => t.FromWarehouseId == filter.FromWarehouseId.Value);

            if (filter.ToWarehouseId.HasValue)
                query = query.Where(t => t.ToWarehouseId == filter.ToWarehouseId.Value);

            if (filter.Status.HasValue)
                query = query.Where(t => t.Status == filter.Status.Value);

            if (filter.TransferType.HasValue)
                query = query.Where(t => t.TransferType == filter.TransferType.Value);

            // FromDate is used as given, including any time part, as an inclusive lower bound.
            if (filter.FromDate.HasValue)
                query = query.Where(t => t.TransferDate >= filter.FromDate.Value);

            // Tarihin gün sonunu dahil et: aralık sorgusu
            // TransferDate < sonrakiGünBaşlangıcı biçimindedir.
            if (filter.ToDate.HasValue)
            {
                // Any time of day on ToDate becomes midnight at the start of the next day. For
                // example, 15:30 on a day gives 00:00 the following day, so the whole ToDate day
                // is included.
                var toExclusive = filter.ToDate.Value.Date.AddDays(1);
                query = query.Where(t => t.TransferDate < toExclusive);
            }

            // Get total count
            var totalCount = await query.CountAsync(cancellationToken);

            // Apply sorting
            query = filter.SortBy?.ToLower() switch
            {
                "transfernumber" => filter.SortDescending
                    ? query.OrderByDescending(t => t.TransferNumber)
                    : query.OrderBy(t => t.TransferNumber),
                "status" => filter.SortDescending
                    ? query.OrderByDescending(t => t.Status)
                    : query.OrderBy(t => t.Status),
                "fromwarehouse" => filter.SortDescending
                    ? query.OrderByDescending(t => t.FromWarehouse.WarehouseName)
                    : query.OrderBy(t => t.FromWarehouse.WarehouseName),
                "towarehouse" => filter.SortDescending
                    ? query.OrderByDescending(t => t.ToWarehouse.WarehouseName)
                    : query.OrderBy(t => t.ToWarehouse.WarehouseName),
                _ => filter.SortDescending
                    ? query.OrderByDescending(t => t.TransferDate)
                    : query.OrderBy(t => t.TransferDate)
            };

            // Apply pagination
            var transfers = await query
                .Skip((filter.PageNumber - 1) * filter.PageSize)
                .Take(filter.PageSize)
                .ToListAsync(cancellationToken);

            // totalCount was taken before paging, so it covers every filtered row. With PageNumber
            // 3 and PageSize 20, the query skipped 40 rows and took 20, which assumes page numbers
            // start at 1. It sorts by TransferDate when SortBy is null or not one of the four
            // known keys.
            var dtos = transfers.Select(MapToListDto).ToList();

            return new PagedResult<StockTransferListDto>(dtos, totalCount, filter.PageNumber, filter.PageSize);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Transfer listesi getirilirken hata");
            // On error the caller gets an empty page with a total of 0, the same shape as a search
            // with no hits.
            return new PagedResult<StockTransferListDto>(new List<StockTransferListDto>(), 0, filter.PageNumber, filter.PageSize);
        }
    }

    /// <summary>
    /// Moves a Draft transfer that has at least one line to Confirmed, after checking each
    /// lot-bound line against its lot's available quantity.
    /// </summary>
    public async Task<Result<StockTransferDto>> ConfirmAsync(int id, int userId, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            var transfer = await GetTransferWithIncludesAsync(context, id, cancellationToken);

            if (transfer == null)
                return Result<StockTransferDto>.Failure($"Transfer bulunamadı: {id}");

            if (transfer.Status != TransferStatus.Draft)
                return Result<StockTransferDto>.Failure("Sadece taslak durumundaki transferler onaylanabilir");

            // A transfer with no lines cannot be confirmed, even though CreateAsync and
            // UpdateAsync allow saving one with no lines.
            if (!transfer.Details.Any())
                return Result<StockTransferDto>.Failure("Transfer kalemlerı eklenmeden onaylanamaz");

            // Check stock availability for lot-based transfers
            foreach (var detail in transfer.Details)
            {
                // Lines without an InventoryLotId are not checked against stock here.
                if (detail.InventoryLotId.HasValue)
                {
                    // Each lot-bound line issues its own query, so a transfer with n such lines
                    // makes n lookups.
                    var lot = await context.Set<InventoryLot>()
                        .FirstOrDefaultAsync(l => l.Id == detail.InventoryLotId.Value, cancellationToken);

                    if (lot == null)
                        return Result<StockTransferDto>.Failure($"Lot bulunamadı: {detail.InventoryLotId}");

                    // Each line is compared with its lot's AvailableQuantity on its own. For
                    // example, AvailableQuantity 8 with RequestedQuantity 10 fails and names the
                    // lot, while 10 against 10 passes.
                    if (lot.AvailableQuantity < detail.RequestedQuantity)
                        return Result<StockTransferDto>.Failure(
                            $"Yetersiz stok. Lot: {lot.LotNumber}, Mevcut: {lot.AvailableQuantity}, İstenen: {detail.RequestedQuantity}");
                }
            }

            // Only the status and the modifier fields change here; no lot quantities are adjusted
            // in this method.
            transfer.Status = TransferStatus.Confirmed;
            transfer.ModifiedBy = userId;
            transfer.ModifiedDate = DateTime.UtcNow;

            // Nothing is saved when any check above fails, because every failure returns before
            // this point.
            await context.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Transfer onaylandı: {TransferNumber}", transfer.TransferNumber);

            return Result<StockTransferDto>.Success(MapToDto(transfer));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Transfer onaylanırken hata: TransferId={TransferId}", id);
            return Result<StockTransferDto>.Failure($"Transfer onaylanamadı: {ex.Message}");
        }
    }
}
