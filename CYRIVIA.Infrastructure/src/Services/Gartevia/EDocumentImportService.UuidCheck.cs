/*
 * Decides whether a trimmed e-despatch UUID is already tied to a live (not deleted, not cancelled)
 * record. It checks goods receipts, then return receipts, then an imported delivery note whose
 * linked goods receipt or stock transfer is still live. Each step returns true on the first hit,
 * so later queries run only after earlier ones miss.
 */
using System.Text.Json;
using ClosedXML.Excel;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using DomainEInvoiceType = CYRIVIA.Domain.Entities.Integration.EInvoiceType;
using DomainGoodsReceipt = CYRIVIA.Domain.Entities.Purchasing.GoodsReceipt;
using ReturnReceipt = CYRIVIA.Domain.Entities.Sales.ReturnReceipt;

namespace CYRIVIA.Infrastructure.Services.Gartevia
{
    public partial class EDocumentImportService : IEDocumentImportService
    {
        /// <summary>UUID'nin canlı bir GİR, iade fişi veya stok transferine bağlı olup olmadığını kontrol eder.</summary>
        private static async Task<bool> CheckUUIDExistsAsync(string uuid, CyriviaDbContext context)
        {
            // A null, empty or whitespace UUID never counts as existing, and no query runs.
            if (string.IsNullOrWhiteSpace(uuid)) return false;
            // uuidSnapshot yerel kapanış değeri olarak expression'a sabitleniyor (parametrize, SQL injection yok).
            var uuidSnapshot = uuid.Trim();

            // Status is compared as the exact string "CANCELLED", so any other spelling or casing
            // counts as live.
            var goodsReceiptExists = await context.Set<DomainGoodsReceipt>()
                .AnyAsync(g =>
                    g.EDespatchUUID == uuidSnapshot &&
                    !g.IsDeleted &&
                    g.Status != "CANCELLED");

            if (goodsReceiptExists) return true;

            var returnReceiptExists = await context.Set<ReturnReceipt>()
                .AnyAsync(r =>
                    r.EDespatchUUID == uuidSnapshot &&
                    !r.IsDeleted &&
                    r.Status != "CANCELLED");

            if (returnReceiptExists) return true;

            // Only notes with ImportedDate set are considered; without an ordering, which note is
            // taken is unspecified if several share the UUID.
            var deliveryNote = await context.EDeliveryNotes
                .AsNoTracking()
                .Where(e => e.UUID == uuidSnapshot && e.ImportedDate != null)
                .Select(e => new { e.GoodsReceiptId, e.StockTransferId })
                .FirstOrDefaultAsync();

            if (deliveryNote == null) return false;

            // ImportedDate set edilip ilgili stok hareketi canlı değilse (yarım import)
            // false dön, kullanıcı tekrar import denesin.

            if (deliveryNote.GoodsReceiptId.HasValue)
            {
                // For example, a note whose goods receipt is cancelled and which has no transfer
                // id fails both checks and ends with false.
                var girAlive = await context.Set<DomainGoodsReceipt>()
                    .AsNoTracking()
                    .AnyAsync(g => g.Id == deliveryNote.GoodsReceiptId!.Value && !g.IsDeleted && g.Status != "CANCELLED");
                if (girAlive) return true;
            }

            if (deliveryNote.StockTransferId.HasValue)
            {
                // Transfers use the TransferStatus enum for the cancelled check instead of a
                // string.
                var transferAlive = await context.Set<StockTransfer>()
                    .AsNoTracking()
                    .AnyAsync(t => t.Id == deliveryNote.StockTransferId!.Value && !t.IsDeleted && t.Status != CYRIVIA.Domain.Enums.TransferStatus.Cancelled);
                if (transferAlive) return true;
            }

            return false;
        }
    }
}
