/*
 * Copies net opening stock from a legacy SQL Server table, DB_STOKDEVIR, into InventoryLot rows
 * through an EF Core context factory. The method first checks that the table exists and finds its
 * columns by matching name fragments. It then runs one grouped query and buffers the rows in
 * memory before opening the target context. Stock numbers are mapped to products and depot codes
 * to active warehouses, and each row becomes a new lot or updates an existing lot whose number is
 * built from both codes. A missing table, missing key columns or no usable rows ends early as a
 * success with a warning, while cancellation and exceptions are recorded as errors in the returned
 * MigrationResult.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
namespace CYRIVIA.Infrastructure.Services.Migration;

public partial class ValretorMigrationService : IValretorMigrationService
{
    /// <summary>
    /// DB_STOKDEVIR — Stok Açılış Hareketleri (Net miktarlar).
    /// Bu metot, Valretor'ın devir/açılış tablosundaki net stok durumunu Parti (InventoryLot) olarak CYRIVIA'ye aktarır.
    /// </summary>
    public async Task<MigrationResult> MigrateStockOpeningFromDevirAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
    {
        var result = new MigrationResult
        {
            Module = "Stok Açılış Deviri (DB_STOKDEVIR)",
            StartTime = DateTime.Now
        };

        try
        {
            var connectionString = settings.GetConnectionString();

            // Tablo var mı kontrolü
            using (var checkConn = new SqlConnection(connectionString))
            {
                await checkConn.OpenAsync(ct);
                using var checkCmd = new SqlCommand(
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'DB_STOKDEVIR'",
                    checkConn);
                // COUNT(*) comes back as an int, and the null fallback covers a null scalar.
                var exists = (int)(await checkCmd.ExecuteScalarAsync(ct) ?? 0) > 0;
                if (!exists)
                {
                    // A missing table is not a failure: the result is marked successful and only a
                    // warning is recorded.
                    result.IsSuccess = true;
                    result.Warnings.Add("DB_STOKDEVIR tablosu bulunamadı — stok açılış deviri atlandı.");
                    result.EndTime = DateTime.Now;
                    return result;
                }
            }

            // Okunan veriyi topla, sonra ürün/depo map'li olarak aktar
            var devirRows = new List<(string StNo, string DepNo, decimal Adet, decimal Maliyet, DateTime Tarih)>();

            using (var srcConn = new SqlConnection(connectionString))
            {
                await srcConn.OpenAsync(ct);
                // TOP 0 returns no rows, so only the column metadata is read. Names are stored
                // without regard to case.
                var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var cmd = new SqlCommand("SELECT TOP 0 * FROM DB_STOKDEVIR", srcConn))
                using (var r = await cmd.ExecuteReaderAsync(ct))
                {
                    for (int i = 0; i < r.FieldCount; i++)
                        columns.Add(r.GetName(i));
                }

                // Each column is the first name containing a fragment. When several names match,
                // the pick depends on the set's enumeration order.
                string stnoCol = columns.FirstOrDefault(c => c.Contains("STNO")) ?? "";
                string adetCol = columns.FirstOrDefault(c => c.Contains("ADET")) ?? "";
                // The depot column prefers a name containing both DEP and NO, and falls back to
                // one containing FIRMA.
                string depCol = columns.FirstOrDefault(c => c.Contains("DEP") && c.Contains("NO"))
                    ?? columns.FirstOrDefault(c => c.Contains("FIRMA"))
                    ?? "";
                string malCol = columns.FirstOrDefault(c => c.Contains("MAL") || c.Contains("FIY")) ?? "";
                string tarCol = columns.FirstOrDefault(c => c.Contains("TAR")) ?? "";

                // STNO and ADET are required. Without them the module returns success with a
                // warning listing every column found.
                if (string.IsNullOrEmpty(stnoCol) || string.IsNullOrEmpty(adetCol))
                {
                    result.Warnings.Add($"DB_STOKDEVIR'de gerekli kolonlar bulunamadı (STNO={stnoCol}, ADET={adetCol}). Mevcut kolonlar: {string.Join(", ", columns)}. Atlanıyor.");
                    result.IsSuccess = true;
                    result.EndTime = DateTime.Now;
                    return result;
                }

                if (string.IsNullOrEmpty(depCol) || string.IsNullOrEmpty(malCol) || string.IsNullOrEmpty(tarCol))
                    result.Warnings.Add($"DB_STOKDEVIR'de isteğe bağlı kolonlar bulunamadı (DEP={depCol}, MAL={malCol}, TAR={tarCol}). Varsayılan değerler kullanıldı.");
                // Missing optional columns become literals so the query still runs: an empty
                // depot, zero cost and the date '19000101'. The depot joins the GROUP BY only when
                // a real column exists.
                string depExpr = string.IsNullOrEmpty(depCol) ? "''" : depCol;
                string malExpr = string.IsNullOrEmpty(malCol) ? "0" : malCol;
                string tarExpr = string.IsNullOrEmpty(tarCol) ? "'19000101'" : tarCol;
                string depGroup = string.IsNullOrEmpty(depCol) ? "" : $", {depCol}";
                // The query gives one row per stock number and depot, with summed quantity,
                // average cost and latest date. For example, depot 01 rows with quantities 5 and 3
                // and costs 10 and 14 give ADET 8 and MALIYET 12.
                var sql = $@"
                    SELECT RTRIM(ISNULL({stnoCol},'')) AS STNO,
                           RTRIM(ISNULL({depExpr},'')) AS DEPNO,
                           ISNULL(SUM({adetCol}),0) AS ADET,
                           ISNULL(AVG({malExpr}),0) AS MALIYET,
                           ISNULL(MAX({tarExpr}),'19000101') AS TAR
                    FROM DB_STOKDEVIR WITH (NOLOCK)
                    GROUP BY {stnoCol}{depGroup}";

                using var devCmd = new SqlCommand(sql, srcConn);
                devCmd.CommandTimeout = 120;
                using var reader = await devCmd.ExecuteReaderAsync(ct);

                while (await reader.ReadAsync(ct))
                {
                    var stNo = reader["STNO"]?.ToString() ?? "";
                    var depNo = reader["DEPNO"]?.ToString() ?? "";
                    var adet = Convert.ToDecimal(reader["ADET"]);
                    var maliyet = Convert.ToDecimal(reader["MALIYET"]);
                    // Only text in exact yyyyMMdd form parses. Any other text leaves tarih at
                    // default, which is replaced by today. The '19000101' fallback parses to 1
                    // January 1900 and is kept.
                    DateTime.TryParseExact(reader["TAR"]?.ToString() ?? "", "yyyyMMdd",
                        null, System.Globalization.DateTimeStyles.None, out var tarih);
                    if (tarih == default) tarih = DateTime.Today;

                    // Rows with a blank stock number or a zero or negative net quantity are
                    // dropped, so TotalRecords counts only kept rows.
                    if (!string.IsNullOrWhiteSpace(stNo) && adet > 0)
                        devirRows.Add((stNo, depNo, adet, maliyet, tarih));
                }
            }

            result.TotalRecords = devirRows.Count;

            if (devirRows.Count == 0)
            {
                result.IsSuccess = true;
                result.Warnings.Add("DB_STOKDEVIR tablosunda kayıt bulunamadı.");
                result.EndTime = DateTime.Now;
                return result;
            }

            // The target context is opened only after the source connection has closed. The
            // product map is keyed by the trimmed LegacyCode, or ProductCode when that is null. A
            // duplicate key makes ToDictionaryAsync throw, which ends in the general catch.
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // Ürün ve depo eşleştirmelerini hazırla
            var legacyMap = await context.Set<Product>()
                .Select(p => new { p.Id, p.LegacyCode, p.ProductCode, p.BaseUnitId })
                .ToDictionaryAsync(p => (p.LegacyCode ?? p.ProductCode).Trim(), p => (p.Id, p.BaseUnitId),
                    StringComparer.OrdinalIgnoreCase, ct);

            // Only active warehouses are mapped, keyed by trimmed code without regard to case.
            var warehouseMap = await context.Set<Domain.Entities.MDM.Warehouse>()
                .Where(w => w.IsActive)
                .ToDictionaryAsync(w => w.WarehouseCode.Trim(), w => w.Id,
                    StringComparer.OrdinalIgnoreCase, ct);

            // The default warehouse is the first value in the map. When no warehouse is active the
            // value is 0, and the option's id is used instead.
            var defaultWhId2 = warehouseMap.Values.FirstOrDefault();
            if (defaultWhId2 == 0) defaultWhId2 = options.DefaultWarehouseId;

            // The query has no ordering, so either KG or AD may be returned when both exist.
            var defaultUnitId2 = await context.Set<Unit>()
                .Where(u => u.UnitCode == "KG" || u.UnitCode == "AD")
                .Select(u => u.Id)
                .FirstOrDefaultAsync(ct);
            if (defaultUnitId2 == 0) defaultUnitId2 = options.DefaultUnitId;

            // Mevcut devir lotlarını al (güncelleme için)
            var existingLots = await context.Set<CYRIVIA.Domain.Entities.Warehouse.InventoryLot>()
                .Where(l => l.SourceType == "VALRETOR_STOKDEVIR")
                .Select(l => l.LotNumber)
                .ToListAsync(ct);
            // The set holds lot numbers already imported from this source. Lots added during this
            // run join it as well.
            var existingLotSet = new HashSet<string>(existingLots, StringComparer.OrdinalIgnoreCase);

            foreach (var (stNo, depNo, adet, maliyet, tarih) in devirRows)
            {
                // Batches saved before a cancellation stay committed.
                ct.ThrowIfCancellationRequested();

                // Stock numbers with no matching product are skipped without a warning.
                if (!legacyMap.TryGetValue(stNo, out var productInfo))
                {
                    result.SkippedCount++;
                    continue;
                }

                // A blank or unknown depot falls back to the default warehouse, but the lot number
                // still uses the raw depot code.
                var warehouseId = string.IsNullOrWhiteSpace(depNo) || !warehouseMap.TryGetValue(depNo, out var whId)
                    ? defaultWhId2
                    : whId;

                // Lot numarası: SDV-<ST_NO>-<DEP_NO>
                var lotNumber = $"SDV-{stNo}-{depNo}".TrimEnd('-');

                // Stock A100 at depot 01 gives lot SDV-A100-01. With a blank depot, SDV-A100- is
                // trimmed to SDV-A100.
                if (existingLotSet.Contains(lotNumber))
                {
                    // The update looks up the lot by number alone. It changes quantities and cost
                    // but leaves warehouse, unit and date as they were. Unlike an insert, it
                    // stores a zero cost as 0 rather than null.
                    if (options.UpdateExisting)
                    {
                        // Mevcut lotu güncelle
                        var existingLot = await context.Set<CYRIVIA.Domain.Entities.Warehouse.InventoryLot>()
                            .FirstOrDefaultAsync(l => l.LotNumber == lotNumber, ct);
                        if (existingLot != null)
                        {
                            existingLot.Quantity = adet;
                            existingLot.AvailableQuantity = adet;
                            existingLot.UnitCost = maliyet;
                            existingLot.ModifiedDate = DateTime.UtcNow;
                            result.SuccessCount++;
                        }
                    }
                    else
                    {
                        result.SkippedCount++;
                    }
                    continue;
                }

                // Yeni lot oluştur
                var newLot = new CYRIVIA.Domain.Entities.Warehouse.InventoryLot
                {
                    WarehouseId = warehouseId,
                    ProductId = productInfo.Id,
                    LotNumber = lotNumber,
                    Quantity = adet,
                    AvailableQuantity = adet,
                    ReservedQuantity = 0,
                    UnitId = productInfo.BaseUnitId > 0 ? productInfo.BaseUnitId : defaultUnitId2,
                    UnitCost = maliyet > 0 ? maliyet : null,
                    QualityStatus = CYRIVIA.Domain.Enums.QualityStatus.Passed,
                    SourceType = "VALRETOR_STOKDEVIR",
                    ReceivedDate = tarih,
                    IsActive = true,
                    CreatedDate = DateTime.UtcNow
                };

                context.Set<CYRIVIA.Domain.Entities.Warehouse.InventoryLot>().Add(newLot);
                existingLotSet.Add(lotNumber);
                // SuccessCount includes updates, yet the batch check below runs only after an
                // insert.
                result.SuccessCount++;

                // A save runs every time SuccessCount reaches a multiple of BatchSize. A BatchSize
                // of 0 throws DivideByZeroException, which is caught as a general error.
                if (result.SuccessCount % options.BatchSize == 0)
                {
                    await context.SaveChangesAsync(ct);
                    // Clearing after each save keeps the tracker small. Tracked updates are
                    // written by the save just before it.
                    context.ChangeTracker.Clear();
                }
            }

            // This saves the last partial batch. Earlier batches are already committed, so a
            // failure here leaves a partial import.
            await context.SaveChangesAsync(ct);
            result.IsSuccess = true;
        }
        catch (OperationCanceledException)
        {
            result.IsSuccess = false;
            result.Errors.Add("İşlem iptal edildi.");
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            // The inner exception's message is preferred, since it usually carries the database
            // error raised during SaveChanges.
            result.Errors.Add($"Genel hata: {ex.InnerException?.Message ?? ex.Message}");
        }

        // EndTime is set for both the error paths and the success path.
        result.EndTime = DateTime.Now;
        return result;
    }
}
