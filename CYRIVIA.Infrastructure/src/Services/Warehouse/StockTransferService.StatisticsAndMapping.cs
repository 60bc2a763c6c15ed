/*
 * Reads and shapes stock transfers for callers: a statistics summary over an optional date range,
 * counted in memory, a loader that fetches one transfer with its warehouses, locations and each
 * line's product, unit and lot, and three mappers that turn a transfer into a full, list or detail
 * DTO. The mappers only read navigations, so they give the fullest result when the transfer came
 * from the include loader; unloaded warehouses, products and units map to empty strings. The
 * detail mapper also builds line DTOs and the timeline from BuildTransferHistory. Separately, the
 * lot-date helper copies dates from inventory lots onto tracked transfer lines, and the caller
 * then saves them.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Warehouse;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;
using System;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

public partial class StockTransferService : IStockTransferService
{
    /// <summary>
    /// Both bounds are inclusive and each is optional; with neither set, every transfer is counted.
    /// </summary>
    public async Task<Result<TransferStatisticsDto>> GetStatisticsAsync(
        DateTime? fromDate = null,
        DateTime? toDate = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A fresh context is created from the factory for this call and disposed when the
            // method returns, so the loaded transfers are not shared with any other call.
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Details are loaded with each transfer because the quantity and product totals are
            // computed in memory after the query runs.
            var query = context.Set<StockTransfer>()
                .Include(t => t.Details)
                .AsQueryable();

            // Each filter is added only when its bound is given, and the two combine with AND; a
            // fromDate later than toDate matches nothing, so every count comes back as zero.
            if (fromDate.HasValue)
                query = query.Where(t => t.TransferDate >= fromDate.Value);

            // The comparison is on the full DateTime, so if toDate is midnight of a day, a
            // transfer dated 14:00 that same day is greater than toDate and is left out; covering
            // the whole day needs its end as the bound.
            if (toDate.HasValue)
                query = query.Where(t => t.TransferDate <= toDate.Value);

            // All transfers in the range are materialised, so every count below works on this one
            // list.
            var transfers = await query.ToListAsync(cancellationToken);

            // The status counts cover only the listed statuses; a status not listed is still
            // counted in TotalTransfers, so the parts need not add up to the total.
            var statistics = new TransferStatisticsDto
            {
                TotalTransfers = transfers.Count,
                DraftCount = transfers.Count(t => t.Status == TransferStatus.Draft),
                PendingCount = transfers.Count(t => t.Status == TransferStatus.Pending),
                InTransitCount = transfers.Count(t => t.Status == TransferStatus.InTransit),
                ReceivedCount = transfers.Count(t => t.Status == TransferStatus.Received),
                CancelledCount = transfers.Count(t => t.Status == TransferStatus.Cancelled),
                RequestedCount = transfers.Count(t => t.Status == TransferStatus.Requested),
                PreparingCount = transfers.Count(t => t.Status == TransferStatus.Preparing),
                PreparedCount = transfers.Count(t => t.Status == TransferStatus.Prepared),
                TotalQuantityTransferred = transfers
                    .Where(t => t.Status == TransferStatus.Received)
                    .SelectMany(t => t.Details)
                    .Sum(d => d.ReceivedQuantity),
                UniqueProductCount = transfers
                    .SelectMany(t => t.Details)
                    .Select(d => d.ProductId)
                    .Distinct()
                    .Count(),
                UniqueWarehouseCount = transfers
                    .SelectMany(t => new[] { t.FromWarehouseId, t.ToWarehouseId })
                    .Distinct()
                    .Count()
            };

            // TotalQuantityTransferred sums ReceivedQuantity only over Received transfers, while
            // UniqueProductCount takes lines of every status. UniqueWarehouseCount counts a
            // warehouse once whether it was source or destination, so transfers A→B and B→C give
            // 3.
            return Result<TransferStatisticsDto>.Success(statistics);
        }
        catch (Exception ex)
        {
            // Any failure is logged and returned as a failed Result instead of being rethrown.
            _logger.LogError(ex, "Transfer istatistikleri getirilirken hata");
            // The exception's own text is appended to the returned message; a cancellation also
            // takes this path and comes back as a failed Result.
            return Result<TransferStatisticsDto>.Failure($"İstatistikler getirilemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// Lotu olan ve tarihi boş kalemlere lotun üretim ve son kullanma tarihini yazar (e-İrsaliye
    /// ve fatura satırları bu tarihleri okur). Dolu tarihler değişmez; kaydetmek çağıranın işidir.
    /// </summary>
    private static async Task ApplyLotManufacturingDatesAsync(
        CyriviaDbContext context,
        IEnumerable<StockTransferDetail> details,
        CancellationToken cancellationToken)
    {
        // A line qualifies when it has a lot and lacks at least one of the two dates; a line with
        // no lot, or with both dates already set, is never touched.
        var eksik = details.Where(d => d.InventoryLotId.HasValue && (!d.ManufacturingDate.HasValue || !d.ExpiryDate.HasValue)).ToList();
        // Returning here skips the database round trip when nothing needs filling, including when
        // the detail list is empty.
        if (eksik.Count == 0) return;

        // Lot ids are de-duplicated so that several lines sharing one lot ask for it only once in
        // the query.
        var lotIds = eksik.Select(d => d.InventoryLotId!.Value).Distinct().ToList();
        // AsNoTracking keeps the lots out of the change tracker, so the caller's later SaveChanges
        // writes only the transfer lines; the dictionary is keyed by lot Id, which the query
        // returns once per lot.
        var lots = await context.Set<InventoryLot>().AsNoTracking()
            .Where(l => lotIds.Contains(l.Id))
            .Select(l => new { l.Id, l.ManufacturingDate, l.ExpiryDate })
            .ToDictionaryAsync(l => l.Id, cancellationToken);
        foreach (var detail in eksik)
        {
            // A lot id with no matching row is skipped, and that line keeps its dates as they were
            // instead of causing a failure.
            if (!lots.TryGetValue(detail.InventoryLotId!.Value, out var lot)) continue;
            // ??= writes only a missing date, so a line that has an expiry date but no
            // manufacturing date gets just the manufacturing date; if the lot's own date is null,
            // the line stays null.
            detail.ManufacturingDate ??= lot.ManufacturingDate;
            // The expiry date follows the same rule independently of the manufacturing date.
            detail.ExpiryDate ??= lot.ExpiryDate;
        }
    }

    #region Helper Methods

    /// <summary>
    /// Returns null when no transfer has this id, so callers must check before mapping.
    /// </summary>
    private async Task<StockTransfer> GetTransferWithIncludesAsync(CyriviaDbContext context, int id, CancellationToken cancellationToken)
    {
        // Details are included three times, once for each navigation to load under every line:
        // product, unit and lot.
        return await context.Set<StockTransfer>()
            .Include(t => t.FromWarehouse)
            .Include(t => t.FromLocation)
            .Include(t => t.ToWarehouse)
            .Include(t => t.ToLocation)
            .Include(t => t.Details)
                .ThenInclude(d => d.Product)
            .Include(t => t.Details)
                .ThenInclude(d => d.Unit)
            .Include(t => t.Details)
                .ThenInclude(d => d.InventoryLot)
            .FirstOrDefaultAsync(t => t.Id == id, cancellationToken);
    }

    /// <summary>
    /// Missing warehouses map to an empty name, while missing locations stay null.
    /// </summary>
    private StockTransferDto MapToDto(StockTransfer transfer)
    {
        // Only header fields are mapped here, with no lines or quantities. GetStatusDisplay falls
        // back to the enum name for statuses it does not list, so Prepared is shown as "Prepared".
        return new StockTransferDto
        {
            Id = transfer.Id,
            TransferNumber = transfer.TransferNumber,
            TransferDate = transfer.TransferDate,
            FromWarehouseId = transfer.FromWarehouseId,
            FromWarehouseName = transfer.FromWarehouse?.WarehouseName ?? "",
            FromLocationId = transfer.FromLocationId,
            FromLocationCode = transfer.FromLocation?.LocationCode,
            ToWarehouseId = transfer.ToWarehouseId,
            ToWarehouseName = transfer.ToWarehouse?.WarehouseName ?? "",
            ToLocationId = transfer.ToLocationId,
            ToLocationCode = transfer.ToLocation?.LocationCode,
            Status = transfer.Status,
            StatusDisplay = GetStatusDisplay(transfer.Status),
            TransferType = transfer.TransferType,
            TransferTypeDisplay = GetTransferTypeDisplay(transfer.TransferType),
            Description = transfer.Description,
            ShippedDate = transfer.ShippedDate,
            ReceivedDate = transfer.ReceivedDate,
            ReceivedBy = transfer.ReceivedBy,
            Notes = transfer.Notes,
            RequestedByUserId = transfer.RequestedByUserId,
            RequestedDate = transfer.RequestedDate,
            PreparedByUserId = transfer.PreparedByUserId,
            PreparedDate = transfer.PreparedDate,
            ProductionOrderId = transfer.ProductionOrderId,
            PackagingOrderId = transfer.PackagingOrderId,
            CreatedAt = transfer.CreatedDate,
            CreatedById = transfer.CreatedBy,
            ModifiedAt = transfer.ModifiedDate
        };
    }

    /// <summary>
    /// Totals fall back to 0 when Details was not loaded, so a list query without details shows
    /// zero quantities.
    /// </summary>
    private StockTransferListDto MapToListDto(StockTransfer transfer)
    {
        // Each total is summed over all lines whatever the transfer's status, so lines requesting
        // 10 and 5 give TotalRequestedQuantity 15 even when the transfer is cancelled.
        return new StockTransferListDto
        {
            Id = transfer.Id,
            TransferNumber = transfer.TransferNumber,
            TransferDate = transfer.TransferDate,
            FromWarehouseName = transfer.FromWarehouse?.WarehouseName ?? "",
            ToWarehouseName = transfer.ToWarehouse?.WarehouseName ?? "",
            Status = transfer.Status,
            StatusDisplay = GetStatusDisplay(transfer.Status),
            TransferType = transfer.TransferType,
            TransferTypeDisplay = GetTransferTypeDisplay(transfer.TransferType),
            DetailCount = transfer.Details?.Count ?? 0,
            TotalRequestedQuantity = transfer.Details?.Sum(d => d.RequestedQuantity) ?? 0,
            TotalShippedQuantity = transfer.Details?.Sum(d => d.ShippedQuantity) ?? 0,
            TotalReceivedQuantity = transfer.Details?.Sum(d => d.ReceivedQuantity) ?? 0,
            Description = transfer.Description,
            ShippedDate = transfer.ShippedDate,
            ReceivedDate = transfer.ReceivedDate
        };
    }

    /// <summary>
    /// The base fields repeat MapToDto's mapping, so a field added there must also be added here.
    /// </summary>
    private StockTransferDetailDto MapToDetailDto(StockTransfer transfer)
    {
        // RemainingDays counts from today's local date and is truncated toward zero: an expiry 2.5
        // days ahead gives 2, and an expired lot gives a negative number. When Details is null,
        // the mapper returns an empty line list instead of null. History is built by
        // BuildTransferHistory, which sorts its entries by timestamp.
        return new StockTransferDetailDto
        {
            // Base properties from StockTransferDto
            Id = transfer.Id,
            TransferNumber = transfer.TransferNumber,
            TransferDate = transfer.TransferDate,
            FromWarehouseId = transfer.FromWarehouseId,
            FromWarehouseName = transfer.FromWarehouse?.WarehouseName ?? "",
            FromLocationId = transfer.FromLocationId,
            FromLocationCode = transfer.FromLocation?.LocationCode,
            ToWarehouseId = transfer.ToWarehouseId,
            ToWarehouseName = transfer.ToWarehouse?.WarehouseName ?? "",
            ToLocationId = transfer.ToLocationId,
            ToLocationCode = transfer.ToLocation?.LocationCode,
            Status = transfer.Status,
            StatusDisplay = GetStatusDisplay(transfer.Status),
            TransferType = transfer.TransferType,
            TransferTypeDisplay = GetTransferTypeDisplay(transfer.TransferType),
            Description = transfer.Description,
            ShippedDate = transfer.ShippedDate,
            ReceivedDate = transfer.ReceivedDate,
            ReceivedBy = transfer.ReceivedBy,
            Notes = transfer.Notes,
            RequestedByUserId = transfer.RequestedByUserId,
            RequestedDate = transfer.RequestedDate,
            PreparedByUserId = transfer.PreparedByUserId,
            PreparedDate = transfer.PreparedDate,
            ProductionOrderId = transfer.ProductionOrderId,
            PackagingOrderId = transfer.PackagingOrderId,
            CreatedAt = transfer.CreatedDate,
            CreatedById = transfer.CreatedBy,
            ModifiedAt = transfer.ModifiedDate,
            // Extended properties
            LocalDispatchNumber = transfer.LocalDispatchNumber,
            Details = transfer.Details?.Select(d => new TransferDetailDto
            {
                Id = d.Id,
                LineNumber = d.LineNumber,
                ProductId = d.ProductId,
                ProductCode = d.Product?.ProductCode ?? "",
                ProductName = d.Product?.ProductName ?? "",
                InventoryLotId = d.InventoryLotId,
                LotNumber = d.LotNumber,
                ExpiryDate = d.ExpiryDate,
                RemainingDays = d.ExpiryDate.HasValue ? (int)(d.ExpiryDate.Value - DateTime.Today).TotalDays : null,
                UnitId = d.UnitId,
                UnitCode = d.Unit?.UnitCode ?? "",
                RequestedQuantity = d.RequestedQuantity,
                ShippedQuantity = d.ShippedQuantity,
                ReceivedQuantity = d.ReceivedQuantity,
                Notes = d.Notes
            }).ToList() ?? new List<TransferDetailDto>(),
            History = BuildTransferHistory(transfer)
        };
    }


    #endregion
}
