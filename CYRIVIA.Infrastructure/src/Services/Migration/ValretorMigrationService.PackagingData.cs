/*
 * Copies packaging figures from VALRETOR stock rows into CYRIVIA products, packagings and unit
 * conversions. It counts qualifying rows over a SqlConnection, pages all product rows into memory,
 * then opens a CYRIVIA context and preloads products, unit ids and the keys of existing packagings
 * and conversions. Each row with a carton or package quantity updates its matching product and
 * queues any packaging or conversion rows whose keys are not yet in those sets. A single
 * SaveChangesAsync at the end writes everything, and the MigrationResult collects counts, warnings
 * and errors on both the success and the failure path.
 */
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Domain.Entities.MDM;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Data.SqlClient;

namespace CYRIVIA.Infrastructure.Services.Migration;

public partial class ValretorMigrationService
{
    /// <summary>
    /// VALRETOR CRM'den paketleme verilerini aktarır
    /// </summary>
    public async Task<MigrationResult> MigratePackagingDataAsync(
        ValretorConnectionSettings settings,
        MigrationOptions? options = null,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Null options fall back to defaults, so options.SkipErrors can be read later without a
        // null check.
        options ??= new();
        // The same result object is filled on both the success and the failure path and returned
        // at the end.
        var result = new MigrationResult { Module = "Paketleme Verileri", StartTime = DateTime.Now };
        
        try
        {
            // The connection is disposed when execution leaves the try block, including when an
            // exception is thrown.
            await using var conn = new SqlConnection(settings.GetConnectionString());
            await conn.OpenAsync(ct);
            
            // Toplam kayıt sayısını al
            var countCmd = new SqlCommand("SELECT COUNT(*) FROM DB_STOKLAR WHERE STK_KOLI_ICI > 0 OR STK_PAKET_ICI > 0", conn);
            // This count only feeds the TotalRecords shown in progress reports. A null scalar
            // becomes 0.
            result.TotalRecords = (int)(await countCmd.ExecuteScalarAsync(ct) ?? 0);
            
            // VALRETOR'dan ürün verilerini al (pagination ile)
            var valretorProducts = new List<ValretorProductDto>();
            // The offset advances by the number of rows actually returned, 500 per request. For
            // example, 1,234 rows means requests at 0, 500 and 1000, then one at 1234 that comes
            // back empty and ends the loop.
            int offset = 0;
            while (true)
            {
                var batch = await GetValretorProductsAsync(settings, offset, 500, ct);
                if (batch.Count == 0) break;
                valretorProducts.AddRange(batch);
                offset += batch.Count;
            }
            
            // CYRIVIA DbContext ile çalış - IDbContextFactory kullan
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            
            // When two products share a ProductCode, the first one keeps the code.
            var existingProducts = (await context.Set<Product>().ToListAsync(ct))
                .DistinctBy(p => p.ProductCode).ToDictionary(p => p.ProductCode, p => p);
            
            // Birim Kodu -> Birim Id eşleştirmesi
            var unitCodeMap = await context.Set<Unit>().ToDictionaryAsync(u => u.UnitCode, u => u.Id, ct);
            
            // Mevcut paketlemeleri yükle
            var existingPackagings = await context.ProductPackagings
                .Select(pp => new { pp.ProductId, pp.PackagingCode })
                .ToListAsync(ct);
            // Each key is "ProductId:PackagingCode", e.g. product 42 with code "A100-KOL" gives
            // "42:A100-KOL". The key built for new packagings must use this same format, or
            // duplicates go undetected.
            var existingPackagingSet = new HashSet<string>(
                existingPackagings.Select(p => $"{p.ProductId}:{p.PackagingCode}")
            );
            
            // Mevcut birim dönüşümlerini yükle
            var existingConversions = await context.ProductUnitConversions
                .Select(c => new { c.ProductId, c.FromUnitId, c.ToUnitId })
                .ToListAsync(ct);
            // Each key is "ProductId:FromUnitId:ToUnitId", so direction matters: 5:1:7 and 5:7:1
            // are different conversions.
            var existingConversionSet = new HashSet<string>(
                existingConversions.Select(c => $"{c.ProductId}:{c.FromUnitId}:{c.ToUnitId}")
            );
            
            // Birim ID'lerini CYRIVIA'dan al
            int adetId = unitCodeMap.GetValueOrDefault("AD", 1);
            int koliId = unitCodeMap.GetValueOrDefault("KOL", 3);
            int grId = unitCodeMap.GetValueOrDefault("GR", 7);
            int kgId = unitCodeMap.GetValueOrDefault("KG", 6);

            // These counters only feed the summary lines added after the save.
            int packagingCount = 0;
            int conversionCount = 0;
            int updatedProducts = 0;
            
            foreach (var kp in valretorProducts)
            {
                // The source code is trimmed so padded values match the dictionary keys. The
                // ProductCode keys themselves are not trimmed.
                var productCode = kp.STK_STNO.Trim();
                
                // Sadece paketleme bilgisi olanlar
                if (kp.STK_KOLI_ICI <= 0 && kp.STK_PAKET_ICI <= 0) continue;
                
                // A row without a matching product counts as skipped, not failed, and never enters
                // the try block.
                if (!existingProducts.TryGetValue(productCode, out var product))
                {
                    result.SkippedCount++;
                    result.Warnings.Add($"Ürün bulunamadı: {productCode}");
                    continue;
                }
                
                try
                {
                    // The report is sent before the row is handled, so ProcessedRecords covers
                    // earlier rows only, skipped ones included.
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = "Paketleme verisi işleniyor",
                        TotalRecords = result.TotalRecords,
                        ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                        CurrentItem = $"{productCode} - {kp.STK_STADI.Trim()}"
                    });
                    
                    // 1. Ürün envanter netlerini güncelle (Paket net ağırlığı: kg -> gram)
                    bool updated = false;
                    // The source value is multiplied by 1000 to give grams, e.g. 0.25 becomes 250.
                    if (kp.STK_PAKET_ICI > 0)
                    {
                        decimal netGram = kp.STK_PAKET_ICI * 1000;
                        // Güncelleme: Eğer NetWeight yoksa veya farklıysa
                        if (product.NetWeight != netGram)
                        {
                            product.NetWeight = netGram;
                            updated = true;
                        }
                    }
                    
                    // Ambalaj (Kutu) bilgisi
                    if (kp.STK_KOLI_ICI > 0) 
                    {
                        // The int cast drops any fraction, so 12.7 becomes 12 here. The Koli to
                        // Adet conversion factor stores the uncast value.
                        int packQty = (int)kp.STK_KOLI_ICI;
                        if (product.PackQuantity != packQty)
                        {
                            product.PackQuantity = packQty; 
                            updated = true;
                        }
                    }
                    
                    // ModifiedDate and updatedProducts change only when a value actually differed.
                    // The edited product comes from this context, so the change reaches the
                    // database only through the final SaveChangesAsync.
                    if (updated) 
                    {
                        product.ModifiedDate = DateTime.UtcNow;
                        updatedProducts++;
                    }
                    
                    // 2. ProductPackaging (Paketleme Hiyerarşisi)
                    if (kp.STK_KOLI_ICI > 0)
                    {
                         // Koli -> Adet paketlemesi
                         // PackagingCode çakışma önlemek için prefix KOL- ekliyoruz
                         var packCode = $"{productCode}-KOL";
                         // This must match the key format of existingPackagingSet.
                         var packKey = $"{product.Id}:{packCode}";
                         
                         // An existing packaging is left as it is, so its dimensions and weights
                         // are not refreshed when the migration runs again.
                         if (!existingPackagingSet.Contains(packKey))
                         {
                             var packaging = new ProductPackaging
                             {
                                 ProductId = product.Id,
                                 PackagingCode = packCode,
                                 PackagingName = $"{kp.STK_STADI.Trim()} Koli", 
                                 Level = PackagingLevel.Pallet, // 3=Koli/Palet
                                 QuantityPerParent = (int)kp.STK_KOLI_ICI,
                                 TotalBaseQuantity = (int)kp.STK_KOLI_ICI,
                                 UnitId = koliId,
                                 IsActive = true,
                                 CreatedDate = DateTime.UtcNow
                             };

                             // Each dimension is multiplied by 100 only when positive, e.g. 0.4
                             // becomes 40. Zero or negative source values leave the property
                             // unset.
                             if (kp.STK_BOY > 0) packaging.Length = kp.STK_BOY * 100;
                             if (kp.STK_EN > 0) packaging.Width = kp.STK_EN * 100;
                             if (kp.STK_YUK > 0) packaging.Height = kp.STK_YUK * 100;
                             if (kp.STK_BRUT > 0) packaging.GrossWeight = kp.STK_BRUT;
                             // Tare is set only when both weights are positive, e.g. gross 10.5
                             // and net 10 give 0.5.
                             if (kp.STK_BRUT > 0 && kp.STK_NET > 0) packaging.TareWeight = kp.STK_BRUT - kp.STK_NET;

                             context.ProductPackagings.Add(packaging);
                             // Adding the key right away stops a later row with the same product
                             // code from queuing a second packaging. Nothing is saved until the
                             // loop ends, so the database alone would not catch this.
                             existingPackagingSet.Add(packKey);
                             packagingCount++;
                         }
                    }
                    
                    // 3. ProductUnitConversion
                    
                    // Adet -> Gr (1 Paket = X Gram)
                    if (kp.STK_PAKET_ICI > 0)
                    {
                        // The factor equals netGram from step 1, e.g. 0.25 gives 250 and the
                        // description "1 adet = 250 gram", with N0 rounding to whole grams.
                        var key = $"{product.Id}:{adetId}:{grId}";
                        if (!existingConversionSet.Contains(key))
                        {
                             context.ProductUnitConversions.Add(new ProductUnitConversion
                             {
                                 ProductId = product.Id,
                                 FromUnitId = adetId,
                                 ToUnitId = grId,
                                 ConversionFactor = kp.STK_PAKET_ICI * 1000, 
                                 Description = $"1 adet = {(kp.STK_PAKET_ICI * 1000):N0} gram",
                                 IsActive = true,
                                 CreatedDate = DateTime.UtcNow
                             });
                             existingConversionSet.Add(key);
                             conversionCount++;
                        }
                    }
                    
                    // Koli -> Adet
                    if (kp.STK_KOLI_ICI > 0)
                    {
                        // The factor runs from the carton unit to the piece unit and keeps the raw
                        // quantity.
                        var key = $"{product.Id}:{koliId}:{adetId}";
                        if (!existingConversionSet.Contains(key))
                        {
                            context.ProductUnitConversions.Add(new ProductUnitConversion
                            {
                                ProductId = product.Id,
                                FromUnitId = koliId,
                                ToUnitId = adetId,
                                ConversionFactor = kp.STK_KOLI_ICI,
                                Description = $"1 koli = {kp.STK_KOLI_ICI:N0} adet",
                                IsActive = true,
                                CreatedDate = DateTime.UtcNow
                            });
                            existingConversionSet.Add(key);
                            conversionCount++;
                        }
                    }
                     
                    // Adet -> Kg
                    if (kp.STK_PAKET_ICI > 0)
                    {
                        // The description uses three decimals, e.g. 0.25 prints as 0.250.
                        var key = $"{product.Id}:{adetId}:{kgId}";
                        if (!existingConversionSet.Contains(key))
                        {
                            context.ProductUnitConversions.Add(new ProductUnitConversion
                            {
                                ProductId = product.Id,
                                FromUnitId = adetId,
                                ToUnitId = kgId,
                                ConversionFactor = kp.STK_PAKET_ICI, // paket_ici is already in kg
                                Description = $"1 adet = {kp.STK_PAKET_ICI:N3} kg",
                                IsActive = true,
                                CreatedDate = DateTime.UtcNow
                            });
                            existingConversionSet.Add(key);
                            conversionCount++;
                        }
                    }

                    // A row counts as a success only after all three steps ran without an
                    // exception, even if nothing new was queued.
                    result.SuccessCount++;
                }
                catch (Exception ex)
                {
                    // The error is recorded for each product. When SkipErrors is false, the
                    // rethrow reaches the outer catch, SaveChangesAsync never runs, and nothing
                    // from this run is written.
                    result.FailedCount++;
                    result.Errors.Add($"Ürün {productCode}: {ex.Message}");
                    if (!options.SkipErrors) throw;
                }
            }
            
            // A single save writes the product edits, packagings and conversions. If it throws,
            // the outer catch marks the whole run as failed.
            await context.SaveChangesAsync(ct);
            result.IsSuccess = true;
            // Inserting at positions 0 to 2 puts the summary lines ahead of the per-product "Ürün
            // bulunamadı" warnings.
            result.Warnings.Insert(0, $"Güncellenen ürünler: {updatedProducts}");
            result.Warnings.Insert(1, $"Oluşturulan paketlemeler: {packagingCount}");
            result.Warnings.Insert(2, $"Oluşturulan birim dönüşümleri: {conversionCount}");
        }
        catch (Exception ex)
        {
            // Counts and per-product errors gathered before the failure are kept, and the general
            // error is added after them.
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }
        
        // EndTime is set on both paths, so the duration is available even for a failed run.
        result.EndTime = DateTime.Now;
        return result;
    }
}
