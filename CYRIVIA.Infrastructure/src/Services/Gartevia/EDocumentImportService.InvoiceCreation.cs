/*
 * Imports an incoming e-invoice as either a purchase invoice or a sales invoice, writing the
 * document, its detail rows, inventory lots and lot movements inside one database transaction on a
 * freshly created context. The purchase path caps each line by what its linked goods receipt can
 * still be invoiced for, creates one lot per line, then rolls invoiced quantities and statuses
 * back up to the goods receipts. The sales path caps each line by the returnable shipment
 * quantity, requires an existing lot per line and consumes it, and records inbound movements for
 * linked return receipts. Both paths commit first and only then post journals through the
 * accounting service, logging its journal numbers and warnings. Any exception is turned into a
 * failed result instead of being rethrown.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System.Security.Cryptography;
using System.Text.Json;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

/// <summary>
/// E-Fatura PDF/XML olustur ve alis faturasi olarak kaydet.
/// Hammadde Uretim fatura akisi: PDF parse → SatinAlmaFatura.
/// Accounting posting IAccountingService üzerinden yapılır.
/// </summary>
public partial class EDocumentImportService : IEDocumentImportService
{
    /// <summary>
    /// Builds a purchase invoice from matched e-invoice lines and returns its new Id. Every
    /// database write up to the commit shares one transaction, so a failure anywhere before it
    /// rolls back the invoice, lots, goods receipt updates and finance row together.
    /// </summary>
    private async Task<Result<int>> CreatePurchaseInvoiceFromEInvoiceAsync(
        int supplierId,
        List<ProductMatchResult> matchedLines,
        List<int> linkedGoodsReceiptIds,
        decimal totalAmount,
        decimal taxAmount,
        string cariAccountCode,
        string? invoiceNumber,
        DateTime invoiceDate,
        int currencyId,
        string invoiceTypeCode,
        string uuid)
    {
        // The outer try turns every exception, including one rethrown after rollback, into a
        // failed result.
        try
        {
            // A context of its own from the factory keeps this import's tracked entities apart
            // from any other work in the service.
            using var context = await _contextFactory.CreateDbContextAsync();

            using var transaction = await context.Database.BeginTransactionAsync();

            // The inner try exists so a failure can roll back the open transaction before the
            // outer catch builds the error message.
            try
            {
                // 1. Alış Faturası oluştur
                var purchase = new PurchaseInvoice
                {
                    BPartnerId = supplierId,
                    InvoiceNumber = invoiceNumber ?? GenerateInvoiceNumber(),
                    InvoiceDate = invoiceDate,
                    PurchaseType = PurchaseType.Purchase,
                    DocCurrencyId = currencyId,
                    ExchangeRate = 1,
                    CreatedAt = DateTime.UtcNow,
                    CreatedByUserId = 1
                };

                // Saving the header on its own first makes purchase.Id available for the detail
                // rows and for the movement references below.
                context.PurchaseInvoices.Add(purchase);
                await context.SaveChangesAsync();

                var purchaseDetails = new List<PurchaseInvoiceDetail>();
                // Collects quantity and unit cost per line so the accounting step after the commit
                // can total stock value per location without reloading the rows.
                var inventoryLotsForAccounting = new List<(int ProductId, int LocationId, decimal Quantity, decimal UnitCost)>();
                // GR detayı bazında toplanan miktar — aynı gr'den birden çok satır gelebilir → birikimli
                var grConsumed = new Dictionary<int, decimal>();
                // Keyed by goods receipt Id, not detail Id. When a receipt has several detail
                // rows, only the first is kept, so every match on that receipt is checked against
                // that one detail. With no linked receipts the map stays empty and no query runs.
                var grDetailsByGrId = linkedGoodsReceiptIds.Count == 0
                    ? new Dictionary<int, GoodsReceiptDetail>()
                    : await context.GoodsReceiptDetails
                        .Where(d => d.GRId.HasValue && linkedGoodsReceiptIds.Contains(d.GRId!.Value) && !d.IsDeleted)
                        .GroupBy(d => d.GRId!.Value)
                        .Select(g => g.First())
                        .ToDictionaryAsync(d => d.GRId!.Value);

                // 2. Fatura satırları oluştur ve LOT oluştur
                foreach (var match in matchedLines)
                {
                    // Stays 0 unless a linked receipt detail is found, so the second movement
                    // below is skipped for unlinked lines.
                    decimal stockDeltaAfterReceipt = 0m;
                    // Starts at the line's own quantity, so a line without a linked receipt is
                    // never capped.
                    decimal maxInvoiceQuantity = match.Quantity;

                    if (linkedGoodsReceiptIds.Count > 0)
                    {
                        var grDetail = grDetailsByGrId.GetValueOrDefault(match.GrId);
                        if (grDetail != null)
                        {
                            // GRId + kalem bazında daha önce fatura edilen uygun miktar
                            var alreadyInvoiced = await context.PurchaseInvoiceDetails
                                .Where(d => d.DispatchId == grDetail.Id && d.ProductId == match.ProductId && !d.IsDeleted)
                                .SumAsync(d => (decimal?)d.Quantity) ?? 0m;

                            // Adds quantity already taken from the same receipt earlier in this
                            // loop, which the database sum cannot see yet because these details
                            // are not saved.
                            grConsumed.TryGetValue(match.GrId, out var consumedInThisBatch);
                            // Worked example: receipt detail quantity 100, previously invoiced 40,
                            // consumed earlier in this batch 30 gives 30. Over-invoicing clamps
                            // the result to 0 rather than going negative.
                            maxInvoiceQuantity = Math.Max(0m, grDetail.Quantity - alreadyInvoiced - consumedInThisBatch);
                            // Part of the received quantity not covered by inspection or by the
                            // subcontractor amount weighted by its stock-effect factor. Example:
                            // 100 received, 60 inspected, 10 sent with effect 1 gives 30; a result
                            // of 0 or below adds no movement.
                            stockDeltaAfterReceipt = grDetail.Quantity
                                - grDetail.InspectedQuantity
                                - (grDetail.SentToSubcontractorQuantity * grDetail.SentToSubcontractorStockEffect);
                        }
                    }

                    // Bu satır artık faturalanabilir miktar kadar sınırlanır
                    var invoiceQuantity = Math.Min(match.Quantity, maxInvoiceQuantity);

                    // AmountBeforeVat stays 0 on the line; header amounts are set from the
                    // e-invoice totals after the goods receipt step.
                    var detail = new PurchaseInvoiceDetail
                    {
                        PurchaseInvoiceId = purchase.Id,
                        ProductId = match.ProductId,
                        Quantity = invoiceQuantity,
                        Price = match.UnitPrice,
                        AmountBeforeVat = 0,
                        VatRate = match.VatRate,
                        DispatchId = grDetailsByGrId.GetValueOrDefault(match.GrId)?.Id,  // GR detail — Id düzeltmesi: match.GrId zaten detail ID deiğil
                        CreatedAt = DateTime.UtcNow,
                        CreatedByUserId = 1
                    };

                    // Detail rows are held in memory and only added to the context after the loop,
                    // so the alreadyInvoiced query above never sees rows from this batch.
                    purchaseDetails.Add(detail);

                    // Fatura miktarı kadar birikim
                    if (linkedGoodsReceiptIds.Count > 0)
                        grConsumed[match.GrId] = grConsumed.GetValueOrDefault(match.GrId) + invoiceQuantity;

                    // LOT oluştur
                    var invoiceSourceReceiptDetailId = grDetailsByGrId.TryGetValue(match.GrId, out var sourceGrDetail)
                        ? sourceGrDetail.Id
                        : (int?)null;

                    // One lot per invoice line. Its quantities start at 0, and InitialQuantity is
                    // set from the capped quantity once the movement is queued; a missing line
                    // location falls back to location 1.
                    var lot = new InventoryLot
                    {
                        LotCode = $"LOT-{DateTime.UtcNow:yyyyMMddHHmmss}-{match.ProductId}",
                        ProductId = match.ProductId,
                        LocationId = match.LocationId ?? 1,
                        SupplierId = supplierId,
                        ReceiptDate = invoiceDate,
                        ProductionDate = DateTime.UtcNow,
                        Quantity = 0,
                        RemainingQuantity = 0,
                        InitialQuantity = 0,
                        UnitCost = match.UnitPrice,
                        Currency = "TL",
                        Status = "Active",
                        PurchaseInvoiceDetailId = detail.Id,
                        GoodsReceiptDetailId = invoiceSourceReceiptDetailId,
                        CreatedAt = DateTime.UtcNow,
                        CreatedByUserId = 1
                    };

                    // Added to the context but not saved here; the lot row is written by the
                    // SaveChanges after the loop.
                    context.InventoryLots.Add(lot);
                    detail.LotId = lot.Id;

                    // Queues the purchase inbound movement for the capped quantity, referenced to
                    // this invoice, with saveChanges false so it is written with the rest of the
                    // batch inside the transaction.
                    await _inventoryService.ApplyLotMovementAsync(
                        productId: match.ProductId,
                        quantityDelta: invoiceQuantity,
                        lotId: lot.Id,
                        movementType: "Purchase",
                        referenceType: "FATURA",
                        referenceId: purchase.Id,
                        locationId: match.LocationId ?? 1,
                        saveChanges: false,
                        unitCost: match.UnitPrice);

                    // InitialQuantity'yi gerçek faturalanan miktarla güncelle
                    lot.InitialQuantity = invoiceQuantity;

                    // The same location fallback as the lot keeps this accounting row grouped
                    // under the location the stock was booked to.
                    inventoryLotsForAccounting.Add(
                        (match.ProductId, match.LocationId ?? 1, invoiceQuantity, match.UnitPrice));

                    // Runs only for lines whose linked receipt detail has a positive remainder
                    // after inspection and subcontractor quantities, adding that remainder under a
                    // goods receipt reference without changing the lot's remaining quantity.
                    if (linkedGoodsReceiptIds.Count > 0 && stockDeltaAfterReceipt > 0)
                    {
                        await _inventoryService.ApplyLotMovementAsync(
                            productId: match.ProductId,
                            quantityDelta: stockDeltaAfterReceipt,
                            lotId: lot.Id,
                            movementType: "GRReceipt",
                            referenceType: DocumentTypes.GOODS_RECEIPT,
                            referenceId: match.GrId,
                            locationId: match.LocationId ?? 1,
                            saveChanges: false,
                            unitCost: match.UnitPrice,
                            updateLotRemainingQuantity: false);
                    }
                }

                // Adds all detail rows together, and this save writes them with the queued lots
                // and movements.
                context.PurchaseInvoiceDetails.AddRange(purchaseDetails);
                await context.SaveChangesAsync();

                // Runs after the details are saved so that it works on persisted rows; the
                // metadata JSON carries the e-invoice UUID with the source tag.
                await _inventoryService.PostPurchaseInvoiceLotMovementsAsync(
                    purchase.Id,
                    createdByUserId: 1,
                    metadataJson: $"{{\"source\":\"efatura-import\",\"invoiceUuid\":\"{uuid}\"}}");

                // 3. GR QuantityInvoiced + IsInvoiced güncelle
                var grIds = linkedGoodsReceiptIds.Count > 0
                    ? linkedGoodsReceiptIds.Distinct().ToList()
                    : matchedLines.Select(m => m.GrId).Distinct().ToList();
                // When no receipts are linked, ids come from the matched lines instead, but the
                // detail map is then empty, so only the receipt-level flags below are
                // recalculated.
                if (grIds.Count > 0)
                {
                    // Toplam fatura miktarlarını GRId ve ProductId bazında hesapla
                    var grInvoicedQty = new Dictionary<(int GrIdKey, int ProductId), decimal>();
                    // Totals the quantity per receipt and product. Lines whose receipt detail was
                    // not loaded add nothing.
                    foreach (var line in matchedLines)
                    {
                        var grDetail = grDetailsByGrId.GetValueOrDefault(line.GrId);
                        if (grDetail == null) continue;
                        var gk = (line.GrId, line.ProductId);
                        // TryAdd seeds the key with 0 only on first sight, so repeated lines for
                        // the same receipt and product add up.
                        grInvoicedQty.TryAdd(gk, 0);
                        // O kalem için kesilen miktar: fatura miktarı kadar (gerçeğe uygun)
                        grInvoicedQty[gk] += Math.Min(line.Quantity, grDetail.Quantity);
                    }

                    // Loads all live detail rows of the affected receipts, not only the first per
                    // receipt used above, so every product row can be matched by key.
                    var grDetails = await context.GoodsReceiptDetails
                        .Where(d => d.GRId.HasValue && grIds.Contains(d.GRId!.Value) && !d.IsDeleted)
                        .ToListAsync();

                    // GR detayları kendi içinde birikimli: önce önceki faturalar + yeni fatura
                    foreach (var grd in grDetails)
                    {
                        // Match by receipt and product. Detail rows whose product had no invoice
                        // line are left unchanged.
                        var gk = (grd.GRId!.Value, grd.ProductId);
                        if (grInvoicedQty.TryGetValue(gk, out var invoicedNow))
                        {
                            // Adds on top of earlier invoices. Example: 40 previously invoiced
                            // plus 60 now on a 100 quantity gives 100, and the next line marks the
                            // row invoiced.
                            grd.QuantityInvoiced = (grd.QuantityInvoiced ?? 0) + invoicedNow;
                            // A row counts as invoiced only when its cumulative invoiced quantity
                            // reaches the received quantity; over-invoicing still counts as
                            // invoiced.
                            grd.IsInvoiced = (grd.QuantityInvoiced ?? 0) >= grd.Quantity;
                        }
                    }

                    // Receipt headers are loaded so their invoiced flag and status can be derived
                    // from the detail rows already in memory.
                    var grs = await context.GoodsReceipts
                        .Where(g => grIds.Contains(g.Id))
                        .ToListAsync();

                    // Tüm GR detaylarının IsInvoiced = true olup olmadığını ve
                    // sevk edilmiş bir detayda InspectedQuantity < Quantity kontrolü
                    foreach (var gr in grs)
                    {
                        // A receipt is fully invoiced only when none of its live detail rows is
                        // still uninvoiced.
                        var hasUninvoicedDetails = grDetails.Any(d =>
                            d.GRId == gr.Id && !d.IsDeleted && !d.IsInvoiced);
                        // Pending means the row is not fully inspected and still has an uninvoiced
                        // balance; such a receipt keeps its current status.
                        var hasShipmentPendingDetails = grDetails.Any(d =>
                            d.GRId == gr.Id &&
                            !d.IsDeleted &&
                            d.InspectedQuantity < d.Quantity &&
                            d.Quantity - (d.QuantityInvoiced ?? 0) > 0);

                        // This flag is set even when the status change below is skipped.
                        gr.IsInvoiced = !hasUninvoicedDetails;
                        if (hasShipmentPendingDetails)
                        {
                            // Skips the Billed status and the update stamp for receipts with
                            // pending rows.
                            continue;
                        }

                        // Only receipts with no pending row reach the Billed status.
                        gr.Status = GRStatuses.Billed;
                        gr.UpdatedAt = DateTime.UtcNow;
                        gr.UpdatedByUserId = 1;
                    }
                    // Writes receipt detail and header changes before the totals, still inside the
                    // transaction.
                    await context.SaveChangesAsync();
                }

                // 4. Fatura tutarlarını accounting icin sakla
                purchase.AmountBeforeVat = Math.Max(0m, totalAmount - taxAmount);
                // The net amount above is clamped: total 1180 with tax 180 gives 1000, and a tax
                // larger than the total gives 0.
                purchase.VatAmount = taxAmount;
                purchase.TotalAmount = totalAmount;

                // Saves the header totals so the accounting calls after the commit read final
                // amounts.
                await context.SaveChangesAsync();

                // Finance detay kaydi — Parent ID = savunulan Cari
                context.FinanceInvoiceDetails.Add(new FinanceInvoiceDetail
                {
                    ModuleName = FinanceModuleNames.PurchaseInvoice,
                    DocNumber = purchase.InvoiceNumber,
                    DocDate = invoiceDate,
                    BPartnerId = supplierId,  // Parent ID = Cari (Savunulan)
                    CreatedAt = DateTime.UtcNow,
                    CreatedByUserId = 1
                });
                // Finance detail uses the invoice number actually stored, including a generated
                // one when the e-invoice had none.
                await context.SaveChangesAsync();

                // Commit precedes posting, so posting warnings after this point are only logged
                // and the returned result still reports success.
                await transaction.CommitAsync();

                // AccountingService üzerinden posting (DB transaction dışında)
                var cari = await context.BusinessPartners.FirstOrDefaultAsync(x => x.Id == supplierId);
                // Decided from the currency Id and passed to every posting call below.
                var isForeignCurrency = IsForeignCurrency(currencyId);
                // One result object collects journal numbers and warnings from all posting calls
                // for logging at the end.
                var postingResult = new AccountingPostingResult();

                // Stok faturası: GR zaten hareketi atmış — sadece borç/alacak kaydı
                var generalWarehouseLocationId = IsGeneralWarehouseCari(cari) ? (int?)18 : null;
                // Computed once from the saved details and the goods receipt map, then looked up
                // per location in the loop.
                var inventoryShortfallByLocation = CalculateInventoryShortfallByLocation(
                    purchaseDetails,
                    grIds,
                    grDetailsByGrId);

                // One inventory posting per stock location. Example: two lines at one location, 30
                // at 12.5 and 10 at 5, post 425.
                foreach (var inventorySet in inventoryLotsForAccounting.GroupBy(x => x.LocationId))
                {
                    // Materialising the group lets it be summed without re-enumerating the
                    // grouping.
                    var inventorySetList = inventorySet.ToList();
                    // Value is capped quantity times unit cost, so lines capped to 0 add nothing.
                    var inventoryTotal = inventorySetList.Sum(x => x.Quantity * x.UnitCost);
                    // Locations whose value is zero or less, such as all lines capped to 0, get no
                    // posting.
                    if (inventoryTotal <= 0m)
                        continue;

                    // For a supplier the check accepts, every group posts to location 18;
                    // otherwise each group keeps its own location.
                    var effectiveLocationId = generalWarehouseLocationId ?? inventorySet.Key;

                    // The override path passes no shortfall amount; the per-location path passes
                    // that location's shortfall, defaulting to 0.
                    if (generalWarehouseLocationId.HasValue)
                        await CreateInventoryWithShortagePostingAsync(
                            effectiveLocationId,
                            purchase.Id,
                            inventoryTotal,
                            cariAccountCode,
                            isForeignCurrency,
                            purchase.CreatedByUserId,
                            postingResult);
                    else
                        await CreateInventoryWithShortagePostingAsync(
                            effectiveLocationId,
                            purchase.Id,
                            inventoryTotal,
                            cariAccountCode,
                            isForeignCurrency,
                            purchase.CreatedByUserId,
                            postingResult,
                            inventoryShortfallByLocation.GetValueOrDefault(inventorySet.Key, 0m));
                }

                // The supplier accrual posts once per invoice, after all inventory postings, using
                // the supplier account code given by the caller.
                await _accountingService.CreatePurchaseInvoiceAccrualAsync(
                    invoiceId: purchase.Id,
                    cariAccountCode: cariAccountCode,
                    isForeignCurrency: isForeignCurrency,
                    createdByUserId: purchase.CreatedByUserId,
                    result: postingResult);

                // Distinct prevents the same journal number being logged twice when several calls
                // report it.
                foreach (var journalNumber in postingResult.JournalNumbers.Distinct())
                    _logger.LogInformation("✅ Açılış kaydı oluşturuldu: {JournalNo}", journalNumber);

                // Warnings are logged with the invoice Id but do not change the returned result.
                foreach (var warning in postingResult.Warnings.Distinct())
                {
                    _logger.LogWarning(
                        "Alis faturasi accounting posting uyarisi. PurchaseInvoiceId: {PurchaseInvoiceId}, Uyari: {Warning}",
                        purchase.Id,
                        warning);
                }

                // Returns the Id of the committed invoice.
                return Result<int>.Ok(purchase.Id);
            }
            catch
            {
                // Rolls back everything written through this transaction before rethrowing to the
                // outer handler.
                await transaction.RollbackAsync();
                // Rethrowing keeps the original exception for the duplicate check in the outer
                // catch.
                throw;
            }
        }
        catch (Exception ex)
        {
            // A duplicate-lot failure gets its own message naming the e-invoice UUID; any other
            // error reports the exception message.
            if (IsDuplicatePurchaseInvoiceLotError(ex))
                return Result<int>.Fail(
                    $"Bu faturanın lotları zaten oluşturulmuş. Yinelenen işlem engellendi. UUID: {uuid}");

            return Result<int>.Fail($"Alış faturası oluşturulurken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Detects a duplicate-lot failure from message text only, joining the exception's message with
    /// its inner message.
    /// </summary>
    private static bool IsDuplicatePurchaseInvoiceLotError(Exception ex)
    {
        // The database error text usually sits in the inner exception, so both messages are
        // searched; a missing inner exception leaves only a trailing space.
        var message = $"{ex.Message} {ex.InnerException?.Message}";
        // True on the index name, on the duplicate-key text for the lot table, or when the column
        // name and the word duplicate both appear, because && binds tighter than ||.
        return message.Contains("IX_InventoryLot_PurchaseInvoiceDetailId", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Cannot insert duplicate key row in object 'dbo.InventoryLot'", StringComparison.OrdinalIgnoreCase)
            || message.Contains("PurchaseInvoiceDetailId", StringComparison.OrdinalIgnoreCase) &&
               message.Contains("duplicate", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a sales invoice from matched e-invoice lines and returns its new Id. Every line must
    /// point to an existing lot, otherwise the whole import is rolled back and a failed result is
    /// returned.
    /// </summary>
    private async Task<Result<int>> CreateSalesInvoiceFromEInvoiceAsync(
        int customerId,
        List<ProductMatchResult> matchedLines,
        List<int> linkedReturnReceiptIds,
        IEnumerable<string> despatchNumbers,
        IEnumerable<string> originalInvoiceNumbers,
        decimal totalAmount,
        decimal taxAmount,
        string? invoiceNumber,
        DateTime invoiceDate,
        int currencyId,
        string uuid)
    {
        // As in the purchase path, any exception ends as a failed result, here always with the
        // generic message.
        try
        {
            // The transaction opens before the normalisation and date lookups below, though those
            // queries only read.
            using var context = await _contextFactory.CreateDbContextAsync();
            using var transaction = await context.Database.BeginTransactionAsync();
            // Drops non-positive ids and duplicates so each return receipt is looked up and
            // processed once.
            var normalizedLinkedReturnReceiptIds = linkedReturnReceiptIds
                .Where(x => x > 0)
                .Distinct()
                .ToList();
            // Blank numbers are removed and the rest trimmed and deduplicated ignoring case.
            var normalizedDespatchNumbers = despatchNumbers
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var normalizedOriginalInvoiceNumbers = originalInvoiceNumbers
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Stays null when no return receipts are linked, and the e-invoice date is used
            // instead.
            DateTime? returnReceiptDate = null;
            if (normalizedLinkedReturnReceiptIds.Count > 0)
            {
                // Each receipt gives its first non-null date, in order actual, posting, document,
                // then creation date.
                var receiptDates = await context.GoodsReceipts
                    .Where(x => normalizedLinkedReturnReceiptIds.Contains(x.Id))
                    .Select(x => (DateTime?)(x.ActualDate ?? x.PostingDate ?? x.DocumentDate ?? x.CreatedAt))
                    .ToListAsync();

                // The earliest date across all linked receipts is kept.
                returnReceiptDate = receiptDates
                    .Where(x => x.HasValue)
                    .Min();

                if (returnReceiptDate.HasValue)
                {
                    var normalized = returnReceiptDate.Value;
                    // For a UUID with this prefix, checked ignoring case, the chosen date moves
                    // back 8 days, for example from the 20th to the 12th.
                    if (uuid.StartsWith("ddd-iade-", StringComparison.OrdinalIgnoreCase))
                        normalized = normalized.AddDays(-8);
                    returnReceiptDate = normalized;
                }
            }

            // Work from here on runs inside the transaction and is rolled back on any failure.
            try
            {
                // 1. Sales Invoice olustur
                var sales = new SalesInvoice
                {
                    BPartnerId = customerId,
                    InvoiceNumber = invoiceNumber ?? GenerateInvoiceNumber(),
                    InvoiceDate = returnReceiptDate ?? invoiceDate.Date,
                    InvoiceType = "Customer",
                    DocCurrencyId = currencyId,
                    ExchangeRate = 1,
                    CreatedAt = DateTime.UtcNow,
                    CreatedByUserId = 1
                };

                context.SalesInvoices.Add(sales);
                // Saving the header first gives sales.Id for the detail rows and the movement
                // references.
                await context.SaveChangesAsync();

                var salesDetails = new List<SalesInvoiceDetail>();
                // Holds the tracked lot itself, so quantity changes after the loop apply to the
                // entity this context saves.
                var inventoryConsumptionRecords = new List<(InventoryLot Lot, decimal Quantity, int ProductId, int LocationId)>();
                var lotConsumptionRecords = new List<(InventoryLot Lot, decimal Quantity)>();

                // 2. Sales Invoice satirlari olustur
                foreach (var line in matchedLines)
                {
                    // The lot Id from the match; a line without one ends with the exception at the
                    // bottom of the loop.
                    var sid = line.LotId;
                    // Asks how much of this product shipped to the customer can still be returned,
                    // passing the return receipt date when one was found; a null result leaves the
                    // line uncapped.
                    var shipmentRemaining = await _inventoryService.GetReturnableShipmentQuantityAsync(
                        line.ProductId,
                        customerId,
                        null,
                        null,
                        returnReceiptDate);

                    var lineQuantity = line.Quantity;

                    // Only lines asking for more than the returnable amount are adjusted.
                    if (shipmentRemaining.HasValue && lineQuantity > shipmentRemaining.Value)
                    {
                        // Bu lot için hareket bulunamadi (tampon, FIFO). Tüm sevkiyat lotlari icin exempt hareket hesapla.
                        var exempted = await CalculateExemptedFromAllLotsAsync(context, line.ProductId, returnReceiptDate);

                        if (exempted.HasValue && exempted.Value.Exempted > 0 && shipmentRemaining.Value >= exempted.Value.Remaining)
                        {
                            _logger.LogWarning(
                                "Ssh sevkiyat lot'u icin hareket bulunamadi. ProductId={ProductId}, CustomerId={CustomerId}, LotId={LotId}. Tüm sevkiyat lotu exempted'ı dikkate alinarak hesaplanıyor.",
                                line.ProductId, customerId, sid);

                            shipmentRemaining = shipmentRemaining.Value + exempted.Value.Exempted;
                            lineQuantity = Math.Min(lineQuantity, shipmentRemaining.Value);
                        }
                        else
                        {
                            _logger.LogWarning(
                                "Satis faturasi ersatzi iade-sevk miktarini asiyor. ProductId={ProductId}, CustomerId={CustomerId}, ReturnQuantity={ReturnQuantity}, ShipmentRemaining={ShipmentRemaining}",
                                line.ProductId,
                                customerId,
                                line.Quantity,
                                shipmentRemaining.Value);

                            // Without a usable exemption the line is cut to the returnable amount
                            // and a warning records both values.
                            lineQuantity = Math.Min(lineQuantity, shipmentRemaining.Value);
                        }
                    }

                    // AmountBeforeVat stays 0 on the line; header totals come from the e-invoice
                    // after the lot movements.
                    var detail = new SalesInvoiceDetail
                    {
                        SalesInvoiceId = sales.Id,
                        ProductId = line.ProductId,
                        Quantity = lineQuantity,
                        Price = line.UnitPrice,
                        AmountBeforeVat = 0,
                        VatRate = line.VatRate,
                        DespatchId = line.GrId != 0 ? line.GrId : null,
                        CreatedAt = DateTime.UtcNow,
                        CreatedByUserId = 1
                    };

                    salesDetails.Add(detail);

                    if (sid.HasValue)
                    {
                        // Deleted lots are treated the same as missing ones.
                        var lot = await context.InventoryLots.FirstOrDefaultAsync(x => x.Id == sid.Value && !x.IsDeleted);

                        if (lot != null)
                        {
                            // SalesInvoiceItemId için geçici PK yok — SaveChanges sonrasında gerçek detail.Id ile güncellenecek
                            detail.SourceInventoryLotId = lot.Id;
                            // The capped line quantity is used, and the location comes from the
                            // lot itself, not from the match.
                            inventoryConsumptionRecords.Add((lot, lineQuantity, line.ProductId, lot.LocationId));
                            lotConsumptionRecords.Add((lot, lineQuantity));
                            // continue skips the throw below; it is reached only for a line with a
                            // live lot.
                            continue;
                        }

                        _logger.LogWarning(
                            "Sales import consumption skipped because lot is missing. ProductId={ProductId}, CustomerId={CustomerId}, LotId={LotId}",
                            line.ProductId,
                            customerId,
                            sid.Value);
                    }

                    // Reached when the line has no lot Id or its lot is missing or deleted; the
                    // catch rolls back the header already saved.
                    throw new InvalidOperationException(
                        $"Satış faturası import'unda stok lotu bulunamadı. " +
                        $"ProductId={line.ProductId}, CustomerId={customerId}.");
                }

                context.SalesInvoiceDetails.AddRange(salesDetails);
                // Detail rows are saved before lot movements are posted so the posting works on
                // persisted rows.
                await context.SaveChangesAsync();

                // The e-invoice UUID is recorded in the metadata JSON, the same way as in the
                // purchase path.
                await _inventoryService.PostSalesInvoiceLotMovementsAsync(
                    sales.Id,
                    createdByUserId: 1,
                    metadataJson: $"{{\"source\":\"efatura-import\",\"invoiceUuid\":\"{uuid}\"}}");

                // 4. Lot tuketimlari (SaveChanges sonrasinda — gerçek SalesInvoiceDetail.Id ile)
                foreach (var (lot, qty) in lotConsumptionRecords)
                    lot.RemainingQuantity = Math.Max(0, lot.RemainingQuantity - qty);

                // Remaining quantity was already reduced directly in the loop above, floored at 0,
                // so these movements pass updateLotRemainingQuantity false.
                foreach (var entry in inventoryConsumptionRecords)
                {
                    await _inventoryService.ApplyLotMovementAsync(
                        productId: entry.ProductId,
                        quantityDelta: entry.Quantity,
                        lotId: entry.Lot.Id,
                        movementType: "SalesInvoice",
                        referenceType: "SATIŞ_SEVKI",
                        referenceId: sales.Id,
                        locationId: entry.LocationId,
                        saveChanges: false,
                        updateLotRemainingQuantity: false);
                }

                // All return inbound movements are booked to location 18.
                var returnInboundLocationId = 18;
                // Each normalised return receipt adds its own inbound movements, referenced to
                // that goods receipt.
                foreach (var returnReceiptId in normalizedLinkedReturnReceiptIds)
                {
                    var returnInboundRecords = await BuildReturnInboundConsumptionRecordsAsync(
                        returnReceiptId,
                        returnInboundLocationId);

                    foreach (var entry in returnInboundRecords)
                    {
                        // Queued with saveChanges false, so they are written by the SaveChanges
                        // below inside the transaction.
                        await _inventoryService.ApplyLotMovementAsync(
                            productId: entry.ProductId,
                            quantityDelta: entry.Quantity,
                            lotId: entry.Lot.Id,
                            movementType: "SalesInvoice-ReturnInbound",
                            referenceType: DocumentTypes.GOODS_RECEIPT,
                            referenceId: returnReceiptId,
                            locationId: entry.LocationId,
                            saveChanges: false,
                            updateLotRemainingQuantity: false);
                    }
                }

                // Writes the lot quantity changes and queued movements before the totals are set.
                await context.SaveChangesAsync();

                // Tutarlari sakla
                sales.AmountBeforeVat = Math.Max(0m, totalAmount - taxAmount);
                sales.VatAmount = taxAmount;
                // Totals follow the same clamping as the purchase path: a tax larger than the
                // total gives a net of 0.
                sales.TotalAmount = totalAmount;

                await context.SaveChangesAsync();
                // Commit precedes posting; results from the calls below are only logged and never
                // turn the import into a failure.
                await transaction.CommitAsync();

                // AccountingService üzerinden posting (DB transaction dışında)
                var isForeignCurrency = IsForeignCurrency(currencyId);
                var postingResult = new AccountingPostingResult();

                // The invoice record posting returns its own success flag; a failure is logged as
                // a warning.
                var invoiceRecordResult = await _accountingService.CreateSalesInvoiceRecordAsync(
                    invoiceId: sales.Id,
                    customerId: customerId,
                    isForeignCurrency: isForeignCurrency,
                    createdByUserId: sales.CreatedByUserId,
                    result: postingResult);

                if (invoiceRecordResult.Success)
                    _logger.LogInformation("✅ Açılış kaydı: {Journal}", invoiceRecordResult.JournalNumber);
                else
                    _logger.LogWarning("⚠️ Açılış kaydı hatası: {Message}", invoiceRecordResult.Message);

                // The goods receipt contra entry is posted for the same invoice after the invoice
                // record, into the shared posting result.
                var grContraResult = await _accountingService.CreateGoodsReceiptContraForInvoiceAsync(
                    salesInvoiceId: sales.Id,
                    createdByUserId: sales.CreatedByUserId,
                    result: postingResult);

                if (grContraResult.Success)
                    _logger.LogInformation("✅ GR ters kayit: {Journal}", grContraResult.JournalNumber);
                else
                    _logger.LogWarning("⚠️ GR ters kayit hatasi: {Message}", grContraResult.Message);

                // Collected journal numbers and warnings are logged once each, after both posting
                // calls.
                foreach (var journalNumber in postingResult.JournalNumbers.Distinct())
                    _logger.LogInformation("✅ Sales accounting journal olusturuldu: {JournalNo}", journalNumber);

                foreach (var warning in postingResult.Warnings.Distinct())
                {
                    _logger.LogWarning(
                        "Satis faturasi accounting posting uyarisi. SalesInvoiceId: {SalesInvoiceId}, Uyari: {Warning}",
                        sales.Id,
                        warning);
                }

                // Returns the Id of the committed sales invoice.
                return Result<int>.Ok(sales.Id);
            }
            catch
            {
                // Rolls back the header, details, lot changes and movements before rethrowing.
                await transaction.RollbackAsync();
                throw;
            }
        }
        catch (Exception ex)
        {
            // Every failure, including a missing lot, becomes a failed result with the exception
            // message.
            return Result<int>.Fail($"Satış faturası oluşturulurken hata: {ex.Message}");
        }
    }
}
