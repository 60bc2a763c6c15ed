/*
 * Counts rows in a VALRETOR SQL Server database and copies product groups and product weight data
 * from it into CYRIVIA through EF Core contexts made by a factory. The connection test and
 * statistics run one scalar COUNT per source table. Group migration upserts ProductCategory rows
 * by trimmed code. The weight refresh deletes all unit conversions and rebuilds them from package
 * and case quantities inside one transaction. Each public method here reports failure through its
 * returned result object rather than an exception. The only mutable state kept across calls is a
 * case-insensitive map from partner code to partner Id, which is also written to a JSON file under
 * the application directory.
 */
using System.Data;
using CYRIVIA.Application.DTOs.Migration;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Infrastructure.Services.Migration;

public partial class ValretorMigrationService : IValretorMigrationService
{
    /// <summary>
    /// Each migration method creates its own short-lived context from this factory and disposes it
    /// when done, so no context is held across calls.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private const string ImageUrlBackupPath = @"C:\HAMURERP\resources\products\image-urls-backup.json";

    /// <summary>
    /// VALRETOR kodu → CYRIVIA Partner.Id eslestirme tablosu.
    /// Batch stok hareket migrasyonu icin bridge olarak kullanilir.
    /// </summary>
    private static string BridgeFilePath =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VeriGocLog", "valretor_bridge.json");

    /// <summary>
    /// Maps a CYRIVIA partner code to that partner's Id, comparing codes without regard to case. It
    /// lives as long as this service instance and is only ever added to, never cleared, so repeated
    /// bridge builds keep the entries from earlier runs.
    /// </summary>
    private readonly Dictionary<string, int> _valretorCodeToPartnerId = new(StringComparer.OrdinalIgnoreCase);

    public ValretorMigrationService(IDbContextFactory<CyriviaDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>Bridge dictionary'yi dosyaya kaydeder (restart sonrasi kullanmak icin).</summary>
    private void SaveBridgeToFile()
    {
        // Any failure here, such as missing write access or a full disk, is swallowed, so the
        // caller carries on with the in-memory map even when the file was not written.
        try
        {
            // BridgeFilePath is recomputed on each access from the application's base directory;
            // the VeriGocLog folder is created first because WriteAllText does not create missing
            // directories, and CreateDirectory does nothing when the folder already exists.
            var dir = Path.GetDirectoryName(BridgeFilePath)!;
            Directory.CreateDirectory(dir);
            var json = System.Text.Json.JsonSerializer.Serialize(_valretorCodeToPartnerId);
            // The dictionary is serialized as one JSON object whose property names are partner
            // codes and whose values are Ids, and any previous file is replaced whole.
            File.WriteAllText(BridgeFilePath, json);
        }
        catch { /* sessizce gec — ana akisa zarar verme */ }
    }

    /// <summary>
    /// KRALKODU bridge'ini olusturur: VALRETOR STK_STNO → CYRIVIA Product.ProductCode → Partner.FaprikKodu.
    /// KMMIKTAR tablosundaki VALRETOR cari kodlari ile CYRIVIA partner'lari eslestirmek icin gereklidir.
    /// </summary>
    private async Task EnsureValretorCodeBridgeAsync(ValretorConnectionSettings settings, CancellationToken ct)
    {
        // Zaten yuklenmis olan Partner migrasyonundan bridge kur
        await using var valretorConnection = new SqlConnection(settings.GetConnectionString());
        await valretorConnection.OpenAsync(ct);

        // VALRETOR: STK_STNO (cari kodu) → CYRIVIA Partner.FaprikKodu eslestirmesi
        var cmd = new SqlCommand(@"
            SELECT STK_STNO
            FROM DB_STOKLAR
            WHERE STK_STNO IS NOT NULL AND LTRIM(RTRIM(STK_STNO)) != ''",
            valretorConnection)
        { CommandTimeout = 300 };

        // STK_STNO tablosundaki CYRIVIA urun kodlarini topla
        var valretorProductCodes = new List<string>();
        await using (var reader = await cmd.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
                valretorProductCodes.Add(reader.GetString(0).Trim());
        }

        // CYRIVIA'deki urunleri kod ile cek (CYRIVIA.ProductCode = VALRETOR.STK_STNO)
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        var cyriviaProducts = await context.Set<Product>()
            .AsNoTracking()
            .Select(p => new { p.ProductCode })
            .ToListAsync(ct);
        var cyriviaProductCodes = cyriviaProducts.Select(p => p.ProductCode).ToList();

        // Hem VALRETOR hem CYRIVIA'de oldugu icin sadece kesismeyi al
        var matchingCodes = valretorProductCodes.Intersect(cyriviaProductCodes, StringComparer.OrdinalIgnoreCase).ToList();

        // Partner tablosundaki FaprikKodu ile bridge kur
        // KMMIKTAR'daki KCMIKODU (PGC_CRH) degerleriyle Partner.FaprikKodu eslestirilecek
        var partners = await context.Set<BusinessPartner>().AsNoTracking()
            .Select(p => new { FaprikKodu = p.PartnerCode, p.Id })
            .ToListAsync(ct);

        // The map is filled from every CYRIVIA partner that has a non-empty PartnerCode; partners
        // are read without tracking because nothing is saved back here.
        foreach (var p in partners)
        {
            if (!string.IsNullOrEmpty(p.FaprikKodu) &&
                !_valretorCodeToPartnerId.ContainsKey(p.FaprikKodu))
            {
                // The ContainsKey guard keeps the first Id seen for a code. Because the map
                // ignores case, partners coded "ab01" and "AB01" share one entry holding whichever
                // came first in the query result, and a code already present from an earlier run
                // is not overwritten.
                _valretorCodeToPartnerId[p.FaprikKodu] = p.Id;
            }
        }

        // Bridge'i dosyaya kaydet — restart sonrasi kullanmak icin
        SaveBridgeToFile();
    }

    /// <summary>
    /// Returns a result in every case instead of throwing: a failure while opening the connection
    /// or in any of the three counts becomes IsConnected false, with the exception text in
    /// ErrorDetails.
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(ValretorConnectionSettings settings, CancellationToken ct = default)
    {
        try
        {
            await using var connection = new SqlConnection(settings.GetConnectionString());
            await connection.OpenAsync(ct);

            // Count products
            await using var productCmd = new SqlCommand("SELECT COUNT(*) FROM DB_STOKLAR", connection);
            // SQL Server returns COUNT(*) as an int, so the direct cast holds; no CommandTimeout
            // is set, so each count uses the SqlCommand default.
            var productCount = (int)(await productCmd.ExecuteScalarAsync(ct))!;

            // Count customers - VALRETOR use (120-xxx) pattern
            await using var customerCmd = new SqlCommand(@"
                SELECT COUNT(*) FROM DB_CARI_SICIL
                WHERE (CS_NUM LIKE '120-%' OR CS_NUM LIKE '120.%')
                AND (CS_NUM LIKE '%-%-%' OR CS_NUM LIKE '%.%.%')", connection);
            // The filter needs a code that starts with "120-" or "120." and also contains at least
            // two hyphens or at least two dots: "120-01-005" is counted, "120-01" is not, and
            // "120.01-005" is not because it has only one of each.
            var customerCount = (int)(await customerCmd.ExecuteScalarAsync(ct))!;

            // Count suppliers - VALRETOR use (320-xxx) pattern
            await using var supplierCmd = new SqlCommand(@"
                SELECT COUNT(*) FROM DB_CARI_SICIL
                WHERE (CS_NUM LIKE '320-%' OR CS_NUM LIKE '320.%')
                AND (CS_NUM LIKE '%-%-%' OR CS_NUM LIKE '%.%.%')", connection);
            // Same filter shape as the customer count, with the prefix "320" in place of "120".
            var supplierCount = (int)(await supplierCmd.ExecuteScalarAsync(ct))!;

            return new ConnectionTestResult
            {
                IsConnected = true,
                Message = $"Bağlantı başarılı. {productCount} ürün, {customerCount} müşteri, {supplierCount} tedarikçi bulundu.",
                TotalProducts = productCount,
                TotalCustomers = customerCount,
                TotalSuppliers = supplierCount
            };
        }
        catch (Exception ex)
        {
            return new ConnectionTestResult
            {
                IsConnected = false,
                Message = "Bağlantı hatası",
                ErrorDetails = ex.Message
            };
        }
    }

    /// <summary>
    /// Opens its own connection and hands it to GetStatisticsInternalAsync; the connection is
    /// disposed when this method returns.
    /// </summary>
    public async Task<MigrationStatistics> GetStatisticsAsync(ValretorConnectionSettings settings, CancellationToken ct = default)
    {
        try
        {
            await using var connection = new SqlConnection(settings.GetConnectionString());
            await connection.OpenAsync(ct);

            return await GetStatisticsInternalAsync(connection, ct);
        }
        catch
        {
            // Failures that reach this catch, such as an unreachable server or a failing product
            // count, yield a fresh MigrationStatistics with nothing filled in, the same shape as
            // an empty source.
            return new MigrationStatistics();
        }
    }

    /// <summary>
    /// Runs one scalar query per source table, in a fixed order, on the caller's already open
    /// connection, and writes each count into its own statistics property.
    /// </summary>
    private async Task<MigrationStatistics> GetStatisticsInternalAsync(SqlConnection connection, CancellationToken ct)
    {
        var stats = new MigrationStatistics();

        // Ürünler
        await using var productCmd = new SqlCommand("SELECT COUNT(*) FROM DB_STOKLAR", connection);
        // This product count is the only query without its own try/catch, so if it fails the
        // exception leaves this method and GetStatisticsAsync returns empty statistics; the ?? 0
        // only covers a null scalar.
        stats.TotalProducts = (int)(await productCmd.ExecuteScalarAsync(ct) ?? 0);

        // Müşteriler - VALRETOR kullanım order (120-xxx)
        await using var customerCmd = new SqlCommand("SELECT COUNT(*) FROM DB_CARI_SICIL WHERE (CS_NUM LIKE '120-%' OR CS_NUM LIKE '120.%') AND (CS_NUM LIKE '%-%-%' OR CS_NUM LIKE '%.%.%')", connection);
        // Each later count is isolated: if its table is missing or the query fails, only that
        // property falls back, and the remaining counts still run.
        try { stats.TotalCustomers = (int)(await customerCmd.ExecuteScalarAsync(ct) ?? 0); } catch { stats.TotalCustomers = 0; }

        // Tedarikçiler - VALRETOR kullanım order (320-xxx)
        await using var supplierCmd = new SqlCommand("SELECT COUNT(*) FROM DB_CARI_SICIL WHERE (CS_NUM LIKE '320-%' OR CS_NUM LIKE '320.%') AND (CS_NUM LIKE '%-%-%' OR CS_NUM LIKE '%.%.%')", connection);
        try { stats.TotalSuppliers = (int)(await supplierCmd.ExecuteScalarAsync(ct) ?? 0); } catch { stats.TotalSuppliers = 0; }

        // Gruplar
        await using var groupCmd = new SqlCommand("SELECT COUNT(*) FROM DB_GRUPLAR", connection);
        try { stats.TotalGroups = (int)(await groupCmd.ExecuteScalarAsync(ct) ?? 0); } catch { stats.TotalGroups = 0; }

        // Depolar
        await using var warehouseCmd = new SqlCommand("SELECT COUNT(*) FROM DB_DEPOLAR", connection);
        try { stats.TotalWarehouses = (int)(await warehouseCmd.ExecuteScalarAsync(ct) ?? 0); } catch { stats.TotalWarehouses = 0; }

        // Üretim kayıtları
        await using var prodRecCmd = new SqlCommand("SELECT COUNT(*) FROM URT_SICIL", connection);
        try { stats.TotalProductionRecords = (int)(await prodRecCmd.ExecuteScalarAsync(ct) ?? 0); } catch { stats.TotalProductionRecords = 0; }

        // Üretim grupları
        await using var prodGrpCmd = new SqlCommand("SELECT COUNT(DISTINCT US_GRPNO) FROM URT_SICIL", connection);
        // Counts distinct US_GRPNO values in URT_SICIL rather than rows; COUNT(DISTINCT) ignores
        // NULL, so records with no group number add nothing.
        try { stats.TotalProductionGroups = (int)(await prodGrpCmd.ExecuteScalarAsync(ct) ?? 0); } catch { stats.TotalProductionGroups = 0; }

        // Üretim hareketleri
        await using var prodDataCmd = new SqlCommand("SELECT COUNT(*) FROM URT_DATA", connection);
        try { stats.TotalProductionLines = (int)(await prodDataCmd.ExecuteScalarAsync(ct) ?? 0); } catch { stats.TotalProductionLines = 0; }

        // Reçeteler
        await using var recipeCmd = new SqlCommand("SELECT COUNT(*) FROM DB_RECSICIL", connection);
        try { stats.TotalRecipes = (int)(await recipeCmd.ExecuteScalarAsync(ct) ?? 0); } catch { stats.TotalRecipes = 0; }

        // Recipe details
        await using var dataCmd = new SqlCommand("SELECT COUNT(*) FROM DB_RECDATA", connection);
        try { stats.TotalRecipeDetails = (int)(await dataCmd.ExecuteScalarAsync(ct) ?? 0); } catch { stats.TotalRecipeDetails = 0; }

        // Sales headers
        await using var saleSicilCmd = new SqlCommand("SELECT COUNT(*) FROM DB_SATISSICIL", connection);
        try { stats.TotalSalesHeaders = (int)(await saleSicilCmd.ExecuteScalarAsync(ct) ?? 0); } catch { stats.TotalSalesHeaders = 0; }

        // Sales lines
        await using var saleDataCmd = new SqlCommand("SELECT COUNT(*) FROM DB_SATISDATA", connection);
        try { stats.TotalSalesLines = (int)(await saleDataCmd.ExecuteScalarAsync(ct) ?? 0); } catch { stats.TotalSalesLines = 0; }

        // Purchase headers
        await using var purchSicilCmd = new SqlCommand("SELECT COUNT(*) FROM DB_ALIMSICIL", connection);
        try { stats.TotalPurchaseHeaders = (int)(await purchSicilCmd.ExecuteScalarAsync(ct) ?? 0); } catch { stats.TotalPurchaseHeaders = 0; }

        // Purchase lines
        await using var purchDataCmd = new SqlCommand("SELECT COUNT(*) FROM DB_ALIMDATA", connection);
        try { stats.TotalPurchaseLines = (int)(await purchDataCmd.ExecuteScalarAsync(ct) ?? 0); } catch { stats.TotalPurchaseLines = 0; }

        // Discounts
        await using var discountCmd = new SqlCommand("SELECT COUNT(*) FROM DB_DISKON", connection);
        try { stats.TotalDiscounts = (int)(await discountCmd.ExecuteScalarAsync(ct) ?? 0); } catch { stats.TotalDiscounts = 0; }

        // Customer products
        await using var custProdCmd = new SqlCommand("SELECT COUNT(*) FROM DI_STOKACIK", connection);
        try { stats.TotalCustomerProducts = (int)(await custProdCmd.ExecuteScalarAsync(ct) ?? 0); } catch { stats.TotalCustomerProducts = 0; }

        // Accounts (Hesaplar)
        await using var accountCmd = new SqlCommand("SELECT COUNT(*) FROM DB_ERP_HESPLAN", connection);
        // From here on the catch blocks are empty, so a failed count leaves the property at
        // whatever a new MigrationStatistics holds instead of assigning 0 explicitly.
        try { stats.TotalAccounts = (int)(await accountCmd.ExecuteScalarAsync(ct) ?? 0); } catch { }

        // Journal Headers (Fiş Sicil)
        await using var fissicilCmd = new SqlCommand("SELECT COUNT(*) FROM DB_ERP_FISSICIL", connection);
        try { stats.TotalJournalHeaders = (int)(await fissicilCmd.ExecuteScalarAsync(ct) ?? 0); } catch { }

        // Journal Details (Fiş Data)
        await using var fisDataCmd = new SqlCommand("SELECT COUNT(*) FROM DB_ERP_FISDATA", connection);
        try { stats.TotalJournalDetails = (int)(await fisDataCmd.ExecuteScalarAsync(ct) ?? 0); } catch { }

        // Account Openings (Hesap Devirleri)
        await using var hesDevirCmd = new SqlCommand("SELECT COUNT(*) FROM DB_ERP_HESDEVIR", connection);
        try { stats.TotalAccountOpenings = (int)(await hesDevirCmd.ExecuteScalarAsync(ct) ?? 0); } catch { }

        // Received Checks (Alınan Çekler)
        await using var ceklerCmd = new SqlCommand("SELECT COUNT(*) FROM DB_ACEKLER", connection);
        try { stats.TotalReceivedChecks = (int)(await ceklerCmd.ExecuteScalarAsync(ct) ?? 0); } catch { }

        // Issued Checks (Verilen Çekler)
        await using var bCeklerCmd = new SqlCommand("SELECT COUNT(*) FROM DB_BCEKLER", connection);
        try { stats.TotalIssuedChecks = (int)(await bCeklerCmd.ExecuteScalarAsync(ct) ?? 0); } catch { }

        // Check Results (A + B combined)
        try
        {
            // Both check-result tables are counted inside one try: if either query fails,
            // TotalCheckResults is not set at all, even when the other count succeeded.
            await using var aSonucCmd = new SqlCommand("SELECT COUNT(*) FROM DB_ACEKSONUC", connection);
            var aSonucCount = (int)(await aSonucCmd.ExecuteScalarAsync(ct) ?? 0);
            await using var bSonucCmd = new SqlCommand("SELECT COUNT(*) FROM DB_BCEKSONUC", connection);
            var bSonucCount = (int)(await bSonucCmd.ExecuteScalarAsync(ct) ?? 0);
            // Example: 40 rows in DB_ACEKSONUC and 15 in DB_BCEKSONUC give a total of 55.
            stats.TotalCheckResults = aSonucCount + bSonucCount;
        }
        catch { }

        // Transfers (Virmanlar)
        await using var transferCmd = new SqlCommand("SELECT COUNT(*) FROM DB_VIRMANLAR", connection);
        try { stats.TotalTransfers = (int)(await transferCmd.ExecuteScalarAsync(ct) ?? 0); } catch { }

        // Collection Receipts (Tahsilat Makbuzları)
        await using var tahmakbuzCmd = new SqlCommand("SELECT COUNT(*) FROM DB_TAHMAKBUZ", connection);
        try { stats.TotalCollectionReceipts = (int)(await tahmakbuzCmd.ExecuteScalarAsync(ct) ?? 0); } catch { }

        // Payment Receipts (Tediye Makbuzları)
        await using var tedmakbuzCmd = new SqlCommand("SELECT COUNT(*) FROM DB_TEDMAKBUZ", connection);
        try { stats.TotalPaymentReceipts = (int)(await tedmakbuzCmd.ExecuteScalarAsync(ct) ?? 0); } catch { }

        // Expenses (Giderler)
        await using var giderCmd = new SqlCommand("SELECT COUNT(*) FROM DB_GIDERLER", connection);
        try { stats.TotalExpenses = (int)(await giderCmd.ExecuteScalarAsync(ct) ?? 0); } catch { }

        // Current Account Openings (Cari Açılış)
        await using var cariDevirCmd = new SqlCommand("SELECT COUNT(*) FROM DB_CARIDEVIR", connection);
        try { stats.TotalCurrentAccountOpenings = (int)(await cariDevirCmd.ExecuteScalarAsync(ct) ?? 0); } catch { }

        // Stock Movements (Stok Fişleri)
        await using var stokFisCmd = new SqlCommand("SELECT COUNT(*) FROM DB_STOKHARE", connection);
        try { stats.TotalStockMovements = (int)(await stokFisCmd.ExecuteScalarAsync(ct) ?? 0); } catch { }

        return stats;
    }

    /// <summary>
    /// Copies source groups into ProductCategory rows keyed by trimmed code, adding new ones and,
    /// when options.UpdateExisting is set, renaming existing ones; every change is held in one
    /// context and written by a single SaveChangesAsync at the end.
    /// </summary>
    public async Task<MigrationResult> MigrateGroupsAsync(
        ValretorConnectionSettings settings,
        MigrationOptions options,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // StartTime and EndTime use local time, while the entity timestamps set below use UTC.
        var result = new MigrationResult { Module = "Gruplar (Kategoriler)", StartTime = DateTime.Now };

        try
        {
            // 1. Fetch Groups from VALRETOR
            var groups = await GetValretorGroupsAsync(settings, ct);
            // TotalRecords is the number of groups fetched; each group adds exactly one to
            // SuccessCount, SkippedCount or FailedCount, so their sum equals TotalRecords unless a
            // rethrow ends the loop early.
            result.TotalRecords = groups.Count;

            // 2. Write to CYRIVIA
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            foreach (var group in groups)
            {
                try
                {
                    // ProcessedRecords is the number of groups already finished, so the first
                    // report shows 0 and the report for the nth group shows n-1.
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = "Grup işleniyor",
                        TotalRecords = result.TotalRecords,
                        ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                        CurrentItem = group.PADI
                    });

                    // Find existing by code
                    var existing = await context.Set<ProductCategory>()
                        .FirstOrDefaultAsync(c => c.CategoryCode == group.PKOD.Trim(), ct);

                    // The lookup above queries the database, which does not yet hold categories
                    // added earlier in this loop, so two groups with the same trimmed PKOD both
                    // become new categories.
                    if (existing != null)
                    {
                        // The category was loaded with tracking, so changing its name here is
                        // enough for the final SaveChangesAsync to write it; no Update call is
                        // needed.
                        if (options.UpdateExisting)
                        {
                            existing.CategoryName = group.PADI.Trim();
                            existing.ModifiedDate = DateTime.UtcNow;
                            result.SuccessCount++;
                        }
                        else
                        {
                            result.SkippedCount++;
                        }
                        // An existing category is never added again: it is either renamed or
                        // counted as skipped, and its CategoryLevel and IsActive are left as they
                        // were in both cases.
                        continue;
                    }

                    // New categories are created flat, at level 1 and active, with code and name
                    // trimmed so that padded source values are not stored.
                    var category = new ProductCategory
                    {
                        CategoryCode = group.PKOD.Trim(),
                        CategoryName = group.PADI.Trim(),
                        CategoryLevel = 1,
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    };

                    context.Set<ProductCategory>().Add(category);
                    result.SuccessCount++;
                }
                catch (Exception ex)
                {
                    result.FailedCount++;
                    result.Errors.Add($"Grup {group.PKOD}: {ex.Message}");
                    // With SkipErrors off, the exception goes to the outer catch, which skips
                    // SaveChangesAsync, so nothing from this run is stored, including groups
                    // already counted as successes.
                    if (!options.SkipErrors) throw;
                }
            }

            // If this save fails, the outer catch marks the run failed, but SuccessCount still
            // holds the number of groups prepared before the save.
            await context.SaveChangesAsync(ct);

            result.IsSuccess = true;
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }

        result.EndTime = DateTime.Now;
        return result;
    }


    /// <summary>
    /// Replaces every unit conversion with ones derived from the source package weight
    /// (STK_PAKET_ICI) and case quantity (STK_KOLI_ICI), and updates product NetWeight to match.
    /// The delete, the reads and the inserts run under one transaction that is committed only after
    /// the final save.
    /// </summary>
    public async Task<MigrationResult> RefreshWeightConversionsAsync(
        ValretorConnectionSettings settings,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        var result = new MigrationResult { Module = "Agirlik Donusumleri Yenileme", StartTime = DateTime.Now };

        try
        {
            progress?.Report(new MigrationProgress
            {
                Module = result.Module,
                CurrentOperation = "Mevcut birim donusumleri siliniyor...",
                TotalRecords = 0,
                ProcessedRecords = 0
            });

            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            // The delete and the rebuild share one transaction, so a failed fetch or save leaves
            // the existing conversions in place.
            await using var transaction = await context.Database.BeginTransactionAsync(ct);

            // 1. Remove ALL existing ProductUnitConversion records
            var deletedCount = await context.ProductUnitConversions.ExecuteDeleteAsync(ct);
            // ExecuteDeleteAsync runs at once as a single DELETE inside the transaction, without
            // loading entities; the row count it returns is reported as a warning.
            result.Warnings.Add($"Silinen mevcut donusum: {deletedCount}");

            // 2. Fetch products
            progress?.Report(new MigrationProgress
            {
                Module = result.Module,
                CurrentOperation = "VALRETOR2013 urunleri okunuyor...",
                TotalRecords = 0,
                ProcessedRecords = 0
            });

            // Source products are read in pages of 500, and the offset moves by the number of rows
            // actually returned; for 1,234 products the calls return 500, 500, 234 and then 0,
            // which ends the loop after four calls.
            const int batchSize = 500;
            var allValretorProducts = new List<ValretorProductDto>();
            int batchOffset = 0;
            while (true)
            {
                var batch = await GetValretorProductsAsync(settings, batchOffset, batchSize, ct);
                if (batch.Count == 0) break;
                allValretorProducts.AddRange(batch);
                batchOffset += batch.Count;
            }

            // TotalRecords counts only products that yield at least one conversion; products with
            // neither value positive are left out of every counter and produce no progress report.
            result.TotalRecords = allValretorProducts.Count(k => k.STK_PAKET_ICI > 0 || k.STK_KOLI_ICI > 0);

            // 3. Load CYRIVIA products by ProductCode; when codes repeat, the first product keeps it
            var cyriviaProducts = (await context.Set<Product>().ToListAsync(ct))
                .DistinctBy(p => p.ProductCode).ToDictionary(p => p.ProductCode, p => p);

            // 4. Load existing Unit IDs for AD, GR, KG and KOL
            var unitMap = await context.Set<Unit>()
                .ToDictionaryAsync(u => u.UnitCode, u => u.Id, ct);
            // Unit Ids are looked up by code, and a code missing from Unit falls back to the fixed
            // Id given here. Building unitMap throws if two units share a UnitCode, which ends the
            // run in the outer catch and rolls back the delete.
            int unitAD = unitMap.GetValueOrDefault("AD", 1);
            int unitGR = unitMap.GetValueOrDefault("GR", 7);
            int unitKOL = unitMap.GetValueOrDefault("KOL", 3);
            int unitKG = unitMap.GetValueOrDefault("KG", 6);

            int conversionsCreated = 0;
            int productsUpdated = 0;

            // 5. For each VALRETOR product with STK_PAKET_ICI or STK_KOLI_ICI, create conversions
            foreach (var item in allValretorProducts)
            {
                // A product with only one of the two values positive still gets the conversions
                // for that value alone.
                if (item.STK_PAKET_ICI <= 0 && item.STK_KOLI_ICI <= 0) continue;

                var code = item.STK_STNO.Trim();
                // The dictionary uses the default ordinal comparer, so the trimmed source code
                // must equal ProductCode exactly, case included; where CYRIVIA holds several
                // products with one code, only the first one loaded gets conversions. Unmatched
                // codes count as skipped and produce no progress report.
                if (!cyriviaProducts.TryGetValue(code, out var cyriviaProduct))
                {
                    result.SkippedCount++;
                    continue;
                }

                try
                {
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = "Birim donusumleri olusturuluyor",
                        TotalRecords = result.TotalRecords,
                        ProcessedRecords = conversionsCreated,
                        CurrentItem = $"{code} - {item.STK_STADI.Trim()}"
                    });

                    // Example: STK_PAKET_ICI 0.25 kg gives NetWeight 250 and two conversions,
                    // AD→GR with factor 250 and AD→KG with factor 0.25; if STK_KOLI_ICI is 12 as
                    // well, a third one, KOL→AD with factor 12, is added, so conversionsCreated
                    // rises by 3.
                    if (item.STK_PAKET_ICI > 0)
                    {
                        // Update Product.NetWeight with PAKET_ICI (VALRETOR Kg → CYRIVIA Gram)
                        var newWeightGram = item.STK_PAKET_ICI * 1000m;
                        // Products were loaded with tracking, so assigning NetWeight is enough for
                        // the final save. productsUpdated counts only real changes, while the
                        // conversions below are added every time because all old ones were
                        // deleted.
                        if (cyriviaProduct.NetWeight != newWeightGram)
                        {
                            cyriviaProduct.NetWeight = newWeightGram;
                            cyriviaProduct.ModifiedDate = DateTime.UtcNow;
                            productsUpdated++;
                        }

                        // AD → GR conversion (Gram)
                        context.ProductUnitConversions.Add(new ProductUnitConversion
                        {
                            ProductId = cyriviaProduct.Id,
                            FromUnitId = unitAD,
                            ToUnitId = unitGR,
                            ConversionFactor = newWeightGram,
                            Description = $"1 adet = {newWeightGram:N0} gram (VALRETOR2013)",
                            IsActive = true,
                            CreatedDate = DateTime.UtcNow
                        });
                        conversionsCreated++;

                        // AD → KG conversion (Kilogram)
                        context.ProductUnitConversions.Add(new ProductUnitConversion
                        {
                            ProductId = cyriviaProduct.Id,
                            FromUnitId = unitAD,
                            ToUnitId = unitKG,
                            ConversionFactor = item.STK_PAKET_ICI,
                            Description = $"1 adet = {item.STK_PAKET_ICI:N3} kg (VALRETOR2013)",
                            IsActive = true,
                            CreatedDate = DateTime.UtcNow
                        });
                        conversionsCreated++;
                    }

                    if (item.STK_KOLI_ICI > 0)
                    {
                        // KOL → AD conversion (Koliden Adede)
                        context.ProductUnitConversions.Add(new ProductUnitConversion
                        {
                            ProductId = cyriviaProduct.Id,
                            FromUnitId = unitKOL,
                            ToUnitId = unitAD,
                            ConversionFactor = item.STK_KOLI_ICI,
                            Description = $"1 koli = {item.STK_KOLI_ICI:N0} adet (VALRETOR2013)",
                            IsActive = true,
                            CreatedDate = DateTime.UtcNow
                        });
                        conversionsCreated++;
                    }

                    // SuccessCount counts products, not conversions: a product that yields three
                    // conversions adds one here.
                    result.SuccessCount++;
                }
                catch (Exception ex)
                {
                    result.FailedCount++;
                    result.Errors.Add($"Urun {code}: {ex.Message}");
                }
            }

            // Nothing inserted is written until this save, and nothing becomes permanent until the
            // commit; if any earlier step throws, the transaction is disposed without a commit and
            // the deleted conversions remain in place.
            await context.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);

            result.IsSuccess = true;
            // The two totals are inserted ahead of the deleted-count warning, so Warnings reads in
            // this order: updated products, created conversions, deleted conversions.
            result.Warnings.Insert(0, $"Guncellenen urunler (NetWeight): {productsUpdated}");
            result.Warnings.Insert(1, $"Olusturulan birim donusumleri (AD→GR + AD→KG + KOL→AD): {conversionsCreated}");
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }

        result.EndTime = DateTime.Now;
        return result;
    }
}
