/*
 * Composite migration runs that chain single-table steps, plus standalone imports. Each import
 * opens one context, loads the existing rows keyed by code, adds or updates, and saves once at the
 * end. Every import fills a MigrationResult with counts, errors, warnings and start and end times.
 * Exceptions are caught and recorded as errors, and EndTime is set in finally, so callers get a
 * result rather than a throw. MigrationOptions.UpdateExisting decides whether a matched row is
 * updated or counted as skipped. SyncCodeSequencesAsync looks only at codes already saved, so its
 * outcome depends on the master imports having run first.
 */
using System.Text.Json;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Migration;

/// <summary>
/// Runs made of other steps (all, test customers, recipe data), the image link restore and the
/// cash register import.
/// </summary>
public partial class ValretorMigrationService
{
    /// <summary>
    /// The five steps run one after another in this order, each awaited before the next starts. The
    /// list holds their results in the same order.
    /// </summary>
    public async Task<List<MigrationResult>> MigrateAllAsync(ValretorConnectionSettings settings, MigrationOptions options,
        IProgress<MigrationProgress>? progress = null, CancellationToken ct = default) =>
        new()
        {
            await MigrateGroupsAsync(settings, options, progress, ct),
            await MigrateProductsAsync(settings, options, progress, ct),
            await MigrateCustomersAsync(settings, options, progress, ct),
            await MigrateSalespeopleAsync(settings, options, progress, ct),
            await MigrateWarehousesAsync(settings, options, progress, ct)
        };

    /// <summary>
    /// The customer run limited to a test set: the options' test filter (customer names) when
    /// one is given, otherwise the names of the first ten source customers.
    /// </summary>
    public async Task<List<MigrationResult>> MigrateTestCustomersAsync(ValretorConnectionSettings settings, MigrationOptions options,
        IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
    {
        // The caller's filter is saved so the finally block can put it back. The options object is
        // changed only for the length of this run.
        var callerFilter = options.TestCustomerFilter;
        try
        {
            if (!options.HasTestFilter)
            {
                var first = await GetValretorCustomersAsync(settings, 0, 10, ct);
                // Names are trimmed, blank ones are dropped and the rest are joined with commas.
                // For example, " A ", "" and "B" give "A,B".
                options.TestCustomerFilter = string.Join(",", first.Select(c => c.CS_ADI.Trim()).Where(n => n.Length > 0));
            }
            // Runs the ordinary customer step, which reads the test filter from options.
            return new() { await MigrateCustomersAsync(settings, options, progress, ct) };
        }
        finally
        {
            // The filter is restored even when the run throws, so a filled-in default never leaks
            // into later calls that reuse the same options.
            options.TestCustomerFilter = callerFilter;
        }
    }

    public async Task<MigrationResult> MigrateRecipeDataAsync(ValretorConnectionSettings settings, MigrationOptions options,
        IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
    {
        // Headers are migrated before details. Both steps always run, even when the header step
        // fails.
        var headers = await MigrateRecipesAsync(settings, options, progress, ct);
        var details = await MigrateRecipeDetailsAsync(settings, options, progress, ct);
        // Counts are summed, and success needs both steps to succeed. StartTime comes from the
        // header step, and EndTime falls back to now when the detail step has none. Header errors
        // and warnings come before detail ones.
        return new MigrationResult
        {
            Module = "Reçeteler",
            IsSuccess = headers.IsSuccess && details.IsSuccess,
            TotalRecords = headers.TotalRecords + details.TotalRecords,
            SuccessCount = headers.SuccessCount + details.SuccessCount,
            FailedCount = headers.FailedCount + details.FailedCount,
            SkippedCount = headers.SkippedCount + details.SkippedCount,
            StartTime = headers.StartTime,
            EndTime = details.EndTime ?? DateTime.Now,
            Errors = headers.Errors.Concat(details.Errors).ToList(),
            Warnings = headers.Warnings.Concat(details.Warnings).ToList()
        };
    }

    /// <summary>
    /// Puts back the image links of the backup file (see <see cref="BackupImageUrlsAsync"/>) on
    /// products whose link is empty now; products that have a link keep it.
    /// </summary>
    public async Task<MigrationResult> RestoreImageUrlsAsync(IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
    {
        var result = new MigrationResult { Module = "Ürün Görselleri (Geri Yükleme)", StartTime = DateTime.Now };
        try
        {
            // A missing backup file is reported as an error without opening a context.
            if (!File.Exists(ImageUrlBackupPath))
            {
                result.IsSuccess = false;
                result.Errors.Add($"Yedek dosyası bulunamadı: {ImageUrlBackupPath}");
                return result;
            }

            var backup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The file must hold a Mappings object from product code to link. Null or empty links
            // are dropped, a later duplicate code overwrites an earlier one, and lookups ignore
            // case. A missing Mappings property or a non-string value throws and lands in the
            // catch.
            using (var doc = JsonDocument.Parse(await File.ReadAllTextAsync(ImageUrlBackupPath, ct)))
                foreach (var prop in doc.RootElement.GetProperty("Mappings").EnumerateObject())
                    if (!string.IsNullOrEmpty(prop.Value.GetString()))
                        backup[prop.Name] = prop.Value.GetString()!;
            result.TotalRecords = backup.Count;

            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            // Only non-deleted products with a null or empty link are loaded, so an existing link
            // is never overwritten.
            var products = await context.Set<Product>()
                .Where(p => !p.IsDeleted && (p.ImageUrl == null || p.ImageUrl == ""))
                .ToListAsync(ct);
            foreach (var product in products)
                if (backup.TryGetValue(product.ProductCode, out var url))
                {
                    product.ImageUrl = url;
                    result.SuccessCount++;
                }
            // Skipped counts the backup entries that were not applied, whether the product is gone
            // or already has a link. For example, 120 entries with 90 applied give 30 skipped.
            result.SkippedCount = result.TotalRecords - result.SuccessCount;
            // One save writes all restored links, so a failure leaves none of them written.
            await context.SaveChangesAsync(ct);
            result.IsSuccess = true;
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            result.Errors.Add(ex.Message);
        }
        finally
        {
            result.EndTime = DateTime.Now;
        }
        return result;
    }

    /// <summary>
    /// Cash registers from KASA_HESAPLAR: one register per cash code, created when missing
    /// (or renamed when <see cref="MigrationOptions.UpdateExisting"/>), its balance income less
    /// expense.
    /// </summary>
    public async Task<MigrationResult> MigrateCashRegistersAsync(ValretorConnectionSettings settings, MigrationOptions options,
        IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
    {
        var result = new MigrationResult { Module = "Kasalar", StartTime = DateTime.Now };
        try
        {
            // Returns one row per cash code, with the largest name and the summed income and
            // expense of all its rows. The query leaves out null and blank codes.
            var rows = await ReadValretorAsync(settings, @"
                SELECT KB_CHNO, MAX(KB_CHADI), SUM(KB_GELIR), SUM(KB_GIDER) FROM KASA_HESAPLAR
                WHERE KB_CHNO IS NOT NULL AND LTRIM(RTRIM(KB_CHNO)) <> ''
                GROUP BY KB_CHNO", r => new ValretorCashRegisterDto
            {
                KB_CHNO = SafeGetString(r, 0), KB_CHADI = SafeGetString(r, 1),
                KB_GELIR = SafeGetDecimal(r, 2), KB_GIDER = SafeGetDecimal(r, 3)
            }, ct);
            result.TotalRecords = rows.Count;

            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            // Existing registers are keyed by code ignoring case, so a source code matches a
            // register whatever its casing.
            var existing = await context.Set<CashRegister>().ToDictionaryAsync(c => c.Code, StringComparer.OrdinalIgnoreCase, ct);
            foreach (var row in rows)
            {
                // Reported before each row is handled, so ProcessedRecords counts the rows
                // finished so far.
                progress?.Report(new MigrationProgress { Module = result.Module, TotalRecords = rows.Count, ProcessedRecords = result.SuccessCount + result.SkippedCount, CurrentItem = row.TrimmedChno });
                if (existing.TryGetValue(row.TrimmedChno, out var register))
                {
                    // Without UpdateExisting, an existing register is left untouched and counted
                    // as skipped.
                    if (!options.UpdateExisting) { result.SkippedCount++; continue; }
                    register.Name = row.TrimmedChadi;
                    // The balance is income less expense; for example, 1500 income and 400 expense
                    // give 1100. It replaces the stored balance rather than adding to it.
                    register.CurrentBalance = row.KB_GELIR - row.KB_GIDER;
                }
                else
                {
                    // New registers take their currency from options.DefaultCurrencyId, because
                    // the query reads no currency.
                    context.Set<CashRegister>().Add(new CashRegister
                    {
                        Code = row.TrimmedChno,
                        Name = row.TrimmedChadi,
                        CurrencyId = options.DefaultCurrencyId,
                        CurrentBalance = row.KB_GELIR - row.KB_GIDER
                    });
                }
                result.SuccessCount++;
            }
            // All adds and updates are written in one save at the end.
            await context.SaveChangesAsync(ct);
            result.IsSuccess = true;
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            result.Errors.Add(ex.Message);
        }
        finally
        {
            result.EndTime = DateTime.Now;
        }
        return result;
    }
    /// <summary>
    /// Cost centres from the cost-centre codes and names on the voucher lines (DB_ERP_FISDATA2
    /// FSD2_ODKOD / FSD2_ODADI), which the journal imports then match by code.
    /// </summary>
    public async Task<MigrationResult> MigrateCostCentersAsync(ValretorConnectionSettings settings, MigrationOptions options,
        IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
    {
        var result = new MigrationResult { Module = "Maliyet Merkezleri", StartTime = DateTime.Now };
        try
        {
            // Codes and names are trimmed in SQL before grouping, so codes that differ only by
            // surrounding spaces become one row.
            var rows = await ReadValretorAsync(settings, @"
                SELECT LTRIM(RTRIM(FSD2_ODKOD)), MAX(LTRIM(RTRIM(FSD2_ODADI))) FROM DB_ERP_FISDATA2
                WHERE FSD2_ODKOD IS NOT NULL AND LTRIM(RTRIM(FSD2_ODKOD)) <> ''
                GROUP BY LTRIM(RTRIM(FSD2_ODKOD))", r => (Code: SafeGetString(r, 0), Name: SafeGetString(r, 1)), ct);
            result.TotalRecords = rows.Count;

            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            var existing = await context.Set<CostCenter>().ToDictionaryAsync(c => c.Code, StringComparer.OrdinalIgnoreCase, ct);
            foreach (var (code, name) in rows)
            {
                // Matching ignores case, because the dictionary is built with OrdinalIgnoreCase.
                if (existing.TryGetValue(code, out var center))
                {
                    if (!options.UpdateExisting) { result.SkippedCount++; continue; }
                    // A blank source name keeps the existing name.
                    if (name.Length > 0) center.Name = name;
                }
                else
                {
                    // A new centre that has no source name is named after its code.
                    context.Set<CostCenter>().Add(new CostCenter { Code = code, Name = name.Length > 0 ? name : code });
                }
                result.SuccessCount++;
            }
            await context.SaveChangesAsync(ct);
            result.IsSuccess = true;
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            result.Errors.Add(ex.Message);
        }
        finally
        {
            result.EndTime = DateTime.Now;
        }
        return result;
    }
    /// <summary>
    /// Moves each code sequence of the migrated masters (products, customers, suppliers,
    /// warehouses) up to the highest number already used by a code of its prefix and suffix, so
    /// the next generated code does not collide with a migrated one. Sequences with a year or
    /// month part are left alone; a sequence never moves down.
    /// </summary>
    public async Task<MigrationResult> SyncCodeSequencesAsync(ValretorConnectionSettings settings, CancellationToken ct = default)
    {
        var result = new MigrationResult { Module = "Kod Sıraları", StartTime = DateTime.Now };
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            // Inactive sequences, sequences with a year or month part and sequences without a
            // document type are not loaded, so they never change here.
            var sequences = await context.Set<CYRIVIA.Domain.Entities.System.CodeSequence>()
                .Where(s => s.IsActive && !s.IncludeYear && !s.IncludeMonth && s.DocumentType != null)
                .ToListAsync(ct);
            result.TotalRecords = sequences.Count;

            foreach (var sequence in sequences)
            {
                // Customer codes come from every partner that is not purely a supplier, and
                // supplier codes from every partner that is not purely a customer. A partner of
                // both kinds therefore counts for both sequences. Any other document type gives
                // null and is counted as skipped.
                var codes = sequence.DocumentType switch
                {
                    CYRIVIA.Domain.Entities.System.DocumentTypes.Product => await context.Set<Product>().Select(p => p.ProductCode).ToListAsync(ct),
                    CYRIVIA.Domain.Entities.System.DocumentTypes.Customer => await context.Set<BusinessPartner>()
                        .Where(p => p.PartnerType != Domain.Enums.BusinessPartnerType.Supplier).Select(p => p.PartnerCode).ToListAsync(ct),
                    CYRIVIA.Domain.Entities.System.DocumentTypes.Supplier => await context.Set<BusinessPartner>()
                        .Where(p => p.PartnerType != Domain.Enums.BusinessPartnerType.Customer).Select(p => p.PartnerCode).ToListAsync(ct),
                    CYRIVIA.Domain.Entities.System.DocumentTypes.Warehouse => await context.Set<Domain.Entities.MDM.Warehouse>().Select(w => w.WarehouseCode).ToListAsync(ct),
                    _ => null
                };
                if (codes == null) { result.SkippedCount++; continue; }

                var prefix = sequence.Prefix ?? string.Empty;
                var suffix = sequence.Suffix ?? string.Empty;
                // Example: with prefix P, no suffix and codes P00042, P00107 and PX1, the middles
                // parse to 42, 107 and 0, so max is 107. Codes no longer than prefix plus suffix
                // are ignored. A non-numeric middle, or one too large for int, counts as 0. No
                // matching codes give 0.
                var max = codes
                    .Where(c => c != null && c.Length > prefix.Length + suffix.Length
                        && c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && c.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    .Select(c => c![prefix.Length..^suffix.Length])
                    .Select(n => int.TryParse(n, out var v) ? v : 0)
                    .DefaultIfEmpty(0)
                    .Max();
                // Only an upward move is applied. Each change is also listed in Warnings as code:
                // old → new, for example 100 → 107.
                if (max > sequence.CurrentNumber)
                {
                    result.Warnings.Add($"{sequence.Code}: {sequence.CurrentNumber} → {max}");
                    sequence.CurrentNumber = max;
                    result.SuccessCount++;
                }
                else
                {
                    result.SkippedCount++;
                }
            }
            // All sequence changes are saved together.
            await context.SaveChangesAsync(ct);
            result.IsSuccess = true;
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            result.Errors.Add(ex.Message);
        }
        finally
        {
            result.EndTime = DateTime.Now;
        }
        return result;
    }

    /// <summary>
    /// Sales documents have no import for VALRETOR's document tables in this service; the run
    /// reports that and writes nothing.
    /// </summary>
    public Task<MigrationResult> MigrateSalesDocumentsAsync(ValretorConnectionSettings settings, MigrationOptions options,
        IProgress<MigrationProgress>? progress = null, CancellationToken ct = default) =>
        Task.FromResult(DocumentImportUnavailable("Satış Belgeleri", "DB_SATISSICIL / DB_SATISDATA"));

    /// <summary>
    /// Purchase documents have no import for VALRETOR's document tables in this service; the run
    /// reports that and writes nothing.
    /// </summary>
    public Task<MigrationResult> MigratePurchaseDocumentsAsync(ValretorConnectionSettings settings, MigrationOptions options,
        IProgress<MigrationProgress>? progress = null, CancellationToken ct = default) =>
        Task.FromResult(DocumentImportUnavailable("Alış Belgeleri", "DB_ALIMSICIL / DB_ALIMDATA"));

    /// <summary>
    /// Builds a failed result that names the tables in its error, with equal start and end times
    /// because nothing runs. No source connection is opened.
    /// </summary>
    private static MigrationResult DocumentImportUnavailable(string module, string tables)
    {
        var result = MigrationResult.Failure(module, $"{tables} aktarımı bu sürümde yok; belgeler aktarılmadı.");
        result.StartTime = DateTime.Now;
        result.EndTime = result.StartTime;
        return result;
    }
}
