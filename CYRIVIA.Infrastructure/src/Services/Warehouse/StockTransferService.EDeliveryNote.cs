/*
 * Sends an electronic despatch note for a stock transfer. It first checks the inputs, the
 * transfer's state, count-freeze blocks on both warehouses and the quality status of each lot. It
 * then builds the note and saves it, with the transfer marked as sending, before calling the
 * despatch service. On success it records the sent state, applies the shipment, logs the document
 * and saves, then writes one outbound inventory transaction per consumed detail. On failure it
 * clears the transfer's dispatch fields, marks the note as errored and logs the error. Any
 * exception is caught and returned as a failure result.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs;
using CYRIVIA.Application.DTOs.Warehouse;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

/// <summary>
/// Stok Transfer için e-İrsaliye gönderim akışı.
/// </summary>
public partial class StockTransferService
{
    /// <summary>
    /// Stok transfer işlemi için e-İrsaliye oluşturur ve Gartevia'a gönderir.
    /// </summary>
    public async Task<Result> SendEDeliveryNoteForTransferAsync(
        int transferId,
        string vehiclePlate,
        string driverName,
        string? driverTcNo = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // This check runs before any database context is opened, so a missing despatch service
            // fails fast.
            if (_eDespatchService == null)
                return Result.Failure("e-İrsaliye servisi yapılandırılmamış.");

            // A plate or driver name made only of whitespace counts as missing. driverTcNo is
            // optional and may stay null.
            if (string.IsNullOrWhiteSpace(vehiclePlate) || string.IsNullOrWhiteSpace(driverName))
                return Result.Failure("e-İrsaliye için araç plakası ve şoför adı zorunludur.");

            // Every save below goes through this one context, so the tracked transfer and despatch
            // entities carry their changes across all three SaveChanges calls.
            await using var dbContext = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Product and Unit are loaded with each detail because the note builder and the
            // inventory records read their codes and names.
            var transfer = await dbContext.Set<StockTransfer>()
                .Include(t => t.FromWarehouse)
                .Include(t => t.ToWarehouse)
                .Include(t => t.Details)
                    .ThenInclude(d => d.Product)
                .Include(t => t.Details)
                    .ThenInclude(d => d.Unit)
                .FirstOrDefaultAsync(t => t.Id == transferId, cancellationToken);

            if (transfer == null)
                return Result.Failure("Transfer bulunamadı.");

            // The UUID is set before the external call and cleared only on a failed send, so a set
            // value blocks a duplicate note while a failed send can be retried.
            if (!string.IsNullOrEmpty(transfer.EDispatchUUID))
                return Result.Failure("Bu transfer için zaten e-İrsaliye gönderilmiş!");

            if (transfer.Details == null || transfer.Details.Count == 0)
                return Result.Failure("Transferde kalem yok — e-İrsaliye düzenlenemez.");

            // Kaynak + hedef depo sayım dondurma korumasına giriyor.
            // Ortak kapı: merkezi StockCountFreezeGuard.
            foreach (var depoId in new[] { transfer.FromWarehouseId, transfer.ToWarehouseId }.Distinct())
            {
                // Distinct checks a warehouse only once when source and target are the same. The
                // first active block aborts the send.
                var blok = await StockCountFreezeGuard.GetActiveMovementBlockAsync(dbContext, depoId, cancellationToken);
                if (blok != null)
                    return Result.Failure(StockCountFreezeGuard.BuildBlockMessage(blok));
            }

            // Kalite onayi olmayan lota e-irsaliye kesilemez.
            foreach (var detail in transfer.Details.Where(d => d.InventoryLotId.HasValue))
            {
                // Only details tied to a lot are checked.
                var kaliteLotId = detail.InventoryLotId!.Value;
                var lot = await dbContext.Set<InventoryLot>().AsNoTracking()
                    .Where(l => l.Id == kaliteLotId)
                    .Select(l => new { l.LotNumber, l.QualityStatus })
                    .FirstOrDefaultAsync(cancellationToken);
                // A lot id with no matching row passes this check. The first lot that is not
                // Approved stops the whole send.
                if (lot != null && lot.QualityStatus != QualityStatus.Approved)
                    return Result.Failure(
                        $"'{lot.LotNumber}' partisi kalite onaylı değil (durum: {lot.QualityStatus.GetDescription()}) — " +
                        $"onaysız mal için e-İrsaliye düzenlenemez. Önce kalite kararını sonuçlandırın.");
            }

            // The builder returns the note entity plus the line inputs that the despatch service
            // needs alongside it.
            var (despatch, lineInputs) = BuildTransferEDeliveryNote(transfer, vehiclePlate, driverName);

            transfer.EDispatchUUID = despatch.UUID;
            transfer.EDispatchSentDate = DateTime.Now;
            transfer.EDispatchStatus = "Gönderiliyor";
            transfer.VehiclePlate = vehiclePlate;
            transfer.DriverName = driverName;
            transfer.DriverTcNo = driverTcNo;
            transfer.RequiresEDispatch = true;

            dbContext.Set<EDeliveryNote>().Add(despatch);
            // This first save commits the new note and the sending state before the remote call is
            // made.
            await dbContext.SaveChangesAsync(cancellationToken);

            var result = await _eDespatchService.SendDespatchAsync(despatch, lineInputs, cancellationToken);

            // The send counts as successful only when the flag is set and response data is
            // present.
            if (result.IsSuccess && result.Data != null)
            {
                despatch.Status = EDeliveryNoteStatus.Sent;
                despatch.SendDate = DateTime.Now;
                despatch.GIBEnvelopeId = result.Data.EnvelopeId;
                // The UUID returned by the service is preferred. The locally generated one is the
                // fallback.
                transfer.EDispatchUUID = result.Data.Uuid ?? despatch.UUID;
                transfer.EDispatchStatus = "Gönderildi";

                // Sevk anında stok çıkışı, izleme kaydıyla aynı SaveChanges içinde.
                var consumedDetails = await ApplyEDispatchShipAsync(dbContext, transfer, cancellationToken);

                dbContext.Set<EDocumentLog>().Add(new EDocumentLog
                {
                    DocumentType = "EDeliveryNote",
                    DocumentId = transfer.Id,
                    UUID = despatch.UUID,
                    Action = EDocumentAction.Send,
                    IsSuccess = true
                });
                // This second save commits the sent status, the shipment changes and the success
                // log together.
                await dbContext.SaveChangesAsync(cancellationToken);

                // These records go through the inventory service after the save. Quantity is
                // negated for an outbound move, so a shipped 5 becomes -5. The date falls back to
                // UTC now, unlike the local DateTime.Now used for sent dates.
                foreach (var detay in consumedDetails)
                {
                    await _inventoryService.RecordTransactionAsync(new InventoryTransactionDto
                    {
                        TransactionDate = transfer.ShippedDate ?? DateTime.UtcNow,
                        TransactionType = InventoryTransactionType.Out.ToString(),
                        WarehouseName = transfer.FromWarehouse?.WarehouseName ?? "",
                        ProductCode = detay.Product?.ProductCode ?? "",
                        ProductName = detay.Product?.ProductName ?? "",
                        LotNumber = detay.LotNumber ?? "",
                        Quantity = -detay.ShippedQuantity,
                        UnitCode = detay.Unit?.UnitCode ?? "",
                        ReferenceType = "StockTransfer",
                        ReferenceId = transfer.Id
                    }, cancellationToken);
                }

                // The in-transit notification fires only when at least one detail was consumed.
                if (consumedDetails.Count > 0)
                    await TransferYoldaBildirimiAsync(transfer, cancellationToken);

                _logger.LogInformation(
                    "Transfer e-İrsaliyesi gönderildi + InTransit/kaynak stok çıkışı: {Transfer} → {UUID}",
                    transfer.TransferNumber, transfer.EDispatchUUID);
                return Result.Success();
            }

            // Clearing the UUID and sent date lets the duplicate check above accept a later retry.
            transfer.EDispatchUUID = null;
            transfer.EDispatchSentDate = null;
            transfer.EDispatchStatus = "Gönderilemedi";
            // The note row saved earlier is kept, now with Error status.
            despatch.Status = EDeliveryNoteStatus.Error;

            dbContext.Set<EDocumentLog>().Add(new EDocumentLog
            {
                DocumentType = "EDeliveryNote",
                DocumentId = transfer.Id,
                UUID = despatch.UUID,
                Action = EDocumentAction.Send,
                IsSuccess = false,
                ErrorMessage = result.Message ?? result.Data?.ErrorMessage
            });
            await dbContext.SaveChangesAsync(cancellationToken);

            // The message prefers result.Message and otherwise falls back to the error text in the
            // response data.
            return Result.Failure("e-İrsaliye gönderilemedi: " + (result.Message ?? result.Data?.ErrorMessage));
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is logged with the transfer id and returned
            // as a failure carrying its message.
            _logger.LogError(ex, "Transfer e-İrsaliyesi oluşturulurken hata - Transfer: {Id}", transferId);
            return Result.Failure("Transfer e-İrsaliyesi hatası: " + ex.Message);
        }
    }
}
