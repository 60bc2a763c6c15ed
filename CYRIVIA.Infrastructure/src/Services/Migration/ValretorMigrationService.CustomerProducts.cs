/*
 * Copies customer-specific product assignments from the legacy VALRETOR2013 DI_STOKACIK table into
 * CustomerProductAssignment rows. The method reads the whole source table into memory over one
 * SqlConnection. It then deletes existing assignments and partners whose code fits a fixed
 * pattern, refreshes the shared _valretorCodeToPartnerId bridge, and builds in-memory lookups of
 * partners, code prefixes and products. Each source row is matched to one or more partners and a
 * product, and queued unless that pair is already known. The queue is saved in batches with a
 * per-row fallback, and matched partners get RestrictToAssignedProducts set; counts and samples go
 * into the result's warnings.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Infrastructure.Services.Migration;

/// <summary>
/// VALRETOR2013 DI_STOKACIK (Müşteri Tanımlı Ürünler) tablosundan
/// CustomerProductAssignment tablosuna aktarım yapar.
/// </summary>
public partial class ValretorMigrationService
{
    #region Müşteri Tanımlı Ürünler

    /// <summary>
    /// Returns a MigrationResult instead of throwing: cancellation becomes a warning and other
    /// exceptions become an error entry. SuccessCount counts created assignments, not source rows,
    /// so one short customer code matched by prefix can add several.
    /// </summary>
    public async Task<MigrationResult> MigrateCustomerDefinedProductsAsync(
        ValretorConnectionSettings settings, MigrationOptions options,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // StartTime and EndTime use local time, while the assignment and partner audit fields
        // below use UTC.
        var result = new MigrationResult { Module = "Müşteri Tanımlı Ürünler", StartTime = DateTime.Now };
        
        SqlConnection? valretorConnection = null;

        try
        {
            progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = "VALRETOR2013'den tanımlı ürünler okunuyor..." });
            var valretorCustomerProducts = new List<ValretorCustomerProductDto>();
            
            valretorConnection = new SqlConnection(settings.GetConnectionString());
            await valretorConnection.OpenAsync(ct);

            // Tablonun varlığını kontrol et
            var tableCheckCmd = new SqlCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'DI_STOKACIK'", valretorConnection);
            // COUNT(*) comes back as a boxed int; a null scalar is treated as 0, so the table
            // counts as missing.
            var tableExists = (int)(await tableCheckCmd.ExecuteScalarAsync(ct) ?? 0);

            // A missing table returns early with an error, before anything in the target database
            // is deleted.
            if (tableExists == 0)
            {
                result.IsSuccess = false;
                result.Errors.Add("DI_STOKACIK tablosu VALRETOR2013 veritabanında bulunamadı!");
                result.EndTime = DateTime.Now;
                return result;
            }

            // Tüm DI_STOKACIK verilerini SELECT * ile oku
            var selectCmd = new SqlCommand("SELECT * FROM DI_STOKACIK", valretorConnection);
            selectCmd.CommandTimeout = 300;
            
            // The source rows are fully buffered into the list and the reader closed before any
            // target work starts, so the legacy connection is not busy during the slow matching
            // phase.
            var reader = await selectCmd.ExecuteReaderAsync(ct);
            
            // Kolon eşleme
            var colMap = BuildColumnMap(reader);
            // The column names are written into Warnings as a diagnostic, so a successful run
            // still carries warnings.
            result.Warnings.Add($"DI_STOKACIK kolonları: {string.Join(", ", colMap.Keys)}");
            
            while (await reader.ReadAsync(ct))
            {
                var dto = ReadCustomerProductRow(reader, colMap);
                valretorCustomerProducts.Add(dto);
            }
            
            await reader.CloseAsync();
            
            result.TotalRecords = valretorCustomerProducts.Count;
            
            // An empty source table counts as success and returns before the delete step, so
            // existing assignments survive.
            if (result.TotalRecords == 0)
            {
                result.IsSuccess = true;
                result.Warnings.Add("DI_STOKACIK tablosunda kayıt bulunamadı.");
                result.EndTime = DateTime.Now;
                return result;
            }
            
            // İlk 3 kaydı logla - eşleme doğrulama
            var sampleInfo = valretorCustomerProducts.Take(3).Select(d => $"CH={d.TrimmedCustomerCode}, ST={d.TrimmedProductCode}");
            result.Warnings.Add($"Örnek veriler: {string.Join(" | ", sampleInfo)}");
            
            // Mevcut CustomerProductAssignment ve sahte müşterileri temizle
            {
                await using var targetContext = await _contextFactory.CreateDbContextAsync(ct);
                
                // ExecuteDeleteAsync runs one bulk DELETE in the database without loading
                // entities, and here it removes every CustomerProductAssignment row, not only ones
                // from an earlier run.
                var removedAssignments = await targetContext.Set<CustomerProductAssignment>().ExecuteDeleteAsync(ct);
                // In the LIKE pattern each [0-9] matches one digit, so a code such as 120.0
                // followed by two digits is removed while 120.1 followed by two digits or longer
                // codes are kept.
                var removedPartners = await targetContext.Set<BusinessPartner>()
                    .Where(bp => EF.Functions.Like(bp.PartnerCode, "120.0[0-9][0-9]"))
                    .ExecuteDeleteAsync(ct);
                if (removedAssignments > 0 || removedPartners > 0) result.Warnings.Add($"Silinen mevcut: {removedAssignments} tanımlı ürün + {removedPartners} sahte müşteri");
            }

            // This must run after the deletes above, because the bridge filled into
            // _valretorCodeToPartnerId is merged into custDict below. A bridge built before the
            // deletes could point at partner ids that no longer exist.
            await EnsureValretorCodeBridgeAsync(settings, ct);

            // CYRIVIA verileri
            {
                progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = "CYRIVIA verileri yükleniyor...", TotalRecords = result.TotalRecords });
                
                await using var targetContext = await _contextFactory.CreateDbContextAsync(ct);
                
                // Soft-deleted partners and codes containing a colon are left out of the in-memory
                // lookup; the database fallback in the loop does not apply these filters.
                var customerLookup = await targetContext.Set<BusinessPartner>()
                    .Where(bp => !bp.IsDeleted && !bp.PartnerCode.Contains(":"))
                    .Select(bp => new { bp.PartnerCode, bp.Id })
                    .ToListAsync(ct);
                // Case-insensitive keys with TryAdd mean that when two partners share a trimmed
                // code, differing only in case or whitespace, the first one loaded wins.
                var custDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var c in customerLookup)
                    custDict.TryAdd(c.PartnerCode.Trim(), c.Id);
                
                // VALRETOR kod köprüsü - lookup'ta olmayanları ekle
                foreach (var kv in _valretorCodeToPartnerId)
                    custDict.TryAdd(kv.Key, kv.Value);
                
                // Prefix sözlük
                var prefixDict = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
                // Builds a map from each code's parent part to all partner ids under it, so a
                // short legacy code can fan out to every sub-customer.
                foreach (var c in customerLookup)
                {
                    var code = c.PartnerCode.Trim();
                    // The last dot is preferred and a hyphen is tried only when the code has no
                    // dot. For example, 120.01.005 yields prefix 120.01, and ABC-12 yields ABC.
                    var bIdx = code.LastIndexOf('.');
                    if (bIdx < 0)
                        bIdx = code.LastIndexOf('-');
                    // A separator at index 0 would leave an empty prefix, so it is ignored; bridge
                    // entries never enter this map.
                    if (bIdx > 0)
                    {
                        var prefix = code[..bIdx];
                        if (!prefixDict.ContainsKey(prefix))
                            prefixDict[prefix] = new List<int>();
                        prefixDict[prefix].Add(c.Id);
                    }
                }
                
                var productLookup = await targetContext.Set<Product>()
                    .Where(p => !p.IsDeleted)
                    .Select(p => new { p.ProductCode, p.LegacyCode, p.Id })
                    .ToListAsync(ct);
                var prodDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // ProductCode is added before LegacyCode for each product, and TryAdd keeps the
                // first id, so a product code already taken is not overwritten by another
                // product's legacy code.
                foreach (var p in productLookup)
                {
                    prodDict.TryAdd(p.ProductCode.Trim(), p.Id);
                    if (!string.IsNullOrWhiteSpace(p.LegacyCode))
                        prodDict.TryAdd(p.LegacyCode.Trim(), p.Id);
                }
                
                // Keys use the form customerId_productId, such as 15_302, and match the
                // interpolated keys built in the loop. The set also grows during the loop, so a
                // pair produced by two source rows is created only once.
                var existingSet = (await targetContext.Set<CustomerProductAssignment>()
                    .Where(a => !a.IsDeleted && a.ProductId != null)
                    .Select(a => a.CustomerId + "_" + a.ProductId)
                    .ToListAsync(ct))
                    .ToHashSet();

                var customerNameLookup = await LoadValretorCustomerNameLookupAsync(settings, ct);

                var sampleCustomers = custDict.Keys.Take(5).ToList();
                var sampleProducts = prodDict.Keys.Take(5).ToList();
                result.Warnings.Add($"CYRIVIA: {custDict.Count} müşteri, {prodDict.Count} ürün, {prefixDict.Count} prefix");
                result.Warnings.Add($"CYRIVIA örnek müşteri: {string.Join(", ", sampleCustomers)}");
                result.Warnings.Add($"CYRIVIA örnek ürün: {string.Join(", ", sampleProducts)}");
                
                var newAssignments = new List<CustomerProductAssignment>();
                var customersWithProducts = new HashSet<int>();
                var unmatchedCustomers = new HashSet<string>();
                var unmatchedProducts = new HashSet<string>();
                int prefixMatchCount = 0;
                
                // Each row is checked for cancellation, so a cancel stops before any batch is
                // saved, and the catch below turns it into a warning.
                for (int i = 0; i < valretorCustomerProducts.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    
                    var k = valretorCustomerProducts[i];
                    
                    // Progress is reported on rows 0, 500, 1000 and so on, and not after the last
                    // row.
                    if (i % 500 == 0)
                        progress?.Report(new MigrationProgress
                        {
                            Module = result.Module,
                            CurrentOperation = "Müşteri ürünü işleniyor",
                            TotalRecords = result.TotalRecords,
                            ProcessedRecords = i,
                            CurrentItem = $"{k.TrimmedCustomerCode} - {k.TrimmedProductCode}"
                        });
                    
                    // Müşteri kodu eşleme: normalize kod, ham kod, prefix, sonra veritabanı
                    var normCustCode = NormalizeValretorCode(k.TrimmedCustomerCode);
                    // Normalized and raw codes can differ, so both are tried before falling back
                    // to prefix matching.
                    var rawCustCode = k.TrimmedCustomerCode.Trim();
                    
                    List<int>? matchedCustomerIds = null;
                    if (custDict.TryGetValue(normCustCode, out var cid))
                        matchedCustomerIds = new List<int> { cid };
                    else if (custDict.TryGetValue(rawCustCode, out cid))
                        matchedCustomerIds = new List<int> { cid };
                    else if (prefixDict.TryGetValue(normCustCode, out var prefixIds))
                    {
                        matchedCustomerIds = prefixIds;
                        prefixMatchCount++;
                    }
                    else
                    {
                        // Veritabanında kod ile ara
                        var partner = await targetContext.Set<BusinessPartner>()
                            .FirstOrDefaultAsync(p => p.PartnerCode == normCustCode, ct);
                        if (partner != null)
                        {
                            matchedCustomerIds = new List<int> { partner.Id };
                            custDict[normCustCode] = partner.Id;
                        }
                        else
                        {
                            // Skips are counted per source row, and unmatched codes are collected
                            // in sets, so the warnings report distinct codes.
                            result.SkippedCount++;
                            unmatchedCustomers.Add(rawCustCode);
                            continue;
                        }
                    }
                    
                    // Ürün kodu eşleme
                    if (!prodDict.TryGetValue(k.TrimmedProductCode, out var productId))
                    {
                        result.SkippedCount++;
                        unmatchedProducts.Add(k.TrimmedProductCode);
                        continue;
                    }
                    
                    // Her eşleşen müşteri için atama (prefix → birden çok)
                    foreach (var custId in matchedCustomerIds)
                    {
                        var key = $"{custId}_{productId}";
                        // A pair that is already present is not duplicated, but its customer is
                        // still recorded so the restriction flag is set.
                        if (existingSet.Contains(key))
                        {
                            customersWithProducts.Add(custId);
                            continue;
                        }
                        
                        // ProductListId stays null because each assignment targets a single
                        // product. EffectiveDate is the local date and CreatedDate is UTC.
                        var assignment = new CustomerProductAssignment
                        {
                            CustomerId = custId,
                            ProductListId = null,
                            ProductId = productId,
                            EffectiveDate = DateTime.Today,
                            ExpiryDate = new DateTime(2099, 12, 31),
                            IsActive = true,
                            CreatedDate = DateTime.UtcNow
                        };
                        
                        newAssignments.Add(assignment);
                        existingSet.Add(key);
                        customersWithProducts.Add(custId);
                        result.SuccessCount++;
                    }
                }

                if (newAssignments.Count > 0)
                {
                    const int batchSize = 5000;
                    // Chunks of 5000 rows are each saved in a fresh context. For example, 12000
                    // assignments become batches of 5000, 5000 and 2000, so one failing batch does
                    // not discard the others.
                    for (int i = 0; i < newAssignments.Count; i += batchSize)
                    {
                        var chunk = newAssignments.Skip(i).Take(batchSize).ToList();
                        int saveFailed = 0;
                        try
                        {
                            await using var saveCtx = await _contextFactory.CreateDbContextAsync(ct);
                            saveCtx.Set<CustomerProductAssignment>().AddRange(chunk);
                            await saveCtx.SaveChangesAsync(ct);
                        }
                        catch
                        {
                            // On any batch failure the same chunk is retried row by row, each row
                            // in its own context. A bad row then fails alone instead of taking
                            // down the whole chunk.
                            saveFailed = 1;
                        }
                        // Fallback
                        if (saveFailed == 1)
                        {
                            foreach (var a in chunk)
                            {
                                try
                                {
                                    await using var addCtx = await _contextFactory.CreateDbContextAsync(ct);
                                    addCtx.Set<CustomerProductAssignment>().Add(a);
                                    await addCtx.SaveChangesAsync(ct);
                                }
                                catch
                                {
                                    // SuccessCount was already raised when the row was queued, so
                                    // a failed single save moves one count from success to failed.
                                    result.FailedCount++;
                                    result.SuccessCount--;
                                }
                            }
                        }
                    }
                }

                // RestrictToAssignedProducts bayrağını güncelle
                // DI_STOKACIK'teki tüm müşteriler için bayrağı aktif et (sadece tanımlı ürünler gösterilsin)
                if (customersWithProducts.Count > 0)
                {
                    await using var updateContext = await _contextFactory.CreateDbContextAsync(ct);
                    // The HashSet Contains becomes an IN filter, and only partners not yet
                    // restricted are loaded, so rows already flagged are not modified or counted.
                    var customersToUpdate = await updateContext.Set<BusinessPartner>()
                        .Where(bp => customersWithProducts.Contains(bp.Id) && !bp.RestrictToAssignedProducts)
                        .ToListAsync(ct);
                    
                    foreach (var customer in customersToUpdate)
                    {
                        // This flag is set even for customers whose assignments all already
                        // existed or failed to save, because customersWithProducts records every
                        // matched pair.
                        customer.RestrictToAssignedProducts = true;
                        customer.ModifiedDate = DateTime.UtcNow;
                    }
                    
                    if (customersToUpdate.Count > 0)
                    {
                        await updateContext.SaveChangesAsync(ct);
                        result.Warnings.Add($"{customersToUpdate.Count} müşterinin RestrictToAssignedProducts bayrağı aktif edildi.");
                    }
                }
                
                // These summary warnings report prefix fan-outs and up to five sample codes for
                // each unmatched set.
                if (prefixMatchCount > 0)
                    result.Warnings.Add($"{prefixMatchCount} kayıt prefix eşleşmesi ile bulundu (kısa kod → tüm alt müşteriler).");
                if (unmatchedCustomers.Count > 0)
                    result.Warnings.Add($"{unmatchedCustomers.Count} müşteri kodu eşleşmedi. Örnek: {string.Join(", ", unmatchedCustomers.Take(5))}");
                if (unmatchedProducts.Count > 0)
                    result.Warnings.Add($"{unmatchedProducts.Count} ürün kodu eşleşmedi. Örnek: {string.Join(", ", unmatchedProducts.Take(5))}");
            }
            
            result.IsSuccess = true;
        }
        catch (OperationCanceledException)
        {
            // IsSuccess is not set here, and assignment batches saved before the cancel remain in
            // the database.
            result.Warnings.Add("İşlem iptal edildi.");
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            // The inner exception's message is preferred, because database save failures usually
            // carry the useful detail there.
            result.Errors.Add($"Hata: {ex.InnerException?.Message ?? ex.Message}");
        }
        finally
        {
            // The legacy connection stays open for the whole run because
            // LoadValretorCustomerNameLookupAsync and the bridge receive the settings, not this
            // connection. Disposing it in finally covers the early returns too.
            if (valretorConnection != null)
                await valretorConnection.DisposeAsync();
        }
        
        // Only paths that reach the end set EndTime here; the early returns above set their own.
        result.EndTime = DateTime.Now;
        return result;
    }

    #endregion
}
