/*
 * Imports a historical outgoing e-despatch as a stock transfer between two warehouses that is
 * already marked as received, and writes no stock movement rows, so balances stay unchanged. Input
 * checks on the UUID, the warehouse ids and the line matches return early with Error set on the
 * result. If a transfer with the same UUID or number already exists, the call ends as a successful
 * skip. Otherwise it builds the transfer and its detail lines, calls Denetle on the context and
 * saves. If the save fails, a fresh context checks for a concurrent duplicate, and any other
 * exception becomes the result's Error message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Entities.MDM; // Warehouse (depo transferi)
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;

namespace CYRIVIA.Infrastructure.Services.Gartevia
{
    /// <summary>
    /// Giden e-İrsaliye (OutboxDocument) belgesinden stok hareketi YARATMAKSIZIN
    /// tarihsel evrakı içeri alma: "çıkış = depo transferi" — stok bakiyesi HİÇ değişmez.
    /// </summary>
    public partial class OutboxDocumentImportService : IOutboxDocumentImportService
    {
        /// <summary>
        /// Callers must inspect Success, Skipped and Error, because the outer catch turns every
        /// exception, cancellation included, into a returned result.
        /// </summary>
        public async Task<OutboxImportResult> ImportHistoricalSelfTransferAsync(
            EDespatchSummary summary,
            int fromWarehouseId, int toWarehouseId,
            List<ProductMatchResult> matchedLines, int userId,
            CancellationToken ct = default)
        {
            // The number and IsSelfDespatch are set first, so even the early error returns carry
            // them.
            var result = new OutboxImportResult
            {
                InvoiceNumber = summary.DespatchNumber,
                IsSelfDespatch = true
            };
            try
            {
                var uuid = summary.Uuid;
                if (string.IsNullOrWhiteSpace(uuid))
                {
                    result.Error = "UUID boş.";
                    return result;
                }
                // Only the sign is checked here; whether the warehouses exist and are not deleted
                // is checked after the duplicate lookup.
                if (fromWarehouseId <= 0 || toWarehouseId <= 0)
                {
                    result.Error = "Kaynak ve hedef depo seçilmelidir.";
                    return result;
                }
                if (fromWarehouseId == toWarehouseId)
                {
                    result.Error = "Kaynak ve hedef depo aynı olamaz.";
                    return result;
                }

                // A null matchedLines gives an empty list and zero unmatched, which ends in the
                // "at least one" error. For example, 3 lines with 2 matched give goodLines 2 and
                // unmatched 1, so the import is rejected: every line must be matched.
                var goodLines = matchedLines?.Where(m => m.MatchedProductId.HasValue).ToList()
                                ?? new List<ProductMatchResult>();
                var unmatched = matchedLines?.Count(m => !m.MatchedProductId.HasValue) ?? 0;
                if (goodLines.Count == 0)
                {
                    result.Error = "En az bir kalem ürünle eşleştirilmelidir.";
                    return result;
                }
                if (unmatched > 0)
                {
                    result.Error = $"{unmatched} kalem eşleşmedi — tarihsel transfer için TÜM kalemler eşleşmelidir.";
                    return result;
                }

                // The context belongs to this call and is disposed when the method returns.
                await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

                // An empty number turns off the number comparison below, so only the UUID can then
                // find a duplicate.
                var number = (summary.DespatchNumber ?? "").Trim();
                // Ordering by the UUID test puts a UUID match ahead of a row that only shares the
                // transfer number.
                var dupTransfer = await ctx.Set<StockTransfer>().AsNoTracking()
                    .Where(t => (t.EDispatchUUID == uuid)
                             || (number != ""
                                 && t.TransferNumber == number))
                    .OrderByDescending(t => t.EDispatchUUID == uuid)
                    .Select(t => new { t.Id, t.TransferNumber })
                    .FirstOrDefaultAsync(ct);
                // A duplicate is reported as Success with Skipped, so importing the same document
                // again does not create a second transfer.
                if (dupTransfer != null)
                {
                    result.MatchedStockTransferId = dupTransfer.Id;
                    result.MatchedStockTransferNumber = dupTransfer.TransferNumber;
                    result.Skipped = true;
                    result.Success = true;
                    result.Info = $"Bu belge zaten depo transferi olarak kayıtlı (No: {dupTransfer.TransferNumber}).";
                    return result;
                }

                // Soft-deleted warehouses count as not found.
                var fromWhOk = await ctx.Set<CYRIVIA.Domain.Entities.MDM.Warehouse>().AnyAsync(w => w.Id == fromWarehouseId && !w.IsDeleted, ct);
                var toWhOk = await ctx.Set<CYRIVIA.Domain.Entities.MDM.Warehouse>().AnyAsync(w => w.Id == toWarehouseId && !w.IsDeleted, ct);
                if (!fromWhOk) { result.Error = "Kaynak depo bulunamadı."; return result; }
                if (!toWhOk) { result.Error = "Hedef depo bulunamadı."; return result; }

                // The despatch date is used first, then the actual despatch date, then today's
                // date.
                var transferDate = summary.DespatchDate ?? summary.ActualDespatchDate ?? DateTime.Today;
                // Without a despatch number, the number becomes "GT-" plus at most the first 8
                // UUID characters; UUID "ab12cd34-9f" gives "GT-ab12cd34". Shipped, received and
                // sent dates all equal the transfer date.
                var transfer = new StockTransfer
                {
                    TransferNumber = string.IsNullOrEmpty(number)
                        ? $"GT-{uuid.Substring(0, Math.Min(8, uuid.Length))}" : number,
                    TransferDate = transferDate,
                    FromWarehouseId = fromWarehouseId,
                    ToWarehouseId = toWarehouseId,
                    Status = TransferStatus.Received,
                    TransferType = TransferType.Normal,
                    RequiresEDispatch = true,
                    EDispatchUUID = uuid,
                    EDispatchStatus = "Gönderildi",
                    EDispatchSentDate = transferDate,
                    ShippedDate = transferDate,
                    ReceivedDate = transferDate,
                    Description = $"Giden e-İrsaliyeden tarihsel içe aktarım",
                    Notes = "Giden e-İrsaliyeden tarihsel içe aktarım (stok hareketi YOK — bakiye bozulmaz)."
                };
                transfer.CreatedBy = userId;
                transfer.ModifiedBy = userId;
                transfer.CreatedDate = DateTime.UtcNow;
                transfer.ModifiedDate = DateTime.UtcNow;

                // Line numbers start at 1 and follow the order of goodLines.
                int line = 1;
                foreach (var ml in goodLines)
                {
                    var src = ml.SourceLine;
                    // Requested, shipped and received quantities all take the source quantity, so
                    // the transfer shows no shortfall; the full line note is kept beside the lot
                    // extracted from it.
                    transfer.Details.Add(new StockTransferDetail
                    {
                        LineNumber = line++,
                        ProductId = ml.MatchedProductId!.Value,
                        UnitId = ml.MatchedUnitId ?? 1,
                        RequestedQuantity = src.Quantity,
                        ShippedQuantity = src.Quantity,
                        ReceivedQuantity = src.Quantity,
                        LotNumber = ExtractLotFromNote(src.LineNote),
                        Notes = src.LineNote
                    });
                }
                // The details are attached through transfer.Details, so adding the transfer also
                // adds its lines.
                ctx.Set<StockTransfer>().Add(transfer);

                // Denetle is called before SaveChangesAsync, with the transfer number already
                // fixed.
                ctx.Denetle(
                    "eBelge",
                    "Import",
                    "StockTransfers",
                    null,
                    $"Giden e-İrsaliyeden tarihsel depo transferi içeri alındı: {transfer.TransferNumber} ({goodLines.Count} kalem, stok hareketi yok)",
                    transfer.TransferNumber,
                    "INFO");

                // A concurrent import of the same document can make this insert fail after the
                // earlier duplicate check passed.
                try
                {
                    await ctx.SaveChangesAsync(ct);
                }
                catch (DbUpdateException)
                {
                    // A new context is used because ctx still tracks the transfer whose save
                    // failed.
                    await using var ctx2 = await _contextFactory.CreateDbContextAsync(ct);
                    var ex2 = await ctx2.Set<StockTransfer>().AsNoTracking()
                        .Where(t => (t.EDispatchUUID == uuid)
                                 || (number != ""
                                     && t.TransferNumber == number))
                        .Select(t => new { t.Id, t.TransferNumber })
                        .FirstOrDefaultAsync(ct);
                    // A row found now is reported as the same skip as the early check; otherwise
                    // the exception is rethrown and the outer catch turns it into Error.
                    if (ex2 != null)
                    {
                        result.MatchedStockTransferId = ex2.Id;
                        result.MatchedStockTransferNumber = ex2.TransferNumber;
                        result.Skipped = true;
                        result.Success = true;
                        result.Info = $"Zaten kayıtlı (No: {ex2.TransferNumber}).";
                        return result;
                    }
                    throw;
                }

                // The Id is read only after the save, so a key generated by the database is
                // present.
                result.MatchedStockTransferId = transfer.Id;
                result.MatchedStockTransferNumber = transfer.TransferNumber;
                result.MatchedLineCount = goodLines.Count;
                result.Success = true;
                result.Info = $"Tarihsel depo transferi oluşturuldu (No: {transfer.TransferNumber}) — stok hareketi yok.";
                return result;
            }
            catch (Exception ex)
            {
                // Only the exception message is returned; the exception type and stack trace are
                // not kept.
                result.Error = ex.Message;
                return result;
            }
        }
    }
}
