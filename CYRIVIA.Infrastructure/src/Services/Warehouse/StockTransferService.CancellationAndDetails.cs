/*
 * Handles the later steps of a stock transfer: cancelling it, editing its lines while it is still
 * a draft, and producing sequential transfer and local dispatch numbers. Each public method opens
 * its own context from the factory, loads the transfer through GetTransferWithIncludesAsync or a
 * direct query, checks its status, changes the tracked entities and saves once. Expected problems
 * come back as failure results with a message rather than as exceptions. The cancel and detail
 * methods also log unexpected exceptions and turn them into failure results. The two number
 * generators share _numberGeneratorLock, so calls that wait on it run one after another.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs;
using CYRIVIA.Application.DTOs.Warehouse;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ResultBase = CYRIVIA.Application.Common.Result;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

public partial class StockTransferService : IStockTransferService
{
    /// <summary>
    /// Cancels a transfer that is not received, not already cancelled and has no e-dispatch UUID.
    /// For a shipped transfer it first puts the shipped quantities back into their source lots and
    /// queues one inventory movement per shipped line. A draft or other unshipped transfer only has
    /// its status, notes and audit fields changed.
    /// </summary>
    public async Task<ResultBase> CancelAsync(
        int id,
        string reason,
        int userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var transfer = await GetTransferWithIncludesAsync(context, id, cancellationToken);

            if (transfer == null)
                return ResultBase.Failure($"Transfer bulunamadı: {id}");

            // The checks run in this order, so a received transfer is refused before the
            // already-cancelled and e-dispatch checks are reached.
            if (transfer.Status == TransferStatus.Received)
                return ResultBase.Failure("Teslim alınmış transferler iptal edilemez");

            if (transfer.Status == TransferStatus.Cancelled)
                return ResultBase.Failure("Transfer zaten iptal edilmiş");

            // GİB'e gönderilmiş bir transfer sessizce iptal edilemez — önce e-İrsaliye
            // tarafının iptal/itiraz akışı işletilmeli.
            if (!string.IsNullOrEmpty(transfer.EDispatchUUID))
                return ResultBase.Failure(
                    $"Transfer {transfer.TransferNumber} için e-İrsaliye GİB'e gönderilmiş (UUID: {transfer.EDispatchUUID}) — " +
                    "iptal edilemez. e-Belge tarafında iptal/itiraz süreci işletilmelidir.");

            // Sayım kilidi varsa sevk edilmiş transferin stoğu geri alınamaz.
            if (transfer.Status == TransferStatus.Shipped)
            {
                // Only a shipped transfer moves stock on cancel, so only then is the source
                // warehouse checked for an active stock count freeze. A non-null reason stops the
                // cancel before any entity is changed.
                var blockReason = await StockCountFreezeGuard.GetActiveMovementBlockAsync(
                    context,
                    transfer.FromWarehouseId,
                    cancellationToken);
                if (blockReason != null)
                    return ResultBase.Failure(StockCountFreezeGuard.BuildBlockMessage(blockReason));
            }

            var pendingTransactions = new List<InventoryTransactionDto>();

            // Stok iadesi
            if (transfer.Status == TransferStatus.Shipped)
            {
                // Adds each shipped quantity back to both Quantity and AvailableQuantity of the
                // source lot. Example: a lot at 40 total and 30 available with 10 shipped becomes
                // 50 and 40. Lines with no lot id, or whose lot is not found, get no quantity
                // change but still get a movement below.
                foreach (var detail in transfer.Details.Where(d => d.ShippedQuantity > 0))
                {
                    if (detail.InventoryLotId.HasValue)
                    {
                        var sourceLot = await context.Set<InventoryLot>()
                            .FirstOrDefaultAsync(l => l.Id == detail.InventoryLotId.Value, cancellationToken);
                        if (sourceLot != null)
                        {
                            sourceLot.Quantity += detail.ShippedQuantity;
                            sourceLot.AvailableQuantity += detail.ShippedQuantity;
                        }
                    }
                }

                // One movement per shipped line, recorded only after the save below, so a failed
                // save leaves no movement behind. The reference type marks it as a cancel-side
                // Transfer movement tied to this transfer id.
                foreach (var detail in transfer.Details.Where(d => d.ShippedQuantity > 0))
                {
                    // WarehouseName is the source warehouse, because that is where the stock
                    // returns. A missing product, lot number or unit becomes an empty string.
                    var transaction = new InventoryTransactionDto
                    {
                        TransactionDate = DateTime.UtcNow,
                        TransactionType = InventoryTransactionType.Transfer.ToString(),
                        WarehouseName = transfer.FromWarehouse.WarehouseName,
                        ProductCode = detail.Product?.ProductCode ?? "",
                        ProductName = detail.Product?.ProductName ?? "",
                        LotNumber = detail.LotNumber ?? "",
                        Quantity = detail.ShippedQuantity,
                        UnitCode = detail.Unit?.UnitCode ?? "",
                        ReferenceType = "StockTransfer_Cancel",
                        ReferenceId = transfer.Id
                    };

                    pendingTransactions.Add(transaction);
                }
            }

            // If Notes is null, the result is just the newline and the reason, because string
            // concatenation treats null as empty.
            transfer.Status = TransferStatus.Cancelled;
            transfer.Notes = transfer.Notes + "\n[İptal] " + reason;
            transfer.ModifiedBy = userId;
            transfer.ModifiedDate = DateTime.UtcNow;

            // Denetleme kaydı
            context.Denetle(
                "Depo",
                "Cancel",
                "StockTransfer",
                transfer.Id,
                $"Transfer iptal edildi: {transfer.TransferNumber} " +
                $"({transfer.FromWarehouse.WarehouseName} → {transfer.ToWarehouse.WarehouseName}) — neden: {reason}",
                transfer.TransferNumber,
                "INFO");

            // This single save commits the lot quantities, the status change and the audit fields
            // together. If it throws, the catch returns a failure and no movement has been
            // recorded yet.
            await context.SaveChangesAsync(cancellationToken);

            // Movements are passed to _inventoryService one at a time, each as a separate call
            // made after the transfer changes are saved.
            foreach (var pendingTransaction in pendingTransactions)
                await _inventoryService.RecordTransactionAsync(pendingTransaction, cancellationToken);

            _logger.LogWarning("Transfer iptal edildi: {TransferNumber}, Neden: {Reason}",
                transfer.TransferNumber, reason);
            return ResultBase.Success();
        }
        catch (Exception ex)
        {
            // Every exception in the method ends here, including one thrown while recording
            // movements after the save, and it is returned as a failure with its message.
            _logger.LogError(ex, "Transfer iptal edilirken hata: TransferId={TransferId}", id);
            return ResultBase.Failure($"Transfer iptal edilemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// Appends a new line to a draft transfer after checking that the product exists, then returns
    /// the reloaded transfer as a DTO. Shipped and received quantities start at zero.
    /// </summary>
    public async Task<Result<StockTransferDto>> AddDetailAsync(
        int transferId,
        CreateTransferDetailDto dto,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var transfer = await GetTransferWithIncludesAsync(context, transferId, cancellationToken);

            if (transfer == null)
                return Result<StockTransferDto>.Failure($"Transfer bulunamadı: {transferId}");

            if (transfer.Status != TransferStatus.Draft)
                return Result<StockTransferDto>.Failure("Sadece taslak durumundaki transferlere kalem eklenebilir");

            var product = await context.Set<CYRIVIA.Domain.Entities.MDM.Product>()
                .FirstOrDefaultAsync(p => p.Id == dto.ProductId, cancellationToken);

            if (product == null)
                return Result<StockTransferDto>.Failure($"Ürün bulunamadı: {dto.ProductId}");

            var maxLineNumber = transfer.Details.Any()
                ? transfer.Details.Max(d => d.LineNumber) + 1
                : 1;

            var detail = new StockTransferDetail
            {
                StockTransferId = transferId,
                LineNumber = maxLineNumber,
                ProductId = dto.ProductId,
                InventoryLotId = dto.InventoryLotId,
                LotNumber = dto.LotNumber,
                ExpiryDate = dto.ExpiryDate,
                UnitId = dto.UnitId,
                RequestedQuantity = dto.RequestedQuantity,
                ShippedQuantity = 0,
                ReceivedQuantity = 0,
                Notes = dto.Notes
            };

            // Parti üretim tarihlerini kaleme uygula.
            await ApplyLotManufacturingDatesAsync(context, new[] { detail }, cancellationToken);

            // Lot manufacturing dates are applied to the detail before it is added and saved, so
            // they are stored in the same insert.
            context.Set<StockTransferDetail>().Add(detail);
            await context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Transfer kalemi eklendi: Transfer={TransferNumber}, Ürün={ProductCode}",
                transfer.TransferNumber, product.ProductCode);
            // Reloads the transfer so that the returned DTO includes the new line with its related
            // data, which the graph loaded earlier does not contain.
            transfer = await GetTransferWithIncludesAsync(context, transferId, cancellationToken);
            return Result<StockTransferDto>.Success(MapToDto(transfer!));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Transfer kalemi eklenirken hata: TransferId={TransferId}", transferId);
            return Result<StockTransferDto>.Failure($"Transfer kalemi eklenemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// Applies a partial update to one line of a draft transfer. Only the fields the DTO supplies
    /// are changed, and a null leaves the current value. Because of this, the method cannot set a
    /// lot id or lot number to null.
    /// </summary>
    public async Task<Result<StockTransferDto>> UpdateDetailAsync(
        int transferId,
        int detailId,
        UpdateTransferDetailDto dto,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var transfer = await GetTransferWithIncludesAsync(context, transferId, cancellationToken);

            if (transfer == null)
                return Result<StockTransferDto>.Failure($"Transfer bulunamadı: {transferId}");

            if (transfer.Status != TransferStatus.Draft)
                return Result<StockTransferDto>.Failure("Sadece taslak durumundaki transfer kalemleri güncellenebilir");

            // The line is searched only among this transfer's loaded details, so a detail id that
            // belongs to another transfer is reported as not found.
            var detail = transfer.Details.FirstOrDefault(d => d.Id == detailId);

            if (detail == null)
                return Result<StockTransferDto>.Failure($"Transfer kalemi bulunamadı: {detailId}");

            if (dto.InventoryLotId.HasValue)
                detail.InventoryLotId = dto.InventoryLotId;
            if (dto.LotNumber != null)
                detail.LotNumber = dto.LotNumber;
            if (dto.RequestedQuantity.HasValue)
                detail.RequestedQuantity = dto.RequestedQuantity.Value;
            if (dto.Notes != null)
                detail.Notes = dto.Notes;

            await context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Transfer kalemi güncellendi: Transfer={TransferNumber}, Kalem={DetailId}",
                transfer.TransferNumber, detailId);
            // Maps the transfer already tracked in memory instead of reloading it, so the DTO
            // shows the changed line as it was just saved.
            return Result<StockTransferDto>.Success(MapToDto(transfer!));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Transfer kalemi güncellenirken hata: TransferId={TransferId}, DetailId={DetailId}",
                transferId, detailId);
            return Result<StockTransferDto>.Failure($"Transfer kalemi güncellenemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// Deletes one line from a draft transfer. Only Details is included, because nothing else is
    /// read here. The remaining line numbers are left as they are, and AddDetailAsync keeps
    /// numbering from the highest one.
    /// </summary>
    public async Task<ResultBase> RemoveDetailAsync(
        int transferId,
        int detailId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var transfer = await context.Set<StockTransfer>()
                .Include(t => t.Details)
                .FirstOrDefaultAsync(t => t.Id == transferId, cancellationToken);

            if (transfer == null)
                return ResultBase.Failure($"Transfer bulunamadı: {transferId}");

            if (transfer.Status != TransferStatus.Draft)
                return ResultBase.Failure("Sadece taslak durumundaki transfer kalemleri silinebilir");

            var detail = transfer.Details.FirstOrDefault(d => d.Id == detailId);

            if (detail == null)
                return ResultBase.Failure($"Transfer kalemi bulunamadı: {detailId}");

            context.Set<StockTransferDetail>().Remove(detail);
            await context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Transfer kalemi silindi: Transfer={TransferNumber}, Kalem={DetailId}",
                transfer.TransferNumber, detailId);
            return ResultBase.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Transfer kalemi silinirken hata: TransferId={TransferId}, DetailId={DetailId}",
                transferId, detailId);
            return ResultBase.Failure($"Transfer kalemi silinemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds the next transfer number for the current local date as TRF-yyyyMMdd- followed by a
    /// four-digit sequence. It takes the highest existing number with that prefix, reads the third
    /// dash-separated part and adds one. Example: a last number ending in -0007 gives -0008. If
    /// there is no match, or that part does not parse, the result ends in 0001. Exceptions are not
    /// caught here, but the finally block still releases the lock.
    /// </summary>
    public async Task<Result<string>> GenerateTransferNumberAsync(CancellationToken cancellationToken = default)
    {
        await _numberGeneratorLock.WaitAsync(cancellationToken);
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var today = DateTime.Today;
            var prefix = $"TRF-{today:yyyyMMdd}-";

            // Descending string order finds the highest sequence because zero-padded sequences of
            // equal length sort the same way as their integer values.
            var lastNumber = await context.Set<StockTransfer>()
                .Where(t => t.TransferNumber.StartsWith(prefix))
                .OrderByDescending(t => t.TransferNumber)
                .Select(t => t.TransferNumber)
                .FirstOrDefaultAsync(cancellationToken);

            var sequence = 1;
            if (!string.IsNullOrEmpty(lastNumber))
            {
                var parts = lastNumber.Split('-');
                if (parts.Length >= 3 && int.TryParse(parts[2], out var lastSeq))
                {
                    sequence = lastSeq + 1;
                }
            }

            var result = $"{prefix}{sequence:D4}";
            return Result<string>.Success(result);
        }
        finally
        {
            _numberGeneratorLock.Release();
        }
    }

    /// <summary>
    /// Yerel sevk numarası üretir: DIT-YYYY-NNNNN (yıl başında sayaç 1'den başlar).
    /// </summary>
    public async Task<Result<string>> GenerateLocalDispatchNumberAsync(
        CancellationToken cancellationToken = default)
    {
        // Waits on the same lock as the transfer number generator, so the two never read their
        // latest numbers at the same time.
        await _numberGeneratorLock.WaitAsync(cancellationToken);
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            // The prefix holds only the year, so the sequence runs through the whole year and
            // starts again at 1 under the next year's prefix.
            var prefix = "DIT-" + DateTime.Today.Year + "-";

            var lastNumber = await context.Set<StockTransfer>()
                .Where(t => t.LocalDispatchNumber != null && t.LocalDispatchNumber.StartsWith(prefix))
                .OrderByDescending(t => t.LocalDispatchNumber)
                .Select(t => t.LocalDispatchNumber)
                .FirstOrDefaultAsync(cancellationToken);

            int sequence = 1;
            if (!string.IsNullOrEmpty(lastNumber))
            {
                var parts = lastNumber.Split('-');
                // Example: a last number DIT-<year>-00042 splits into three parts; 42 plus one is
                // formatted with five digits as 00043.
                if (parts.Length >= 3 && int.TryParse(parts[2], out var lastSeq))
                    sequence = lastSeq + 1;
            }

            string formattedNumber = $"{prefix}{sequence:D5}";

            return Result<string>.Success(formattedNumber);
        }
        finally
        {
            _numberGeneratorLock.Release();
        }
    }
}
