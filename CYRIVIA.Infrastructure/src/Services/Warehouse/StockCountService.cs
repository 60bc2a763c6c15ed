/*
 * Manages a warehouse stock count through its whole lifecycle. It creates a count with a daily
 * sequence number and activates it; a Full count also gets a stock snapshot and pre-filled lines.
 * It then records quantity entries, completes, reopens or cancels the count, applies variances to
 * InventoryLot quantities with InventoryTransaction records, and can reverse an applied count.
 * Each call works on a DbContext it creates and disposes, and reports the outcome as a Result,
 * logging caught exceptions. The count's Status and each line's IsAdjusted flag decide which
 * operations are allowed: entries need Draft, InProgress or NeedsRecount, and cancel or reopen are
 * refused once any line is adjusted.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MDM = CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Infrastructure.Services.Warehouse
{
    /// <summary>
    /// Stok sayım (inventory count) yönetimi servisi.
    /// Sayım başlat → sayım gir → farkları stoğa uygula akışı.
    /// </summary>
    public class StockCountService : IStockCountService
    {
        /// <summary>
        /// A factory rather than a shared context: each method creates and disposes its own
        /// context, so no tracked entities carry over between calls.
        /// </summary>
        private readonly IDbContextFactory<Infrastructure.Data.CyriviaDbContext> _contextFactory;
        private readonly ILogger<StockCountService> _logger;
        /// <summary>
        /// Optional; when it is null, ReversePostedCountAsync skips the voucher reversal and only
        /// restores stock.
        /// </summary>
        private readonly IAccountingPostingService? _accountingPostingService;

        /// <summary>
        /// The posting service parameter defaults to null, so the service can be built without
        /// accounting posting.
        /// </summary>
        public StockCountService(
            IDbContextFactory<Infrastructure.Data.CyriviaDbContext> contextFactory,
            ILogger<StockCountService> logger,
            IAccountingPostingService? accountingPostingService = null)
        {
            _contextFactory = contextFactory;
            _logger = logger;
            _accountingPostingService = accountingPostingService;
        }

        /// <summary>
        /// Sayımın farklarını stoğa uygular: eşitlenmemiş her sayım satırı için
        /// StockCountAdjustment işlem kaydı yazılır ve |Variance| &gt; 0 ise InventoryLot.Quantity
        /// düzeltilir. Satırlar IsAdjusted ile işaretlenir.
        /// Sayım satırındaki lot numarası yoksa ve o üründe tek lot varsa o lot düzeltilir;
        /// birden çok lot varsa ilk lot üzerinden düzeltme yapılır.
        /// </summary>
        public async Task<Result<StockCountSyncResult>> ApplyStockCountAdjustmentAsync(
            int stockCountId, int? adjustedByUserId = null, bool toleranceApproved = false,
            CancellationToken cancellationToken = default)
        {
            // Any exception, including a failed save or commit, is caught below and turned into a
            // Failure carrying the exception text; the uncommitted transaction is rolled back when
            // it is disposed.
            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
                // Lot quantities, new lots, transaction records and line flags must be saved
                // together; the early Failure returns leave without committing, so nothing partial
                // is stored.
                await using var tx = await context.Database.BeginTransactionAsync(cancellationToken);

                // Details are loaded with the count so the line edits below are tracked and
                // written by the single SaveChangesAsync at the end.
                var stockCount = await context.StockCounts
                    .Include(sc => sc.Details)
                    .FirstOrDefaultAsync(sc => sc.Id == stockCountId, cancellationToken);
                if (stockCount == null)
                    return Result<StockCountSyncResult>.Failure("Sayım bulunamadı.");
                // Only Cancelled is refused here; a Reversed, Adjusted or Posted count still
                // proceeds and applies whatever lines are not yet adjusted.
                if (stockCount.Status == StockCountStatus.Cancelled)
                    return Result<StockCountSyncResult>.Failure("İptal edilmiş sayım eşitlenemez.");

                // Only lines not yet applied are processed, in line-number order, so a repeated
                // call after a successful run applies nothing.
                var pending = stockCount.Details.Where(d => !d.IsAdjusted).OrderBy(d => d.LineNumber).ToList();
                // A count whose lines are all applied returns Success with AlreadySynced set
                // rather than an error, so retries are harmless.
                if (pending.Count == 0)
                    return Result<StockCountSyncResult>.Success(new StockCountSyncResult { AlreadySynced = true });

                // Tolerans kapısı: eşiği aşan satır varsa eşitleme engellenir.
                var toleranceSet = stockCount.TolerancePercent.HasValue
                    || stockCount.ToleranceQuantity.HasValue
                    || stockCount.ToleranceAmount.HasValue;
                // With no tolerance field set, or with supervisor approval passed in, the whole
                // gate is skipped.
                if (toleranceSet && !toleranceApproved)
                {
                    // ExceedsTolerance reads each line's stored Variance (written by the last
                    // entry) and stored VarianceCost, before they are recomputed further down.
                    var breaches = pending.Where(d => ExceedsTolerance(stockCount, d)).ToList();
                    if (breaches.Count > 0)
                    {
                        // Aşım satırları reddedilip yeniden sayıma işaretlenir; sayım da
                        // yeniden sayıma düşer.
                        foreach (var b in breaches)
                        {
                            b.IsRecountRequired = true;
                            b.LineStatus = StockCountLineStatus.Rejected;
                        }
                        stockCount.Status = StockCountStatus.NeedsRecount;
                        // The rejection marks and the NeedsRecount status are committed even
                        // though the method returns Failure, so the caller sees the lines flagged
                        // for recount.
                        await context.SaveChangesAsync(cancellationToken);
                        await tx.CommitAsync(cancellationToken);
                        return Result<StockCountSyncResult>.Failure(
                            $"{breaches.Count} satır tolerans eşiğini aşıyor — yeniden sayım yapın veya " +
                            "süpervizör (WH.COUNTS.APPROVE) onayıyla eşitleyin.");
                    }
                }
                // Tolerans süpervizör tarafından onaylandı: yeniden sayım bekleyen satırların
                // aşımı kabul edildi → mevcut sayılandan eşitlenir
                if (toleranceApproved)
                    foreach (var ln in pending.Where(x => x.IsRecountRequired))
                    {
                        // Approval clears the recount flag on pending lines and marks them
                        // Recounted; the later Approved assignment skips Recounted lines, so this
                        // mark survives.
                        ln.IsRecountRequired = false;
                        ln.LineStatus = StockCountLineStatus.Recounted;
                    }

                var result = new StockCountSyncResult();
                var warehouseId = stockCount.WarehouseId;
                // SnapshotTakenAt varsa sistem miktarları anlık görüntüdeki değerdir; yoksa canlı lot miktarından hesaplanır.
                var useSnapshot = stockCount.SnapshotTakenAt != null;

                // Aynı (ÜrünId, Parti) grubunda birden çok satır varsa aynı fiziksel parti birden
                // çok kez sayılmıştır; tutulan satır dışındaki eşitlenmemiş satırların sistem
                // miktarı sıfırlanır, böylece çift sayım gerçek fark gibi görünmez.
                var dupDropLines = new HashSet<StockCountDetail>();
                var dupLotGroups = stockCount.Details
                    .GroupBy(d => (d.ProductId, LotKey: d.LotNumber ?? string.Empty))
                    .Where(g => g.Count() > 1);
                foreach (var grp in dupLotGroups)
                {
                    // Tutma stratejisi: en küçük kalıcı Id'li satır (Id==0, henüz kaydedilmemiş
                    // satırlar en sona), eşitlikte satır numarası.
                    var keeper = grp
                        .OrderBy(d => d.Id == 0 ? int.MaxValue : d.Id)
                        .ThenBy(d => d.LineNumber)
                        .First();
                    dupDropLines.UnionWith(grp.Where(d => d != keeper && !d.IsAdjusted));
                    foreach (var drop in grp.Where(d => d != keeper
                                                        && !d.IsAdjusted
                                                        && d.SystemQuantity != 0m))
                    {
                        drop.SystemQuantity = 0m;
                        drop.Variance = drop.CountedQuantity;
                    }
                }

                // Raf-kapsamlı sayım (WarehouseLocationId dolu): yalnız lokasyon yerleşimi
                // uygulanır, miktar deltası ve işlem kaydı atlanır.
                var locationOnlySync = stockCount.WarehouseLocationId.HasValue;
                // In this mode lines are still marked adjusted and counted in the result, but
                // VarianceCost is 0 and no quantity or transaction is written.
                if (locationOnlySync)
                    _logger.LogInformation(
                        "Raf-kapsamlı sayım eşitlemesi (SC={CountNumber}): yalnız lokasyon yerleşimi uygulanır, miktar deltası atlanır.",
                        stockCount.CountNumber);

                foreach (var detail in pending)
                {
                    var productId = detail.ProductId;
                    var lotNumber = detail.LotNumber;
                    // Candidate lots are the active lots of this product in the count's warehouse;
                    // a line with a lot number narrows them to that lot, otherwise every lot of
                    // the product matches.
                    var lotQuery = context.InventoryLots
                        .Where(il => il.ProductId == productId && il.WarehouseId == warehouseId && il.IsActive);
                    if (!string.IsNullOrWhiteSpace(lotNumber))
                        lotQuery = lotQuery.Where(il => il.LotNumber == lotNumber);
                    // Ordering by Id makes the first lot, which receives any quantity change
                    // below, the lowest-Id one. Example: lots Id 3 (10) and Id 9 (5), no lot
                    // number, counted 12: system 15, variance −3, and lot 3 drops to 7.
                    var matchingLots = await lotQuery.OrderBy(il => il.Id).ToListAsync(cancellationToken);

                    // With a snapshot, SystemQuantity stays as the value taken at activation, and
                    // the variance is measured against it. Without one, SystemQuantity is
                    // recomputed here from the live lots (except duplicate lines zeroed above), so
                    // movements made during the count are already included.
                    if (!useSnapshot && !dupDropLines.Contains(detail))
                        detail.SystemQuantity = matchingLots.Sum(il => il.Quantity);
                    // Variance is recomputed here from the current counted and system quantities,
                    // overwriting the value stored when the count was entered.
                    detail.Variance = detail.CountedQuantity - detail.SystemQuantity;
                    var variance = detail.Variance;

                    // Cost comes from the first matching lot with a positive UnitCost; otherwise
                    // ResolveUnitCostAsync falls back through invoices, standard cost and other
                    // lots. It may still yield null, which makes VarianceCost and TotalCost null.
                    var unitCost = matchingLots.FirstOrDefault(l => l.UnitCost > 0m)?.UnitCost;
                    if (!(unitCost > 0m))
                        unitCost = await ResolveUnitCostAsync(context, productId, warehouseId, cancellationToken);
                    detail.UnitCost = unitCost;
                    // Location-only counts report zero cost because no quantity changes.
                    detail.VarianceCost = locationOnlySync ? 0m : variance * unitCost;

                    if (!locationOnlySync)
                    {
                        // The transaction quantity is the signed variance, positive for found
                        // stock and negative for missing stock. TransactedBy falls back to 0 when
                        // no user is given, and a line without a lot number is booked under SC-
                        // followed by the count number.
                        context.InventoryTransactions.Add(new InventoryTransaction
                        {
                            TransactionDate = DateTime.Now,
                            TransactionType = InventoryTransactionType.StockCountAdjustment,
                            WarehouseId = warehouseId,
                            ProductId = productId,
                            LotNumber = lotNumber ?? "SC-" + stockCount.CountNumber,
                            UnitId = detail.UnitId,
                            Quantity = variance,
                            ReferenceType = "StockCount",
                            ReferenceId = stockCount.Id,
                            TransactedBy = adjustedByUserId ?? 0,
                            UnitCost = unitCost,
                            TotalCost = variance * unitCost
                        });
                    }

                    // Lokasyon damgası: lot tek başına belirlenebiliyorsa sayılan rafa yerleştirilir;
                    // sayımdan sonra taşınmış lot yerinde bırakılır.
                    if (detail.WarehouseLocationId.HasValue
                        && (matchingLots.Count == 1 || !string.IsNullOrWhiteSpace(lotNumber)))
                    {
                        // With an explicit lot number but several matching lots, the lowest-Id lot
                        // is the one placed on the counted location.
                        var locTarget = matchingLots.FirstOrDefault();
                        if (locTarget != null)
                        {
                            var movedAfterCount = false;
                            // Without a counted date there is nothing to compare against, so the
                            // stamp is applied.
                            if (detail.CountedDate.HasValue)
                            {
                                try
                                {
                                    // Max over the nullable CreatedAt yields null when the lot has
                                    // no movements, so a lot that was never moved is stamped.
                                    var lastMove = await context.LocationMovements
                                        .Where(m => m.InventoryLotId == locTarget.Id)
                                        .MaxAsync(m => (DateTime?)m.CreatedAt, cancellationToken);
                                    movedAfterCount = lastMove.HasValue && lastMove > detail.CountedDate;
                                }
                                catch
                                {
                                    // Hareket geçmişi okunamazsa damga uygulanır.
                                }
                            }
                            if (movedAfterCount)
                                _logger.LogInformation(
                                    "Sayım lokasyon damgası atlandı: Lot {LotId} sayım sonrası taşınmış (LocationMovements daha güncel).",
                                    locTarget.Id);
                            else
                                locTarget.LocationId = detail.WarehouseLocationId;
                        }
                    }

                    // Zero-variance lines still reach the stamping step above and the flagging
                    // below; only non-zero variances outside location-only counts touch
                    // quantities.
                    if (variance != 0m && !locationOnlySync)
                    {
                        var targetLot = matchingLots.FirstOrDefault();
                        if (targetLot != null)
                        {
                            // Both on-hand and available quantity move by the signed variance, so
                            // a shortage reduces both and a surplus increases both.
                            targetLot.Quantity += variance;
                            targetLot.AvailableQuantity += variance;
                            // A counted expiry date overwrites the lot's, and a cost is filled in
                            // only when the lot has no positive cost.
                            if (detail.ExpiryDate.HasValue)
                                targetLot.ExpiryDate = detail.ExpiryDate;
                            if (!(targetLot.UnitCost > 0m) && unitCost > 0m)
                                targetLot.UnitCost = unitCost;
                        }
                        else if (detail.CountedQuantity > 0m)
                        {
                            // With no matching lot and a positive count, a new lot with Approved
                            // quality status is created at the line's location, if any, holding
                            // the counted quantity and named by the line's lot number or the SC-
                            // fallback; it gets its Id only at the final save.
                            context.InventoryLots.Add(new InventoryLot
                            {
                                WarehouseId = warehouseId,
                                LocationId = detail.WarehouseLocationId,
                                ProductId = productId,
                                UnitId = detail.UnitId,
                                LotNumber = lotNumber ?? "SC-" + stockCount.CountNumber,
                                Quantity = detail.CountedQuantity,
                                AvailableQuantity = detail.CountedQuantity,
                                QualityStatus = QualityStatus.Approved,
                                ExpiryDate = detail.ExpiryDate,
                                ReceivedDate = DateTime.Now,
                                SourceType = "StockCount",
                                SourceReferenceId = stockCount.Id,
                                UnitCost = unitCost
                            });
                        }
                    }

                    // Marking the line adjusted keeps it out of later runs and blocks further
                    // entries on it, as well as cancel and reopen of the count.
                    detail.IsAdjusted = true;
                    if (detail.LineStatus != StockCountLineStatus.Recounted)
                        detail.LineStatus = StockCountLineStatus.Approved;

                    // AdjustedLines counts every processed line, including zero-variance ones;
                    // TotalNegative accumulates negative values, so it is itself negative.
                    result.AdjustedLines++;
                    if (variance > 0m)
                    {
                        result.PositiveLines++;
                        result.TotalPositive += variance;
                    }
                    else if (variance < 0m)
                    {
                        result.NegativeLines++;
                        result.TotalNegative += variance;
                    }
                }

                // Any other status, such as Reversed or Posted, is left unchanged.
                if (stockCount.Status is StockCountStatus.Draft or StockCountStatus.InProgress
                    or StockCountStatus.Completed or StockCountStatus.NeedsRecount)
                    stockCount.Status = StockCountStatus.Adjusted;
                // Existing completion and approval dates are kept, and only missing ones are
                // filled; ApprovedBy is set only when a user is given and none is recorded yet.
                stockCount.CompletedDate ??= DateTime.Now;
                stockCount.ApprovedDate ??= DateTime.Now;
                if (adjustedByUserId.HasValue && !stockCount.ApprovedBy.HasValue)
                    stockCount.ApprovedBy = adjustedByUserId;

                // A generated label replaces the name when the warehouse row is not found, so the
                // message always has one.
                var warehouseName = await context.Set<Domain.Entities.MDM.Warehouse>().AsNoTracking()
                    .Where(w => w.Id == stockCount.WarehouseId).Select(w => w.WarehouseName)
                    .FirstOrDefaultAsync(cancellationToken) ?? $"Depo #{stockCount.WarehouseId}";
                // The message for location-only counts omits the positive and negative line
                // counts.
                context.Denetle("Depo", "Approve", "StockCount", stockCount.Id,
                    $"Sayım stoğa uygulandı (eşitleme): {stockCount.CountNumber} ({warehouseName}) — {result.AdjustedLines} satır"
                    + (locationOnlySync ? " [yalnız raf yerleşimi]" : $" (+{result.PositiveLines}/−{result.NegativeLines})"),
                    stockCount.CountNumber);

                // This single save writes every tracked change from the loop together with the
                // status update, before the commit.
                await context.SaveChangesAsync(cancellationToken);
                await tx.CommitAsync(cancellationToken);

                _logger.LogInformation("Sayım eşitlendi: {CountNumber} — {Adjusted} satır (+{Pos}/−{Neg})",
                    stockCount.CountNumber, result.AdjustedLines, result.PositiveLines, result.NegativeLines);
                return Result<StockCountSyncResult>.Success(result);
            }
            catch (Exception ex)
            {
                // The log keeps the full exception, while the returned message carries only its
                // text.
                _logger.LogError(ex, "Sayım eşitleme hatası (StockCountId={Id})", stockCountId);
                return Result<StockCountSyncResult>.Failure("Eşitleme sırasında hata: " + ex.Message);
            }
        }

        /// <summary>
        /// Sayımı aktive eder: Taslak ise İşlemde'ye alır, ilk aktivasyonda stok anlık görüntüsü
        /// alınır ve Tam Sayım'da depodaki lotlar için eksik satırlar ön-doldurulur.
        /// Ön-doldurulan satır sayısını döner.
        /// </summary>
        public async Task<Result<int>> ActivateCountAsync(int stockCountId, CancellationToken cancellationToken = default)
        {
            // As in the other methods, failures come back as a Failure result, and the transaction
            // is rolled back on disposal.
            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
                await using var tx = await context.Database.BeginTransactionAsync(cancellationToken);

                // Existing details are needed to avoid duplicating lines entered before activation
                // and to continue their numbering.
                var stockCount = await context.StockCounts
                    .Include(sc => sc.Details)
                    .FirstOrDefaultAsync(sc => sc.Id == stockCountId, cancellationToken);
                if (stockCount == null)
                    return Result<int>.Failure("Sayım bulunamadı.");
                // Completed, NeedsRecount, Adjusted and Reversed counts are not refused here;
                // their status is left as it is, since only Draft is moved to InProgress.
                if (stockCount.Status is StockCountStatus.Cancelled or StockCountStatus.Posted or StockCountStatus.PartiallyPosted)
                    return Result<int>.Failure("Bu durumdaki sayım aktive edilemez.");

                if (stockCount.Status == StockCountStatus.Draft)
                    stockCount.Status = StockCountStatus.InProgress;
                // StartedDate is set only on the first activation.
                stockCount.StartedDate ??= DateTime.Now;

                var populated = 0;
                // The SnapshotTakenAt flag makes ApplyStockCountAdjustmentAsync trust each line's
                // SystemQuantity, so it is set only for Full counts, whose lines are pre-filled here;
                // other counts take their system quantities from the live lots when synced.
                if (!stockCount.SnapshotTakenAt.HasValue)
                {
                    // For non-Full counts SnapshotTakenAt stays null, so this block, including the
                    // Denetle call, runs again on each activation.
                    if (stockCount.CountType == StockCountType.Full)
                        stockCount.SnapshotTakenAt = DateTime.Now;

                    if (stockCount.CountType == StockCountType.Full)
                    {
                        var warehouseId = stockCount.WarehouseId;
                        // Lots are read without tracking because they are only used to build
                        // detail lines; lots with negative quantity are included, and only zero
                        // quantities are skipped.
                        var lotQuery = context.InventoryLots.AsNoTracking()
                            .Where(il => il.WarehouseId == warehouseId && il.IsActive && il.Quantity != 0m);
                        // When ToProductType returns null, no product-type filter is applied.
                        var scopeType = stockCount.CountScope.ToProductType();
                        if (scopeType != null)
                            lotQuery = lotQuery.Where(il => il.Product.ProductType == scopeType);
                        var countLocationId = stockCount.WarehouseLocationId;
                        // A shelf-scoped count pre-fills only lots located on that shelf.
                        if (countLocationId.HasValue)
                            lotQuery = lotQuery.Where(il => il.LocationId == countLocationId);
                        var lots = await lotQuery.ToListAsync(cancellationToken);

                        // Keys use an empty string for a null lot number, matching the duplicate
                        // grouping in ApplyStockCountAdjustmentAsync.
                        var existingKeys = stockCount.Details
                            .Select(d => (d.ProductId, d.LotNumber ?? string.Empty))
                            .ToHashSet();
                        // New lines continue after the highest existing line number, or start at
                        // 1.
                        var lineNumber = stockCount.Details.Count > 0 ? stockCount.Details.Max(d => d.LineNumber) : 0;

                        var lotGroups = lots
                            .GroupBy(l => new { l.ProductId, l.LotNumber })
                            .OrderBy(g => g.Key.ProductId)
                            .ThenBy(g => g.Key.LotNumber);
                        foreach (var group in lotGroups)
                        {
                            // A product and lot already on the count keeps its existing line, and
                            // nothing on it is overwritten.
                            if (existingKeys.Contains((group.Key.ProductId, group.Key.LotNumber ?? string.Empty)))
                                continue;

                            var firstLot = group.OrderBy(l => l.Id).First();
                            // Several lot rows with the same product and lot number become one
                            // line that references the lowest-Id lot. Example: rows of 40 and 10
                            // give system 50, counted 0 and variance −50 until someone counts.
                            var systemQuantity = group.Sum(l => l.Quantity);
                            stockCount.Details.Add(new StockCountDetail
                            {
                                LineNumber = ++lineNumber,
                                ProductId = group.Key.ProductId,
                                InventoryLotId = firstLot.Id,
                                LotNumber = group.Key.LotNumber,
                                WarehouseLocationId = stockCount.WarehouseLocationId,
                                UnitId = firstLot.UnitId,
                                SystemQuantity = systemQuantity,
                                CountedQuantity = 0m,
                                Variance = -systemQuantity,
                                ExpiryDate = firstLot.ExpiryDate,
                                IsAdjusted = false
                            });
                            populated++;
                        }
                    }

                    var warehouseName = await context.Set<Domain.Entities.MDM.Warehouse>().AsNoTracking()
                        .Where(w => w.Id == stockCount.WarehouseId).Select(w => w.WarehouseName)
                        .FirstOrDefaultAsync(cancellationToken) ?? $"Depo #{stockCount.WarehouseId}";
                    context.Denetle("Depo", "Confirm", "StockCount", stockCount.Id,
                        $"Sayım aktifleştirildi: {stockCount.CountNumber} ({warehouseName}) — stok anlık görüntüsü alındı"
                        + (populated > 0 ? $", {populated} satır ön-dolduruldu (Tam Sayım)" : ""),
                        stockCount.CountNumber);
                }

                // One save stores the status change, the new lines and the dates.
                await context.SaveChangesAsync(cancellationToken);
                await tx.CommitAsync(cancellationToken);

                if (populated > 0)
                    _logger.LogInformation(
                        "Sayım aktive edildi: {CountNumber} — snapshot alındı, {Populated} satır ön-dolduruldu (Tam Sayım)",
                        stockCount.CountNumber, populated);
                // Data is the number of pre-filled lines, which is 0 for non-Full counts and
                // repeat activations.
                return Result<int>.Success(populated);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Sayım aktivasyon hatası (StockCountId={Id})", stockCountId);
                return Result<int>.Failure("Aktivasyon sırasında hata: " + ex.Message);
            }
        }

        public async Task<Result<int>> CreateCountAsync(int warehouseId, string? description = null,
            StockCountType countType = StockCountType.Full, StockCountMode countMode = StockCountMode.Blind,
            StockCountFreezeMode freezeMode = StockCountFreezeMode.None, int? createdByUserId = null,
            bool startImmediately = true, StockCountScope countScope = StockCountScope.All,
            int? warehouseLocationId = null, CancellationToken cancellationToken = default)
        {
            try
            {
                // The count is saved in its own context, which is disposed before activation opens
                // another one.
                int newId;
                await using (var context = await _contextFactory.CreateDbContextAsync(cancellationToken))
                {
                    // Numbers are SC, today's date as yyyyMMdd, and a four-digit sequence; the
                    // highest existing number with today's prefix is found by string ordering,
                    // which matches numeric order while sequences stay four digits.
                    var prefix = $"SC{DateTime.Today:yyyyMMdd}";
                    var lastNumber = await context.StockCounts
                        .Where(sc => sc.CountNumber.StartsWith(prefix))
                        .OrderByDescending(sc => sc.CountNumber)
                        .Select(sc => sc.CountNumber)
                        .FirstOrDefaultAsync(cancellationToken);
                    var sequence = 1;
                    // If no number exists for today or its suffix is not an integer, the sequence
                    // starts at 1. Example: a last suffix of 0012 gives 13, and the new number
                    // ends in 0013.
                    if (lastNumber != null && lastNumber.Length > prefix.Length
                        && int.TryParse(lastNumber.Substring(prefix.Length), out var lastSequence))
                        sequence = lastSequence + 1;

                    var stockCount = new StockCount
                    {
                        CountNumber = $"{prefix}{sequence:D4}",
                        CountDate = DateTime.Now,
                        Status = startImmediately ? StockCountStatus.InProgress : StockCountStatus.Draft,
                        StartedDate = startImmediately ? DateTime.Now : null,
                        WarehouseId = warehouseId,
                        WarehouseLocationId = warehouseLocationId,
                        CountType = countType,
                        CountMode = countMode,
                        CountScope = countScope,
                        FreezeMode = freezeMode,
                        Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim(),
                        CreatedBy = createdByUserId
                    };
                    context.StockCounts.Add(stockCount);
                    await context.SaveChangesAsync(cancellationToken);
                    newId = stockCount.Id;
                }

                // Starting immediately sets InProgress and StartedDate on creation and then
                // activates, which takes the snapshot and pre-fills lines for Full counts.
                if (startImmediately)
                {
                    var activation = await ActivateCountAsync(newId, cancellationToken);
                    // If activation fails, the count created above stays saved, but the caller
                    // gets a Failure and no Id.
                    if (!activation.IsSuccess)
                        return Result<int>.Failure(activation.ErrorMessage ?? "Sayım aktivasyonu başarısız.");
                }
                return Result<int>.Success(newId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Sayım oluşturma hatası (WarehouseId={Id})", warehouseId);
                return Result<int>.Failure("Sayım oluşturulurken hata: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds one entry row and saves at once on the caller's context, which also saves any other
        /// pending changes on it. Errors are written to the console, logged as a warning and
        /// swallowed, so the caller carries on as if the entry had been stored.
        /// </summary>
        private async Task InsertEntryAsync(Infrastructure.Data.CyriviaDbContext context, int stockCountId, int detailId,
            int productId, string? lotNumber, decimal delta, string? entryLabel, string? countedBy, int? locationId,
            CancellationToken cancellationToken)
        {
            try
            {
                context.StockCountEntries.Add(new StockCountEntry
                {
                    StockCountId = stockCountId,
                    StockCountDetailId = detailId,
                    ProductId = productId,
                    LotNumber = lotNumber,
                    QuantityDelta = delta,
                    EntryLabel = entryLabel,
                    CountedBy = countedBy,
                    LocationId = locationId,
                    CreatedAt = DateTime.Now
                });
                await context.SaveChangesAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VALRETOR][ENTRY-ERR] StockCountId={stockCountId}: {ex}");
                _logger.LogWarning(ex, "Okutma günlüğü yazılamadı (StockCountId={Id})", stockCountId);
            }
        }

/// <summary>
/// Moves a Draft or InProgress count to Completed and stamps CompletedDate; a count that is already
/// Completed returns Success unchanged, and any other status is refused.
/// </summary>
public async Task<Result> MarkCompletedAsync(int stockCountId, CancellationToken cancellationToken = default)
{
    try
    {
        await using (var context = await _contextFactory.CreateDbContextAsync(cancellationToken))
        {
            var stockCount = await context.StockCounts.FirstOrDefaultAsync(sc => sc.Id == stockCountId, cancellationToken);
            if (stockCount == null) return Result.Failure("Sayım bulunamadı.");
            if (stockCount.Status == StockCountStatus.Completed) return Result.Success();
            if (stockCount.Status != StockCountStatus.InProgress && stockCount.Status != StockCountStatus.Draft)
                return Result.Failure("Yalnız Taslak/İşlemde sayım tamamlanabilir.");
            stockCount.Status = StockCountStatus.Completed;
            stockCount.CompletedDate = DateTime.Now;
            await context.SaveChangesAsync(cancellationToken);
            return Result.Success();
        }
    }
    catch (Exception ex)
    {
        _logger.LogError(ex, "Sayım tamamlama hatası (StockCountId={Id})", stockCountId);
        return Result.Failure("Tamamlama sırasında hata: " + ex.Message);
    }
}

/// <summary>
/// Cancels a count that has not touched stock, using one SaveChangesAsync without an explicit
/// transaction.
/// </summary>
public async Task<Result> CancelCountAsync(int stockCountId, int? userId = null,
    CancellationToken cancellationToken = default)
{
    try
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var stockCount = await context.StockCounts.FirstOrDefaultAsync(sc => sc.Id == stockCountId, cancellationToken);
        if (stockCount == null) return Result.Failure("Sayım bulunamadı.");
        if (stockCount.Status == StockCountStatus.Cancelled) return Result.Success(); // idempotent
        // Any status outside this list, such as Adjusted or Reversed, is refused.
        if (stockCount.Status is not (StockCountStatus.Draft or StockCountStatus.InProgress
            or StockCountStatus.Completed or StockCountStatus.NeedsRecount))
            return Result.Failure("Eşitlenmiş/muhasebeleşmiş sayım iptal edilemez (storno akışını kullanın).");

        // Bakiyeyi değiştiren hareketler varsa iptal edilemez (yalnız IsAdjusted=true
        // satırları InventoryLot/InventoryTransaction/raf transferiyle değiştirir).
        var hasAdjustments = await context.StockCountDetails
            .AnyAsync(d => d.StockCountId == stockCountId && d.IsAdjusted, cancellationToken);
        if (hasAdjustments)
            return Result.Failure("Stok eşitlemesi yapılmış satırı olan sayım iptal edilemez.");

        stockCount.Status = StockCountStatus.Cancelled;
        // ModifiedBy records the user, or null when no user is given.
        stockCount.ModifiedBy = userId;

        var warehouseName = await context.Set<Domain.Entities.MDM.Warehouse>().AsNoTracking()
            .Where(w => w.Id == stockCount.WarehouseId).Select(w => w.WarehouseName)
            .FirstOrDefaultAsync(cancellationToken) ?? $"Depo #{stockCount.WarehouseId}";
        context.Denetle("Depo", "Cancel", "StockCount", stockCount.Id,
            $"Sayım iptal edildi: {stockCount.CountNumber} ({warehouseName})", stockCount.CountNumber);
        await context.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }
    catch (Exception ex)
    {
        _logger.LogError(ex, "Sayım iptal hatası (StockCountId={Id})", stockCountId);
        return Result.Failure("İptal sırasında hata: " + ex.Message);
    }
}

/// <summary>
/// Tamamlanmış sayımı düzenlemek için yeniden açar (Completed → InProgress).
/// Stok eşitlemesi yapılmamış sayımlar için (kalem değişikliği bakiyeyi
/// etkilemez); eşitlenmiş sayım reddedilir.
/// </summary>
public async Task<Result> ReopenCountAsync(int stockCountId, CancellationToken cancellationToken = default)
{
    try
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var stockCount = await context.StockCounts.FirstOrDefaultAsync(sc => sc.Id == stockCountId, cancellationToken);
        if (stockCount == null)
            return Result.Failure("Sayım bulunamadı.");
        // Reopening an InProgress count returns Success without changes, so repeated calls are
        // harmless.
        if (stockCount.Status == StockCountStatus.InProgress)
            return Result.Success();
        if (stockCount.Status != StockCountStatus.Completed)
            return Result.Failure("Yalnız Tamamlandı durumundaki sayım yeniden açılabilir.");

        // The check looks at lines rather than status alone, so a Completed count with any applied
        // line cannot return to editing.
        var hasAdjustments = await context.StockCountDetails
            .AnyAsync(d => d.StockCountId == stockCountId && d.IsAdjusted, cancellationToken);
        if (hasAdjustments)
            return Result.Failure("Stok eşitlemesi yapılmış sayım yeniden açılamaz.");

        stockCount.Status = StockCountStatus.InProgress;
        // Clearing CompletedDate lets a later completion or apply stamp a fresh date.
        stockCount.CompletedDate = null;
        await context.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }
    catch (Exception ex)
    {
        _logger.LogError(ex, "Sayım yeniden açma hatası (StockCountId={Id})", stockCountId);
        return Result.Failure("Yeniden açma sırasında hata: " + ex.Message);
    }
}

        /// <summary>
        /// Satır farkı tanımlı toleranslardan (miktar, yüzde, tutar) hiçbirine uymuyorsa true.
        /// Tolerans tanımlı değilse veya fark yoksa false.
        /// </summary>
        private static bool ExceedsTolerance(StockCount stockCount, StockCountDetail d)
        {
            // Rules combine with OR: a line passes if it is within any one defined rule. Example:
            // quantity tolerance 5 and percent 10 with system 100: counted 108 gives 8 units (over
            // 5) but 8% (within 10), so it passes; counted 120 gives 20 units and 20% and exceeds
            // both.
            var absVariance = Math.Abs(d.Variance);
            if (absVariance == 0m)
                return false;

            var anyRule = false;
            var withinAny = false;

            if (stockCount.ToleranceQuantity.HasValue)
            {
                anyRule = true;
                withinAny |= absVariance <= stockCount.ToleranceQuantity.Value;
            }

            // The percent rule is skipped for a zero system quantity, which avoids division by
            // zero.
            if (stockCount.TolerancePercent.HasValue && d.SystemQuantity != 0m)
            {
                anyRule = true;
                withinAny |= Math.Abs(d.Variance / d.SystemQuantity) * 100m <= stockCount.TolerancePercent.Value;
            }

            // The stored VarianceCost is preferred; otherwise variance times UnitCost is used,
            // which stays null when UnitCost is null and then turns off the amount rule for that
            // line.
            var varianceCost = d.VarianceCost ?? d.Variance * d.UnitCost;
            if (stockCount.ToleranceAmount.HasValue && varianceCost.HasValue)
            {
                anyRule = true;
                withinAny |= Math.Abs(varianceCost.Value) <= stockCount.ToleranceAmount.Value;
            }

            // anyRule stays false when every defined rule was skipped, so such a line is not
            // reported as a breach.
            return anyRule && !withinAny;
        }

        /// <summary>
        /// Birim maliyet: son alış faturası fiyatı, yoksa ürün standart maliyeti,
        /// yoksa en son alınan aktif lotun maliyeti.
        /// </summary>
        private static async Task<decimal?> ResolveUnitCostAsync(Infrastructure.Data.CyriviaDbContext context,
            int productId, int warehouseId, CancellationToken ct)
        {
            // The latest non-deleted, non-cancelled invoice line with type code ALIS and a
            // positive price wins, and a tie on invoice date goes to the higher line Id; the cast
            // to decimal? makes an empty result null instead of 0.
            var lastPurchasePrice = await context.PurchaseInvoiceDetails
                .Where(d => d.ProductId == productId
                            && !d.Invoice.IsDeleted
                            && d.Invoice.Status != PurchaseInvoiceStatus.Cancelled
                            && d.Invoice.InvoiceTypeCode == "ALIS"
                            && d.UnitPrice > 0m)
                .OrderByDescending(d => d.Invoice.InvoiceDate)
                .ThenByDescending(d => d.Id)
                .Select(d => (decimal?)d.UnitPrice)
                .FirstOrDefaultAsync(ct);
            // A null price compares as false, so control falls through to the next source.
            if (lastPurchasePrice > 0m)
                return lastPurchasePrice;

            var standardCost = await context.Products
                .Where(p => p.Id == productId)
                .Select(p => (decimal?)p.StandardCost)
                .FirstOrDefaultAsync(ct);
            // A zero or missing standard cost also falls through.
            if (standardCost > 0m)
                return standardCost;

            // The final fallback takes the most recently received active lot of the product with a
            // positive cost, from any warehouse.
            return await context.InventoryLots
                .Where(il => il.ProductId == productId && il.IsActive && il.UnitCost > 0)
                .OrderByDescending(il => il.ReceivedDate)
                .Select(il => il.UnitCost)
                .FirstOrDefaultAsync(ct);
        }
        /// <summary>Satırın sayılan miktarını verilen değere ayarlar; fark bir sayım girişi olarak kaydedilir. Data satır Id'sidir.</summary>
        public async Task<Result<int>> SetCountedQuantityAsync(int stockCountId, int? detailId, int productId, string lotNumber, decimal countedQuantity,
            DateTime? expiryDate = null, string? countedBy = null, string? entryLabel = null, int? locationId = null,
            CancellationToken cancellationToken = default)
        {
            // Negative targets are refused here; the additive path relies on the check in
            // SayimGirisiAsync instead.
            if (countedQuantity < 0)
                return Result<int>.Failure("Sayılan miktar negatif olamaz.");
            // The delegate ignores the old value, and the recorded entry delta is the difference
            // from the previous count. Example: counted 6, set to 3, gives a delta of −3.
            var sonuc = await SayimGirisiAsync(stockCountId, detailId, productId, lotNumber, eski => countedQuantity,
                expiryDate, countedBy, entryLabel, locationId, cancellationToken);
            return sonuc.IsSuccess ? Result<int>.Success(sonuc.Data.DetailId) : Result<int>.Failure(sonuc.ErrorMessage!);
        }

        /// <summary>Sayılan miktara delta ekler (eksi delta çıkarır); toplam negatife düşemez. Data yeni toplamdır.</summary>
        public async Task<Result<decimal>> AddCountedQuantityAsync(int stockCountId, int? detailId, int productId, string lotNumber, decimal delta,
            DateTime? expiryDate = null, string? countedBy = null, string? entryLabel = null, int? locationId = null,
            CancellationToken cancellationToken = default)
        {
            // Example: counted 10 with delta −4 gives 6 and an entry of −4; a delta of −12 fails
            // with the current value in the message.
            var sonuc = await SayimGirisiAsync(stockCountId, detailId, productId, lotNumber, eski => eski + delta,
                expiryDate, countedBy, entryLabel, locationId, cancellationToken);
            return sonuc.IsSuccess ? Result<decimal>.Success(sonuc.Data.Counted) : Result<decimal>.Failure(sonuc.ErrorMessage!);
        }

        /// <summary>
        /// Shared body of both entry methods: it finds or creates the line, applies the
        /// new-quantity function, recomputes Variance against the stored SystemQuantity, and
        /// records the change as a StockCountEntry.
        /// </summary>
        private async Task<Result<(int DetailId, decimal Counted)>> SayimGirisiAsync(int stockCountId, int? detailId, int productId, string lotNumber,
            Func<decimal, decimal> yeniMiktar, DateTime? expiryDate, string? countedBy, string? entryLabel, int? locationId,
            CancellationToken cancellationToken)
        {
            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
                var stockCount = await context.StockCounts.Include(sc => sc.Details)
                    .FirstOrDefaultAsync(sc => sc.Id == stockCountId, cancellationToken);
                if (stockCount == null)
                    return Result<(int, decimal)>.Failure("Sayım bulunamadı.");
                // Entries are accepted only while counting is open; Completed, Adjusted, Cancelled
                // and other counts are refused.
                if (stockCount.Status is not (StockCountStatus.Draft or StockCountStatus.InProgress or StockCountStatus.NeedsRecount))
                    return Result<(int, decimal)>.Failure($"Bu durumdaki sayıma giriş yapılamaz: {stockCount.Status}.");

                // A blank lot number becomes null, so it matches only lines stored without a lot
                // number.
                var lot = string.IsNullOrWhiteSpace(lotNumber) ? null : lotNumber.Trim();
                // An explicit line Id wins. Otherwise the first line for the product and lot is
                // taken whose location is unset or equals the given one, with any location
                // matching when none is given.
                var detail = detailId.HasValue
                    ? stockCount.Details.FirstOrDefault(d => d.Id == detailId.Value)
                    : stockCount.Details.FirstOrDefault(d => d.ProductId == productId && d.LotNumber == lot
                        && (!locationId.HasValue || d.WarehouseLocationId == null || d.WarehouseLocationId == locationId));
                if (detailId.HasValue && detail == null)
                    return Result<(int, decimal)>.Failure("Sayım satırı bulunamadı.");
                if (detail == null)
                {
                    // Listede olmayan ürün/lot: sistem miktarı sıfır olan yeni satır açılır.
                    var birimId = await context.Products.Where(p => p.Id == productId)
                        .Select(p => (int?)p.BaseUnitId).FirstOrDefaultAsync(cancellationToken);
                    // A new line needs the product's base unit, so a missing product ends the
                    // entry with Failure before anything is added.
                    if (birimId == null)
                        return Result<(int, decimal)>.Failure("Ürün bulunamadı.");
                    // Lines created here start with system 0, so the whole count is variance;
                    // ApplyStockCountAdjustmentAsync keeps that 0 in a snapshot count and
                    // recomputes it from live lots otherwise.
                    detail = new StockCountDetail
                    {
                        StockCountId = stockCount.Id,
                        LineNumber = stockCount.Details.Count == 0 ? 1 : stockCount.Details.Max(d => d.LineNumber) + 1,
                        ProductId = productId,
                        LotNumber = lot,
                        UnitId = birimId.Value,
                        WarehouseLocationId = locationId,
                        SystemQuantity = 0m
                    };
                    stockCount.Details.Add(detail);
                }
                // A line created above is never adjusted, so this check only stops existing
                // applied lines, which stay frozen until the count is reversed.
                if (detail.IsAdjusted)
                    return Result<(int, decimal)>.Failure("Stoğa uygulanmış satır değiştirilemez.");

                var eski = detail.CountedQuantity;
                var yeni = yeniMiktar(eski);
                if (yeni < 0)
                    return Result<(int, decimal)>.Failure($"Sayılan miktar negatife düşemez (mevcut {eski}).");
                detail.CountedQuantity = yeni;
                // Variance uses the stored SystemQuantity, which for snapshot counts is the
                // activation-time value.
                detail.Variance = yeni - detail.SystemQuantity;
                detail.CountedBy = countedBy ?? detail.CountedBy;
                // CountedDate is later compared with the lot's last location movement when the
                // count is applied.
                detail.CountedDate = DateTime.Now;
                detail.ExpiryDate = expiryDate ?? detail.ExpiryDate;
                // CountedBy, expiry and location keep their previous values when the call passes
                // null.
                detail.WarehouseLocationId = locationId ?? detail.WarehouseLocationId;
                // Counted replaces a Rejected status, but IsRecountRequired is left as it was.
                detail.LineStatus = StockCountLineStatus.Counted;
                if (stockCount.Status == StockCountStatus.Draft)
                    stockCount.Status = StockCountStatus.InProgress;
                // The first save gives a new line its Id, which the entry row below references.
                await context.SaveChangesAsync(cancellationToken);

                // QuantityDelta records only this call's change, not the new total.
                context.StockCountEntries.Add(new StockCountEntry
                {
                    StockCountId = stockCount.Id,
                    StockCountDetailId = detail.Id,
                    ProductId = productId,
                    LotNumber = detail.LotNumber,
                    QuantityDelta = yeni - eski,
                    EntryLabel = entryLabel,
                    CountedBy = countedBy,
                    LocationId = locationId,
                    CreatedAt = DateTime.Now
                });
                // The two saves are not in one transaction, so if this one fails, the quantity
                // change stays saved while the caller receives a Failure.
                await context.SaveChangesAsync(cancellationToken);
                return Result<(int, decimal)>.Success((detail.Id, yeni));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Sayım girişi kaydedilemedi (StockCountId={Id})", stockCountId);
                return Result<(int, decimal)>.Failure("Sayım girişi kaydedilemedi: " + ex.Message);
            }
        }

        /// <summary>
        /// Stoğa uygulanmış (ve muhasebeleşmişse fişi ters kaydedilen) sayımı geri alır: her
        /// uygulanmış satırın farkı lottan geri düşülür ve ters düzeltme hareketi yazılır; satırlar
        /// yeniden uygulanabilir olur, sayım Reversed olur.
        /// </summary>
        public async Task<Result> ReversePostedCountAsync(int stockCountId, int? userId = null, CancellationToken cancellationToken = default)
        {
            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
                await using var tx = await context.Database.BeginTransactionAsync(cancellationToken);
                var stockCount = await context.StockCounts.Include(sc => sc.Details)
                    .FirstOrDefaultAsync(sc => sc.Id == stockCountId, cancellationToken);
                if (stockCount == null)
                    return Result.Failure("Sayım bulunamadı.");
                // Only applied lines are undone, and there is no status check, so any count with
                // applied lines can be reversed.
                var uygulananlar = stockCount.Details.Where(d => d.IsAdjusted).ToList();
                if (uygulananlar.Count == 0)
                    return Result.Failure("Stoğa uygulanmış sayım satırı yok — geri alınacak bir şey yok.");

                // The voucher is reversed before any stock change, and if that fails the method
                // returns before touching lots.
                if (stockCount.IsPosted && _accountingPostingService != null)
                {
                    var ters = await _accountingPostingService.ReverseVoucherAsync("Stok-Sayım", stockCount.Id, userId ?? 0, cancellationToken);
                    if (!ters.Success)
                        return Result.Failure("Sayım fişi ters kaydedilemedi: " + ters.Error);
                }

                var depoId = stockCount.WarehouseId;
                // Shelf-scoped counts changed no quantities when applied, so their lines are only
                // unflagged, and LocationId values set on lots are not changed back.
                var yerelSayim = stockCount.WarehouseLocationId.HasValue;
                foreach (var detail in uygulananlar)
                {
                    if (!yerelSayim && detail.Variance != 0m)
                    {
                        var urunId = detail.ProductId;
                        // Looks up the lot under the same name the apply step used, including the
                        // SC- fallback for lines without a lot number.
                        var lotNo = detail.LotNumber ?? "SC-" + stockCount.CountNumber;
                        var lot = await context.InventoryLots
                            .Where(il => il.ProductId == urunId && il.WarehouseId == depoId && il.IsActive && il.LotNumber == lotNo)
                            .OrderBy(il => il.Id).FirstOrDefaultAsync(cancellationToken);
                        // A line without a lot number that adjusted an existing lot falls back to
                        // the lowest-Id active lot, the same rule the apply step used to pick its
                        // target.
                        if (lot == null && detail.LotNumber == null)
                            lot = await context.InventoryLots
                                .Where(il => il.ProductId == urunId && il.WarehouseId == depoId && il.IsActive)
                                .OrderBy(il => il.Id).FirstOrDefaultAsync(cancellationToken);
                        if (lot != null)
                        {
                            // A positive variance can only be removed while enough stock is still
                            // available. Example: variance +5 with 3 available fails, and the
                            // method returns without committing, so changes from earlier lines in
                            // this loop are not saved.
                            if (lot.AvailableQuantity < detail.Variance)
                                return Result.Failure($"Lot {lot.LotNumber} sayımdan sonra kullanılmış — fark geri alınamaz.");
                            lot.Quantity -= detail.Variance;
                            lot.AvailableQuantity -= detail.Variance;
                        }
                        // The counter-transaction is written even when no lot was found, with the
                        // sign flipped and the reference type StockCountReversal.
                        context.InventoryTransactions.Add(new InventoryTransaction
                        {
                            TransactionDate = DateTime.Now,
                            TransactionType = InventoryTransactionType.StockCountAdjustment,
                            WarehouseId = depoId,
                            ProductId = urunId,
                            LotNumber = lotNo,
                            UnitId = detail.UnitId,
                            Quantity = -detail.Variance,
                            ReferenceType = "StockCountReversal",
                            ReferenceId = stockCount.Id,
                            TransactedBy = userId ?? 0,
                            UnitCost = detail.UnitCost,
                            TotalCost = -detail.Variance * detail.UnitCost
                        });
                    }
                    // Unflagged lines become editable again and can be reapplied by
                    // ApplyStockCountAdjustmentAsync; because Reversed is not in its status list,
                    // the count stays Reversed after reapplying.
                    detail.IsAdjusted = false;
                    detail.LineStatus = StockCountLineStatus.Counted;
                }
                // Posting fields are cleared whether or not a voucher was reversed.
                stockCount.IsPosted = false;
                stockCount.PostedDate = null;
                stockCount.VoucherId = null;
                stockCount.Status = StockCountStatus.Reversed;
                // Only this Denetle call in the service passes WARN as an extra argument.
                context.Denetle("Depo", "Undo", "StockCount", stockCount.Id,
                    $"Sayım geri alındı: {stockCount.CountNumber} — {uygulananlar.Count} satır", stockCount.CountNumber, "WARN");
                await context.SaveChangesAsync(cancellationToken);
                await tx.CommitAsync(cancellationToken);
                return Result.Success();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Sayım geri alma hatası (StockCountId={Id})", stockCountId);
                return Result.Failure("Sayım geri alınamadı: " + ex.Message);
            }
        }
    }
}
