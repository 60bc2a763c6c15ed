/*
 * Builds a read-only preview for turning an outgoing e-despatch into a stock transfer between the
 * company's own warehouses. It first checks for a transfer already recorded under the same UUID or
 * despatch number. Otherwise it fetches the despatch detail and product-matches its lines, then
 * suggests source and destination warehouses by comparing sender and receiver addresses with
 * active warehouses. All failures come back in the result's Error field rather than as exceptions.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

public partial class OutboxDocumentImportService : IOutboxDocumentImportService
{
    public async Task<SelfTransferPreviewResult> PreviewSelfTransferAsync(EDespatchSummary summary, CancellationToken ct = default)
    {
        // Header fields are filled before any check, so even error results carry the identifiers;
        // the date falls back from DespatchDate to ActualDespatchDate to today.
        var result = new SelfTransferPreviewResult
        {
            Uuid = summary.Uuid ?? "",
            DespatchNumber = summary.DespatchNumber ?? "",
            DespatchDate = summary.DespatchDate ?? summary.ActualDespatchDate ?? DateTime.Today
        };

        if (string.IsNullOrWhiteSpace(summary.Uuid))
        {
            result.Error = "UUID boş.";
            return result;
        }

        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

            // Duplicate kontrolü
            var number = (summary.DespatchNumber ?? "").Trim();
            // A blank trimmed number disables number matching. Sorting by the UUID comparison puts
            // an exact UUID hit ahead of a number-only hit when both exist.
            var existing = await ctx.Set<StockTransfer>()
                .AsNoTracking()
                .Where(t => t.EDispatchUUID == summary.Uuid ||
                            (number != "" && t.TransferNumber == number))
                .OrderByDescending(t => t.EDispatchUUID == summary.Uuid)
                .Select(t => new { t.Id, t.TransferNumber })
                .FirstOrDefaultAsync(ct);
            // An existing transfer counts as success with AlreadyExists set, so the caller can
            // point to that transfer instead of creating a duplicate.
            if (existing != null)
            {
                result.AlreadyExists = true;
                result.ExistingTransferId = existing.Id;
                result.ExistingTransferNumber = existing.TransferNumber;
                result.Success = true;
                return result;
            }

            // İrsaliye detayı (alıcı/gönderici adres + kalemler)
            var detailRes = await _eDespatchService.GetOutboxDespatchDetailAsync(summary.Uuid, ct, true);
            if (!detailRes.IsSuccess || detailRes.Data == null)
            {
                // The service's own message is preferred; the fixed text only covers a null
                // message.
                result.Error = detailRes.Message ?? "İrsaliye detayı alınamadı.";
                return result;
            }
            result.SenderAddressText = detailRes.Data.SenderAddressText;
            result.ReceiverAddressText = detailRes.Data.ReceiverAddressText;

            var lines = detailRes.Data.Lines ?? new List<IncomingLineItem>();
            // A despatch with no lines yields an error, and no matching or warehouse lookup
            // happens.
            if (lines.Count == 0)
            {
                result.Error = "İrsaliye kalemi bulunamadı.";
                return result;
            }
            var matches = await _importService.MatchProductsAsync(lines, isStockTaking: true);
            result.MatchedLines = matches;

            // Depo listesi + adres tokenlarına göre otomatik ön seçim.
            // Gönderici = kendi depomuz yazıldığı için (kendi irsaliyemiz), gönderici için de otomatik atıyoruz —
            // operatör preview'da değiştirebilir.
            var warehouses = await ctx.Set<CYRIVIA.Domain.Entities.MDM.Warehouse>()
                .Where(w => w.IsActive && !w.IsDeleted)
                .AsNoTracking()
                .Select(w => new { w.Id, w.WarehouseName, w.WarehouseCode, w.City, w.District, w.Address })
                .ToListAsync(ct);
            var whList = warehouses.Select(w => new WarehouseAddr(
                w.Id, w.WarehouseName, w.WarehouseCode,
                w.City, w.District, w.Address)).ToList();

            result.SuggestedFromWarehouseId = SuggestWarehouseByAddress(
                detailRes.Data.SenderName, detailRes.Data.SenderAddressText, whList);
            result.SuggestedToWarehouseId = SuggestWarehouseByAddress(
                detailRes.Data.ReceiverName, detailRes.Data.ReceiverAddressText, whList);
            // When both suggestions land on the same warehouse, the receiver keeps it and the
            // sender is re-suggested with that warehouse excluded. For example, if both resolve to
            // warehouse 7, the sender search reruns without 7 and may return another warehouse or
            // null.
            if (result.SuggestedFromWarehouseId.HasValue
                && result.SuggestedFromWarehouseId == result.SuggestedToWarehouseId)
            {
                result.SuggestedFromWarehouseId = SuggestWarehouseByAddress(
                    detailRes.Data.SenderName, detailRes.Data.SenderAddressText, whList,
                    excludeWarehouseId: result.SuggestedToWarehouseId);
            }

            result.Success = true;
            return result;
        }
        catch (Exception ex)
        {
            // Success stays false here, so callers see only the exception message.
            result.Error = ex.Message;
            return result;
        }
    }
}
