/*
 * Posts the produced output of a packaging order into stock as inventory lots at one warehouse
 * location. CiktiLotlariOlusturAsync loads the location, picks the eligible lines in line-number
 * order and calls KalemLotuYaz for each. KalemLotuYaz adds a lot and a production transaction to
 * the context and marks the line as processed. Nothing is saved here. The caller must create, then
 * save, then call LotIdleriniEsle to copy the keys the save assigns into the returned DTOs.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Production;

/// <summary>Paketleme çıktılarının stoğa (çıktı lotu) yazılması.</summary>
public partial class PackagingStockService
{
    /// <summary>
    /// Emrin stoğa işlenmemiş ve gerçekleşen miktarı olan her satırı için verilen rafta bir çıktı
    /// lotu ve üretim stok hareketi ekler; kaydetmek çağıranın işidir. Fire/iptal satırlar atlanır.
    /// </summary>
    private static async Task<Result<List<(InventoryLot Lot, InventoryLotDto Dto)>>> CiktiLotlariOlusturAsync(
        CyriviaDbContext ctx, PackagingOrder order, int warehouseLocationId, DateTime now, CancellationToken ct)
    {
        // Warehouse is included so that KalemLotuYaz can fill the DTO's WarehouseName; a missing
        // location fails before any entity is added to the context.
        var raf = await ctx.WarehouseLocations.Include(l => l.Warehouse)
            .FirstOrDefaultAsync(l => l.Id == warehouseLocationId, ct);
        if (raf is null)
            return Result<List<(InventoryLot, InventoryLotDto)>>.Failure($"Depo lokasyonu bulunamadi. ID: {warehouseLocationId}");

        var yazilanlar = new List<(InventoryLot Lot, InventoryLotDto Dto)>();
        // Lines already posted, with no positive actual quantity, or cancelled are skipped.
        // Because KalemLotuYaz sets IsInventoryProcessed, a second run on the same tracked order
        // writes no duplicate lots.
        foreach (var line in order.Lines.Where(l => !l.IsInventoryProcessed && l.ActualQuantity > 0
                                                    && l.Status != PackagingLineStatus.Cancelled).OrderBy(l => l.LineNumber))
            yazilanlar.Add(KalemLotuYaz(ctx, line, order.OrderNumber, raf, now));
        // Success is returned even when no line qualified, with an empty list.
        return Result<List<(InventoryLot, InventoryLotDto)>>.Success(yazilanlar);
    }

    /// <summary>Kaydedildikten sonra lot kimliklerini DTO'lara yazar.</summary>
    private static IEnumerable<InventoryLotDto> LotIdleriniEsle(List<(InventoryLot Lot, InventoryLotDto Dto)> yazilanlar)
    {
        // Must run after the caller's save, so that each lot carries the Id the save assigned; the
        // DTO instances are updated in place.
        foreach (var (lot, dto) in yazilanlar)
            dto.Id = lot.Id;
        return yazilanlar.Select(y => y.Dto).ToList();
    }

    /// <summary>
    /// Bir paketleme satırının çıktısını rafa lot olarak yazar: lot numarası satırın çıktı lotu,
    /// yoksa "emir no-satır no"; satır stoğa işlenmiş olarak işaretlenir.
    /// </summary>
    private static (InventoryLot Lot, InventoryLotDto Dto) KalemLotuYaz(CyriviaDbContext ctx, PackagingOrderLine line,
        string orderNumber, WarehouseLocation raf, DateTime now)
    {
        var lotNo = string.IsNullOrWhiteSpace(line.OutputLotNumber) ? $"{orderNumber}-{line.LineNumber}" : line.OutputLotNumber!;
        // A missing production date falls back to the date part of now; the lot starts approved
        // and fully available.
        var lot = new InventoryLot
        {
            WarehouseId = raf.WarehouseId,
            LocationId = raf.Id,
            ProductId = line.TargetProductId,
            LotNumber = lotNo,
            ManufacturingDate = line.ProductionDate ?? now.Date,
            ExpiryDate = line.ExpiryDate,
            Quantity = line.ActualQuantity,
            AvailableQuantity = line.ActualQuantity,
            UnitId = line.UnitId,
            QualityStatus = QualityStatus.Approved,
            SourceType = "PackagingOrder",
            SourceReferenceId = line.PackagingOrderId,
            ReceivedDate = now,
            IsActive = true
        };
        ctx.Set<InventoryLot>().Add(lot);
        // The stock transaction repeats the lot's warehouse, product, lot number and quantity, and
        // refers to the order id, not the line.
        ctx.Set<InventoryTransaction>().Add(new InventoryTransaction
        {
            TransactionDate = now,
            TransactionType = InventoryTransactionType.Production,
            WarehouseId = raf.WarehouseId,
            ProductId = line.TargetProductId,
            LotNumber = lotNo,
            Quantity = line.ActualQuantity,
            UnitId = line.UnitId,
            ReferenceType = "PackagingOrder",
            ReferenceId = line.PackagingOrderId
        });
        // The generated lot number is written back to the line. The processed flag and Completed
        // status stop the line being posted again.
        line.OutputLotNumber = lotNo;
        line.IsInventoryProcessed = true;
        line.Status = PackagingLineStatus.Completed;

        // Id is left unset here and filled by LotIdleriniEsle. Product, unit and warehouse names
        // are null when those navigations are not loaded.
        var dto = new InventoryLotDto
        {
            LotNumber = lotNo,
            ProductId = line.TargetProductId,
            ProductCode = line.TargetProduct?.ProductCode,
            ProductName = line.TargetProduct?.ProductName,
            WarehouseId = raf.WarehouseId,
            WarehouseName = raf.Warehouse?.WarehouseName,
            LocationCode = raf.LocationCode,
            Quantity = line.ActualQuantity,
            AvailableQuantity = line.ActualQuantity,
            UnitId = line.UnitId,
            UnitCode = line.Unit?.UnitCode,
            ManufacturingDate = lot.ManufacturingDate,
            ExpiryDate = lot.ExpiryDate,
            QualityStatus = lot.QualityStatus.ToString(),
            SourceOrderNumber = orderNumber,
            CreatedDate = now
        };
        return (lot, dto);
    }
}
