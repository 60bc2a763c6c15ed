using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs;
using CYRIVIA.Application.DTOs.Warehouse;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Exceptions;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia;
using CYRIVIA.Shared;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

public partial class StockTransferService(CyriviaDbContext context) : IStockTransferService
{
    /// <summary>
    /// Transferlerin lot üretim tarihlerini (ManufacturingDate) doldurur.
    /// Lot bilgisi tek seferde belleğe çekilir ve ardından atama işlemi
    /// CLR tarafında yapılır.
    /// </summary>
    private static async Task AssignLotDatesAsync(
        IEnumerable<StockTransferDetail> details,
        CyriviaDbContext context,
        CancellationToken cancellationToken)
    {
        // Only lines that have a lot but no manufacturing date are filled. Dates that are already
        // set are never overwritten.
        var detailsWithLots = details
            .Where(d => d.InventoryLotId.HasValue && !d.ManufacturingDate.HasValue)
            .ToList();

        // With nothing to fill, this returns without a database round trip.
        if (detailsWithLots.Count == 0)
            return;

        // Distinct keeps the IN list short when several lines share a lot.
        var lotIds = detailsWithLots.Select(d => d.InventoryLotId!.Value).Distinct().ToList();

        // Loading all the dates in one query avoids one query per line. Lots without a date are
        // left out, so those lines stay empty.
        var lotDatesByLotId = await context.Set<InventoryLot>()
            .Where(l => lotIds.Contains(l.Id) && l.ManufacturingDate != null)
            .Select(l => new { l.Id, l.ManufacturingDate })
            .ToDictionaryAsync(x => x.Id, x => x.ManufacturingDate, cancellationToken);

        foreach (var detail in detailsWithLots)
        {
            if (lotDatesByLotId.TryGetValue(detail.InventoryLotId!.Value, out var mfgDate))
            {
                detail.ManufacturingDate = mfgDate;
            }
        }
    }

    public async Task<Result> ApproveTransferAsync(int transferId, string vehiclePlate, string driverName, string driverTcNo, CancellationToken cancellationToken = default)
    {
        var transfer = await context.StockTransfers
            .Include(t => t.Details).ThenInclude(d => d.Product)
            .FirstOrDefaultAsync(t => t.Id == transferId, cancellationToken);

        if (transfer == null) return Result.Failure("Transfer bulunamadı.");

        // Only Pending transfers can be approved, and approving twice is rejected.
        if (transfer.StatusId != StockTransferStatus.Pending) return Result.Failure("Sadece bekleyen transferler onaylanabilir.");

        // Auto-assign lot if not selected
        foreach (var detail in transfer.Details)
        {
            if (detail.InventoryLotId == null)
            {
                var product = detail.Product;
                var fromWarehouseId = transfer.FromWarehouseId;
                var productId = detail.ProductId;

                // Only lots with stock left in the source warehouse are considered. A single lot is
                // assigned, so it must cover the requested quantity on its own.
                var availableLots = await context.Set<InventoryLot>()
                    .Where(l => l.WarehouseId == fromWarehouseId && l.ProductId == productId && l.QuantityRemaining > 0)
                    .ToListAsync(cancellationToken);

                if (availableLots.Count == 0)
                    throw new BusinessRuleException($"Yetersiz stok / Hareket edecek lot bulunamadı. (Ürün: {product?.Name})");

                decimal totalAvailable = availableLots.Sum(l => l.QuantityRemaining);
                // Stock is only checked here. No lot quantity is reserved or reduced at approval.
                if (totalAvailable < detail.Quantity)
                    throw new BusinessRuleException($"Yetersiz stok. (Ürün: {product?.Name}) Mevcut: {totalAvailable} {product?.Unit}, İstenen: {detail.Quantity} {product?.Unit}");

                // Lots are taken in FIFO order (earliest expiry first, then creation time), and the
                // first lot that covers the whole requested quantity is assigned.
                var coveringLot = availableLots
                    .OrderBy(l => l.ExpiryDate ?? DateTime.MaxValue)
                    .ThenBy(l => l.CreatedAt)
                    .FirstOrDefault(l => l.QuantityRemaining >= detail.Quantity);
                if (coveringLot == null)
                    throw new BusinessRuleException($"Yetersiz stok. (Ürün: {product?.Name}) Mevcut: {availableLots.Max(l => l.QuantityRemaining)} {product?.Unit}, İstenen: {detail.Quantity} {product?.Unit}");

                detail.InventoryLotId = coveringLot.Id;
            }
        }

        // Populate ManufacturingDate from lot (needed for e-DespatchLine and e-Invoice line)
        await AssignLotDatesAsync(transfer.Details, context, cancellationToken);

        // Status and approval details are set only after every line has a lot. A stock failure
        // above throws before any change is saved.
        transfer.StatusId = StockTransferStatus.Approved;
        transfer.ApprovedAt = DateTime.UtcNow;
        transfer.VehiclePlate = vehiclePlate;
        transfer.DriverName = driverName;
        transfer.DriverTcNo = driverTcNo;

        await context.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }

    public async Task<Result<InventoryTransactionDto>> ShipTransferAsync(int transferId, CancellationToken cancellationToken = default)
    {
        var transfer = await context.StockTransfers.Include(t => t.Details)
                                   .FirstOrDefaultAsync(t => t.Id == transferId, cancellationToken);
        if (transfer == null) return Result.Failure<InventoryTransactionDto>("Transfer bulunamadı.");

        // Draft transfers may also be shipped, which skips the approval checks and the driver and
        // vehicle details.
        if (transfer.StatusId != StockTransferStatus.Approved && transfer.StatusId != StockTransferStatus.Draft)
            return Result.Failure<InventoryTransactionDto>("Sadece onaylanmış veya taslak transferler sevk edilebilir.");

        // Gerekçe: Onay akışı (ApproveTransferAsync) tüm detaylar için mutlaka geçerli bir
        // lot seçilip ManufacturingDate atanmasını sağlar. Ancak testlerde ya da onay
        // aşamasındaki uyarı üzerine ilerlenen akışlarda lot/mfg. tarihi boş kalabilir.
        // Sevk anında da atamayı deniyoruz; seçime bile bir lot yoksa onay akışının
        // FIFO mantığına (ilk uygun lot) uyacak şekilde otomatik seçim yapıp ardından
        // ManufacturingDate'i dolduruyoruz. Böylece e-DespatchLine ve e-Invoice
        // TransportHandlingCode alanı boş gönderilmiyor.
        foreach (var detail in transfer.Details)
        {
            if (detail.InventoryLotId == null)
            {
                // If a lot has to be picked at ship time, the one with the earliest expiry is
                // chosen, with lots without an expiry sorted last and ties broken by creation
                // time. If no lot has stock, the line stays unassigned.
                var availableLot = await context.Set<InventoryLot>()
                    .Where(l => l.WarehouseId == transfer.FromWarehouseId && l.ProductId == detail.ProductId && l.QuantityRemaining > 0)
                    .OrderBy(l => l.ExpiryDate ?? DateTime.MaxValue)
                    .ThenBy(l => l.CreatedAt)
                    .FirstOrDefaultAsync(cancellationToken);

                if (availableLot != null)
                    detail.InventoryLotId = availableLot.Id;
            }
        }

        await AssignLotDatesAsync(transfer.Details, context, cancellationToken);

        if (transfer.Details.Any(d => d.InventoryLotId == null))
            return Result.Failure<InventoryTransactionDto>("Yetersiz stok / Hareket edecek lot bulunamadı.");

        // Fiziksel stok sarfi (cikis) apply-after-confirm ile merkezi akisa devredildi.
        // UpdateStockQuantity sprocu cagirilmiyor. Bu metot artik yalnizca StockTransfer
        // status=Shipped + transactionId donduruyor; cikis kaydi ConfirmDespatchAsync'te.
        var shipTransaction = new InventoryTransaction
        {
            TransactionTypeId = InventoryTransactionType.Out,
            FromWarehouseId = transfer.FromWarehouseId,
            ToWarehouseId = transfer.ToWarehouseId,
            TransactionDate = DateTime.UtcNow,
            SourceType = InventoryTransactionSourceType.Shipment,
            SourceId = transfer.Id,
            Note = $"#{transfer.TransferNo} transfer sevk.",
            IsVoid = false,
            CreatedAt = DateTime.UtcNow
        };

        foreach (var detail in transfer.Details)
        {
            // AppliedQuantity stays at zero because the transaction is recorded as pending. Every
            // line has a lot by this point.
            shipTransaction.Details.Add(new InventoryTransactionDetail
            {
                ProductId = detail.ProductId,
                InventoryLotId = detail.InventoryLotId!.Value,
                RequestedQuantity = detail.Quantity,
                AppliedQuantity = 0m
            });
        }
        context.InventoryTransactions.Add(shipTransaction);

        // Shipping changes only the transfer status and adds a pending outbound movement. Lot
        // quantities are not changed here.
        transfer.StatusId = StockTransferStatus.Shipped;
        transfer.ShippedAt = DateTime.UtcNow;

        await context.SaveChangesAsync(cancellationToken);

        // The id is read after SaveChangesAsync so that it holds the generated value. The detail
        // list is returned empty.
        return Result.Success(new InventoryTransactionDto(
            shipTransaction.Id,
            shipTransaction.InvoiceNo,
            shipTransaction.WaybillNo,
            shipTransaction.TransactionDate,
            shipTransaction.SourceType,
            shipTransaction.SourceId,
            shipTransaction.IsVoid,
            InventoryTransactionType.Out,
            0,
            "Sarf",
            null,
            transfer.FromWarehouseId,
            null,
            transfer.ToWarehouseId,
            null,
            shipTransaction.DespatchStatusId,
            DespatchStatus.Names[DespatchStatus.Pending],
            new List<InventoryTransactionDetailDto>()
        ));

    }

    public async Task<Result<InventoryTransactionDto>> ReceiveTransferAsync(ReceiveTransferDto dto, CancellationToken cancellationToken = default)
    {
        var transfer = await context.Set<StockTransfer>()
            .Include(t => t.Details)
            .FirstOrDefaultAsync(t => t.Id == dto.TransferId, cancellationToken);

        if (transfer == null) return Result.Failure<InventoryTransactionDto>("Transfer bulunamadı.");
        if (transfer.StatusId != StockTransferStatus.Shipped) 
            return Result.Failure<InventoryTransactionDto>("Sadece sevk edilmiş transferler teslim alınabilir.");

        // Duplicate DetailIds are rejected up front. Otherwise the same line would create two
        // destination lots and return its remainder twice.
        if (dto.Details.GroupBy(d => d.DetailId).Any(g => g.Count() > 1))
            return Result.Failure<InventoryTransactionDto>("Aynı transfer satırı birden fazla kez teslim alınamaz.");

        foreach (var receiveDetail in dto.Details)
        {
            var originalDetail = transfer.Details.FirstOrDefault(d => d.Id == receiveDetail.DetailId);
            // Request rows whose DetailId does not belong to this transfer are silently skipped
            // here and again in the processing loop.
            if (originalDetail == null) continue;

            // The accepted amount must stay between zero and the shipped amount, and the shipped
            // amount must not exceed the ordered Quantity. This keeps remainingQty below from
            // going negative.
            if (receiveDetail.ShippedQuantity < 0 || receiveDetail.ShippedQuantity > originalDetail.Quantity
                || receiveDetail.AcceptedQuantity < 0 || receiveDetail.AcceptedQuantity > receiveDetail.ShippedQuantity)
                return Result.Failure<InventoryTransactionDto>("Geçersiz sevk veya kabul miktarı.");
        }

        // This compares accepted amounts against the shipped amount given in the request, which
        // the loop below stores on the transfer line. One short line makes the whole
        // transfer PartialReceived. Shipped lines missing from the request also make it
        // PartialReceived (see below).
        bool isPartial = dto.Details.Any(d => 
        {
            var transferDetail = transfer.Details.FirstOrDefault(td => td.Id == d.DetailId);
            return transferDetail != null && d.AcceptedQuantity < d.ShippedQuantity;
        });

        var receiveTransaction = new InventoryTransaction
        {
            TransactionTypeId = InventoryTransactionType.In,
            FromWarehouseId = transfer.FromWarehouseId,
            ToWarehouseId = transfer.ToWarehouseId,
            TransactionDate = dto.ReceiveDate ?? DateTime.UtcNow,
            SourceType = InventoryTransactionSourceType.Transfer,
            SourceId = transfer.Id,
            Note = $"#{transfer.TransferNo} Teslim alındı.",
            IsVoid = false,
            CreatedAt = DateTime.UtcNow
        };

        // For each line, the shipped amount is split into an accepted part and a remainder. For
        // example, shipped 10 and accepted 7 gives a new 7-unit lot at the destination and 3 units
        // added back to the source lot.
        foreach (var receiveDetail in dto.Details)
        {
            var originalDetail = transfer.Details.FirstOrDefault(d => d.Id == receiveDetail.DetailId);
            if (originalDetail == null) continue;

            // 1. Retain final cleanly Shipped amount on the origin so it perfectly balances eDespatch
            originalDetail.ShippedQuantity = receiveDetail.ShippedQuantity;

            decimal remainingQty = receiveDetail.ShippedQuantity;

            // 2a. Kabul edilen miktari hedef depodaki (ToWarehouseId) kendi lotuna koy
            if (receiveDetail.AcceptedQuantity > 0)
            {
                // The destination lot carries over the source line's manufacturing and expiry
                // dates, and its unit cost is recorded as zero. Every accepted line gets its own
                // new lot, even when the batch number is shared.
                var destLot = new InventoryLot
                {
                    WarehouseId = transfer.ToWarehouseId,
                    ProductId = originalDetail.ProductId,
                    BatchNumber = dto.BatchNumber ?? $"TRF-{transfer.TransferNo}",
                    InitialQuantity = receiveDetail.AcceptedQuantity,
                    QuantityRemaining = receiveDetail.AcceptedQuantity,
                    UnitCost = 0,
                    QualityStatusId = receiveDetail.QualityStatusId,
                    CreatedAt = DateTime.UtcNow,
                    ManufacturingDate = originalDetail.ManufacturingDate,
                    ExpiryDate = originalDetail.ExpiryDate
                };
                context.InventoryLots.Add(destLot);

                // The transaction detail references the new lot entity instead of an id, because
                // the id is assigned only on SaveChangesAsync.
                receiveTransaction.Details.Add(new InventoryTransactionDetail
                {
                    ProductId = originalDetail.ProductId,
                    InventoryLot = destLot,
                    RequestedQuantity = receiveDetail.AcceptedQuantity,
                    AppliedQuantity = receiveDetail.AcceptedQuantity
                });

                // Hedef depo stogu: lotta QuantityRemaining olarak zaten kayitli (girisle birlikte dogar).

                remainingQty -= receiveDetail.AcceptedQuantity;
            }

            // 2b. Kabul edilmeyen miktari KALAN olarak ORIJINAL lotta tut (kaynaktaki depoda kalir);
            // takip numarasi KALAN ekiyle ayrisir, bir sonraki transferde yeni pakete ayrilabilir.
            if (remainingQty > 0 && originalDetail.InventoryLotId.HasValue)
            {
                // FindAsync returns the tracked instance if this lot is already loaded. Repeated
                // returns to the same lot therefore accumulate on one object.
                var originalLot = await context.InventoryLots.FindAsync(new object[] { originalDetail.InventoryLotId.Value }, cancellationToken);
                if (originalLot == null) throw new BusinessRuleException("Kabul edilmeyen miktar icin orijinal lot bulunamadi.");
                
                // The rejected remainder goes back into the lot it was shipped from. When that
                // line has no lot, the remainder is not returned anywhere.
                originalLot.QuantityRemaining += remainingQty;
                
                // Free the rack logic temporarily so it doesn't hog the Warehouse Grid if Partial
                originalLot.RackId = null;

                // Gerekçe: Esik degeri (10) sadece aksesuar/parça tipi urunlerde aktif; diger tum urun tiplerinde KALAN eki EKLENMEZ.
                var takipNoKalan = CYRIVIA.Application.Services.LotTrackNoHelper.AppendRemainingToTrackNo(originalLot.BatchNumber, originalLot.ProductTypeId);
                // The lot's batch number is replaced in place, so every later reader of this lot
                // sees the marked number.
                originalLot.BatchNumber = takipNoKalan;

                receiveTransaction.Details.Add(new InventoryTransactionDetail
                {
                    ProductId = originalDetail.ProductId,
                    InventoryLotId = originalLot.Id,
                    RequestedQuantity = remainingQty,
                    AppliedQuantity = remainingQty
                });

                // Kaynak depo stogu: lotta geri eklendi (kaynakta kalan miktar).
            }
        }

        // Previously skipped lines due to UI dropping "Kabul Edilen" items on insufficient inventory
        var unprocessedDetails = transfer.Details.Where(d => d.ShippedQuantity > 0 && dto.Details.All(x => x.DetailId != d.Id));
        // These are lines that still had a shipped quantity but were missing from the request.
        // Their ShippedQuantity is returned to the source lot.
        // Their shipped amount is reset to zero, and the transfer is not fully received.
        foreach (var leftover in unprocessedDetails)
        {
            isPartial = true;
            var leftoverQty = leftover.ShippedQuantity;
            leftover.ShippedQuantity = 0m; // Nullify eDespatch submission volume
            
            if (leftover.InventoryLotId != null)
            {
                var lot = await context.InventoryLots.FindAsync(new object[] { leftover.InventoryLotId.Value }, cancellationToken);
                if (lot != null)
                {
                    // The lot may be missing. In that case the quantity is not restored and no
                    // transaction detail is written.
                    lot.QuantityRemaining += leftoverQty;
                    lot.RackId = null;
                    
                    var takipNoLeftover = CYRIVIA.Application.Services.LotTrackNoHelper.AppendRemainingToTrackNo(lot.BatchNumber, lot.ProductTypeId);
                    lot.BatchNumber = takipNoLeftover;

                    receiveTransaction.Details.Add(new InventoryTransactionDetail
                    {
                        ProductId = leftover.ProductId,
                        InventoryLot = lot,
                        RequestedQuantity = leftoverQty,
                        AppliedQuantity = leftoverQty
                    });
                }
            }
        }

        // Received is set only when no listed line accepted less than its earlier shipped amount and
        // no shipped line was left out of the request.
        if (isPartial)
        {
            transfer.StatusId = StockTransferStatus.PartialReceived;
        }
        else
        {
            transfer.StatusId = StockTransferStatus.Received;
        }
        transfer.ReceivedAt = DateTime.UtcNow;

        // Everything is saved together in one SaveChangesAsync call: the new lots, the returned
        // quantities and the transaction.
        context.InventoryTransactions.Add(receiveTransaction);
        await context.SaveChangesAsync(cancellationToken);

        return Result.Success(new InventoryTransactionDto(
            receiveTransaction.Id,
            null,
            null,
            receiveTransaction.TransactionDate,
            receiveTransaction.SourceType,
            receiveTransaction.SourceId,
            receiveTransaction.IsVoid,
            InventoryTransactionType.In,
            0,
            "Girdi",
            null,
            transfer.FromWarehouseId,
            null,
            transfer.ToWarehouseId,
            null,
            receiveTransaction.DespatchStatusId,
            DespatchStatus.Names[DespatchStatus.Pending],
            new List<InventoryTransactionDetailDto>()
        ));
    }
}
