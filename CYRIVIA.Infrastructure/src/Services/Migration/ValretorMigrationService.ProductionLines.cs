/*
 * Copies production rows from the legacy VALRETOR SQL Server tables into production and packaging
 * order data through EF Core. The legacy connection is used only to count the matching rows. Rows
 * are then loaded through GetValretorProductionLinesAsync and matched to orders and products
 * through dictionaries built once at the start. Each row is matched to a production order or else
 * a packaging order, and becomes lines, outputs, batches, lots, consumptions and inventory
 * transactions. Everything is added to one tracked context and saved every BatchSize rows and once
 * at the end. MigrationResult counters record every row as success, skipped or failed.
 */
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CYRIVIA.Infrastructure.Services.Migration
{
    public partial class ValretorMigrationService : IValretorMigrationService
    {
        /// <summary>
        /// Returns a MigrationResult instead of throwing. Errors end up in result.Errors, including
        /// a row error rethrown when SkipErrors is off. When options.UpdateExisting is on, matched
        /// lines are overwritten. Otherwise they are skipped.
        /// </summary>
        public async Task<MigrationResult> MigrateProductionLinesAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
        {
            // Start and end times use local time. The migrated entities are stamped with UtcNow.
            var result = new MigrationResult { Module = "Üretim Satırları", StartTime = DateTime.Now };

            try
            {
                // This connection serves only the COUNT query, and it stays open until the method
                // ends.
                await using var connection = new SqlConnection(settings.GetConnectionString());
                await connection.OpenAsync(ct);

                // Toplam kayıt
                var sql = @"SELECT COUNT(*) FROM URT_DATA d
                INNER JOIN URT_SICIL s ON RTRIM(d.UR_KNUM) = RTRIM(s.US_NUM) WHERE 1=1";
                // The date filters use the register table's US_TARIH column. They are compared as
                // yyyyMMdd text, which is the format used for the parameters below.
                if (options.DateRangeStart.HasValue) sql += " AND s.US_TARIH >= @DateStart";
                if (options.DateRangeEnd.HasValue) sql += " AND s.US_TARIH <= @DateEnd";

                var cmdCount = new SqlCommand(sql, connection);
                if (options.DateRangeStart.HasValue) cmdCount.Parameters.AddWithValue("@DateStart", options.DateRangeStart.Value.ToString("yyyyMMdd"));
                if (options.DateRangeEnd.HasValue) cmdCount.Parameters.AddWithValue("@DateEnd", options.DateRangeEnd.Value.ToString("yyyyMMdd"));
                // TotalRecords is used only for progress reporting. Rows are iterated from
                // sourceList, whose length may differ from this count.
                result.TotalRecords = (int)(await cmdCount.ExecuteScalarAsync(ct) ?? 0);

                // Loads the source rows with the same date bounds. The row order here decides
                // which row creates each production batch.
                var sourceList = await GetValretorProductionLinesAsync(settings, null, ct, options.DateRangeStart, options.DateRangeEnd);

                // One context is used for the whole run, so every added entity stays tracked until
                // a save or a ChangeTracker.Clear.
                await using var context = await _contextFactory.CreateDbContextAsync(ct);

                // Lookup'lar
                var productMap = await context.Set<Product>()
                    .Select(p => new { p.Id, p.ProductCode, p.LegacyCode })
                    .ToListAsync(ct);
                // Products are keyed case-insensitively by LegacyCode, or by ProductCode when
                // LegacyCode is null, trimmed. TryAdd keeps the first product returned for a
                // repeated key, and later duplicates are ignored.
                var productDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in productMap)
                {
                    var key = (p.LegacyCode ?? p.ProductCode).Trim();
                    productDict.TryAdd(key, p.Id);
                }

                // Order numbers are matched exactly, with default string comparison and no
                // trimming of the stored values. A repeated OrderNumber makes ToDictionaryAsync
                // throw, and the outer catch reports that as a general error.
                var productionOrderMap = await context.Set<ProductionOrder>()
                    .ToDictionaryAsync(o => o.OrderNumber, o => o.Id, ct);
                var packagingOrderMap = await context.Set<PackagingOrder>()
                    .ToDictionaryAsync(o => o.OrderNumber, o => o.Id, ct);

                // MDM birimi ve hedef depo
                int defaultUnitId = await context.Set<CYRIVIA.Domain.Entities.MDM.Unit>()
                    .Where(u => u.UnitCode == "KG" || u.UnitCode == "AD")
                    .Select(u => u.Id)
                    .FirstOrDefaultAsync(ct);
                // Zero means no unit had code KG or AD. Without ordering, which of the two is
                // taken when both exist depends on the database.
                if (defaultUnitId == 0) defaultUnitId = options.DefaultUnitId;

                // muhUnitId is the AD unit. It is used only for packaging output lines, their lots
                // and their transactions. Packaging consumption uses defaultUnitId.
                int muhUnitId = await context.Set<CYRIVIA.Domain.Entities.MDM.Unit>()
                    .Where(u => u.UnitCode == "AD")
                    .Select(u => u.Id)
                    .FirstOrDefaultAsync(ct);
                if (muhUnitId == 0) muhUnitId = options.DefaultUnitId;

                int targetWarehouseId = await context.Set<CYRIVIA.Domain.Entities.MDM.Warehouse>()
                    .Where(w => w.IsActive)
                    .Select(w => w.Id)
                    .FirstOrDefaultAsync(ct);
                // Falls back to warehouse id 1 when no active warehouse exists.
                if (targetWarehouseId == 0) targetWarehouseId = 1;

                // Holds one batch per production order for this run. The batch is created by the
                // first finished-production row of that order. Consumption rows of the order are
                // written only after it exists.
                var batchLookup = new Dictionary<int, ProductionBatch>(); // emir → batch

                // Counts every source row, including skipped and failed ones. It is used for
                // LineNumber and for fallback lot numbers, so numbers have gaps and are unique
                // only within one run.
                int lineNumberCounter = 0;
                // The SuccessCount value at the last successful save. It lets a failed save move
                // the unsaved successes to FailedCount.
                int savedSuccessCount = 0;
                foreach (var dto in sourceList)
                {
                    try
                    {
                        lineNumberCounter++;

                        // ProcessedRecords counts rows finished before this one, so the current
                        // row is not included yet.
                        progress?.Report(new MigrationProgress
                        {
                            Module = result.Module,
                            CurrentOperation = "Üretim satırı işleniyor",
                            TotalRecords = result.TotalRecords,
                            ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                            CurrentItem = $"{dto.UR_KNUM} - {dto.UR_STNO}"
                        });

                        var sourceDocNumber = dto.UR_KNUM.Trim();

                        // A document number found in both maps is treated as a production order.
                        // Packaging is looked up only when no production order matches.
                        bool isProd = productionOrderMap.TryGetValue(sourceDocNumber, out int productionOrderId);
                        int packagingOrderId = 0;
                        bool isPkg = !isProd && packagingOrderMap.TryGetValue(sourceDocNumber, out packagingOrderId);

                        if (!isProd && !isPkg)
                        {
                            // Warnings are capped at 200 entries. The skip and failure counts
                            // still include every row.
                            if (result.Warnings.Count < 200)
                                result.Warnings.Add($"Emir bulunamadı (Üretim/Paketleme): {sourceDocNumber}");
                            if (options.SkipErrors) { result.SkippedCount++; continue; }
                            // Thrown inside the per-row try, so it is counted as failed there and
                            // rethrown because SkipErrors is off.
                            throw new InvalidOperationException($"Emir bulunamadı: {sourceDocNumber}");
                        }

                        var stockCode = dto.UR_STNO.Trim();
                        // A row with an empty stock code is skipped without a warning.
                        if (string.IsNullOrWhiteSpace(stockCode)) { result.SkippedCount++; continue; }

                        // The lookup is case-insensitive against the trimmed legacy or product
                        // code. For example, a stock code of "abc-1" matches a product whose
                        // LegacyCode is "ABC-1 ".
                        if (!productDict.TryGetValue(stockCode, out int productId))
                        {
                            if (result.Warnings.Count < 200)
                                result.Warnings.Add($"Ürün bulunamadı: {stockCode}, Satır: {dto.UR_KNUM}");
                            if (options.SkipErrors) { result.SkippedCount++; continue; }
                            throw new InvalidOperationException($"Ürün bulunamadı: {stockCode}");
                        }

                        var lineType = DetermineLineType(dto);
                        // A blank lot becomes null. The existence checks then look for lines with
                        // no lot, and the fallback lot names below are built from it.
                        var finalLot = !string.IsNullOrWhiteSpace(dto.UR_PRTN) ? dto.UR_PRTN.Trim() : null;

                        if (isPkg)
                        {
                            bool isOutputLine = lineType == ProductionLineType.FinishedProduction || lineType == ProductionLineType.FinishedProduction;
                            bool isInputLine = lineType == ProductionLineType.RawMaterialConsumption || lineType == ProductionLineType.PackagingConsumption;

                            if (isOutputLine)
                            {
                                // The duplicate check queries only saved rows. A matching line
                                // added earlier in the same unsaved batch is not found, so a
                                // repeated source row within one batch is added twice.
                                var existLine = await context.Set<PackagingOrderLine>()
                                    .FirstOrDefaultAsync(l => l.PackagingOrderId == packagingOrderId && l.TargetProductId == productId && l.OutputLotNumber == finalLot, ct);

                                if (existLine != null)
                                {
                                    if (options.UpdateExisting)
                                    {
                                        // The int casts drop any fraction, so a quantity of 12.7
                                        // is stored as 12. Scrap of zero or less is stored as 0.
                                        existLine.PlannedQuantity = (int)dto.UR_ADET;
                                        existLine.ActualQuantity = (int)dto.UR_ADET;
                                        existLine.WasteQuantity = dto.UR_FIRE > 0 ? (int)dto.UR_FIRE : 0;
                                        existLine.ExpiryDate = dto.UR_SKTT;
                                        existLine.ModifiedDate = DateTime.UtcNow;
                                        result.SuccessCount++;
                                    }
                                    else result.SkippedCount++;
                                    // Every continue leaves before the periodic save check below.
                                    // A save is therefore triggered only by a row that reaches the
                                    // end of the loop body.
                                    continue;
                                }
                                else
                                {
                                    // The line is written already Completed and with
                                    // IsInventoryProcessed set, so it is treated as already
                                    // reflected in stock. ProductionDate is taken from the same
                                    // UR_SKTT value as ExpiryDate.
                                    var newLine = new PackagingOrderLine
                                    {
                                        PackagingOrderId = packagingOrderId,
                                        LineNumber = lineNumberCounter,
                                        TargetProductId = productId,
                                        PlannedQuantity = (int)dto.UR_ADET,
                                        ActualQuantity = (int)dto.UR_ADET,
                                        WasteQuantity = dto.UR_FIRE > 0 ? (int)dto.UR_FIRE : 0,
                                        UnitId = muhUnitId,
                                        OutputLotNumber = finalLot,
                                        ExpiryDate = dto.UR_SKTT,
                                        ProductionDate = dto.UR_SKTT,
                                        TargetWarehouseId = targetWarehouseId,
                                        Status = PackagingLineStatus.Completed,
                                        IsInventoryProcessed = true,
                                        Notes = $"VALRETOR göç: {dto.UR_STAD?.Trim()}",
                                        CreatedDate = DateTime.UtcNow
                                    };
                                    context.Set<PackagingOrderLine>().Add(newLine);

                                    // Each new packaging output line also creates its own lot in
                                    // the target warehouse. When the source lot is blank, the name
                                    // is built from the order and row counter. For example, order
                                    // "P-12" at counter 7 gives "VALRETOR-PKT-P-12-7".
                                    var newInventoryLot = new InventoryLot
                                    {
                                        WarehouseId = targetWarehouseId,
                                        ProductId = productId,
                                        LotNumber = finalLot ?? $"VALRETOR-PKT-{sourceDocNumber}-{lineNumberCounter}",
                                        Quantity = dto.UR_ADET,
                                        AvailableQuantity = dto.UR_ADET,
                                        ReservedQuantity = 0,
                                        QuarantineQuantity = 0,
                                        UnitId = muhUnitId,
                                        QualityStatus = QualityStatus.Approved,
                                        SourceType = "PACKAGING",
                                        SourceReferenceId = packagingOrderId,
                                        ReceivedDate = dto.UR_SKTT ?? DateTime.UtcNow,
                                        IsActive = true,
                                        CreatedDate = DateTime.UtcNow
                                    };
                                    context.Set<InventoryLot>().Add(newInventoryLot);

                                    // The positive movement reuses the lot's final name, so the
                                    // transaction and the lot refer to the same lot number. It is
                                    // dated by UR_SKTT, or now when that is null.
                                    var newTx = new InventoryTransaction
                                    {
                                        TransactionDate = dto.UR_SKTT ?? DateTime.UtcNow,
                                        TransactionType = InventoryTransactionType.ProductionInput,
                                        WarehouseId = targetWarehouseId,
                                        ProductId = productId,
                                        LotNumber = newInventoryLot.LotNumber,
                                        Quantity = dto.UR_ADET,
                                        UnitId = muhUnitId,
                                        ReferenceType = "PackagingOrder",
                                        ReferenceId = packagingOrderId,
                                        TransactedBy = 1,
                                        IsActive = true,
                                        CreatedDate = DateTime.UtcNow
                                    };
                                    context.Set<InventoryTransaction>().Add(newTx);
                                }
                            }
                            else if (isInputLine)
                            {
                                // Packaging inputs create only a negative consumption movement. No
                                // line or lot is written, so an existing movement is matched by
                                // order, product and lot, and a rerun skips it instead of adding
                                // it again.
                                var consumedLot = finalLot ?? $"VALRETOR-PKT-TKT-{sourceDocNumber}-{lineNumberCounter}";
                                // The AnyAsync check sees only saved movements, so the same
                                // consumption repeated inside one unsaved batch is added again.
                                if (await context.Set<InventoryTransaction>().AnyAsync(t => t.ReferenceType == "PackagingConsumption" && t.ReferenceId == packagingOrderId && t.ProductId == productId && t.LotNumber == consumedLot, ct))
                                { result.SkippedCount++; continue; }
                                // The quantity is negated, so a row of 5 units writes a movement
                                // of -5 against the lot.
                                var sourceTx = new InventoryTransaction
                                {
                                    TransactionDate = dto.UR_SKTT ?? DateTime.UtcNow,
                                    TransactionType = InventoryTransactionType.ProductionConsumption,
                                    WarehouseId = targetWarehouseId,
                                    ProductId = productId,
                                    LotNumber = consumedLot,
                                    Quantity = -dto.UR_ADET,
                                    UnitId = defaultUnitId,
                                    ReferenceType = "PackagingConsumption",
                                    ReferenceId = packagingOrderId,
                                    TransactedBy = 1,
                                    IsActive = true,
                                    CreatedDate = DateTime.UtcNow
                                };
                                context.Set<InventoryTransaction>().Add(sourceTx);
                            }

                            // Packaging rows of any other line type also reach this increment.
                            // They count as a success even though nothing was added for them.
                            result.SuccessCount++;
                        }
                        else if (isProd)
                        {
                            // The match also includes the line type, so the same product and lot
                            // can exist once as output and once as consumption. EF Core's null
                            // comparison lets a null finalLot match a stored null lot. Like the
                            // packaging check, this queries only saved rows.
                            var existing = await context.Set<ProductionOrderLine>()
                                .FirstOrDefaultAsync(l =>
                                    l.ProductionOrderId == productionOrderId &&
                                    l.ProductId == productId &&
                                    l.LineType == lineType &&
                                    l.LotNumber == finalLot, ct);

                            if (existing != null)
                            {
                                if (options.UpdateExisting)
                                {
                                    // Production quantities keep their fractions, unlike the
                                    // int-cast packaging quantities. Zero or negative scrap
                                    // becomes null here, while outputs and batches store 0.
                                    existing.PlannedQuantity = dto.UR_ADET;
                                    existing.ActualQuantity = dto.UR_ADET;
                                    existing.ScrapQuantity = dto.UR_FIRE > 0 ? dto.UR_FIRE : null;
                                    existing.ExpiryDate = dto.UR_SKTT;
                                    existing.ModifiedDate = DateTime.UtcNow;
                                    result.SuccessCount++;
                                }
                                else result.SkippedCount++;
                                // Updated lines are saved with the next batch save. No output,
                                // batch, lot or transaction is touched for them.
                                continue;
                            }
                            else
                            {
                                // Every new production line is written with IsInventoryProcessed
                                // set. Output, lot and transaction rows are added only for
                                // finished production, and consumption rows only when a batch
                                // exists.
                                var newLine = new ProductionOrderLine
                                {
                                    ProductionOrderId = productionOrderId,
                                    LineNumber = lineNumberCounter,
                                    LineType = lineType,
                                    ProductId = productId,
                                    LotNumber = finalLot,
                                    ExpiryDate = dto.UR_SKTT,
                                    PlannedQuantity = dto.UR_ADET,
                                    ActualQuantity = dto.UR_ADET,
                                    ScrapQuantity = dto.UR_FIRE > 0 ? dto.UR_FIRE : null,
                                    UnitId = defaultUnitId,
                                    IsInventoryProcessed = true,
                                    Notes = $"VALRETOR'dan göç edildi: {dto.UR_STAD}",
                                    CreatedDate = DateTime.UtcNow
                                };
                                context.Set<ProductionOrderLine>().Add(newLine);

                                // Finished rows add an output record, ensure the order's batch
                                // exists, and create a lot plus a positive movement for the
                                // produced quantity.
                                if (lineType == ProductionLineType.FinishedProduction || lineType == ProductionLineType.FinishedProduction)
                                {
                                    // Çıktı kaydı
                                    var newOutput = new ProductionOrderOutput
                                    {
                                        ProductionOrderId = productionOrderId,
                                        ProductId = productId,
                                        PlannedQuantity = dto.UR_ADET,
                                        ActualQuantity = dto.UR_ADET,
                                        ScrapQuantity = dto.UR_FIRE > 0 ? dto.UR_FIRE : 0,
                                        UnitId = defaultUnitId,
                                        LotNumber = finalLot,
                                        ExpiryDate = dto.UR_SKTT,
                                        IsInventoryProcessed = true,
                                        Status = ProductionOutputStatus.Completed,
                                        IsActive = true,
                                        CreatedDate = DateTime.UtcNow,
                                        Notes = $"VALRETOR'dan göç edildi: {dto.UR_STAD}"
                                    };
                                    context.Set<ProductionOrderOutput>().Add(newOutput);

                                    // Batch
                                    if (!batchLookup.ContainsKey(productionOrderId))
                                    {
                                        // Each production order gets a single batch, named by its
                                        // order number, for example "VALRETOR-URT-UE-5". Its
                                        // product, date and quantities come only from the first
                                        // finished row of that order in this run.
                                        var newBatch = new ProductionBatch
                                        {
                                            BatchNumber = $"VALRETOR-URT-{sourceDocNumber}",
                                            ProductionOrderId = productionOrderId,
                                            ProductId = productId,
                                            ManufacturingDate = dto.UR_SKTT ?? DateTime.UtcNow,
                                            PlannedQuantity = dto.UR_ADET,
                                            ProducedQuantity = dto.UR_ADET,
                                            GoodQuantity = dto.UR_ADET,
                                            ScrapQuantity = dto.UR_FIRE > 0 ? dto.UR_FIRE : 0,
                                            UnitId = defaultUnitId,
                                            Status = "COMPLETED",
                                            QualityStatus = "Approved",
                                            IsInventoryCreated = true,
                                            IsActive = true,
                                            CreatedDate = DateTime.UtcNow,
                                            Notes = "VALRETOR göç — otomatik batch"
                                        };
                                        context.Set<ProductionBatch>().Add(newBatch);
                                        // The batch is recorded here before any save. Later
                                        // consumption rows attach to this same object.
                                        batchLookup[productionOrderId] = newBatch;
                                    }

                                    // A blank source lot gets a name from the order and row
                                    // counter. For example, order "UE-5" at counter 9 gives
                                    // "VALRETOR-URT-UE-5-9".
                                    var newInventoryLot = new InventoryLot
                                    {
                                        WarehouseId = targetWarehouseId,
                                        ProductId = productId,
                                        LotNumber = finalLot ?? $"VALRETOR-URT-{sourceDocNumber}-{lineNumberCounter}",
                                        Quantity = dto.UR_ADET,
                                        AvailableQuantity = dto.UR_ADET,
                                        ReservedQuantity = 0,
                                        QuarantineQuantity = 0,
                                        UnitId = defaultUnitId,
                                        QualityStatus = QualityStatus.Approved,
                                        SourceType = "PRODUCTION",
                                        SourceReferenceId = productionOrderId,
                                        ReceivedDate = dto.UR_SKTT ?? DateTime.UtcNow,
                                        IsActive = true,
                                        CreatedDate = DateTime.UtcNow
                                    };
                                    context.Set<InventoryLot>().Add(newInventoryLot);

                                    // The lot and the movement share LotNumber and both use
                                    // defaultUnitId. The movement refers back to the production
                                    // order.
                                    var newTx = new InventoryTransaction
                                    {
                                        TransactionDate = dto.UR_SKTT ?? DateTime.UtcNow,
                                        TransactionType = InventoryTransactionType.ProductionInput,
                                        WarehouseId = targetWarehouseId,
                                        ProductId = productId,
                                        LotNumber = newInventoryLot.LotNumber,
                                        Quantity = dto.UR_ADET,
                                        UnitId = defaultUnitId,
                                        ReferenceType = "ProductionOrder",
                                        ReferenceId = productionOrderId,
                                        TransactedBy = 1, // Sistem veya Admin ID
                                        IsActive = true,
                                        CreatedDate = DateTime.UtcNow
                                    };
                                    context.Set<InventoryTransaction>().Add(newTx);
                                }
                                else if (lineType == ProductionLineType.RawMaterialConsumption || lineType == ProductionLineType.PackagingConsumption)
                                {
                                    // A consumption row is written only if a finished row of the
                                    // same order came earlier in this run. Otherwise the line
                                    // above is kept but no consumption or stock movement is added.
                                    if (batchLookup.TryGetValue(productionOrderId, out var batch))
                                    {
                                        // The consumption is linked through the batch navigation
                                        // property, so EF Core fills in the key when both are
                                        // saved, even if the batch is still unsaved.
                                        var newCons = new ProductionConsumption
                                        {
                                            ProductionOrderId = productionOrderId,
                                            ProductionBatch = batch,
                                            ComponentProductId = productId,
                                            ConsumedLotNumber = finalLot ?? $"VALRETOR-TKT-{sourceDocNumber}-{lineNumberCounter}",
                                            ConsumedQuantity = dto.UR_ADET,
                                            UnitId = defaultUnitId,
                                            ConsumedDate = dto.UR_SKTT ?? DateTime.UtcNow,
                                            Notes = $"VALRETOR göç — {lineType}",
                                            IsActive = true,
                                            CreatedDate = DateTime.UtcNow
                                        };
                                        context.Set<ProductionConsumption>().Add(newCons);

                                        // The movement copies the consumption's lot name,
                                        // including the VALRETOR-TKT fallback, and negates the
                                        // quantity.
                                        var newTx = new InventoryTransaction
                                        {
                                            TransactionDate = dto.UR_SKTT ?? DateTime.UtcNow,
                                            TransactionType = InventoryTransactionType.ProductionConsumption,
                                            WarehouseId = targetWarehouseId,
                                            ProductId = productId,
                                            LotNumber = newCons.ConsumedLotNumber,
                                            Quantity = -dto.UR_ADET,
                                            UnitId = defaultUnitId,
                                            ReferenceType = "ProductionConsumption",
                                            ReferenceId = productionOrderId,
                                            TransactedBy = 1,
                                            IsActive = true,
                                            CreatedDate = DateTime.UtcNow
                                        };
                                        context.Set<InventoryTransaction>().Add(newTx);
                                    }
                                }

                                // A production row counts as a success once its line is added,
                                // even when no batch existed for its consumption.
                                result.SuccessCount++;
                            }
                        }

                        // The sum counts rows finished so far, skipped ones included. With a
                        // BatchSize of 100, a save runs when the 100th, 200th and later finished
                        // row reaches this point.
                        if ((result.SuccessCount + result.FailedCount + result.SkippedCount) % options.BatchSize == 0)
                        {
                            // A save failure is handled here and does not reach the per-row catch,
                            // so the current row is not counted twice.
                            try { await context.SaveChangesAsync(ct); }
                            catch (Exception batchEx)
                            {
                                var batchInnerMsg = batchEx.InnerException?.Message ?? batchEx.Message;
                                result.Errors.Add($"Satır batch kayıt hatası: {batchInnerMsg}");
                                // After a failed batch save, the tracker is cleared so the next
                                // batch does not retry the same rejected entities. Everything
                                // added since the previous successful save is dropped and is
                                // counted as failed.
                                var unsaved = result.SuccessCount - savedSuccessCount;
                                // For example, with 200 successes saved and 300 now, the 100
                                // unsaved successes move to FailedCount.
                                result.SuccessCount -= unsaved;
                                result.FailedCount += unsaved;
                                context.ChangeTracker.Clear();
                            }
                            // This is set after either outcome. After a failure it equals the
                            // reduced SuccessCount, so the next batch starts from a clean
                            // baseline.
                            savedSuccessCount = result.SuccessCount;
                        }
                    }
                    catch (Exception recordEx)
                    {
                        // When a row throws before any increment, it is counted as failed exactly
                        // once here.
                        result.FailedCount++;
                        var innerMsg = recordEx.InnerException?.Message ?? recordEx.Message;
                        // Per-row error messages are capped at 20. Batch save errors are added
                        // without a limit.
                        if (result.Errors.Count < 20)
                            result.Errors.Add($"Üretim Satırı {dto.UR_KNUM}/{dto.UR_STNO}: {innerMsg}");
                        // The rethrow goes to the outer catch. The context is disposed without the
                        // final save, so changes since the last successful save are not written,
                        // and the counters keep their values at that moment.
                        if (!options.SkipErrors) throw;
                    }
                }

                // The final save writes the remainder left after the last multiple of BatchSize. A
                // failure here is logged as an error and its unsaved records count as failed.
                try { await context.SaveChangesAsync(ct); }
                catch (Exception finalEx)
                {
                    var finalInnerMsg = finalEx.InnerException?.Message ?? finalEx.Message;
                    result.Errors.Add($"Son batch kayıt hatası: {finalInnerMsg}");
                    // As in the batch case, every success since the last successful save becomes a
                    // failure.
                    result.FailedCount += result.SuccessCount - savedSuccessCount;
                    result.SuccessCount = savedSuccessCount;
                }
                // With SkipErrors on, the run is reported successful even when rows failed or a
                // save was rejected.
                result.IsSuccess = result.FailedCount == 0 || options.SkipErrors;
            }
            catch (Exception ex)
            {
                // Counters filled before the exception are kept, so a partial run still reports
                // how many rows got through.
                result.IsSuccess = false;
                var innerMsg = ex.InnerException?.Message ?? ex.Message;
                result.Errors.Add($"Genel hata: {innerMsg}");
            }

            result.EndTime = DateTime.Now;
            return result;
        }
    }
}
