/*
 * Moves data from a VALRETOR source database into CYRIVIA through EF Core contexts created by
 * _contextFactory, one module per call, and reports each run as a MigrationResult with counts,
 * errors, warnings and start and end times. MigrateProductionDataAsync chains the production
 * group, order and line steps and adds up their results. The region update and the contact reload
 * first read DB_CARBOLGE and DB_CARYETKILI with raw SqlClient queries, and only then open a
 * context to write. Contact matching depends on EnsureValretorCodeBridgeAsync filling
 * _valretorCodeToPartnerId first. The private helpers turn source flags into status and line-type
 * values and build packaging orders.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Infrastructure.Services.Migration;

/// <summary>
/// VALRETOR ERP'den CYRIVIA'ye veri aktarım servisi
/// </summary>
public partial class ValretorMigrationService : IValretorMigrationService
{
    #region Production Groups Migration

    /// <summary>
    /// Üretim gruplarını göç et (US_GRPNO + US_GRPAD → CYRIVIA.ProductionGroup)
    /// </summary>
    public async Task<MigrationResult> MigrateProductionGroupsAsync(
        ValretorConnectionSettings settings,
        MigrationOptions options,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // StartTime and EndTime use local time, while entity dates below use UtcNow. Every
        // exception is caught, so the result is always returned and failures show up in Errors
        // rather than being thrown to the caller.
        var result = new MigrationResult { Module = "Üretim Grupları", StartTime = DateTime.Now };

        try
        {
            // 1. VALRETOR'dan üretim gruplarını oku
            var valretorGroups = await GetValretorProductionGroupsAsync(settings, ct);
            // TotalRecords is the number of source rows read. The success, failed and skipped
            // counts add up to it only when the loop runs to the end without stopping.
            result.TotalRecords = valretorGroups.Count;

            // 2. CYRIVIA'ye göç et
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // All inserts and updates stay tracked in one context and are written by the single
            // SaveChangesAsync after the loop. If the loop stops with an exception, nothing from
            // this run reaches the database.
            foreach (var valretorGroup in valretorGroups)
            {
                try
                {
                    // ProcessedRecords counts the rows finished before this one, so the first
                    // report shows 0.
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = "Üretim grubu işleniyor",
                        TotalRecords = result.TotalRecords,
                        ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                        CurrentItem = valretorGroup.US_GRPAD
                    });

                    // The trimmed code is the match key, so source codes that differ only in
                    // surrounding spaces map to the same group.
                    var groupCode = valretorGroup.US_GRPNO.Trim();

                    // Mevcut kaydı kontrol et
                    var existingGroup = await context.Set<ProductionGroup>()
                        .FirstOrDefaultAsync(g => g.GroupCode == groupCode, ct);

                    // The lookup queries the database, not the unsaved groups added earlier in
                    // this loop. Two source rows with the same trimmed code therefore both reach
                    // the insert path.
                    if (existingGroup != null)
                    {
                        // With UpdateExisting set, only the name and ModifiedDate change, and the
                        // update counts as a success; otherwise the row is skipped. A blank source
                        // name falls back to the code, e.g. code " 07 " with an empty name gives
                        // GroupName "07".
                        if (options.UpdateExisting)
                        {
                            existingGroup.GroupName = !string.IsNullOrWhiteSpace(valretorGroup.US_GRPAD)
                                ? valretorGroup.US_GRPAD.Trim() : groupCode;
                            existingGroup.ModifiedDate = DateTime.UtcNow;
                            result.SuccessCount++;
                        }
                        else
                        {
                            result.SkippedCount++;
                        }
                        continue;
                    }

                    // Yeni üretim grubu ekle
                    var cyriviaGroup = new ProductionGroup
                    {
                        GroupCode = groupCode,
                        GroupName = !string.IsNullOrWhiteSpace(valretorGroup.US_GRPAD)
                            ? valretorGroup.US_GRPAD.Trim() : groupCode,
                        Description = $"VALRETOR'dan göç edildi. Kayıt sayısı: {valretorGroup.RecordCount}",
                        IsActive = true,
                        SortOrder = 0,
                        CreatedDate = DateTime.UtcNow
                    };

                    // Add only starts tracking the entity; it is written with the rest at the end.
                    context.Set<ProductionGroup>().Add(cyriviaGroup);
                    result.SuccessCount++;
                }
                catch (Exception ex)
                {
                    // A failed row is counted and logged with its untrimmed code. With SkipErrors
                    // false, the rethrow lands in the outer catch, which marks the whole module
                    // failed and skips the save.
                    result.FailedCount++;
                    result.Errors.Add($"Üretim Grubu {valretorGroup.US_GRPNO}: {ex.Message}");
                    if (!options.SkipErrors) throw;
                }
            }

            await context.SaveChangesAsync(ct);
            // IsSuccess stays true even when SkipErrors let some rows fail, so callers also need
            // to read FailedCount and Errors.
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

    #endregion

    #region Production Orders Migration

    /// <summary>
    /// Tüm üretim modüllerini göç et (Groups → Orders → Lines)
    /// </summary>
    public async Task<MigrationResult> MigrateProductionDataAsync(
        ValretorConnectionSettings settings,
        MigrationOptions options,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Child results are folded in one step at a time, so Errors and Warnings keep the order
        // groups, orders, lines.
        var result = new MigrationResult { Module = "Üretim Verileri", StartTime = DateTime.Now };

        try
        {
            // 1. Üretim Grupları
            progress?.Report(new MigrationProgress
            {
                Module = result.Module,
                CurrentOperation = "Üretim grupları göç ediliyor..."
            });

            // MigrateProductionGroupsAsync catches its own exceptions and returns a result, so a
            // failed group step does not stop the orders step from running.
            var groupsResult = await MigrateProductionGroupsAsync(settings, options, progress, ct);
            result.SuccessCount += groupsResult.SuccessCount;
            result.FailedCount += groupsResult.FailedCount;
            result.SkippedCount += groupsResult.SkippedCount;
            result.Errors.AddRange(groupsResult.Errors);
            result.Warnings.AddRange(groupsResult.Warnings);

            // Cancellation is checked only between steps. When it is set, the counts gathered so
            // far are kept, TotalRecords has not yet been assigned here, and the run returns as
            // failed.
            if (ct.IsCancellationRequested)
            {
                result.IsSuccess = false;
                result.Errors.Add("İşlem iptal edildi.");
                result.EndTime = DateTime.Now;
                return result;
            }

            // 2. Üretim Emirleri
            progress?.Report(new MigrationProgress
            {
                Module = result.Module,
                CurrentOperation = "Üretim emirleri göç ediliyor..."
            });

            var ordersResult = await MigrateProductionOrdersAsync(settings, options, progress, ct);
            result.SuccessCount += ordersResult.SuccessCount;
            result.FailedCount += ordersResult.FailedCount;
            result.SkippedCount += ordersResult.SkippedCount;
            result.Errors.AddRange(ordersResult.Errors);
            result.Warnings.AddRange(ordersResult.Warnings);

            if (ct.IsCancellationRequested)
            {
                result.IsSuccess = false;
                result.Errors.Add("İşlem iptal edildi.");
                result.EndTime = DateTime.Now;
                return result;
            }

            // 3. Üretim Satırları
            progress?.Report(new MigrationProgress
            {
                Module = result.Module,
                CurrentOperation = "Üretim satırları göç ediliyor..."
            });

            var linesResult = await MigrateProductionLinesAsync(settings, options, progress, ct);
            result.SuccessCount += linesResult.SuccessCount;
            result.FailedCount += linesResult.FailedCount;
            result.SkippedCount += linesResult.SkippedCount;
            result.Errors.AddRange(linesResult.Errors);
            result.Warnings.AddRange(linesResult.Warnings);

            // TotalRecords here is the sum of the child outcome counts, not a count of source
            // rows; e.g. 10 group successes, 2 order failures and 3 line skips give 15.
            result.TotalRecords = result.SuccessCount + result.FailedCount + result.SkippedCount;
            // The combined run succeeds only when all three steps report success.
            result.IsSuccess = groupsResult.IsSuccess && ordersResult.IsSuccess && linesResult.IsSuccess;
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }

        result.EndTime = DateTime.Now;
        return result;
    }

    #region Private Helper Methods - Production

    /// <summary>
    /// Copies the planned quantity, both completion flags and the derived status onto an existing
    /// order, and stamps ModifiedDate in UTC.
    /// </summary>
    private void UpdateProductionOrderFromValretor(ProductionOrder existing, ValretorProductionHeaderDto valretor,
        Dictionary<string, int> productLookup, Dictionary<string, int> productionGroups)
    {
        existing.PlannedQuantity = valretor.US_HAMUR;
        existing.IsProductionComplete = valretor.US_UIMAL;
        existing.IsPackagingComplete = valretor.US_PAKET;
        existing.Status = DetermineProductionStatus(valretor);
        existing.ModifiedDate = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns true for exactly the three listed strings. The comparison is case-sensitive and
    /// untrimmed, so "mamul" or "Mamul " gives false.
    /// </summary>
    private bool IsPackagingOrder(string outputProductType)
    {
        return outputProductType == "Mamul" || outputProductType == "Ticari" || outputProductType == "TicariMal";
    }

    /// <summary>
    /// Builds a packaging order dated from the source header, planned to start on the header date
    /// and end one day later. ActualEndTime is set to header date plus one day only when both
    /// production and packaging flags are set, which matches the Completed case of
    /// DeterminePackagingStatus. Planned and actual source quantity get the same value, and
    /// Priority is always 5.
    /// </summary>
    private PackagingOrder CreatePackagingOrderFromValretor(ValretorProductionHeaderDto header,
        int sourceProductId, decimal sourceQuantity, int? bomId, int productionGroupId, int sourceUnitId)
    {
        return new PackagingOrder
        {
            OrderNumber = header.US_NUM.Trim(),
            OrderDate = header.US_TARIH,
            PlannedStartDate = header.US_TARIH,
            PlannedEndDate = header.US_TARIH.AddDays(1),
            ActualStartTime = header.US_TARIH,
            ActualEndTime = header.US_UIMAL && header.US_PAKET ? header.US_TARIH.AddDays(1) : null,
            SourceProductId = sourceProductId,
            PlannedSourceQuantity = sourceQuantity,
            ActualSourceQuantity = sourceQuantity,
            SourceUnitId = sourceUnitId,
            BOMId = bomId,
            Status = DeterminePackagingStatus(header),
            Priority = 5,
            Notes = $"VALRETOR göç: {header.US_GRPAD?.Trim()}",
            CreatedDate = DateTime.UtcNow,
        };
    }

    private CYRIVIA.Domain.Entities.Production.PackagingOrderStatus DeterminePackagingStatus(ValretorProductionHeaderDto order)
    {
        if (order.US_UIMAL && order.US_PAKET) return CYRIVIA.Domain.Entities.Production.PackagingOrderStatus.Completed;
        if (order.US_UIMAL) return CYRIVIA.Domain.Entities.Production.PackagingOrderStatus.InProgress;
        // A header with neither flag set is also reported as InProgress. Only both flags together
        // give Completed.
        return CYRIVIA.Domain.Entities.Production.PackagingOrderStatus.InProgress;
    }

    private ProductionStatus DetermineProductionStatus(ValretorProductionHeaderDto order)
    {
        if (order.US_UIMAL && order.US_PAKET) return ProductionStatus.Completed;
        if (order.US_UIMAL) return ProductionStatus.InProgress;
        // This mapping mirrors DeterminePackagingStatus: both flags give Completed, and
        // everything else gives InProgress.
        return ProductionStatus.InProgress;
    }

    private ProductionLineType DetermineLineType(ValretorProductionLineDto line)
    {
        // UR_SARF = sarf (1), UR_IMAL = imalat (3), default = Material (1)
        if (line.UR_SARF) return ProductionLineType.RawMaterialConsumption;
        // UR_SARF is tested first, so a line with both flags set is treated as consumption.
        if (line.UR_IMAL) return ProductionLineType.FinishedProduction;
        return ProductionLineType.RawMaterialConsumption;
    }

    #endregion

    #region Private Helper Methods - Shared

    /// <summary>
    /// VALRETOR hesap kodunu kategorize eder: BANKA, KASA, MUSTERI, TEDARIKCI, FINANS, DIGER
    /// </summary>
    private static string CategorizeAccountCode(string code)
    {
        // The code must not be null, because Replace is called on it first. Dashes become dots
        // before any test, so "102-05" is read as "102.05" and gives BANKA. A code without a
        // separator that only begins with a prefix, such as "1020", matches no branch and gives
        // DIGER.
        var normalized = code.Replace("-", ".").Trim();

        // 102.xx → Banka
        if (normalized.StartsWith("102.") || normalized.StartsWith("102-") || normalized == "102")
            return "BANKA";

        // 100.xx → Kasa
        if (normalized.StartsWith("100.") || normalized.StartsWith("100-") || normalized == "100")
            return "KASA";

        // 108.x → Kasa
        if (normalized.StartsWith("108.") || normalized.StartsWith("108-") || normalized == "108")
            return "KASA";

        // 120.xx → Alıcılar (Müşteri)
        if (normalized.StartsWith("120.") || normalized == "120")
            return "MUSTERI";

        // 320.xx → Tedarikçi / Satıcı
        if (normalized.StartsWith("320.") || normalized == "320")
            return "TEDARIKCI";

        // 300.xx - 309.xx → Finans / Banka Krediler
        if (normalized.StartsWith("300.") || normalized.StartsWith("301.") ||
            normalized.StartsWith("302.") || normalized.StartsWith("303.") ||
            normalized.StartsWith("304.") || normalized.StartsWith("305.") ||
            normalized.StartsWith("306.") || normalized.StartsWith("307.") ||
            normalized.StartsWith("308.") || normalized.StartsWith("309."))
            return "FINANS";

        // Anything not matched above, such as "121.01" or "329.10", falls through to here.
        return "DIGER";
    }

    #endregion

    #endregion

    #region CAR_BOLGE Update - DB_CARBOLGE

    /// <summary>
    /// DB_CARBOLGE tablosundan bölge değerlerini çekip MDM.BusinessPartner'ı günceller
    /// İlk göçte boş gelen RegionCode değerlerini günceller
    /// </summary>
    public async Task<MigrationResult> MigrateCarBolgeAsync(
        ValretorConnectionSettings settings, MigrationOptions options,
        IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
    {
        // Each region value read from DB_CARBOLGE is written onto the matching business partner's
        // RegionCode. Rows with no matching partner, or with an unchanged value, are counted as
        // skipped.
        var result = new MigrationResult { Module = "Cari Bölgeler (DB_CARBOLGE)", StartTime = DateTime.Now };
        try
        {
            // Two separate connections are opened from this string: the first only for the table
            // check, the second for column discovery and the data read.
            var connStr = settings.GetConnectionString();

            // DB_CARBOLGE tablo varlığını kontrol et
            using (var conn = new Microsoft.Data.SqlClient.SqlConnection(connStr))
            {
                await conn.OpenAsync(ct);
                using var chkCmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'DB_CARBOLGE'", conn);
                // A null or zero count means the table is absent. That case is reported as a
                // warning with IsSuccess true, so callers see a successful run in which nothing
                // was done.
                if ((int?)await chkCmd.ExecuteScalarAsync(ct) is not > 0)
                {
                    result.IsSuccess = true;
                    result.Warnings.Add("DB_CARBOLGE tablosu bulunamadı — bölge güncelleme atlandı.");
                    result.EndTime = DateTime.Now;
                    return result;
                }
            }

            // Bölge map'ini çek
            var bolgeMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var conn2 = new Microsoft.Data.SqlClient.SqlConnection(connStr))
            {
                await conn2.OpenAsync(ct);

                // Kolon adlarını önce oku
                var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // TOP 0 returns no rows but still exposes the column names. This is needed because
                // the column names are found by search rather than fixed in the query.
                using (var schemaCmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT TOP 0 * FROM DB_CARBOLGE", conn2))
                using (var schemaReader = await schemaCmd.ExecuteReaderAsync(ct))
                    for (int i = 0; i < schemaReader.FieldCount; i++) cols.Add(schemaReader.GetName(i));

                // The code column is the first name the set yields that contains CHNO, or else
                // NUM; the region column is the first containing BOLGE, ADI or NAME. Contains here
                // is case-sensitive, even though the set ignores case when storing names.
                string chnoCol = cols.FirstOrDefault(c => c.Contains("CHNO")) ?? cols.FirstOrDefault(c => c.Contains("NUM")) ?? "";
                string bolgeCol = cols.FirstOrDefault(c => c.Contains("BOLGE") || c.Contains("ADI") || c.Contains("NAME")) ?? "";

                // If either column is not found, the run ends as a success with a warning that
                // lists the available columns.
                if (string.IsNullOrEmpty(chnoCol) || string.IsNullOrEmpty(bolgeCol))
                {
                    result.Warnings.Add($"DB_CARBOLGE'da gerekli kolonlar bulunamadı (CHNO={chnoCol}, BOLGE={bolgeCol}). Mevcut kolonlar: {string.Join(", ", cols)}. Atlanıyor.");
                    result.IsSuccess = true;
                    result.EndTime = DateTime.Now;
                    return result;
                }

                // Each discovered name is wrapped in square brackets with any "]" doubled. A name
                // like A]B therefore becomes [A]]B] and is read as one identifier in the query
                // text.
                var chnoIdent = "[" + chnoCol.Replace("]", "]]") + "]";
                var bolgeIdent = "[" + bolgeCol.Replace("]", "]]") + "]";

                // RTRIM and ISNULL turn every value into a string without trailing spaces, so an
                // empty string stands for a missing value in the loop below.
                using var bolgeCmd = new Microsoft.Data.SqlClient.SqlCommand(
                    $"SELECT RTRIM(ISNULL({chnoIdent},'')) AS CHNO, RTRIM(ISNULL({bolgeIdent},'')) AS BOLGE FROM DB_CARBOLGE WITH (NOLOCK)", conn2);
                using var reader = await bolgeCmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    var chno = reader["CHNO"]?.ToString() ?? "";
                    var bolge = reader["BOLGE"]?.ToString() ?? "";
                    // Rows with a blank code or region are dropped. A repeated code, compared
                    // without regard to case, keeps the last region read.
                    if (!string.IsNullOrWhiteSpace(chno) && !string.IsNullOrWhiteSpace(bolge))
                        bolgeMap[chno] = bolge;
                }
            }

            // TotalRecords counts distinct codes that have a region, not raw table rows.
            result.TotalRecords = bolgeMap.Count;

            // Her kod için BusinessPartner'ı bul — yalnızca gerçekten değişeni update'le.
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            foreach (var (chno, bolge) in bolgeMap)
            {
                // Cancellation throws here and lands in the OperationCanceledException catch.
                // Changes already written by earlier 500-row saves stay in the database.
                ct.ThrowIfCancellationRequested();
                // VALRETOR kodu lookup — normalize edilmiş veya ham kod ile eşleme
                var normalized = NormalizeValretorCode(chno);
                // Yalnızca RegionCode/ModifiedDate güncellenir.
                var bp = await context.Set<BusinessPartner>()
                    .FirstOrDefaultAsync(bp => bp.PartnerCode == normalized || bp.PartnerCode == chno, ct);
                // The partner is matched by either the normalized code or the raw code, with one
                // database query per map entry.
                if (bp == null) { result.SkippedCount++; continue; }
                // Unchanged regions are skipped so that only real changes get a new ModifiedDate.
                // The comparison is case-sensitive.
                if (bp.RegionCode == bolge) { result.SkippedCount++; continue; }
                bp.RegionCode = bolge;
                bp.ModifiedDate = DateTime.UtcNow;
                result.SuccessCount++;
                // Every 500th success flushes the tracked changes, and the save after the loop
                // writes the rest; e.g. 1,230 updates are saved as 500, 500 and then 230.
                if (result.SuccessCount % 500 == 0) await context.SaveChangesAsync(ct);
            }
            await context.SaveChangesAsync(ct);
            result.IsSuccess = true;
        }
        catch (OperationCanceledException) { result.IsSuccess = false; result.Errors.Add("İşlem iptal edildi."); }
        catch (Exception ex) { result.IsSuccess = false; result.Errors.Add($"Genel hata: {ex.InnerException?.Message ?? ex.Message}"); }
        result.EndTime = DateTime.Now;
        return result;
    }

    #endregion

    #region Customer Contacts - DB_CARYETKILI migration

    /// <summary>
    /// VALRETOR DB_CARYETKILI (Müşteri Yetkilileri) tablosundan CYRIVIA.Customer.CustomerContacts göç eder.
    /// Her cari için birincil (primary) ve diğer yetkilileri aktarır.
    /// Truncate + reload: müşteri yetkilileri yalnızca bu tablodan yüklendiği için 
    /// tüm CYRIVIA.Customer.CustomerContacts verisi temizlenip yeniden yazılır.
    /// </summary>
    public async Task<MigrationResult> MigrateCustomerContactsAsync(
        ValretorConnectionSettings settings, MigrationOptions options,
        IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
    {
        // The code bridge is loaded before anything is read, because each contact is matched to a
        // partner through _valretorCodeToPartnerId. The whole source is then read into memory
        // before the target table is touched.
        var result = new MigrationResult { Module = "Müşteri Yetkilileri (DB_CARYETKILI)", StartTime = DateTime.Now };
        try
        {
            // 1. VALRETOR CHNO -> BusinessPartner.Id bridge'ini yukle
            await EnsureValretorCodeBridgeAsync(settings, ct);

            var connStr = settings.GetConnectionString();

            // DB_CARYETKILI tablo varlığını kontrol et
            using (var conn = new Microsoft.Data.SqlClient.SqlConnection(connStr))
            {
                await conn.OpenAsync(ct);
                using var chkCmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'DB_CARYETKILI'", conn);
                // As with the region update, a missing table ends the run as a success with a
                // warning and leaves existing contacts as they are.
                if ((int?)await chkCmd.ExecuteScalarAsync(ct) is not > 0)
                {
                    result.IsSuccess = true;
                    result.Warnings.Add("DB_CARYETKILI tablosu bulunamadı — yetkili göçü atlandı.");
                    result.EndTime = DateTime.Now;
                    return result;
                }
            }

            // 2. VALRETOR'dan ham yetkili kayıtlarını çek
            var records = new List<(string CHNO, int SIRA, string ADI, string GOREV, string TEL, string GSM, string MAIL)>();
            using (var conn2 = new Microsoft.Data.SqlClient.SqlConnection(connStr))
            {
                await conn2.OpenAsync(ct);
                using var readCmd = new Microsoft.Data.SqlClient.SqlCommand(@"
                    SELECT
                        RTRIM(ISNULL(CY_CHNO,''))  AS CHNO,
                        ISNULL(CY_SIRA, 0)         AS SIRA,
                        RTRIM(ISNULL(CY_ADI,''))   AS ADI,
                        RTRIM(ISNULL(CY_GOREV,'')) AS GOREV,
                        RTRIM(ISNULL(CY_TEL,''))   AS TEL,
                        RTRIM(ISNULL(CY_GSM,''))   AS GSM,
                        RTRIM(ISNULL(CY_MAIL,''))  AS MAIL
                    FROM DB_CARYETKILI WITH (NOLOCK)
                    WHERE CY_CHNO IS NOT NULL AND CY_ADI IS NOT NULL", conn2);
                // The read may run for up to 120 seconds. The WHERE clause drops rows with a null
                // code or name, and the client-side check below also drops those that are blank
                // after trimming.
                readCmd.CommandTimeout = 120;
                using var reader = await readCmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    var chno = reader["CHNO"]?.ToString() ?? "";
                    // SIRA keeps its value only when the field unboxes as int; anything else gives
                    // 0 and therefore a non-primary contact.
                    var sira = (reader["SIRA"] as int?) ?? 0;
                    var adi = reader["ADI"]?.ToString() ?? "";
                    var gorev = reader["GOREV"]?.ToString() ?? "";
                    var tel = reader["TEL"]?.ToString() ?? "";
                    var gsm = reader["GSM"]?.ToString() ?? "";
                    var mail = reader["MAIL"]?.ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(chno) && !string.IsNullOrWhiteSpace(adi))
                        records.Add((chno, sira, adi, gorev, tel, gsm, mail));
                }
            }

            result.TotalRecords = records.Count;
            // An empty source stops here, before the delete, so existing contacts are kept when
            // there is nothing to load.
            if (result.TotalRecords == 0)
            {
                result.IsSuccess = true;
                result.Warnings.Add("DB_CARYETKILI boş — işlem atlandı.");
                result.EndTime = DateTime.Now;
                return result;
            }

            // 3. CYRIVIA CustomerContacts tablosunu temizle (Truncate) - REBUILD
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            // The delete runs at once against the database and is not part of the later
            // SaveChangesAsync calls, so the old contacts are already removed before the first new
            // row is saved.
            await ctx.Database.ExecuteSqlRawAsync("DELETE FROM [Customer].[CustomerContacts]", ct);

            var batchCount = 0;
            foreach (var (chno, sira, adi, gorev, tel, gsm, mail) in records)
            {
                ct.ThrowIfCancellationRequested();

                // The normalized code is tried first, then the raw code. Rows that match no
                // partner are skipped and are not present in the rebuilt table.
                var cariNormalized = NormalizeValretorCode(chno);
                if (!_valretorCodeToPartnerId.TryGetValue(cariNormalized, out var businessPartnerId) &&
                    !_valretorCodeToPartnerId.TryGetValue(chno, out businessPartnerId))
                {
                    result.SkippedCount++;
                    continue;
                }

                // The name splits at the first space into at most two parts. "X Y Z" gives first
                // name "X" and last name "Y Z", and a single word gives last name "-".
                var nameParts = adi.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                var first = nameParts.Length > 0 ? nameParts[0] : adi;
                var last = nameParts.Length > 1 ? nameParts[1] : "-";

                // A blank title, phone, mobile or email becomes null. Only SIRA 1 marks a primary
                // contact, so a partner may end up with no primary contact or with several.
                ctx.Set<CustomerContact>().Add(new CustomerContact
                {
                    CustomerId = businessPartnerId,
                    FirstName = first,
                    LastName = last,
                    Title = string.IsNullOrWhiteSpace(gorev) ? null : gorev,
                    Phone = string.IsNullOrWhiteSpace(tel) ? null : tel,
                    Mobile = string.IsNullOrWhiteSpace(gsm) ? null : gsm,
                    Email = string.IsNullOrWhiteSpace(mail) ? null : mail,
                    IsPrimary = sira == 1,
                    IsDecisionMaker = false,
                    CreatedDate = DateTime.UtcNow
                });
                result.SuccessCount++;
                batchCount++;

                // Tracked rows are saved every BatchSize additions, and progress is reported only
                // at those points; a BatchSize of zero or less saves after every row. For example,
                // 2,500 rows with BatchSize 1,000 are saved as 1,000, 1,000 and then 500 by the
                // final save.
                if (batchCount >= options.BatchSize)
                {
                    await ctx.SaveChangesAsync(ct);
                    batchCount = 0;
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = $"{result.SuccessCount}/{result.TotalRecords} yetkili göç edildi"
                    });
                }
            }
            // This last save writes any remainder that is smaller than a full batch.
            if (batchCount > 0)
                await ctx.SaveChangesAsync(ct);

            result.IsSuccess = true;
        }
        catch (OperationCanceledException) { result.IsSuccess = false; result.Errors.Add("İşlem iptal edildi."); }
        catch (Exception ex) { result.IsSuccess = false; result.Errors.Add($"Genel hata: {ex.InnerException?.Message ?? ex.Message}"); }
        result.EndTime = DateTime.Now;
        return result;
    }

    #endregion
}
