/*
 * Copies recipe headers (BOMs) from the Valretor source into CYRIVIA BillOfMaterials rows. It
 * reads every recipe header and every recipe detail line once, then groups the details by recipe
 * code. Products and units are loaded into in-memory lookups through one DbContext, which is used
 * to resolve each recipe's produced product, batch quantity and batch-size unit. Existing BOMs
 * with the same code are either updated or skipped, and new ones are queued on the same context.
 * Every change is written by a single SaveChangesAsync after the loop, so an exception that
 * escapes the loop means nothing is saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Migration;

/// <summary>
/// Valretor veritabanından ana JSD verilerini CYRIVIA sistemine aktaran migration servisi.
/// Cari, Ürün, Reçete, Stok verileri buradan yönetilir.
/// </summary>
public partial class ValretorMigrationService : IValretorMigrationService
{
    #region Reçeteler (BOM)

    /// <summary>
    /// Exceptions are not thrown to the caller, including cancellation. The outer catch turns them
    /// into an IsSuccess=false result with a "Genel hata" entry in Errors.
    /// </summary>
    public async Task<MigrationResult> MigrateRecipesAsync(
        ValretorConnectionSettings settings,
        MigrationOptions options,
        IProgress<MigrationProgress>? progress,
        CancellationToken ct)
    {
        var result = new MigrationResult
        {
            Module = "Reçeteler (BOM)",
            StartTime = DateTime.Now
        };

        try
        {
            var valretorRecipes = await GetValretorRecipesAsync(settings, ct);
            result.TotalRecords = valretorRecipes.Count;

            // Reçete içerik kayıtlarını bir kez al ve reçete koduna göre grupla
            var allDetails = await GetValretorRecipeDetailsAsync(settings, null, ct);
            // The key is the first four characters of the trimmed RD_NUM, so a detail numbered
            // "R001-03" is grouped under "R001". Numbers shorter than four characters are used
            // whole. The later TryGetValue uses the default case-sensitive comparer against the
            // trimmed RC_NUM.
            var detailsByRecipeCode = allDetails
                .GroupBy(d =>
                {
                    var rdNum = d.RD_NUM.Trim();
                    // İlk 4 karakter = RC_NUM
                    return rdNum.Length >= 4 ? rdNum[..4] : rdNum;
                })
                .ToDictionary(g => g.Key, g => g.ToList());

            // One context serves the whole loop. Updates and Adds stay tracked until the single
            // save at the end.
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // CYRIVIA'deki ürünleri kod ile eşleştir
            var products = await context.Set<Product>()
                .Select(p => new { p.Id, p.ProductCode, p.LegacyCode, p.BaseUnitId })
                .ToListAsync(ct);
            
            // Codes are matched ignoring case. LegacyCode is preferred over ProductCode. Because
            // of TryAdd, the first product keeps a code that appears more than once.
            var productLookup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var productBaseUnits = new Dictionary<int, int>();
            foreach (var p in products)
            {
                var code = (p.LegacyCode ?? p.ProductCode).Trim();
                productLookup.TryAdd(code, p.Id);
                productBaseUnits.TryAdd(p.Id, p.BaseUnitId);
            }

            // Varsayılan birim (KG)
            var defaultUnitId = await context.Set<Unit>()
                .Where(u => u.UnitCode == "KG")
                .Select(u => u.Id)
                .FirstOrDefaultAsync(ct);
            // FirstOrDefaultAsync yields 0 when no "KG" unit exists. In that case the unit id
            // supplied in options is used instead.
            if (defaultUnitId == 0)
                defaultUnitId = options.DefaultUnitId;

            // Birim kodu → CYRIVIA Unit ID dönüşüm tablosu (tüm birimler)
            var allUnits = await context.Set<Unit>().ToListAsync(ct);
            // ToDictionary throws if two units share a code differing only by case. That exception
            // ends in the outer catch before any recipe is processed.
            var unitByCode = allUnits.ToDictionary(u => u.UnitCode, u => u.Id, StringComparer.OrdinalIgnoreCase);
            
            // Birim dönüşümü: büyük birim → küçük birim
            var unitConvert = new Dictionary<int, int>(); // fromUnitId → toUnitId
            
            // Ağırlıklar: KG → GR
            if (unitByCode.TryGetValue("KG", out var kgId) && unitByCode.TryGetValue("GR", out var grId))
                unitConvert[kgId] = grId;
            // A pair is registered only when both codes exist. Base units without a pair map to
            // themselves later.
            if (unitByCode.TryGetValue("MT", out var mtId) && unitByCode.TryGetValue("CM", out var cmId))
                unitConvert[mtId] = cmId;
            if (unitByCode.TryGetValue("LT", out var ltId) && unitByCode.TryGetValue("ML", out var mlId))
                unitConvert[ltId] = mlId;
            
            // Batch miktarı 1000'e bölünecek birimler
            var convertUnitIds = new HashSet<int>();
            // Batch sizes whose unit is AD or PKT are divided by 1000 further down. With no such
            // units the set is empty and no division happens.
            if (unitByCode.TryGetValue("AD", out var adId)) convertUnitIds.Add(adId);
            if (unitByCode.TryGetValue("PKT", out var pktId)) convertUnitIds.Add(pktId); // Paket

            foreach (var valretorRecipe in valretorRecipes)
            {
                string? recipeCode = null;
                try
                {
                    recipeCode = valretorRecipe.RC_NUM.Trim();

                    // This is reported before the recipe is handled, so ProcessedRecords counts
                    // only the recipes finished so far.
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = "Reçete işleniyor",
                        TotalRecords = result.TotalRecords,
                        ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                        CurrentItem = $"{recipeCode} - {valretorRecipe.RC_ADI.Trim()}"
                    });

                    // Mevcut reçeteyi kontrol et
                    var existingBom = await context.Set<BillOfMaterials>()
                        .FirstOrDefaultAsync(b => b.BOMCode == recipeCode, ct);

                    // Only the unit and batch size of an existing BOM are touched. The recipe's
                    // detail lines are not read on this path.
                    if (existingBom != null)
                    {
                        if (options.UpdateExisting)
                        {
                            // BOM BatchSize birimi, ürünün kendi base unit'ine göre set edilmeli
                            var productBaseUnit = productBaseUnits.GetValueOrDefault(existingBom.ProductId, defaultUnitId);
                            // Example: the product's base unit is KG, so the BOM unit becomes GR.
                            // A base unit with no entry, such as AD, is kept as is. An unknown
                            // product falls back to the default unit.
                            var bomUnit = unitConvert.GetValueOrDefault(productBaseUnit, productBaseUnit);
                            existingBom.BatchSizeUnitId = bomUnit;
                            
                            // The ≥1000 guard means a BatchSize of 5000 in AD becomes 5. Running
                            // the update again leaves 5 unchanged because it is below 1000.
                            if (convertUnitIds.Contains(bomUnit) && existingBom.BatchSize >= 1000)
                                existingBom.BatchSize = existingBom.BatchSize / 1000;
                            
                            existingBom.ModifiedDate = DateTime.UtcNow;
                            result.SuccessCount++;
                        }
                        else
                        {
                            result.SkippedCount++;
                        }
                        continue;
                    }

                    // Yeni BOM için detayları bul
                    int productId = 0;
                    decimal batchQty = 0;

                    // Recipes with no detail lines keep productId 0, because the fallback lookup
                    // is inside this block. Such recipes are skipped below with a warning.
                    if (detailsByRecipeCode.TryGetValue(recipeCode, out var details))
                    {
                        // Üretim yapılan ürünü bul (IsProduction == true)
                        var productionItem = details.FirstOrDefault(d => d.IsProduction);
                        if (productionItem != null)
                        {
                            var productCode = productionItem.RD_STNO.Trim();
                            productLookup.TryGetValue(productCode, out productId);
                            // Dividing by one leaves the quantity's value unchanged. It only
                            // affects the decimal's stored scale.
                            batchQty = productionItem.RD_ADET / 1.0000000000000000000000000000m;
                        }

                        // Ürün bulunamadıysa, reçete kodu ile dene
                        if (productId == 0)
                        {
                            // This second attempt matches the recipe code itself against product
                            // codes, for example recipe "1234" against a product with legacy code
                            // "1234".
                            productLookup.TryGetValue(recipeCode, out productId);
                        }

                        // Batch miktarı bulunamadıysa tüketimlerden topla
                        if (batchQty == 0)
                        {
                            // When there is no production line, or its quantity is 0, the batch
                            // becomes the total of all consumption quantities.
                            batchQty = details
                                .Where(d => d.IsConsumption)
                                .Sum(d => d.RD_ADET) / 1.0000000000000000000000000000m;
                        }
                    }

                    if (productId == 0)
                    {
                        // The warning goes to Warnings rather than Errors, so this case is counted
                        // as skipped, not failed.
                        result.Warnings.Add($"Reçete {recipeCode}: Ürün bulunamadı, atlanıyor.");
                        result.SkippedCount++;
                        continue;
                    }

                    // Reçete tipi belirle (Packaging = Ambalaj tipi reçete)
                    string billOfMaterialType = "Standard";
                    // A recipe flagged as both packaging and production stays "Standard".
                    if (valretorRecipe.IsPackaging && !valretorRecipe.IsProduction)
                    {
                        billOfMaterialType = "Packaging";
                    }
                    
                    var productBaseUnitId = productBaseUnits.GetValueOrDefault(productId, defaultUnitId);
                    var bomUnitId = unitConvert.GetValueOrDefault(productBaseUnitId, productBaseUnitId);
                    // A non-positive quantity becomes 1. Unlike the update path, the division
                    // below has no ≥1000 guard. For a unit of AD, 2000 becomes 2, and a default of
                    // 1 becomes 0.001.
                    decimal batchSize = batchQty > 0 ? batchQty : 1;
                    
                    if (convertUnitIds.Contains(bomUnitId))
                    {
                        batchSize = batchSize / 1000;
                    }

                    // Yeni BOM oluştur
                    var bom = new BillOfMaterials
                    {
                        BOMCode = recipeCode,
                        ProductId = productId,
                        BOMVersion = "1.0",
                        BatchSize = batchSize,
                        BatchSizeUnitId = bomUnitId, // Ürünün base unit'ine göre set edildi
                        ExpectedYield = 100.00m,
                        ValidFrom = DateTime.Today,
                        BOMType = billOfMaterialType,
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    };

                    // Add only tracks the entity. The insert happens in the SaveChangesAsync after
                    // the loop.
                    context.Set<BillOfMaterials>().Add(bom);
                    result.SuccessCount++;
                }
                catch (Exception ex)
                {
                    result.FailedCount++;
                    result.Errors.Add($"Reçete {valretorRecipe.RC_NUM}: {ex.Message}");
                    // With SkipErrors, the loop goes on and recipes queued earlier are still
                    // saved. Without it, the rethrow reaches the outer catch and nothing from this
                    // run is saved.
                    if (!options.SkipErrors) throw;
                }
            }

            // SuccessCount already includes the queued recipes at this point. If saving fails, the
            // outer catch still reports IsSuccess=false.
            await context.SaveChangesAsync(ct);
            result.IsSuccess = true;
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }

        // EndTime uses local time, matching StartTime, while ModifiedDate and CreatedDate use UTC.
        result.EndTime = DateTime.Now;
        return result;
    }

    #endregion
}
