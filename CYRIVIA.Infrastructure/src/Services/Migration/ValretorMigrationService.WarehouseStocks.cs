/*
 * Copies opening stock from the legacy DB_STOKHARE table into InventoryLot rows, one lot per
 * product. It first reads the table's column names to find the product code, name and quantity
 * columns, then reads every row and sums the rows per code. Each summed code is matched to a
 * Product, and a new lot is created in a default warehouse and unit; if that lot already exists,
 * it is updated or skipped. New lots are saved in batches and once more at the end. Counts,
 * warnings and errors are collected in a MigrationResult, which is always returned instead of
 * throwing.
 */
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Migration;

// ═══════════════════════════════════════════════════════════════════════════
//  Depo Stokları Aktarımı (Açılış Stoku)
// ═══════════════════════════════════════════════════════════════════════════

public partial class ValretorMigrationService : IValretorMigrationService
{
    // -----------------------------------------------------------------------
    //  Stok Aktarımı — DB_STOKHARE + InventoryLot kayıtları
    //  Schema: SH_STNO, SH_STADI, SH_DEV(Devir), SH_GIR(Giriş), SH_CIK(Çıkış)
    // -----------------------------------------------------------------------
    public async Task<MigrationResult> MigrateWarehouseStocksAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
    {
        var result = new MigrationResult { Module = "Depo Stokları", StartTime = DateTime.Now };
        try
        {
            var movements = new List<ValretorStockMovementDto>();
            var connectionString = settings.GetConnectionString();
            using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync(ct);

                // Schema keşfi
                var availableColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // A TOP 0 query returns no rows, but its reader still exposes the column names. If
                // the table is missing, a SqlException is raised and the method ends early with a
                // failed result.
                try
                {
                    using var schemaCmd = new SqlCommand("SELECT TOP 0 * FROM DB_STOKHARE", conn);
                    using var schemaReader = await schemaCmd.ExecuteReaderAsync(ct);
                    for (int i = 0; i < schemaReader.FieldCount; i++)
                        availableColumns.Add(schemaReader.GetName(i));
                }
                catch (SqlException)
                {
                    result.IsSuccess = false;
                    result.Errors.Add("DB_STOKHARE tablosu bulunamadı.");
                    result.EndTime = DateTime.Now;
                    return result;
                }

                // Each column is the first discovered name that fits a pattern, or else the fixed
                // default name. For example, with columns SH_DEV and SH_BDEV, the DEV pattern
                // takes SH_DEV, because names containing "B" are excluded. If a default name is
                // used and does not exist, the query below fails and the outer catch records a
                // general error.
                var stNoCol = availableColumns.FirstOrDefault(c => c.Contains("STNO") && !c.Contains("FIRMA")) ?? "SH_STNO";
                var stAdiCol = availableColumns.FirstOrDefault(c => c.Contains("STADI") || c.Contains("STAD")) ?? "SH_STADI";
                var devCol = availableColumns.FirstOrDefault(c => c.EndsWith("DEV") && !c.Contains("B")) ?? "SH_DEV";
                var girCol = availableColumns.FirstOrDefault(c => c.EndsWith("GIR") && !c.Contains("B")) ?? "SH_GIR";
                var cikCol = availableColumns.FirstOrDefault(c => c.EndsWith("CIK") && !c.Contains("B")) ?? "SH_CIK";

                // Wraps a name in brackets and doubles any closing bracket, so "A]B" becomes
                // "[A]]B]" and stays a single identifier in the generated SQL.
                static string QuoteIdentifier(string name) => "[" + name.Replace("]", "]]") + "]";

                // The aliases give fixed output names, so the reader below works whatever columns
                // were discovered. ISNULL replaces NULL with '' or 0, so the reader never sees
                // DBNull. ISNULL keeps the source column's type, and GetDecimal expects the three
                // quantity columns to be decimal.
                var sql = $@"SELECT RTRIM(ISNULL({QuoteIdentifier(stNoCol)},'')) AS SH_STNO,
                    RTRIM(ISNULL({QuoteIdentifier(stAdiCol)},'')) AS SH_STADI,
                    ISNULL({QuoteIdentifier(devCol)},0) AS SH_DEV,
                    ISNULL({QuoteIdentifier(girCol)},0) AS SH_GIR,
                    ISNULL({QuoteIdentifier(cikCol)},0) AS SH_CIK
                    FROM DB_STOKHARE WITH (NOLOCK)
                    ORDER BY {QuoteIdentifier(stNoCol)}";

                using var cmd = new SqlCommand(sql, conn);
                // The timeout is 120 seconds, because the whole table is read in a single query.
                cmd.CommandTimeout = 120;
                using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    movements.Add(new ValretorStockMovementDto
                    {
                        SH_STNO = reader["SH_STNO"]?.ToString() ?? "",
                        SH_STADI = reader["SH_STADI"]?.ToString() ?? "",
                        SH_DEV = reader.GetDecimal(reader.GetOrdinal("SH_DEV")),
                        SH_GIR = reader.GetDecimal(reader.GetOrdinal("SH_GIR")),
                        SH_CIK = reader.GetDecimal(reader.GetOrdinal("SH_CIK"))
                    });
                }
            }

            // A product code may have several rows; its stock is the sum over all of them.
            movements = movements.GroupBy(m => m.TrimmedStno, StringComparer.OrdinalIgnoreCase)
                .Select(g => new ValretorStockMovementDto { SH_STNO = g.Key, SH_STADI = g.First().SH_STADI, SH_DEV = g.Sum(m => m.SH_DEV), SH_GIR = g.Sum(m => m.SH_GIR), SH_CIK = g.Sum(m => m.SH_CIK) })
                .ToList();
            // TotalRecords counts the summed product groups, not the raw table rows. For example,
            // rows "A100" and "a100" count once.
            result.TotalRecords = movements.Count;
            // An empty table counts as success with a warning, and no database context is opened.
            if (movements.Count == 0)
            {
                result.IsSuccess = true;
                result.Warnings.Add("DB_STOKHARE tablosunda kayıt bulunamadı.");
                result.EndTime = DateTime.Now;
                return result;
            }

            // The context is opened only after the SQL connection has been closed.
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // Pre-load: Product codes → Product IDs
            var productMap = await context.Set<CYRIVIA.Domain.Entities.MDM.Product>()
                .Select(p => new { p.Id, p.ProductCode, LegacyCode = p.LegacyCode })
                .ToListAsync(ct);
            var productCodeToId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in productMap)
            {
                // A product is keyed by its LegacyCode, or by its ProductCode when LegacyCode is
                // null, trimmed. TryAdd keeps the first product for a repeated code. The
                // case-insensitive comparer matches the grouping key used above.
                var code = (p.LegacyCode ?? p.ProductCode).Trim();
                productCodeToId.TryAdd(code, p.Id);
            }

            // Default warehouse
            var defaultWarehouseId = await context.Set<CYRIVIA.Domain.Entities.MDM.Warehouse>()
                .Where(w => w.IsActive)
                .Select(w => w.Id)
                .FirstOrDefaultAsync(ct);
            // FirstOrDefaultAsync returns 0 when no warehouse is active, so the id from options is
            // used instead.
            if (defaultWarehouseId == 0) defaultWarehouseId = options.DefaultWarehouseId;

            // Default unit
            var defaultUnitId = await context.Set<CYRIVIA.Domain.Entities.MDM.Unit>()
                .Where(u => u.UnitCode == "KG" || u.UnitCode == "AD")
                .Select(u => u.Id)
                .FirstOrDefaultAsync(ct);
            // Falls back to the unit id from options when no unit with code KG or AD exists.
            if (defaultUnitId == 0) defaultUnitId = options.DefaultUnitId;

            // Mevcut lot ile çakışma kontrolü
            var existingLots = await context.Set<InventoryLot>()
                .Where(l => l.SourceType == "VALRETOR_MIGRATION")
                .Select(l => l.LotNumber)
                .ToListAsync(ct);
            // Holds lot numbers already written by this migration, plus those added during this
            // run.
            var existingSet = new HashSet<string>(existingLots, StringComparer.OrdinalIgnoreCase);

            foreach (var mov in movements)
            {
                try
                {
                    // Cancellation is checked once per product. The catch below rethrows it to the
                    // outer handler, which marks the run as cancelled. Lots not yet saved are lost
                    // when the context is disposed, while batches saved earlier remain.
                    ct.ThrowIfCancellationRequested();
                    // ProcessedRecords counts the records handled before the current one.
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = "Stok kaydı işleniyor",
                        TotalRecords = result.TotalRecords,
                        ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                        CurrentItem = $"{mov.TrimmedStno} - {mov.SH_STADI}"
                    });

                    var productCode = mov.TrimmedStno;
                    if (string.IsNullOrWhiteSpace(productCode))
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    var currentStock = mov.CurrentStock;
                    // Products with zero or negative stock get no lot and are counted as skipped.
                    if (currentStock <= 0)
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    if (!productCodeToId.TryGetValue(productCode, out var productId))
                    {
                        // Missing-product warnings stop at 200 entries, but every such record is
                        // still counted as skipped.
                        if (result.Warnings.Count < 200)
                            result.Warnings.Add($"Ürün bulunamadı: {productCode} ({mov.SH_STADI})");
                        result.SkippedCount++;
                        continue;
                    }

                    // The lot number is derived only from the product code, giving one lot per
                    // product; for example, code "A100" gives "VALRETOR-DEV-A100".
                    var lotNumber = $"VALRETOR-DEV-{productCode}";

                    // Mevcut lot güncelle veya yeni oluştur
                    if (existingSet.Contains(lotNumber))
                    {
                        if (options.UpdateExisting)
                        {
                            // This looks up the lot by number alone, not by SourceType.
                            var existing = await context.Set<InventoryLot>()
                                .FirstOrDefaultAsync(l => l.LotNumber == lotNumber, ct);
                            if (existing != null)
                            {
                                // Only Quantity and AvailableQuantity are overwritten, with the
                                // new total. ReservedQuantity, the warehouse and the unit keep
                                // their stored values.
                                existing.Quantity = currentStock;
                                existing.AvailableQuantity = currentStock;
                                existing.ModifiedDate = DateTime.UtcNow;
                                result.SuccessCount++;
                            }
                        }
                        else
                        {
                            result.SkippedCount++;
                        }
                        // This path skips the batch check, so an updated lot is written by the
                        // next batch save or by the final save.
                        continue;
                    }

                    // Reserved and quarantine quantities start at zero, so the available quantity
                    // equals the full stock.
                    var lot = new InventoryLot
                    {
                        WarehouseId = defaultWarehouseId,
                        ProductId = productId,
                        LotNumber = lotNumber,
                        Quantity = currentStock,
                        AvailableQuantity = currentStock,
                        ReservedQuantity = 0,
                        QuarantineQuantity = 0,
                        UnitId = defaultUnitId,
                        QualityStatus = QualityStatus.Approved,
                        SourceType = "VALRETOR_MIGRATION",
                        ReceivedDate = DateTime.UtcNow,
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    };

                    context.Set<InventoryLot>().Add(lot);
                    // Adding the number stops a later record with the same lot number from
                    // creating a second lot.
                    existingSet.Add(lotNumber);
                    result.SuccessCount++;

                    // A save runs only when the running count of handled records reaches a
                    // multiple of BatchSize on a new-lot record. For example, with BatchSize 100,
                    // a save happens when the 100th handled record adds a lot.
                    if ((result.SuccessCount + result.FailedCount + result.SkippedCount) % options.BatchSize == 0)
                    {
                        try { await context.SaveChangesAsync(ct); }
                        catch (Exception batchEx)
                        {
                            result.Errors.Add($"Stok batch kayıt hatası: {batchEx.InnerException?.Message ?? batchEx.Message}");
                            // Clearing the tracker drops the failed batch and any unsaved updates,
                            // so later saves do not retry them. Success counts that were already
                            // added stay as they are.
                            context.ChangeTracker.Clear();
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // This handler logs only while the whole Errors list has fewer than 20
                    // entries. When SkipErrors is false, the rethrow reaches the outer catch as a
                    // general error.
                    result.FailedCount++;
                    if (result.Errors.Count < 20)
                        result.Errors.Add($"Stok {mov.TrimmedStno}: {ex.InnerException?.Message ?? ex.Message}");
                    if (!options.SkipErrors) throw;
                }
            }

            // This save flushes the rows after the last full batch. A failure here adds an
            // error and leaves IsSuccess false.
            try { await context.SaveChangesAsync(ct); result.IsSuccess = true; }
            catch (Exception finalEx) { result.Errors.Add($"Son batch kayıt hatası: {finalEx.InnerException?.Message ?? finalEx.Message}"); }
        }
        catch (OperationCanceledException) { result.IsSuccess = false; result.Errors.Add("İşlem iptal edildi."); }
        catch (Exception ex) { result.IsSuccess = false; result.Errors.Add($"Genel hata: {ex.InnerException?.Message ?? ex.Message}"); }

        // Every path that reaches this point sets EndTime here; the early returns set it
        // themselves.
        result.EndTime = DateTime.Now;
        return result;
    }
}
