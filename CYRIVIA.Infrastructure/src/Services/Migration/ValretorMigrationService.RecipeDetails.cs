/*
 * Replaces all recipe material and output rows in the target database with rows built from
 * Valretor recipe detail records. The source rows are read first and the existing BOMDetail and
 * BOMOutput rows are deleted. In-memory lookups for BOMs, products and units are then built, and
 * each consumption row becomes a BOMDetail while each production row becomes a BOMOutput. Added
 * entities are saved in batches, with one last save after the loop. Row and batch failures are
 * counted in the returned MigrationResult; when SkipErrors is off, a failure ends the run but
 * still comes back as a result rather than an exception.
 */
using System.Data;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace CYRIVIA.Infrastructure.Services.Migration;

public partial class ValretorMigrationService : IValretorMigrationService
{
    /// <summary>
    /// Returns counts of successful, failed and skipped rows plus warnings and errors. IsSuccess is
    /// true only when the loop and the final save both complete without an uncaught exception.
    /// </summary>
    public async Task<MigrationResult> MigrateRecipeDetailsAsync(
        ValretorConnectionSettings settings,
        MigrationOptions options,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        var result = new MigrationResult { Module = "Reçete Detayları", StartTime = DateTime.Now };

        try
        {
            // TotalRecords is the raw source row count, including rows that are later skipped.
            var details = await GetValretorRecipeDetailsAsync(settings, ct: ct);
            result.TotalRecords = details.Count;

            // The awaited using disposes the context on every exit path, including the outer
            // catch.
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // Mevcut tüm reçete çıktı ve detay kayıtlarını sil
            var deletedOutputs = await context.Set<BOMOutput>().ExecuteDeleteAsync(ct);
            // ExecuteDeleteAsync runs at once in the database, outside change tracking, so the old
            // rows stay deleted even if the import later fails.
            var deletedDetails = await context.Set<BOMDetail>().ExecuteDeleteAsync(ct);
            // A warning is reported only when something was actually deleted.
            if (deletedOutputs > 0 || deletedDetails > 0)
            {
                result.Warnings.Add($"Silinen mevcut kayıt: {deletedDetails} detay + {deletedOutputs} çıktı");
            }

            // Mevcut BOM'ları BomNo → BillOfMaterials.Id + ProductId eşlemesi
            var bomLookup = await context.Set<BillOfMaterials>()
                .ToDictionaryAsync(b => b.BOMCode, b => new { b.Id, b.ProductId }, ct);

            // Ürün lookup
            var productLookup = await context.Set<Product>()
                .Select(p => new { p.Id, p.ProductCode, p.LegacyCode, p.BaseUnitId })
                .ToListAsync(ct);

            // Keyed by LegacyCode when present, otherwise ProductCode, trimmed and compared
            // case-insensitively; TryAdd keeps the first product when keys collide.
            var productDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var productBaseUnitDict = new Dictionary<int, int>(); // Product.Id → BaseUnitId (numeric)
            foreach (var p in productLookup)
            {
                var key = (p.LegacyCode ?? p.ProductCode).Trim();
                productDict.TryAdd(key, p.Id);
                productBaseUnitDict.TryAdd(p.Id, p.BaseUnitId);
            }

            // Fallback birim ID (Product BaseUnitId=0 olanlar için)
            var fallbackUnitId = await context.Set<Unit>()
                .Where(u => u.UnitCode == "KG")
                .Select(u => u.Id)
                .FirstOrDefaultAsync(ct);
            // FirstOrDefaultAsync yields 0 when no "KG" unit exists, so the configured default is
            // used instead.
            if (fallbackUnitId == 0) fallbackUnitId = options.DefaultUnitId;

            // Birim lookup
            var unitsAll = await context.Set<Unit>().ToListAsync(ct);
            // ToDictionary throws if two units share a code differing only in case, which ends the
            // run in the outer catch.
            var unitDict = unitsAll.ToDictionary(u => u.UnitCode, u => u.Id, StringComparer.OrdinalIgnoreCase);

            // ÇokluBirimID konversiyon haritası: primary unit → secondary unit
            var quantityConversion = new Dictionary<int, int>();
            // Only the unit ID is swapped, for example a KG product gets the GR unit; the quantity
            // is not rescaled by this map.
            if (unitDict.TryGetValue("KG", out var uKg) && unitDict.TryGetValue("GR", out var uGr))
                quantityConversion[uKg] = uGr;
            if (unitDict.TryGetValue("MT", out var uMt) && unitDict.TryGetValue("CM", out var uCm))
                quantityConversion[uMt] = uCm;
            if (unitDict.TryGetValue("LT", out var uLt) && unitDict.TryGetValue("ML", out var uMl))
                quantityConversion[uLt] = uMl;

            // Adet birimleri — bunlarda Quantity 1000'e bölünür
            var adetUnitIds = new HashSet<int>();
            // Quantities whose display unit is in this set are divided by 1000, for example
            // RD_ADET 2500 becomes 2.5.
            if (unitDict.TryGetValue("AD", out var uAd)) adetUnitIds.Add(uAd);
            if (unitDict.TryGetValue("PKT", out var uPkt)) adetUnitIds.Add(uPkt);

            // Çıktı sıra numarası takibi (BillOfMaterialsId → son sıra)
            var outputSortCounter = new Dictionary<int, int>();
            // SuccessCount at the last batch save, used to work out how many rows a failed batch
            // held.
            var savedSuccessCount = 0;

            foreach (var detail in details)
            {
                try
                {
                    // BOM No: "0001 " → "0001"
                    var bomNoRaw = detail.RD_NUM.Trim();
                    // Only the first four characters form the BOM code, so "00012" and "0001 "
                    // both look up "0001".
                    var bomCode = bomNoRaw.Length >= 4 ? bomNoRaw.Substring(0, 4) : bomNoRaw;
                    var productCode = detail.RD_STNO.Trim();

                    // ProcessedRecords is reported before the current row is counted.
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = "Reçete detayı işleniyor",
                        TotalRecords = result.TotalRecords,
                        ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                        CurrentItem = $"{bomCode}/{detail.RD_ASAMA}"
                    });

                    // Ürün kodu boş ise atla
                    if (string.IsNullOrWhiteSpace(productCode))
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    // BOM bul
                    if (!bomLookup.TryGetValue(bomCode, out var bomInfo))
                    {
                        // Warnings are added per row, so a missing BOM appears once for each of
                        // its detail lines.
                        result.Warnings.Add($"BOM bulunamadı: {bomCode}");
                        result.SkippedCount++;
                        continue;
                    }

                    // Ürün bul
                    if (!productDict.TryGetValue(productCode, out var materialProductId))
                    {
                        result.Warnings.Add($"Ürün bulunamadı: {productCode} (Reçete: {bomCode})");
                        result.SkippedCount++;
                        continue;
                    }

                    // IsConsumption → BOMDetail (Malzeme), IsProduction → BOMOutput (Çıktı)
                    if (detail.IsConsumption)
                    {
                        // Malzeme tüketim → BOMDetail
                        int.TryParse(detail.RD_ASAMA.Trim(), out var sira);

                        // Falls back to the KG or default unit when the product is unknown or its
                        // BaseUnitId is 0.
                        var unitId = productBaseUnitDict.GetValueOrDefault(materialProductId, fallbackUnitId);
                        if (unitId == 0) unitId = fallbackUnitId;

                        // ÇokluBirimID → gösterim birimi (kg→gr, metre→cm, vb.)
                        var displayUnitId = quantityConversion.GetValueOrDefault(unitId, unitId);

                        // Stoktan Düşüş: RD_ADET normal miktar değeri
                        var consumptionQty = detail.RD_ADET / 1.0000000000000000000000000000M;
                        // The check uses the display unit, which for AD or PKT is unchanged since
                        // the conversion map only covers KG, MT and LT.
                        var finalConsumptionQty = adetUnitIds.Contains(displayUnitId)
                            ? consumptionQty / 1000 : consumptionQty;

                        // A source stage that fails to parse or is not positive gives ItemSequence
                        // 1; for example "A" or "0" both become 1.
                        var bomDetail = new BOMDetail
                        {
                            BOMId = bomInfo.Id,
                            ItemSequence = sira > 0 ? sira : 1,
                            ComponentProductId = materialProductId,
                            Quantity = finalConsumptionQty,
                            UnitId = displayUnitId,
                            ScrapPercentage = 0
                        };
                        // Only tracked here; it is written at the next batch save or the final
                        // save.
                        context.Set<BOMDetail>().Add(bomDetail);
                        result.SuccessCount++;
                    }
                    else if (detail.IsProduction)
                    {
                        // Çıktı → BOMOutput
                        var isPrimary = bomInfo.ProductId == materialProductId;

                        // Numbers outputs per BOM from 1 in source order, so three production rows
                        // of one BOM get 1, 2 and 3; consumption rows do not advance it.
                        if (!outputSortCounter.ContainsKey(bomInfo.Id))
                            outputSortCounter[bomInfo.Id] = 0;
                        outputSortCounter[bomInfo.Id]++;

                        var unitId = productBaseUnitDict.GetValueOrDefault(materialProductId, fallbackUnitId);
                        if (unitId == 0) unitId = fallbackUnitId;

                        // ÇokluBirimID → gösterim birimi (kg→gr, metre→cm, vb.)
                        var displayUnitId = quantityConversion.GetValueOrDefault(unitId, unitId);

                        // Çıktı: RD_ADET miktar değeri
                        var outputQty = detail.RD_ADET / 1.0000000000000000000000000000M;
                        // Same scaling as for materials; the output is marked primary when its
                        // product is the BOM's own product.
                        var finalOutputQty = adetUnitIds.Contains(displayUnitId)
                            ? outputQty / 1000 : outputQty;

                        var bomOutput = new BOMOutput
                        {
                            BillOfMaterialsId = bomInfo.Id,
                            ProductId = materialProductId,
                            OutputQuantity = finalOutputQty,
                            UnitId = displayUnitId,
                            IsPrimaryOutput = isPrimary,
                            YieldPercentage = 100,
                            SortOrder = outputSortCounter[bomInfo.Id],
                            CreatedDate = DateTime.UtcNow
                        };
                        context.Set<BOMOutput>().Add(bomOutput);
                        result.SuccessCount++;
                    }
                    else
                    {
                        // Sınıflandırılamayan satırlar
                        result.Warnings.Add($"Satır tipi belirlenemedi: {bomCode}/{detail.RD_ASAMA}");
                        result.SkippedCount++;
                    }

                    // Skipped and failed rows also count toward the batch size, so a save can
                    // follow a skipped row.
                    if ((result.SuccessCount + result.FailedCount + result.SkippedCount) % options.BatchSize == 0)
                    {
                        try
                        {
                            await context.SaveChangesAsync(ct);
                        }
                        catch (DbUpdateException ex) when (options.SkipErrors)
                        {
                            // The rows added since the last successful save are moved from success
                            // to failed, and clearing the tracker drops them so later saves do not
                            // retry them.
                            var unsaved = result.SuccessCount - savedSuccessCount;
                            result.SuccessCount -= unsaved;
                            result.FailedCount += unsaved;
                            context.ChangeTracker.Clear();
                            result.Errors.Add($"Reçete detay kaydı ({unsaved} satır): {ex.Message}");
                        }
                        // Updated after every batch attempt, so a failed batch is not counted
                        // twice.
                        savedSuccessCount = result.SuccessCount;
                    }
                }
                catch (Exception ex)
                {
                    // Without SkipErrors the row is counted and then rethrown, reaching the outer
                    // catch, and rows tracked since the last save are never written.
                    result.FailedCount++;
                    result.Errors.Add($"Reçete detay {detail.RD_NUM}/{detail.RD_ASAMA}: {ex.Message}");
                    if (!options.SkipErrors) throw;
                }
            }

            // Writes the last partial batch; a failure here is not covered by SkipErrors and lands
            // in the outer catch.
            await context.SaveChangesAsync(ct);
            result.IsSuccess = true;
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }

        // StartTime and EndTime use local time, while CreatedDate on outputs uses UTC.
        result.EndTime = DateTime.Now;
        return result;
    }
}
