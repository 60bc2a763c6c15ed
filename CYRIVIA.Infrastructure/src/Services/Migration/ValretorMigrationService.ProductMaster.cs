/*
 * Copies product rows from the legacy SQL Server table DB_STOKLAR into the application's Product
 * set, one batch at a time. It counts the source rows, then pages through them with
 * GetValretorProductsAsync. For each batch it opens a fresh DbContext, loads lookup tables for
 * categories, accounting groups and units, and then updates, skips or creates a product for each
 * row. Image URLs from an optional JSON backup are put back onto products that lack one. Changes
 * are saved once per batch, and the counts, errors and warnings are collected in the returned
 * MigrationResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Infrastructure.Services.Migration
{
    /// <summary>
    /// VALRETOR 2 MSSQL'den CYRIVIA'ye geçiş servisi
    /// Çalışan veritabanı: DB_STOKLAR, DB_FIRMALAR, DB_CARILER
    /// </summary>
    public partial class ValretorMigrationService : IValretorMigrationService
    {
        #region Ürün Aktarım

        public async Task<MigrationResult> MigrateProductsAsync(
            ValretorConnectionSettings settings,
            MigrationOptions options,
            IProgress<MigrationProgress>? progress = null,
            CancellationToken ct = default)
        {
            // StartTime and EndTime use local time (DateTime.Now), not UTC.
            var result = new MigrationResult
            {
                Module = "Ürünler",
                StartTime = DateTime.Now
            };

            // URL yedegi varsa mapping tablosunu yukle
            Dictionary<string, string>? imageUrlBackup = null;
            if (File.Exists(ImageUrlBackupPath))
            {
                try
                {
                    var backupJson = await File.ReadAllTextAsync(ImageUrlBackupPath, ct);
                    // The file must have a top-level "Mappings" object whose property names are
                    // product codes and whose values are URL strings.
                    var backupRoot = JsonDocument.Parse(backupJson).RootElement;
                    var mappingsElement = backupRoot.GetProperty("Mappings");

                    // If reading fails partway, the dictionary keeps the entries read so far, and
                    // the migration goes on with them.
                    imageUrlBackup = new Dictionary<string, string>();
                    foreach (var prop in mappingsElement.EnumerateObject())
                    {
                        // Null or empty values are dropped. A non-string value makes GetString
                        // throw, which ends the loading here.
                        var url = prop.Value.GetString();
                        if (!string.IsNullOrEmpty(url))
                        {
                            imageUrlBackup[prop.Name] = url;
                        }
                    }
                }
                catch
                {
                    // Yedek okunamazsa aktarıma devam et
                }
            }

            try
            {
                // VALRETOR bagla
                var valretorConnectionString = settings.GetConnectionString();
                await using var valretorConnection = new SqlConnection(valretorConnectionString);
                await valretorConnection.OpenAsync(ct);

                // Toplam kayit
                using var countCmd = new SqlCommand("SELECT COUNT(*) FROM DB_STOKLAR", valretorConnection);
                // COUNT(*) comes back as a boxed int, so the cast works. The ?? 0 covers a null
                // scalar.
                result.TotalRecords = (int)(await countCmd.ExecuteScalarAsync(ct) ?? 0);

                int processed = 0;
                var imageUrlsRestored = 0;
                var batchSize = options.BatchSize;

                // Kayitlari batch olarak oku ve isle
                while (processed < result.TotalRecords)
                {
                    // The number of rows already processed is used as the paging offset. A short
                    // final batch still ends the loop, because processed then reaches
                    // TotalRecords.
                    var products = await GetValretorProductsAsync(settings, processed, batchSize, ct);

                    // If the source returns fewer rows than counted, an empty batch stops the loop
                    // instead of looping forever.
                    if (products.Count == 0)
                        break;

                    // Each batch gets its own context, so tracked entities do not pile up across
                    // batches, and the lookups below are reloaded for every batch.
                    await using var context = await _contextFactory.CreateDbContextAsync(ct);

                    // Lookup tablolarini cache'le (N+1 önleme)
                    var categoryByCode = await context.Set<ProductCategory>()
                        .ToDictionaryAsync(c => c.CategoryCode, c => c.Id, ct);

                    var acByGroupCode = await context.AccountingGroups
                        .Where(a => a.IsActive && a.StockAccountCode != null)
                        .Select(a => new { a.StockAccountCode, a.Id })
                        .ToListAsync(ct);
                    // When several active groups share a StockAccountCode, the Id of the first one
                    // returned is used, so duplicates do not make ToDictionary throw.
                    var acLookup = acByGroupCode
                        .GroupBy(a => a.StockAccountCode)
                        .ToDictionary(g => g.Key, g => g.First().Id);

                    var unitByCode = await context.Set<Unit>()
                        .ToDictionaryAsync(u => u.UnitCode, u => u.Id, ct);

                    // PK->PKT fallback
                    var unitByCodeFallback = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    // The copy ignores case. When two unit codes differ only in case, TryAdd keeps
                    // the first one instead of throwing.
                    foreach (var kv in unitByCode) unitByCodeFallback.TryAdd(kv.Key, kv.Value);
                    // "PK" maps to the id for "PKT", or to 2 if "PKT" is missing. An existing "PK"
                    // entry is left as it is.
                    unitByCodeFallback.TryAdd("PK", unitByCodeFallback.GetValueOrDefault("PKT", 2));

                    foreach (var valretorProduct in products)
                    {
                        try
                        {
                            // ProcessedRecords counts the rows finished before this one, across
                            // all batches.
                            progress?.Report(new MigrationProgress
                            {
                                Module = result.Module,
                                CurrentOperation = "Ürün işleniyor",
                                TotalRecords = result.TotalRecords,
                                ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                                CurrentItem = valretorProduct.STK_STADI.Trim()
                            });

                            // Mevcut urunu bul
                            var productCode = valretorProduct.STK_STNO.Trim();
                            // The trimmed source code is matched against both ProductCode and
                            // LegacyCode. This is a database query for every row.
                            var existingProduct = await context.Set<Product>()
                                .FirstOrDefaultAsync(p =>
                                    p.ProductCode == productCode ||
                                    p.LegacyCode == productCode, ct);

                            if (existingProduct != null)
                            {
                                if (options.UpdateExisting)
                                {
                                    // A stored ImageUrl is never overwritten. The backup is used
                                    // only when the field is empty after the update.
                                    UpdateProductFromValretor(existingProduct, valretorProduct, categoryByCode, acLookup, unitByCodeFallback, options);
                                    // Resim mevcut ise üzerine yazma; boşsa yedekten geri yükle
                                    if (string.IsNullOrEmpty(existingProduct.ImageUrl)
                                        && imageUrlBackup != null
                                        && imageUrlBackup.TryGetValue(productCode, out var restoredUrl))
                                    {
                                        existingProduct.ImageUrl = restoredUrl;
                                        imageUrlsRestored++;
                                    }
                                    result.SuccessCount++;
                                }
                                else
                                {
                                    // Existing products are counted as skipped and left unchanged
                                    // when UpdateExisting is off.
                                    result.SkippedCount++;
                                }
                                continue;
                            }

                            // Yeni urun olustur
                            var newProduct = CreateProductFromValretor(valretorProduct, categoryByCode, acLookup, unitByCodeFallback, options);

                            // Resmi yedekten geri yükle
                            if (imageUrlBackup != null && imageUrlBackup.TryGetValue(productCode, out var urlFromBackup))
                            {
                                // New products take the backup URL whenever the backup has an
                                // entry for this code.
                                newProduct.ImageUrl = urlFromBackup;
                                imageUrlsRestored++;
                            }

                            // The new product is only added to the context here. It reaches the
                            // database at the SaveChangesAsync after the batch.
                            context.Set<Product>().Add(newProduct);
                            result.SuccessCount++;
                        }
                        catch (Exception ex)
                        {
                            result.FailedCount++;
                            // The raw STK_STNO value, untrimmed, is used in the error text.
                            result.Errors.Add($"Ürün {valretorProduct.STK_STNO}: {ex.Message}");

                            // When the exception is rethrown, it skips this batch's
                            // SaveChangesAsync, so its pending changes are lost. Batches saved
                            // earlier stay in the database, and the outer catch marks the whole
                            // run as failed.
                            if (!options.SkipErrors)
                                throw;
                        }
                    }

                    await context.SaveChangesAsync(ct);
                    // The offset moves forward by the number of rows actually returned, not by
                    // batchSize.
                    processed += products.Count;
                }

                if (imageUrlsRestored > 0)
                {
                    // Restored images are reported as a single warning with the total count.
                    result.Warnings.Add($"{imageUrlsRestored} ürün görseli yedekten geri yüklendi.");
                }

                // The run counts as successful even if some rows failed, provided SkipErrors kept
                // those failures inside the loop.
                result.IsSuccess = true;
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                // Any error outside the per-row handling ends up here, including connection,
                // count, lookup and save errors.
                result.Errors.Add($"Genel hata: {ex.Message}");
            }
            finally
            {
                result.EndTime = DateTime.Now;
            }

            return result;
        }

        #endregion
    }
}
