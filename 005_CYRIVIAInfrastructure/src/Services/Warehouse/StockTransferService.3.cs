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
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Details are loaded with each transfer because the quantity and product totals are
            // computed in memory after the query runs.
            var query = context.Set<StockTransfer>()
                .Include(t => t.Details)
                .AsQueryable();

            if (fromDate.HasValue)
                query = query.Where(t => t.TransferDate >= fromDate.Value);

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

            return Result<TransferStatisticsDto>.Success(statistics);
        }
        catch (Exception ex)
        {
            // Any failure is logged and returned as a failed Result instead of being rethrown.
            _logger.LogError(ex, "Transfer istatistikleri getirilirken hata");
            return Result<TransferStatisticsDto>.Failure($"İstatistikler getirilemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// Sevk edilen ürünlerin InventoryLot miadlarýný üretim e-Ýrsaliye (stok giriþ) miadlarý ile senkronize eder.
    /// </summary>
    private static async Task ApplyLotManufacturingDatesAsync(
        CyriviaDbContext context,
        IEnumerable<StockTransferDetail> details,
        CancellationToken cancellationToken)
    {
        // Only lines pointing at a lot take part; several lines can share one lot, so ids are made
        // distinct to update each lot once.
        var lotIds = details.Where(d => d.InventoryLotId.HasValue)
            .Select(d => d.InventoryLotId!.Value)
            .Distinct()
            .ToList();

        // Nothing to align when no line carries a lot; this also avoids sending an empty Contains
        // list to the database.
        if (!lotIds.Any()) return;

        // Only lots created from a local dispatch and linked to a goods-receipt item through
        // SyncId are aligned; all other lots keep their own dates.
        var lots = await context.Set<InventoryLot>()
            .Where(l => lotIds.Contains(l.Id) && l.DataSource == "LocalDispatch" && l.SyncId != null)
            .ToListAsync(cancellationToken);

        if (!lots.Any()) return;

        // SyncId holds the Id of an InventoryEntryItem, so these values are matched against entry
        // item keys below.
        var syncIds = lots.Select(l => l.SyncId!.Value).Distinct().ToList();

        // InventoryEntry is included because the lot number is read from the parent entry, not
        // from the item.
        var entryItems = await context.Set<InventoryEntryItem>()
            .Include(ii => ii.InventoryEntry)
            .Where(ii => syncIds.Contains(ii.Id))
            .ToListAsync(cancellationToken);

        // The lots are tracked by this context, so the changes here are written only when the
        // caller saves the same context.
        foreach (var lot in lots)
        {
            var match = entryItems.FirstOrDefault(e => e.Id == lot.SyncId!.Value);
            // A lot whose receipt item no longer exists is left unchanged.
            if (match == null) continue;

            // Each date is copied only when the receipt has it, so a missing receipt date never
            // clears a date already on the lot.
            if (match.ProductionDate.HasValue)
                lot.ProductionDate = match.ProductionDate.Value;

            if (match.ExpiryDate.HasValue)
                lot.ExpiryDate = match.ExpiryDate.Value;

            // The lot number is replaced only by a non-blank entry lot number that differs from
            // the current one.
            if (match.InventoryEntry != null && !string.IsNullOrWhiteSpace(match.InventoryEntry.LotNo)
                && lot.LotNumber != match.InventoryEntry.LotNo)
                lot.LotNumber = match.InventoryEntry.LotNo;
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
