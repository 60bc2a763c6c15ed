/*
 * Copies production order headers from the source SQL Server table URT_SICIL into the EF Core
 * store, creating a PackagingOrder or a ProductionOrder for each one. It first counts the headers,
 * applying the optional date range. It then preloads two lookups from URT_DATA for each order: the
 * output product code, and the consumed material with the largest quantity. Headers are read in
 * pages through GetValretorProductionOrdersAsync, and each page gets a fresh context that reloads
 * the product, group, BOM and unit reference maps, adds new orders, and skips or updates existing
 * ones before saving once. If that save fails, the rows counted as successes are replayed one at a
 * time in a second context, and the counters are rewritten.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using Microsoft.Data.SqlClient;
using DomainBaseEntity = CYRIVIA.Domain.Entities.BaseEntity;

namespace CYRIVIA.Infrastructure.Services.Migration;

/// <summary>
/// Valretor (MSSQL) veritabanından CYRIVIA (PostgreSQL) sistemine migration servisi
/// </summary>
public partial class ValretorMigrationService : IValretorMigrationService
{
    /// <summary>
    /// Returns a MigrationResult instead of throwing. Any exception that escapes the batch loop,
    /// including a row error rethrown when SkipErrors is off, is recorded in Errors, and IsSuccess
    /// is set to false.
    /// </summary>
    public async Task<MigrationResult> MigrateProductionOrdersAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
    {
        // StartTime and EndTime use local time, while CreatedDate on new orders uses UTC.
        var result = new MigrationResult { Module = "Üretim Emirleri", StartTime = DateTime.Now };

        try
        {
            // This connection is used only for the count query. Each lookup reader below opens its
            // own connection.
            await using var sqlConnection = new SqlConnection(settings.GetConnectionString());
            await sqlConnection.OpenAsync(ct);

            // Toplam kayıt sayısı (tarih filtrelemesi ile)
            var countSql = "SELECT COUNT(*) FROM URT_SICIL WHERE 1=1";
            // Each date filter is added only when its bound is set, so the query never has a
            // parameter without a value. The same rule is repeated for the lookup queries.
            if (options.DateRangeStart.HasValue) countSql += " AND US_TARIH >= @DateStart";
            if (options.DateRangeEnd.HasValue) countSql += " AND US_TARIH <= @DateEnd";
            
            var countCmd = new SqlCommand(countSql, sqlConnection);
            // Dates are sent as yyyyMMdd strings and compared against US_TARIH on the server. For
            // example, 5 March 2024 becomes "20240305".
            if (options.DateRangeStart.HasValue) countCmd.Parameters.AddWithValue("@DateStart", options.DateRangeStart.Value.ToString("yyyyMMdd"));
            if (options.DateRangeEnd.HasValue) countCmd.Parameters.AddWithValue("@DateEnd", options.DateRangeEnd.Value.ToString("yyyyMMdd"));
            
            // TotalRecords controls the paging loop below. A count of zero means no batch is ever
            // read.
            result.TotalRecords = (int)(await countCmd.ExecuteScalarAsync(ct) ?? 0);

            // Valretor'daki imal çıktısı (URT_DATA.UR_IMAL=1) ve sarf malzemesi (URT_DATA.UR_SARF=1) ayrımı
            var valretorUnitType = new Dictionary<string, string>(); // OrderNumber -> çıktı ürün kodu
            // The material query is sorted by order and then by descending UR_ADET, and TryAdd
            // keeps the first row per order. So each order keeps its largest material row. For
            // example, rows of 10 and 50 for the same order leave 50.
            var valretorMalzemeProduct = new Dictionary<string, (string ProductCode, decimal Quantity)>(); // OrderNumber -> ilk malzeme (Quantity alt sınırı için)
            
            var unitTypeSql = @"
                    SELECT RTRIM(UR_KNUM) as OrderNum, RTRIM(UR_STNO) as ProductCode
                    FROM URT_DATA
                    WHERE RTRIM(UR_IMAL) = '1' AND RTRIM(UR_STNO) <> ''";

            var malzemeSql = @"
                    SELECT RTRIM(UR_KNUM) as OrderNum, RTRIM(UR_STNO) as ProductCode, UR_ADET
                    FROM URT_DATA
                    WHERE RTRIM(UR_SARF) = '1' AND RTRIM(UR_STNO) <> '' AND UR_ADET > 0";

            // Without a date range, the lookups load every URT_DATA row for all orders. With a
            // range, they join URT_SICIL on trimmed order numbers so that only headers inside the
            // range contribute.
            if (options.DateRangeStart.HasValue || options.DateRangeEnd.HasValue)
            {
                unitTypeSql = @"
                        SELECT RTRIM(d.UR_KNUM) as OrderNum, RTRIM(d.UR_STNO) as ProductCode
                        FROM URT_DATA d
                        INNER JOIN URT_SICIL s ON RTRIM(d.UR_KNUM) = RTRIM(s.US_NUM)
                        WHERE RTRIM(d.UR_IMAL) = '1' AND RTRIM(d.UR_STNO) <> ''";
                
                malzemeSql = @"
                        SELECT RTRIM(d.UR_KNUM) as OrderNum, RTRIM(d.UR_STNO) as ProductCode, d.UR_ADET
                        FROM URT_DATA d
                        INNER JOIN URT_SICIL s ON RTRIM(d.UR_KNUM) = RTRIM(s.US_NUM)
                        WHERE RTRIM(d.UR_SARF) = '1' AND RTRIM(d.UR_STNO) <> '' AND d.UR_ADET > 0";
                
                if (options.DateRangeStart.HasValue) { unitTypeSql += " AND s.US_TARIH >= @DateStart"; malzemeSql += " AND s.US_TARIH >= @DateStart"; }
                if (options.DateRangeEnd.HasValue) { unitTypeSql += " AND s.US_TARIH <= @DateEnd"; malzemeSql += " AND s.US_TARIH <= @DateEnd"; }
            }
            // En büyük miktarlıyı (hammadde) üstte getir, sonra OrderNumber'a göre ilk kaydı al
            malzemeSql += " ORDER BY UR_KNUM, UR_ADET DESC";

            {
                // unitReader is never closed before the material query runs. Reusing unitConn for
                // a second command would fail unless the connection string enables multiple active
                // result sets, so each reader gets its own connection.
                await using var unitConn = new SqlConnection(settings.GetConnectionString());
                await unitConn.OpenAsync(ct);
                
                var unitCmd = new SqlCommand(unitTypeSql, unitConn);
                if (options.DateRangeStart.HasValue) unitCmd.Parameters.AddWithValue("@DateStart", options.DateRangeStart.Value.ToString("yyyyMMdd"));
                if (options.DateRangeEnd.HasValue) unitCmd.Parameters.AddWithValue("@DateEnd", options.DateRangeEnd.Value.ToString("yyyyMMdd"));
                
                var unitReader = await unitCmd.ExecuteReaderAsync(ct);
                
                while (await unitReader.ReadAsync(ct))
                {
                    var orderNum = unitReader.GetString(0).Trim();
                    var productCode = unitReader.GetString(1).Trim();
                    // The unit query has no ORDER BY, so when an order has several output rows,
                    // the server's return order decides which product code is kept.
                    valretorUnitType.TryAdd(orderNum, productCode);
                }

                await using var malzemeConn = new SqlConnection(settings.GetConnectionString());
                await malzemeConn.OpenAsync(ct);
                
                var malzemeCmd = new SqlCommand(malzemeSql, malzemeConn);
                if (options.DateRangeStart.HasValue) malzemeCmd.Parameters.AddWithValue("@DateStart", options.DateRangeStart.Value.ToString("yyyyMMdd"));
                if (options.DateRangeEnd.HasValue) malzemeCmd.Parameters.AddWithValue("@DateEnd", options.DateRangeEnd.Value.ToString("yyyyMMdd"));
                
                var malzemeReader = await malzemeCmd.ExecuteReaderAsync(ct);
                
                while (await malzemeReader.ReadAsync(ct))
                {
                    var orderNum = malzemeReader.GetString(0).Trim();
                    var productCode = malzemeReader.GetString(1).Trim();
                    var quantity = malzemeReader.IsDBNull(2) ? 0 : malzemeReader.GetDecimal(2);
                    valretorMalzemeProduct.TryAdd(orderNum, (productCode, quantity));
                }
            }

            // offset counts headers already fetched. The loop stops when offset reaches
            // TotalRecords or when a page comes back empty, which protects against the count and
            // the data disagreeing.
            int offset = 0;
            while (offset < result.TotalRecords)
            {
                // The same date bounds are passed so that the pages cover the rows that were
                // counted.
                var orders = await GetValretorProductionOrdersAsync(settings, offset, options.BatchSize, ct, options.DateRangeStart, options.DateRangeEnd);
                if (orders.Count == 0) break;

                // TEK context içinde batch okuma: referans verileri + kayıt işlemleri
                await using var context = await _contextFactory.CreateDbContextAsync(ct);

                // Batch başına veri ön yükleme (tek context üzerinden)
                var productMap = await context.Set<Product>().Select(p => new { p.Id, p.ProductCode, p.LegacyCode, p.ProductType }).ToListAsync(ct);
                // Products are keyed by LegacyCode, or by ProductCode when there is no legacy
                // code, trimmed and compared without case. For example, a legacy code " ab-1 " is
                // matched by source code "AB-1". Duplicate codes keep the first product read.
                var cyriviaProductIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var cyriviaProductTypes = new Dictionary<int, string>();
                foreach (var p in productMap)
                {
                    var code = (p.LegacyCode ?? p.ProductCode).Trim();
                    cyriviaProductIds.TryAdd(code, p.Id);
                    cyriviaProductTypes.TryAdd(p.Id, p.ProductType);
                }

                // ToDictionaryAsync throws on a duplicate GroupCode. That error is not inside the
                // per-row try, so it ends the whole migration through the outer catch.
                var productionGroups = await context.Set<ProductionGroup>().ToDictionaryAsync(g => g.GroupCode, g => g.Id, ct);
                
                var rawBoms = await context.Set<BillOfMaterials>().Where(b => b.IsActive).ToListAsync(ct);
                // Maps a product id to the first active BOM id read for that product.
                var cyriviaBoms = new Dictionary<int, int>();
                foreach (var b in rawBoms) cyriviaBoms.TryAdd(b.ProductId, b.Id);
                
                // Falls back to the first BOM in the map, or to 0 when there are no active BOMs.
                var defaultBomId = cyriviaBoms.Values.FirstOrDefault();

                // Takes whichever unit with code KG or AD the query returns first. When neither
                // exists, the result is 0 and DefaultUnitId is used instead.
                var kgUnitId = await context.Set<Unit>().Where(u => u.UnitCode == "KG" || u.UnitCode == "AD").Select(u => u.Id).FirstOrDefaultAsync(ct);
                if (kgUnitId == 0) kgUnitId = options.DefaultUnitId;

                // Orders whose output product cannot be matched get the first product in the list,
                // or id 1 when there are no products.
                var defaultProductId = productMap.FirstOrDefault()?.Id ?? 1;

                // Snapshot of SuccessCount taken before this batch, so the fallback can recompute
                // the batch's share of successes.
                var batchSuccessStart = result.SuccessCount;
                // Collects the order numbers counted as successes in this batch. The fallback
                // replays only these.
                var batchSucceeded = new HashSet<string>();

                foreach (var orderHeader in orders)
                {
                    try
                    {
                        // Progress is reported before each row is handled, so ProcessedRecords
                        // excludes the current row.
                        progress?.Report(new MigrationProgress
                        {
                            Module = result.Module,
                            CurrentOperation = "Üretim emri işleniyor",
                            TotalRecords = result.TotalRecords,
                            ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                            CurrentItem = orderHeader.US_NUM.Trim()
                        });

                        var orderNumber = orderHeader.US_NUM.Trim();
                        // An order number found in either table counts as already migrated.
                        var existingPo = await context.Set<ProductionOrder>().FirstOrDefaultAsync(o => o.OrderNumber == orderNumber, ct);
                        var existingPackOrder = await context.Set<PackagingOrder>().FirstOrDefaultAsync(o => o.OrderNumber == orderNumber, ct);

                        if (existingPo != null || existingPackOrder != null)
                        {
                            // Only an existing ProductionOrder is updated. It is already tracked
                            // by this context, so its changes are written by the batch save. A
                            // match on PackagingOrder alone is always skipped.
                            if (options.UpdateExisting && existingPo != null)
                            {
                                UpdateProductionOrderFromValretor(existingPo, orderHeader, cyriviaProductIds, productionGroups);
                                result.SuccessCount++;
                                batchSucceeded.Add(orderNumber);
                            }
                            else
                            {
                                result.SkippedCount++;
                            }
                            continue;
                        }

                        // Mapping
                        var groupCode = orderHeader.US_GRPNO.Trim();
                        // An unknown group code leaves mappedGroupId at 0. Production orders store
                        // that as null, and packaging orders receive 0 as it is.
                        productionGroups.TryGetValue(groupCode, out var mappedGroupId);

                        // CYRIVIA_ProductId'yi belirle (önce çıktı ürün kodu, yoksa varsayılan ürün)
                        var mappedProductId = defaultProductId; 
                        // The product is set from the output product code only when that code also
                        // exists in the product map. Otherwise the default product stays.
                        if (valretorUnitType.TryGetValue(orderNumber, out var outProductCode) && cyriviaProductIds.TryGetValue(outProductCode, out var outId))
                        {
                            mappedProductId = outId;
                        }

                        // CYRIVIA_BOMId arayıp tespit et
                        var mappedBomId = defaultBomId;
                        // BOM choice follows a chain. For example, if product 42 has active BOM 7,
                        // the order uses 7. A product without a BOM uses defaultBomId, and when no
                        // BOMs exist at all, the id is forced to 1.
                        if (cyriviaBoms.TryGetValue(mappedProductId, out var actualBomId))
                        {
                            mappedBomId = actualBomId;
                        }
                        if (mappedBomId == 0) mappedBomId = defaultBomId > 0 ? defaultBomId : 1; // Son bir çare 1

                        // Products missing from the type map are treated as "YariMamul".
                        var productType = cyriviaProductTypes.GetValueOrDefault(mappedProductId, "YariMamul");

                        // The product type of the mapped product decides which entity is created.
                        if (IsPackagingOrder(productType))
                        {
                            // Ambalaj ürünü → PackagingOrder
                            var finalPackProductId = mappedProductId;
                            // US_HAMUR is the default planned quantity. When the order's largest
                            // material row maps to a known product, that product and its quantity
                            // replace both the product id and the planned quantity.
                            var plannedQty = orderHeader.US_HAMUR;

                            // Malzeme okuma sonucu bulunuyorsa → ürün ve Quantity (miktar) değerlerini değiştir
                            if (valretorMalzemeProduct.TryGetValue(orderNumber, out var malzemeData) && cyriviaProductIds.TryGetValue(malzemeData.ProductCode, out var actualMalzemeId))
                            {
                                finalPackProductId = actualMalzemeId;
                                plannedQty = malzemeData.Quantity;
                            }

                            var packagingOrder = CreatePackagingOrderFromValretor(orderHeader, finalPackProductId, plannedQty, mappedBomId > 0 ? mappedBomId : null, mappedGroupId, kgUnitId);
                            context.Set<PackagingOrder>().Add(packagingOrder);
                        }
                        else
                        {
                            // Diğer ürünler → ProductionOrder
                            var productionOrder = new ProductionOrder
                            {
                                OrderNumber = orderNumber,
                                OrderType = "Production",
                                ProductionGroupId = mappedGroupId > 0 ? mappedGroupId : null,
                                ProductId = mappedProductId,
                                BOMId = mappedBomId,
                                PlannedQuantity = orderHeader.US_HAMUR,
                                UnitId = kgUnitId,
                                PlannedStartDate = orderHeader.US_TARIH,
                                PlannedEndDate = orderHeader.US_TARIH.AddDays(1),
                                ActualStartDate = orderHeader.US_TARIH,
                                ActualEndDate = orderHeader.US_UIMAL ? orderHeader.US_TARIH.AddDays(1) : null,
                                Status = DetermineProductionStatus(orderHeader),
                                Priority = 5,
                                IsProductionComplete = orderHeader.US_UIMAL,
                                IsPackagingComplete = orderHeader.US_PAKET,
                                CreatedDate = DateTime.UtcNow
                            };
                            // The order is planned for one day starting at US_TARIH. ActualEndDate
                            // is set only when US_UIMAL is true, and Priority is fixed at 5.
                            context.Set<ProductionOrder>().Add(productionOrder);
                        }

                        // Success is counted once the entity is added, before anything is saved. A
                        // failed batch save later revises this count.
                        result.SuccessCount++;
                        batchSucceeded.Add(orderNumber);
                    }
                    catch (Exception ex)
                    {
                        // With SkipErrors off, the rethrow reaches the outer catch. Every entity
                        // added earlier in this batch is then left unsaved, because
                        // SaveChangesAsync is never reached.
                        result.FailedCount++;
                        result.Errors.Add($"Üretim Emri {orderHeader.US_NUM}: {ex.Message}");
                        if (!options.SkipErrors) throw;
                    }
                }

                // Batch kaydı
                try
                {
                    // One save writes every new or updated order of the batch.
                    await context.SaveChangesAsync(ct);
                }
                catch (Exception batchEx)
                {
                    // Satır-satır yeniden deneme (gerçek hatayı üret)
                    var innerMsg = batchEx.InnerException?.Message ?? batchEx.Message;
                    // The offset in the message identifies which page of headers failed.
                    result.Errors.Add($"Batch kayıt hatası (offset={offset}): {innerMsg}");

                    // A new context is needed because the failed context still tracks the entities
                    // that caused the error.
                    await using var fallbackCtx = await _contextFactory.CreateDbContextAsync(ct);
                    
                    // Referans verisi yeniden yükle (fallback için)
                    var productMap2 = await fallbackCtx.Set<Product>().Select(p => new { p.Id, p.ProductCode, p.LegacyCode, p.ProductType }).ToListAsync(ct);
                    // Reference maps are rebuilt from the fallback context using the same rules as
                    // the batch.
                    var cyriviaProductIds2 = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    var cyriviaProductTypes2 = new Dictionary<int, string>();
                    foreach (var p in productMap2)
                    {
                        var code = (p.LegacyCode ?? p.ProductCode).Trim();
                        cyriviaProductIds2.TryAdd(code, p.Id);
                        cyriviaProductTypes2.TryAdd(p.Id, p.ProductType);
                    }
                    var rawBoms2 = await fallbackCtx.Set<BillOfMaterials>().Where(b => b.IsActive).ToListAsync(ct);
                    var cyriviaBoms2 = new Dictionary<int, int>();
                    foreach (var b in rawBoms2) cyriviaBoms2.TryAdd(b.ProductId, b.Id);
                    var defaultBomId2 = cyriviaBoms2.Values.FirstOrDefault();
                    var kgUnitId2 = await fallbackCtx.Set<Unit>().Where(u => u.UnitCode == "KG" || u.UnitCode == "AD").Select(u => u.Id).FirstOrDefaultAsync(ct);
                    if (kgUnitId2 == 0) kgUnitId2 = options.DefaultUnitId;
                    var defaultProductId2 = productMap2.FirstOrDefault()?.Id ?? 1;
                    var productionGroups2 = await fallbackCtx.Set<ProductionGroup>().ToDictionaryAsync(g => g.GroupCode, g => g.Id, ct);

                    // Counts rows written or updated during the fallback. It replaces the batch's
                    // success count below.
                    int retryCount = 0;
                    foreach (var orderHeader in orders)
                    {
                        try
                        {
                            var orderNumber = orderHeader.US_NUM.Trim();
                            // Rows that failed or were skipped in the batch loop are not retried.
                            if (!batchSucceeded.Contains(orderNumber)) continue;
                            
                            // Zaten kaydedilmiş mi?
                            var alreadyExists = await fallbackCtx.Set<ProductionOrder>().AnyAsync(o => o.OrderNumber == orderNumber, ct)
                                | await fallbackCtx.Set<PackagingOrder>().AnyAsync(o => o.OrderNumber == orderNumber, ct);
                            
                            // Rows found here that are not updated leave the loop before retryCount
                            // is incremented, so below they are counted as failures.
                            if (alreadyExists)
                            {
                                // Rows that the batch loop updated already exist, so they come
                                // through here and are updated again only when UpdateExisting is
                                // set.
                                var existingPo2 = options.UpdateExisting ? await fallbackCtx.Set<ProductionOrder>().FirstOrDefaultAsync(o => o.OrderNumber == orderNumber, ct) : null;
                                if (existingPo2 != null)
                                {
                                    UpdateProductionOrderFromValretor(existingPo2, orderHeader, cyriviaProductIds2, productionGroups2);
                                    // Each row is saved on its own, so one failing row does not
                                    // block the others.
                                    await fallbackCtx.SaveChangesAsync(ct);
                                    retryCount++;
                                }
                                continue;
                            }

                            var groupCode = orderHeader.US_GRPNO.Trim();
                            productionGroups2.TryGetValue(groupCode, out var productionGroupId);

                            // ProductId tespit (batch ile aynı mantık)
                            var mappedProductId = defaultProductId2;
                            if (valretorUnitType.TryGetValue(orderNumber, out var outProductCode) && cyriviaProductIds2.TryGetValue(outProductCode, out var outId))
                            {
                                mappedProductId = outId;
                            }
                            
                            // BOMId tespit (batch ile aynı mantık)
                            var mappedBomId = defaultBomId2;
                            if (cyriviaBoms2.TryGetValue(mappedProductId, out var actualBomId))
                            {
                                mappedBomId = actualBomId;
                            }
                            if (mappedBomId == 0) mappedBomId = defaultBomId2 > 0 ? defaultBomId2 : 1;
                            
                            // YariMamul / Ambalaj
                            var productType = cyriviaProductTypes2.GetValueOrDefault(mappedProductId, "YariMamul");
                            
                            // The entity choice and field values repeat the batch rules, but use
                            // the fallback maps and unit.
                            if (IsPackagingOrder(productType))
                            {
                                var finalPackProductId = mappedProductId;
                                var plannedQty = orderHeader.US_HAMUR;
                                
                                if (valretorMalzemeProduct.TryGetValue(orderNumber, out var malzemeData) && cyriviaProductIds2.TryGetValue(malzemeData.ProductCode, out var actualMalzemeId))
                                {
                                    finalPackProductId = actualMalzemeId;
                                    plannedQty = malzemeData.Quantity;
                                }

                                var packOrder = CreatePackagingOrderFromValretor(orderHeader, finalPackProductId, plannedQty, mappedBomId > 0 ? mappedBomId : null, productionGroupId, kgUnitId2);
                                fallbackCtx.Set<PackagingOrder>().Add(packOrder);
                            }
                            else
                            {
                                var productionOrder = new ProductionOrder
                                {
                                    OrderNumber = orderNumber,
                                    OrderType = "Production",
                                    ProductionGroupId = productionGroupId > 0 ? productionGroupId : null,
                                    ProductId = mappedProductId,
                                    BOMId = mappedBomId,
                                    PlannedQuantity = orderHeader.US_HAMUR,
                                    UnitId = kgUnitId2,
                                    PlannedStartDate = orderHeader.US_TARIH,
                                    PlannedEndDate = orderHeader.US_TARIH.AddDays(1),
                                    ActualStartDate = orderHeader.US_TARIH,
                                    ActualEndDate = orderHeader.US_UIMAL ? orderHeader.US_TARIH.AddDays(1) : null,
                                    Status = DetermineProductionStatus(orderHeader),
                                    Priority = 5,
                                    IsProductionComplete = orderHeader.US_UIMAL,
                                    IsPackagingComplete = orderHeader.US_PAKET,
                                    CreatedDate = DateTime.UtcNow
                                };
                                fallbackCtx.Set<ProductionOrder>().Add(productionOrder);
                            }
                            
                            // A per-row save, so a failure is tied to this order number.
                            await fallbackCtx.SaveChangesAsync(ct);
                            retryCount++;
                        }
                        catch (Exception retryEx)
                        {
                            var retryMsg = retryEx.InnerException?.Message ?? retryEx.Message;
                            // The cap counts every entry in Errors, including those from earlier
                            // batches. Once 20 entries exist, further row errors are dropped from
                            // the list.
                            if (result.Errors.Count < 20)
                                result.Errors.Add($"Tekli kayıt hatası {orderHeader.US_NUM}: {retryMsg}");
                            // Clearing the tracker removes the failed entity, so the next row's
                            // save does not try to write it again.
                            fallbackCtx.ChangeTracker.Clear();
                        }
                    }

                    // Başarısız sayılanları düzelt (fallback'te yazıldı)
                    var batchSuccess = result.SuccessCount - batchSuccessStart;
                    // Worked example: SuccessCount was 100 before the batch and 150 after it, so
                    // batchSuccess is 50. With retryCount 45, SuccessCount becomes 145 and
                    // FailedCount grows by 5.
                    result.SuccessCount = batchSuccessStart + retryCount;
                    result.FailedCount += batchSuccess - retryCount;
                    // The denominator is every fetched row, including those not replayed.
                    result.Warnings.Add($"Batch hatası sonrası tekli kayıt: {retryCount}/{orders.Count} başarılı");
                }

                // The offset advances by the rows fetched even when the batch failed, so a page is
                // never read twice.
                offset += orders.Count;
            }

            // Reaching this line means no exception escaped. Rows that were skipped or that failed
            // are still reported through the counters and Errors.
            result.IsSuccess = true;
        }
        catch (Exception ex)
        {
            // Counters keep the progress made before the exception. The inner exception message is
            // preferred because it usually carries the database error.
            result.IsSuccess = false;
            var msg = ex.InnerException?.Message ?? ex.Message;
            result.Errors.Add($"Genel hata: {msg}");
        }

        // EndTime is set on both the success path and the failure path.
        result.EndTime = DateTime.Now;
        return result;
    }
}
