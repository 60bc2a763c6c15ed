/*
 * Imports VALRETOR stock and cari cards into CYRIVIA: product cards, packaging and property fields
 * of existing products, standard and cost price rows, branch codes, chain-order mappings, and
 * business partners with their aliases. Most methods read their source rows page by page until an
 * empty page comes back. Each method then opens one context from _contextFactory, applies one
 * change per row, counts success, skipped and failed rows in a MigrationResult, and saves. A row's
 * exception is recorded and rethrown only when SkipErrors is off. The outer catch turns anything
 * that escapes into IsSuccess = false with a "Genel hata" entry. Product import reads
 * _valretorCodeToPartnerId, which EnsureValretorCodeBridgeAsync fills first.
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

/// <summary>
/// Members written for another data model (product casing, cooking and seal fields, price-list rows,
/// branch codes and chain orders that CYRIVIA does not hold); kept out of the build.
/// </summary>
public partial class ValretorMigrationService
{
    /// <summary>
    /// Adds new products and, when UpdateExisting is set, refreshes existing ones, matching on the
    /// trimmed STK_STNO. Existing rows are found with a database query filtered to non-deleted
    /// products. Products added earlier in the same run are not visible to that query until the
    /// single save at the end.
    /// </summary>
    public async Task<MigrationResult> MigrateProductsAsync(
        ValretorConnectionSettings settings,
        MigrationOptions options,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // StartTime and EndTime use local time, while the entity dates written below use UtcNow.
        var result = new MigrationResult { Module = "Ürünler (Stoklar)", StartTime = DateTime.Now };

        // A row error rethrown because SkipErrors is off lands in the catch below, before the only
        // SaveChangesAsync, so none of this run's product changes are stored.
        try
        {
            // 0. Ensure partner code bridge is built (VALRETOR cari kodu -> CYRIVIA partner)
            await EnsureValretorCodeBridgeAsync(settings, ct);

            // 1. Fetch Products from VALRETOR (batched to avoid huge resultset & timeouts)
            const int productBatchSize = 500;
            // All pages are held in memory before any write, so TotalRecords is known for the
            // progress reports.
            var allValretorProducts = new List<ValretorProductDto>();
            // The offset advances by the rows actually returned, not by the page size. For
            // example, 1,234 source rows come back as pages of 500, 500 and 234, and a fourth call
            // at offset 1234 returns the empty page that ends the loop.
            int productOffset = 0;
            while (true)
            {
                var batch = await GetValretorProductsAsync(settings, productOffset, productBatchSize, ct);
                if (batch.Count == 0) break;
                allValretorProducts.AddRange(batch);
                productOffset += batch.Count;
            }
            // The total counts every fetched row, including those later skipped or failed.
            result.TotalRecords = allValretorProducts.Count;

            // 2. Write to CYRIVIA
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // Get default unit or existing
            int defaultUnitId = 2;
            // Only newly created products get these fixed unit and sales-tax ids. The update
            // branch never touches UnitId or SalesTaxRateId.
            int defaultTaxRateId = 1;

            // Each row is handled inside its own try, so with SkipErrors on, one bad row is
            // counted and the loop goes on.
            foreach (var item in allValretorProducts)
            {
                try
                {
                    // ProcessedRecords is the number of rows finished before the current one,
                    // because the counters are only raised after the row is handled.
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = "Ürün işleniyor",
                        TotalRecords = result.TotalRecords,
                        ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                        CurrentItem = item.STK_STADI.Trim()
                    });
                    
                    // Code, name and barcode are trimmed, because the source fields come padded.
                    // The trimmed code is both the lookup key and the stored code.
                    string code = item.STK_STNO.Trim();
                    string name = item.STK_STADI.Trim();
                    string barcode = item.STK_BARKOD.Trim();

                    // Check if product is deleted
                    bool isValretorDeleted = item.STK_SLINDI == 1;

                    // Check existing by code + filter out deleted records
                    var existing = await context.Set<Product>()
                        .FirstOrDefaultAsync(p => p.ProductCode == code && !p.IsDeleted, ct);

                    // A matched product never reaches the creation code below, because both
                    // branches end in continue.
                    if (existing != null)
                    {
                        // With UpdateExisting off, a matched product is left untouched and counted
                        // as skipped.
                        if (options.UpdateExisting)
                        {
                            // Guard: IsDeleted CYRIVIA-owned field — VALRETOR false göndersin, silinenleri geri açmasın
                            // Guard: BurnOilRatio CYRIVIA-owned field — VALRETOR JSON'unda yanma oranı yok, üzerine yazılmasın
                            // Guard: Factory/material/timing ID'ler CYRIVIA-ownds package page WRITES these
                            var preserveDeleted = existing.IsDeleted;
                            var preserveBurnOil = existing.BurnOilRatio;
                            var preserveFactory = existing.FactoryId;
                            var preserveUnitsPerCase = existing.UnitsPerCase;
                            var preserveCasePackType = existing.CasePackType;
                            var preserveUnitSize = existing.UnitSize;
                            var preserveUnitSizeUnit = existing.UnitSizeUnit;
                            var preserveBoardWeight = existing.BoardWeightGram;
                            var preserveCasePackagingId = existing.CasePackagingMaterialId;
                            var preserveVacuumCase = existing.IsVacuumCasePackRequired;
                            var preserveBoardPackagingId = existing.BoardPackagingMaterialId;
                            var preserveEpeBarrier = existing.EpeBarrierThicknessCm;
                            var preserveInnerPackaging = existing.InnerPackaging;
                            var preserveGreaseproofPosition = existing.GreaseproofPosition;
                            var preservePackagingOrderId = existing.PackagingOrderId;
                            var preserveCookingMode = existing.CookingMode;
                            var preservePreparationTemp = existing.PreparationTempCelsius;
                            // When UpdateExisting is set, every packaging, cooking and preparation
                            // field read here is written back unchanged below, so a re-import
                            // never overwrites values kept in CYRIVIA. A field must be added both
                            // here and in the restore block to survive an update.
                            var preservePreparationMinutes = existing.PreparationMinutes;
                            var preservePreparationSeconds = existing.PreparationSeconds;
                            var preservePreparationMWatt = existing.PreparationMWatt;
                            var preservePreparationPowerLevel = existing.PreparationPowerLevel;
                            var preserveIsInductionCompatible = existing.IsInductionCompatible;
                            var preserveCookingDegree = existing.CookingDegree;

                            existing.ProductCode = code;
                            existing.ProductName = name;
                            // An empty VALRETOR barcode clears the stored barcode to null, not
                            // only fills it.
                            existing.Barcode = string.IsNullOrEmpty(barcode) ? null : barcode;
                            // Restore DerivedCase — package UI only edits Unit/BoardRaw
                            if (string.IsNullOrEmpty(existing.DerivedCase) && !string.IsNullOrEmpty(item.STK_DERIVEDCASE?.Trim()))
                                existing.DerivedCase = item.STK_DERIVEDCASE.Trim();
                            // This restore runs after the VALRETOR fields are assigned and before the
                            // deleted-status sync, so IsDeleted can only change through the
                            // explicit soft-delete or revive branches below.
                            existing.IsDeleted = preserveDeleted;
                            existing.BurnOilRatio = preserveBurnOil;
                            existing.FactoryId = preserveFactory;
                            existing.UnitsPerCase = preserveUnitsPerCase;
                            existing.CasePackType = preserveCasePackType;
                            existing.UnitSize = preserveUnitSize;
                            existing.UnitSizeUnit = preserveUnitSizeUnit;
                            existing.BoardWeightGram = preserveBoardWeight;
                            existing.CasePackagingMaterialId = preserveCasePackagingId;
                            existing.IsVacuumCasePackRequired = preserveVacuumCase;
                            existing.BoardPackagingMaterialId = preserveBoardPackagingId;
                            existing.EpeBarrierThicknessCm = preserveEpeBarrier;
                            existing.InnerPackaging = preserveInnerPackaging;
                            existing.GreaseproofPosition = preserveGreaseproofPosition;
                            existing.PackagingOrderId = preservePackagingOrderId;
                            existing.CookingMode = preserveCookingMode;
                            existing.PreparationTempCelsius = preservePreparationTemp;
                            existing.PreparationMinutes = preservePreparationMinutes;
                            existing.PreparationSeconds = preservePreparationSeconds;
                            existing.PreparationMWatt = preservePreparationMWatt;
                            existing.PreparationPowerLevel = preservePreparationPowerLevel;
                            existing.IsInductionCompatible = preserveIsInductionCompatible;
                            existing.CookingDegree = preserveCookingDegree;
                            // Restore VALRETOR-set weight/thickness
                            if (item.STK_PAKET_ICI > 0)
                            {
                                // Weight is taken only from a positive STK_PAKET_ICI, read as
                                // kilograms. For example, 0.25 becomes 250 grams in both NetWeight
                                // and GramWeightGram. Zero or a negative value keeps the current
                                // weights.
                                existing.NetWeight = item.STK_PAKET_ICI * 1000m; // kg → gram
                                existing.GramWeightGram = item.STK_PAKET_ICI * 1000m;
                            }
                            // All four thickness fields are overwritten from STK_KALINLIK on every
                            // update, with no check for zero.
                            existing.Thickness = item.STK_KALINLIK;
                            existing.ThicknessMin = item.STK_KALINLIK;
                            existing.ThicknessMax = item.STK_KALINLIK;
                            existing.ThicknessMm = item.STK_KALINLIK;

                            // — §6 STK_OZELTANIM1–4 → CYRIVIA kolonlari —
                            if (!string.IsNullOrEmpty(item.STK_OZELTANIM1?.Trim()))
                                existing.ProductColor = item.STK_OZELTANIM1.Trim();
                            // Only text that parses with the invariant culture changes FatContent.
                            // For example, "12.5" gives 12.5 and "-3" is clamped to 0. Unparsable
                            // text keeps the current value.
                            if (!string.IsNullOrEmpty(item.STK_OZELTANIM2?.Trim()) && decimal.TryParse(item.STK_OZELTANIM2.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var fatContent))
                                existing.FatContent = Math.Max(fatContent, 0);
                            if (!string.IsNullOrEmpty(item.STK_OZELTANIM3?.Trim()))
                            {
                                var val3 = item.STK_OZELTANIM3.Trim();
                                var owner3 = val3.Equals("DBY", StringComparison.OrdinalIgnoreCase) ? "Dilimleme Bayii" :
                                             val3.Equals("BY", StringComparison.OrdinalIgnoreCase) ? "Büyük Bayi" : val3; // KurbanKesimUretimi — fallback to raw value
                                // KurbanOwner is only filled when still null, so a value already
                                // set in CYRIVIA is never replaced. DBY and BY map to fixed
                                // labels, and any other code is stored as it is.
                                if (existing.KurbanOwner == null) existing.KurbanOwner = owner3;
                            }
                            // A non-blank STK_OZELTANIM4 replaces ProductionNotes outright. Blank
                            // text keeps the current notes.
                            if (!string.IsNullOrEmpty(item.STK_OZELTANIM4?.Trim()))
                                existing.ProductionNotes = item.STK_OZELTANIM4.Trim();
                            // STK_OZELTANIM5 — gramaj aralığı
                            if (!string.IsNullOrEmpty(item.STK_OZELTANIM5?.Trim()))
                            {
                                // The range must split on '-' into exactly two numbers. "180-220"
                                // gives min 180 and max 220, while "180" or "1-2-3" leave both
                                // bounds unchanged. Because '-' is the separator, a bound cannot
                                // be written as a negative number.
                                var parts = item.STK_OZELTANIM5.Trim().Split('-');
                                if (parts.Length == 2
                                    && decimal.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var min)
                                    && decimal.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var max))
                                {
                                    existing.GramWeightMin = min;
                                    existing.GramWeightMax = max;
                                }
                            }
                            
                            // Handle deleted status update + SOFT DELETE (keep history)
                            if (isValretorDeleted && !existing.IsDeleted)
                            {
                                // VALRETOR'de silinmis ise → CYRIVIA'de de soft delete (tarih tutulsun)
                                existing.IsDeleted = true;
                                existing.DeletedDate = DateTime.UtcNow;
                                existing.ModifiedDate = DateTime.UtcNow;
                                // Each status change adds one warning line per product, so the
                                // result lists every product whose deleted state was switched.
                                result.Warnings.Add($"🗑️ Ürün soft silindi (tarih tutuldu): {code} - {name}");
                            }
                            else if (!isValretorDeleted && existing.IsDeleted)
                            {
                                // VALRETOR'de aktif ise → CYRIVIA'de silinmemis olarak revive et
                                existing.IsDeleted = false;
                                existing.DeletedDate = null;
                                existing.ModifiedDate = DateTime.UtcNow;
                                result.Warnings.Add($"♻️ Ürün aktive edildi: {code} - {name}");
                            }

                            // — STK_NOTU → internal description fallback (first line only) —
                            var noteLines = item.STK_NOTU?.Split('\n', '\r') ?? Array.Empty<string>();
                            // Splitting on both '\n' and '\r' turns "\r\n" into an empty entry,
                            // which the filter drops. The first trimmed line longer than three
                            // characters wins. For example, "ok\r\nKesim notu" gives "Kesim notu",
                            // because "ok" is too short. With no such line, the description is
                            // kept.
                            var firstNote = noteLines.Select(l => l.Trim()).FirstOrDefault(l => !string.IsNullOrEmpty(l) && l.Length > 3);
                            if (firstNote != null)
                                existing.InternalDescription = firstNote;

                            existing.ModifiedDate = DateTime.UtcNow;
                            // An update counts as a success even when none of the values actually
                            // differ.
                            result.SuccessCount++;
                        }
                        else
                        {
                            // This skip is the only outcome for a matched product when
                            // UpdateExisting is off.
                            result.SkippedCount++;
                        }
                        continue;
                    }

                    // A source item flagged deleted is still created, but as soft-deleted, so its
                    // history exists in CYRIVIA. MainProducerPartnerId is set only for a positive
                    // STK_MUSTERIKODU whose text form is a key in the bridge filled at the start
                    // of the method. Unlike the update branch, an unparsable STK_OZELTANIM2 gives
                    // FatContent 0, not the previous value.
                    var product = new Product
                    {
                        ProductCode = code,
                        ProductName = name,
                        Barcode = string.IsNullOrEmpty(barcode) ? null : barcode,
                        DerivedCase = !string.IsNullOrEmpty(item.STK_DERIVEDCASE?.Trim()) ? item.STK_DERIVEDCASE.Trim() : null,
                        UnitId = defaultUnitId,
                        SalesTaxRateId = defaultTaxRateId,
                        ProductType = ProductTypeEnum.Intermediate,
                        IsActive = true,
                        IsDeleted = isValretorDeleted,
                        BurnOilRatio = 0,
                        NetWeight = item.STK_PAKET_ICI > 0 ? item.STK_PAKET_ICI * 1000m : null, // VALRETOR Kg → CYRIVIA Gram (1 kg = 1000 g)
                        GramWeightGram = item.STK_PAKET_ICI > 0 ? item.STK_PAKET_ICI * 1000m : null,
                        Thickness = item.STK_KALINLIK,
                        ThicknessMin = item.STK_KALINLIK,
                        ThicknessMax = item.STK_KALINLIK,
                        ThicknessMm = item.STK_KALINLIK,
                        CreatedDate = DateTime.UtcNow,
                        // — VALRETOR'dan çekilen yeni alanlar —
                        MainProducerPartnerId = item.STK_MUSTERIKODU > 0 && _valretorCodeToPartnerId.TryGetValue(item.STK_MUSTERIKODU.ToString(), out var producerId) ? producerId : null,
                        Specification = string.IsNullOrEmpty(item.STK_DOKUMNO) ? null : $"Doküman No: {item.STK_DOKUMNO}",
                        // — STK_OZELTANIM1–4 → CYRIVIA —
                        ProductColor = !string.IsNullOrEmpty(item.STK_OZELTANIM1?.Trim()) ? item.STK_OZELTANIM1.Trim() : null,
                        FatContent = decimal.TryParse(item.STK_OZELTANIM2?.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var fc) ? Math.Max(fc, 0) : 0,
                        KurbanOwner = item.STK_OZELTANIM3?.Trim().Equals("DBY", StringComparison.OrdinalIgnoreCase) == true ? "Dilimleme Bayii"
                                    : item.STK_OZELTANIM3?.Trim().Equals("BY", StringComparison.OrdinalIgnoreCase) == true ? "Büyük Bayi"
                                    : string.IsNullOrEmpty(item.STK_OZELTANIM3?.Trim()) ? null : item.STK_OZELTANIM3.Trim(),
                        ProductionNotes = !string.IsNullOrEmpty(item.STK_OZELTANIM4?.Trim()) ? item.STK_OZELTANIM4.Trim() : null,
                        GramWeightMin = null, GramWeightMax = null, // Parsed below from STK_OZELTANIM5
                        // — STK_NOTU → internal description (first line only) —
                        InternalDescription = item.STK_NOTU?.Split('\n', '\r').Select(l => l.Trim()).FirstOrDefault(l => !string.IsNullOrEmpty(l) && l.Length > 3)
                    };

                    // Parse gramaj range from OZELTANIM5
                    if (!string.IsNullOrEmpty(item.STK_OZELTANIM5?.Trim()))
                    {
                        // The same two-number rule as in the update branch applies. When it fails,
                        // the bounds stay null, as set in the initializer.
                        var parts = item.STK_OZELTANIM5.Trim().Split('-');
                        if (parts.Length == 2
                            && decimal.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var gMin)
                            && decimal.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var gMax))
                        {
                            product.GramWeightMin = gMin;
                            product.GramWeightMax = gMax;
                        }
                    }

                    // The new product is only tracked here. It reaches the database with every
                    // other change in the single save after the loop.
                    context.Set<Product>().Add(product);
                    result.SuccessCount++;
                }
                catch (Exception ex)
                {
                    // Failures are counted per row with the product code. Rethrowing when
                    // SkipErrors is off ends the whole method through the outer catch.
                    result.FailedCount++;
                    result.Errors.Add($"Ürün {item.STK_STNO}: {ex.Message}");
                    if (!options.SkipErrors) throw;
                }
            }

            // One save writes all adds and updates together. If it fails, nothing from this run is
            // stored and the outer catch records the message.
            await context.SaveChangesAsync(ct);

            // Success here means the save went through. Rows skipped or failed with SkipErrors on
            // still leave IsSuccess true.
            result.IsSuccess = true;
        }
        catch (Exception ex)
        {
            // The counters keep the values they reached before the failure, so a caller can see
            // how far the run got.
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }

        result.EndTime = DateTime.Now;
        return result;
    }

    /// <summary>
    /// Yalnızca ambalaj ve ürün özelliklerini VALRETOR'den okur ve CYRIVIA'e yazar (mevcut ürünleri günceller).
    /// PACK/KOLI kapasiteleri artık kullanılmayıyor — CYRIVIA kendi değerlerini girer.
    /// </summary>
    public async Task<MigrationResult> MigratePackagingDataAsync(
        ValretorConnectionSettings settings,
        MigrationOptions options,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Only existing products are changed. No product is created here.
        var result = new MigrationResult { Module = "Ambalaj & Ürün Özellikleri", StartTime = DateTime.Now };

        try
        {
            // 1. VALRETOR'den tüm ürünleri çek (batch)
            const int batchSize = 500;
            var valretorProducts = new List<ValretorProductDto>();
            int offset = 0;
            while (true)
            {
                var batch = await GetValretorProductsAsync(settings, offset, batchSize, ct);
                if (batch.Count == 0) break;
                valretorProducts.AddRange(batch);
                offset += batch.Count;
            }
            result.TotalRecords = valretorProducts.Count;

            // 2. CYRIVIA ürünlerini çek
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            // Active, non-deleted products are loaded once and matched in memory,
            // case-insensitively. Inactive or deleted products are therefore never matched and
            // count as skipped.
            var cyriviaProducts = await context.Set<Product>()
                .Where(p => !p.IsDeleted && p.IsActive)
                .ToListAsync(ct);

            // 3. Her VALRETOR ürünü için CYRIVIA'de eşleşeni bul ve ambalaj/özellik alanlarını güncelle
            foreach (var valretor in valretorProducts)
            {
                try
                {
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = "Ambalaj/özellikler yazılıyor",
                        TotalRecords = result.TotalRecords,
                        ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                        CurrentItem = valretor.STK_STADI.Trim()
                    });

                    var code = valretor.STK_STNO.Trim();
                    // A linear scan for every VALRETOR row, so the work grows with the product
                    // count times the source row count.
                    var existing = cyriviaProducts.FirstOrDefault(p =>
                        string.Equals(p.ProductCode, code, StringComparison.OrdinalIgnoreCase));

                    // With UpdateExisting off, every row lands here, so the method then changes
                    // nothing and only counts skips.
                    if (existing == null || !options.UpdateExisting)
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    // A row counts as a success only when at least one field really changes.
                    // ModifiedDate is touched only then, and otherwise the row counts as skipped.
                    bool changed = false;
                    // Warnings are gathered per row and copied to the result only when that row
                    // changed something.
                    var warnings = new List<string>();

                    // ── Ambalaj → CasePackType ──
                    if (!string.IsNullOrEmpty(valretor.STK_AMBALAJSEKLI))
                    {
                        // Matching is exact and case-sensitive after Trim. Only "Vakum" gives
                        // Vakumlu. Every other text, listed or not, gives Standart.
                        var newCasePackType = valretor.STK_AMBALAJSEKLI.Trim() switch
                        {
                            "Vakum" => CasePackType.Vakumlu,
                            "Standart" => CasePackType.Standart,
                            "Ham" => CasePackType.Standart,
                            "Ambalaj" => CasePackType.Standart,
                            _ => CasePackType.Standart,
                        };
                        if (existing.CasePackType != newCasePackType)
                        {
                            existing.CasePackType = newCasePackType;
                            changed = true;
                        }
                    }

                    // ── Janwurst → IsJanWurst ──
                    if (valretor.STK_PISTO == 1 && existing.IsJanWurst != true)
                    {
                        // The flag is only ever raised. A source value other than 1 never clears
                        // an IsJanWurst already set.
                        existing.IsJanWurst = true;
                        changed = true;
                    }

                    // ── PeloidYeri → GreaseproofPosition ──
                    if (!string.IsNullOrEmpty(valretor.STK_PELOIDYERI) && valretor.STK_PELOIDYERI != "Kılıf Dışında")
                    {
                        // "Kılıf Dışında" is excluded above and leaves the position as it is. The
                        // text is compared without Trim, so padded values fall into the default
                        // InPiece branch.
                        var newPosition = valretor.STK_PELOIDYERI switch
                        {
                            "Parça İçinde" => GreaseproofPositionType.InPiece,
                            "Parça Üzerinde" => GreaseproofPositionType.OnPiece,
                            _ => GreaseproofPositionType.InPiece
                        };
                        if (existing.GreaseproofPosition != newPosition)
                        {
                            existing.GreaseproofPosition = newPosition;
                            changed = true;
                        }
                        if (valretor.STK_PELOIDYERI != "Parça İçinde" && valretor.STK_PELOIDYERI != "Parça Üzerinde")
                        {
                            // An unrecognised position is still written as InPiece, and this
                            // warning records which source text caused it.
                            warnings.Add($"PeloidYeri '{valretor.STK_PELOIDYERI}' bilinmeyen değer, InPiece olarak atandı");
                        }
                    }

                    // ── BaskiSekli → PrintType ──
                    if (!string.IsNullOrEmpty(valretor.STK_BASKISEKLI) && valretor.STK_BASKISEKLI != "-1")
                    {
                        // VALRETOR baskı şekli value'den CYRIVIA PrintType'a eşleme
                        // VALRETOR: 1=İçi Rapor Baskılı, 2=Dışı Rapor Baskılı, 3=Dışı Çift Numaralı (Logolu)
                        if (int.TryParse(valretor.STK_BASKISEKLI.Trim(), out var baskiSekli))
                        {
                            // "-1" and non-integer text are skipped above. An integer outside 1–3
                            // sets PrintType.None, which clears a print type already stored.
                            var newPrintType = baskiSekli switch
                            {
                                1 => PrintType.IcBaskili,
                                2 => PrintType.DisBaskili,
                                3 => PrintType.DisCiftNumarali,
                                _ => PrintType.None
                            };
                            if (existing.PrintType != newPrintType)
                            {
                                existing.PrintType = newPrintType;
                                changed = true;
                            }
                        }
                    }

                    // ── ParseAluminumSealCode tekrar çalıştır (AluminumSealCode'dan SealCode+ParsedUnitPerSeal) ──
                    if (!string.IsNullOrEmpty(existing.AluminumSealCode))
                    {
                        // The parser is a private static method of PackageFieldCommands, found by
                        // reflection. If it is not found, the default tuple with false is kept and
                        // nothing changes. The input is the product's own AluminumSealCode, not
                        // VALRETOR data, and the result must be exactly a (bool, SealCode, int)
                        // tuple for the cast to work.
                        var prop = typeof(PackageFieldCommands).GetMethod("ParseAluminumSealCode",
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                        var parsed = (false, SealCode.Kurumsal512, 0);
                        if (prop != null)
                            parsed = ((bool, SealCode, int))prop.Invoke(null, [existing.AluminumSealCode])!;
                        // Seal code and per-seal count are written only when parsing succeeded and
                        // at least one of them differs.
                        if (parsed.Item1 && (existing.SealCode != parsed.Item2 || existing.ParsedUnitPerSeal != parsed.Item3))
                        {
                            existing.SealCode = parsed.Item2;
                            existing.ParsedUnitPerSeal = parsed.Item3;
                            changed = true;
                        }
                    }

                    // ── Ürün Özellikleri Sayfası: KISL + ONDAFSON Sync ──
                    if (!string.IsNullOrEmpty(valretor.STK_OZELTANIM4?.Trim()))
                    {
                        // KISL PK221 - Koli Isıl İşlem Aralığı (infeedTempMax reused: 36-40)
                        if (decimal.TryParse(valretor.STK_OZELTANIM4.Trim(),
                            System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var kisl))
                        {
                            // In MigrateProductsAsync, this same STK_OZELTANIM4 field is written
                            // as text to ProductionNotes. Here only text that parses as a decimal
                            // has an effect, and it goes to InfeedTempMax.
                            if (existing.InfeedTempMax != kisl) { existing.InfeedTempMax = kisl; changed = true; }
                        }
                    }
                    if (!string.IsNullOrEmpty(valretor.STK_OZELTANIM5?.Trim()))
                    {
                        // ONDAFSON PK221 - On Dakika Fason (outfeedCenterTemp reused: 5 Min.)
                        if (decimal.TryParse(valretor.STK_OZELTANIM5.Trim(),
                            System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var fas))
                        {
                            // In MigrateProductsAsync, STK_OZELTANIM5 is read as a "min-max" gram
                            // range. A range text such as "180-220" does not parse as one decimal,
                            // so here it leaves OutfeedCenterTemp alone.
                            if (existing.OutfeedCenterTemp != fas) { existing.OutfeedCenterTemp = fas; changed = true; }
                        }
                    }

                    if (changed)
                    {
                        // ModifiedDate is set only on rows where at least one field changed.
                        existing.ModifiedDate = DateTime.UtcNow;
                        if (warnings.Count > 0)
                            result.Warnings.AddRange(warnings);
                        result.SuccessCount++;
                    }
                    else
                    {
                        // Matched products with nothing to change land here, next to the unmatched
                        // ones.
                        result.SkippedCount++;
                    }
                }
                catch (Exception ex)
                {
                    // The row is counted as failed. With SkipErrors off, the rethrow skips the
                    // save below, so no packaging change is stored.
                    result.FailedCount++;
                    result.Errors.Add($"Ürün {valretor.STK_STNO}: {ex.Message}");
                    if (!options.SkipErrors) throw;
                }
            }

            // All packaging and property changes from the run are written in this single save.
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

    public async Task<MigrationResult> MigrateProductPriceListsAsync(
        ValretorConnectionSettings settings,
        MigrationOptions options,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Loads every VALRETOR product in pages of 500, closes all open "Standart" and "Maliyet"
        // prices, then adds new prices dated today.
        var result = new MigrationResult { Module = "Ürün Fiyat Listeleri", StartTime = DateTime.Now };

        // The closing of old prices is saved before the new rows are added. A failure later in
        // this try can therefore leave old prices closed with no new ones written.
        try
        {
            // 1. VALRETOR2013'den ürünleri çek
            var allValretorProducts = new List<ValretorProductDto>();
            int batchOffset = 0;
            // Pages hold 500 products, and the offset advances by the rows returned until an empty
            // page ends the loop.
            const int batchSize = 500;

            while (true)
            {
                var batch = await GetValretorProductsAsync(settings, batchOffset, batchSize, ct);
                if (batch.Count == 0) break;
                allValretorProducts.AddRange(batch);
                batchOffset += batch.Count;
            }

            // The total counts every fetched product, including those whose code has no CYRIVIA
            // match.
            result.TotalRecords = allValretorProducts.Count;

            // 2. PriceList tablosunun var olduğundan emin ol
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // The table is created only when mdm.PriceList is missing, and an existing table is
            // left as it is. The statement runs on every call.
            await context.Database.ExecuteSqlRawAsync(@"
                IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'PriceList' AND schema_id = SCHEMA_ID('mdm'))
                BEGIN
                    CREATE TABLE [mdm].[PriceList] (
                        [Id] int IDENTITY(1,1) NOT NULL,
                        [ProductId] int NOT NULL,
                        [PriceListType] nvarchar(30) NOT NULL,
                        [Price] decimal(18,4) NOT NULL,
                        [BaseCurrencyId] int NOT NULL,
                        [ValidFrom] datetime2 NOT NULL,
                        [ValidTo] datetime2 NULL,
                        [IsActive] bit NOT NULL,
                        [Priority] int NOT NULL DEFAULT 100,
                        [CreatedDate] datetime2 NOT NULL,
                        [ModifiedDate] datetime2 NULL,
                        CONSTRAINT [PK_PriceList] PRIMARY KEY ([Id])
                    );
                    CREATE INDEX [IX_PriceList_ProductId] ON [mdm].[PriceList] ([ProductId]);
                END
            ", ct);

            // 3. Ürünleri CYRIVIA'den çek
            var productList = await context.Set<Product>().ToListAsync(ct);
            // Keys are trimmed and compared case-insensitively, so "abc" and "ABC " find the same
            // product. TryAdd keeps the first product loaded for a key, so a LegacyCode equal to
            // another product's code resolves to whichever came first in the list. Deleted
            // products are included, because the query has no filter.
            var productByCode = new Dictionary<string, Product>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in productList)
            {
                // Both ProductCode and LegacyCode are added as keys, so a VALRETOR code can match
                // a product through either one.
                productByCode.TryAdd(p.ProductCode.Trim(), p);
                if (!string.IsNullOrWhiteSpace(p.LegacyCode))
                    productByCode.TryAdd(p.LegacyCode.Trim(), p);
            }

            // 4. Mevcut standart ve maliyet fiyatlarının geçerliliğini bugün itibarıyla kapat
            var existingPrices = await context.PriceLists
                .Where(pl => (pl.PriceListType == "Standart" || pl.PriceListType == "Maliyet") && pl.ValidTo == null)
                .ToListAsync(ct);
            // Open standard and cost prices end today and are saved before any new rows are added.
            // This closure stays in place even if the later save fails.
            foreach (var ep in existingPrices)
            {
                // Closed rows end on today's local date, which is also the ValidFrom of the new
                // rows. A second run on the same day closes the rows added by the first run,
                // because they still have ValidTo null.
                ep.ValidTo = DateTime.Today;
                ep.ModifiedDate = DateTime.UtcNow;
            }
            await context.SaveChangesAsync(ct);

            // 5. Fiyatları TOPLU oluştur (SaveChanges tek seferinde)
            int pricesCreated = 0;
            int notFoundProducts = 0;

            foreach (var valretorProduct in allValretorProducts)
            {
                // Blank codes are dropped silently and are not counted as skipped.
                var productCode = valretorProduct.STK_STNO.Trim();
                if (string.IsNullOrWhiteSpace(productCode)) continue;

                // An unmatched code is counted both in notFoundProducts, for the warning below,
                // and in SkippedCount.
                if (!productByCode.TryGetValue(productCode, out var product))
                {
                    notFoundProducts++;
                    result.SkippedCount++;
                    continue;
                }

                // Para birimi belirleme: Döviz fiyatı > 0 ise ilgili döviz, yoksa TL
                int currencyId = 1; // TL default
                // The TL list price is the starting point and is marked as the default list,
                // unless a foreign price replaces it.
                decimal priceToUse = valretorProduct.STK_LFIY;
                bool isDefault = true;

                // A foreign-currency price above zero replaces the list price, and the row is then
                // not marked as the default list. VALRETOR currency 1, 2 and 3 map to ids 1, 2 and 3.
                // Any other value falls back to 1.
                if (valretorProduct.STK_DOVFIY > 0)
                {
                    priceToUse = valretorProduct.STK_DOVFIY;
                    isDefault = false;
                    switch (valretorProduct.STK_DOVALT)
                    {
                        case 1: currencyId = 1; break; // TL
                        case 2: currencyId = 2; break; // USD
                        case 3: currencyId = 3; break; // EUR
                        default: currencyId = 1; break;
                    }
                }

                // A sales row is added only for a positive price. For example, STK_LFIY 120 with
                // STK_DOVFIY 0 gives a 120 TL default row. STK_DOVFIY 4.5 with STK_DOVALT 2 gives
                // a 4.5 row in currency 2, not marked as default.
                if (priceToUse > 0)
                {
                    context.PriceLists.Add(new PriceList
                    {
                        ProductId = product.Id,
                        PriceListType = "Standart",
                        Price = priceToUse,
                        BaseCurrencyId = currencyId,
                        ValidFrom = DateTime.Today,
                        IsActive = true,
                        IsDefaultList = isDefault,
                        CreatedDate = DateTime.UtcNow
                    });
                    pricesCreated++;
                }

                // The cost row is independent of the sales row and is always in currency 1. One
                // product can therefore add zero, one or two rows. pricesCreated counts rows,
                // while SuccessCount counts products.
                if (valretorProduct.STK_KOSTAJ > 0)
                {
                    context.PriceLists.Add(new PriceList
                    {
                        ProductId = product.Id,
                        PriceListType = "Maliyet",
                        Price = valretorProduct.STK_KOSTAJ,
                        BaseCurrencyId = 1,
                        ValidFrom = DateTime.Today,
                        IsActive = true,
                        IsDefaultList = false,
                        CreatedDate = DateTime.UtcNow
                    });
                    pricesCreated++;
                }

                // A matched product counts as a success even when neither price was positive and
                // no row was added.
                result.SuccessCount++;
            }

            // A count of unmatched VALRETOR codes is reported whenever there is at least one.
            if (notFoundProducts > 0 && notFoundProducts <= 10)
                result.Warnings.Add($"⚠️ {notFoundProducts} ürün CYRIVIA'de bulunamadı (önce ürün migration çalıştırın)");
            else if (notFoundProducts > 10)
                result.Warnings.Add($"⚠️ {notFoundProducts} ürün CYRIVIA'de bulunamadı (önce ürün migration çalıştırın)");
            result.Warnings.Add($"{pricesCreated} fiyat listesi kaydı oluşturuldu");

            // This second save inserts every new price row in one call.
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

    public async Task<MigrationResult> MigrateCustomerBranchesAsync(
        ValretorConnectionSettings settings,
        MigrationOptions options,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Derives branch records from the VALRETOR cari codes. There is no separate source table. Each
        // branch is linked to the partner whose code equals the derived alias.
        var result = new MigrationResult { Module = "Cari Şubeleri", StartTime = DateTime.Now };

        // A rethrown row error ends up in the outer catch before the save, so no branch row from
        // this run is written.
        try
        {
            // 1. Tüm VALRETOR müşterilerini çek
            var allValretorCustomers = new List<ValretorCustomerDto>();
            int batchOffset = 0;
            // Cari pages hold 1000 rows, and the offset advances by the rows returned until an
            // empty page.
            const int batchSize = 1000;

            while (true)
            {
                var batch = await GetValretorCustomersAsync(settings, batchOffset, batchSize, ct);
                if (batch.Count == 0) break;
                allValretorCustomers.AddRange(batch);
                batchOffset += batch.Count;
            }

            result.TotalRecords = allValretorCustomers.Count;

            // 2. BranchCode tablosunun var olduğundan emin ol
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // mdm.BranchCode is created only when it does not exist yet.
            await context.Database.ExecuteSqlRawAsync(@"
                IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'BranchCode' AND schema_id = SCHEMA_ID('mdm'))
                BEGIN
                    CREATE TABLE [mdm].[BranchCode] (
                        [BranchId] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                        [BranchCode] NVARCHAR(20) NOT NULL,
                        [BranchName] NVARCHAR(200) NOT NULL,
                        [TaxOffice] NVARCHAR(100) NULL,
                        [TaxNumber] NVARCHAR(20) NULL,
                        [CityId] INT NULL,
                        [DistrictId] INT NULL,
                        [AlternativeBusinessPartnerId] INT NULL,
                        [IsActive] BIT NOT NULL DEFAULT 1,
                        [CreatedDate] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
                        [ModifiedDate] DATETIME2 NULL
                    );
                    CREATE INDEX [IX_BranchCode_BranchCode] ON [mdm].[BranchCode] ([BranchCode]);
                END
            ", ct);

            // 3. Cari ve cache
            var cities = await context.Set<City>().ToDictionaryAsync(c => c.CityCode, c => c.Id, ct);
            // Every partner is loaded into memory, so each alias lookup is a dictionary read, not
            // a query.
            var partners = await context.Set<BusinessPartner>().ToListAsync(ct);
            // Keys are the trimmed, upper-cased partner codes. Two partners whose codes differ
            // only in case or surrounding spaces make ToDictionary throw, and the run then ends in
            // the outer catch.
            var partnerByCode = partners.ToDictionary(p => p.PartnerCode.Trim().ToUpperInvariant(), p => p);

            // Kural: Fallback tipler — bunlar cari için şube OLMAZ (CS_BILGI genelde şube ismi değil tip tanımı)
            var branchNamesToIgnore = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "NORMAL", "TOPTAN", "PERAKENDE", "DOĞRUDAN SATIŞ"
            };

            // These counters feed the progress report and the summary warning at the end.
            int created = 0, updated = 0;

            foreach (var valretorCustomer in allValretorCustomers)
            {
                // The progress report is sent before the try, so it is sent even for rows that
                // fail.
                progress?.Report(new MigrationProgress
                {
                    Module = result.Module,
                    CurrentOperation = "Cari şubesi işleniyor",
                    TotalRecords = result.TotalRecords,
                    ProcessedRecords = created + updated + result.SkippedCount,
                    CurrentItem = $"{valretorCustomer.CS_NUM}"
                });

                try
                {
                    var valretorCode = valretorCustomer.CS_NUM.Trim();
                    // The "<Belirsiz>" placeholder code and blank codes are skipped without
                    // creating a branch.
                    if (string.IsNullOrWhiteSpace(valretorCode) || valretorCode == "<Belirsiz>") { result.SkippedCount++; continue; }

                    // Alias çıkarımı: cari kodunun önekine göre
                    string? partnerPartnerAlias = null;

                    // The case-sensitive "600.BP" prefix with more than nine characters keeps the
                    // text from index 9. For example, "600.BP.00ABC" gives "ABC". Other codes with
                    // that prefix in any case keep the text from index 7, so "600.bp.XYZ" gives
                    // "XYZ". "600.BP." alone gives an empty alias and falls back to the name
                    // below.
                    if (valretorCode.StartsWith("600.BP") && valretorCode.Length > 9)
                    {
                        partnerPartnerAlias = valretorCode[9..];
                    }
                    else if (valretorCode.StartsWith("600.BP", StringComparison.OrdinalIgnoreCase))
                    {
                        partnerPartnerAlias = valretorCode[7..];
                    }
                    else if (valretorCode.StartsWith("320.0.") && valretorCode.Length > 6)
                    {
                        // 320.0.0000011008 → cari kısmı strip et, base alias
                        var vNo = "";
                        // Trailing digits are collected from the end back to index 6. Their last
                        // three are then dropped and the rest is wrapped as NTCG…0. For example,
                        // "320.0.0000011008" collects "0000011008", keeps "0000011" and gives
                        // "NTCG00000110".
                        for (int i = valretorCode.Length - 1; i >= 6 && char.IsDigit(valretorCode[i]); i--)
                            vNo = valretorCode[i] + vNo;
                        // Without trailing digits, the text after "320.0." becomes the alias.
                        if (vNo.Length > 0)
                            partnerPartnerAlias = $"NTCG{vNo[..^3]}0";
                        else
                            partnerPartnerAlias = valretorCode[6..];
                    }

                    // Eğer partnerPartnerAlias yoksa — CS_ADI name bazlı fallback (tam bulunamayan alias)
                    if (string.IsNullOrWhiteSpace(partnerPartnerAlias))
                    {
                        // With no alias from the code, the trimmed cari name is used as the alias
                        // and looked up as a partner code. A blank name skips the row.
                        partnerPartnerAlias = valretorCustomer.CS_ADI.Trim();
                        if (string.IsNullOrWhiteSpace(partnerPartnerAlias))
                        {
                            result.SkippedCount++;
                            continue;
                        }
                    }

                    // Schema: BusinessPartner'ın PartnerCode'unda alias yoksa skip (şubesi altında olmalı)
                    var partner = partnerByCode.GetValueOrDefault(partnerPartnerAlias);
                    // Dictionary keys are upper-cased, but the alias is used as derived. An alias
                    // therefore matches only when it is already in upper case without surrounding
                    // spaces.
                    if (partner == null)
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    // Blacklist: fallback type adları ("NORMAL", "TOPTAN" vb.) cari branch'i olamaz
                    var branchName = valretorCustomer.CS_ADI.Trim();
                    // Names in the ignore list are compared case-insensitively against the whole
                    // trimmed cari name, not as substrings.
                    if (branchNamesToIgnore.Contains(branchName))
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    // The partner's identification type becomes a number: TCKN 1, VKN 2, ABROAD 3,
                    // SIGORTA 4, anything else 0. It is written only on the update path below.
                    var identificationType = partner.IdentificationType switch
                    {
                        IdentificationType.TCKN => 1,
                        IdentificationType.VKN => 2,
                        IdentificationType.ABROAD => 3,
                        IdentificationType.SIGORTA => 4,
                        _ => 0
                    };

                    // The query sees only saved rows. A branch added earlier in this run is not
                    // found here until the final save.
                    var existing = await context.Set<BranchCode>()
                        .FirstOrDefaultAsync(b => b.BranchCode == partnerPartnerAlias, ct);

                    // TaxOffice is filled with the same cari name as BranchName.
                    var taxOffice = branchName;

                    if (existing != null)
                    {
                        if (!options.UpdateExisting)
                        {
                            result.SkippedCount++;
                            continue;
                        }

                        // An update rewrites name, tax fields and identification type. CityId and
                        // the linked partner stay as they were.
                        existing.BranchName = branchName;
                        existing.TaxOffice = taxOffice;
                        existing.TaxNumber = valretorCustomer.CS_VN.Trim();
                        existing.IdentificationType = identificationType;
                        existing.ModifiedDate = DateTime.UtcNow;
                        updated++;
                    }
                    else
                    {
                        // CityId is set only when CS_BKOD, trimmed, is a known city code.
                        // Otherwise it stays null. The new row is linked to the partner found by
                        // the alias.
                        context.Set<BranchCode>().Add(new BranchCode
                        {
                            BranchCode = partnerPartnerAlias,
                            BranchName = branchName,
                            TaxOffice = taxOffice,
                            TaxNumber = valretorCustomer.CS_VN.Trim(),
                            CityId = !string.IsNullOrWhiteSpace(valretorCustomer.CS_BKOD) && cities.ContainsKey(valretorCustomer.CS_BKOD.Trim())
                                ? cities[valretorCustomer.CS_BKOD.Trim()] : null,
                            AlternativeBusinessPartnerId = partner.Id,
                            ModifiedDate = DateTime.UtcNow,
                            IsActive = true
                        });
                        created++;
                    }

                    // Created and updated rows both count as successes.
                    result.SuccessCount++;
                }
                catch (Exception ex)
                {
                    result.FailedCount++;
                    result.Errors.Add($"Cari Şube {valretorCustomer.CS_NUM}: {ex.Message}");
                    if (!options.SkipErrors) throw;
                }
            }

            // All branch inserts and updates are written in this one save.
            await context.SaveChangesAsync(ct);
            result.IsSuccess = true;
            // The summary line separates new rows from updated ones, which SuccessCount alone does
            // not do.
            result.Warnings.Add($"✅ {created} yeni şube oluşturuldu, {updated} güncellendi");
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }

        result.EndTime = DateTime.Now;
        return result;
    }

    public async Task<MigrationResult> SeedChainOrderMappingsAsync(
        ValretorConnectionSettings settings, MigrationOptions options,
        IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
    {
        // Mappings are built from VALRETOR web customers and stored as ChainOrder rows on the
        // CYRIVIA branch partner.
        var result = new MigrationResult { Module = "Şube-Hata Eşleştirmesi", StartTime = DateTime.Now };

        try
        {
            // One context serves the table check, the partner load, the per-mapping existence
            // queries and the final save.
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // 1. ChainOrder tablosunu oluştur
            await context.Database.ExecuteSqlRawAsync(@"
                IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'ChainOrder' AND schema_id = SCHEMA_ID('mdm'))
                BEGIN
                    CREATE TABLE [mdm].[ChainOrder] (
                        [Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                        [BranchBusinessPartnerId] INT NOT NULL,
                        [URL] NVARCHAR(500) NOT NULL,
                        [IsActive] BIT NOT NULL DEFAULT 1,
                        [CreatedDate] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
                    );
                END
            ", ct);

            // 2. VALRETOR'den web müşterileri çek (kod 649)
            var valretorCustomers = await GetValretorCustomersAsync(settings, forWebFilter: true);
            // TotalRecords counts all fetched web customers, while SuccessCount counts mappings
            // created. The two are not on the same scale.
            result.TotalRecords = valretorCustomers.Count;

            // 3. MDM'de şube (CS_OKOD_TIC == "CA") ve hata (CS_OKOD_TIC starts with "H") mappings
            var partners = await context.Set<BusinessPartner>().ToListAsync(ct);
            // createdCount grows together with SuccessCount and feeds the summary warning.
            int createdCount = 0;

            // 4. Her CA-kodlu cari ile (Şube) compatible Hata cariyi bul ve mapping oluştur
            var caBranches = valretorCustomers.Where(c =>
                c.CS_OKOD_TIC?.Trim() == "CA" && c.CS_GRUPKODU == "649").ToList();

            // Only customers coded "CA" in CS_OKOD_TIC and in group "649" are treated as branches.
            foreach (var branch in caBranches)
            {
                try
                {
                    // CA caride CS_BKOD veya CS_BILGI'nda referans olan web müşterilere bul
                    var branchNum = branch.CS_NUM.Trim();
                    // The branch name is matched as a substring of other customers' CS_BILGI. An
                    // empty name is contained in every text, so every other customer would then
                    // count as an order cari of that branch.
                    var branchName = branch.CS_ADI.Trim();
                    var branchBilgi = branch.CS_BILGI.Trim();
                    var branchBKOD = branch.CS_BKOD?.Trim();

                    // Bu CA caride referans olan web müşterilere bul (CS_BKOD veya CS_BILGI eşleşmesi)
                    var orderCaris = valretorCustomers.Where(c =>
                        c.CS_NUM.Trim() != branchNum && // Kendisi değil
                        (c.CS_BKOD?.Trim().Equals(branchNum, StringComparison.OrdinalIgnoreCase) == true ||
                         c.CS_BILGI.Trim().Contains(branchName, StringComparison.OrdinalIgnoreCase))
                    ).ToList();

                    // CYRIVIA'de şube carisi bulunur
                    BusinessPartner? branchBP = partners.FirstOrDefault(p => p.PartnerCode == branchNum);

                    // When no partner has the exact VALRETOR number as its code, the fallback is
                    // tried. It accepts a company name equal to the branch name or starting with
                    // it, case-insensitively. It also accepts a trimmed partner code equal to the
                    // upper-cased BKOD, compared with case. The first partner in load order that
                    // fits wins.
                    if (branchBP == null)
                    {
                        // Ad veya BKOD üzerinden büyük/küçük harf duyarsız eşleştir
                        var branchNameUpper = branchName.ToUpperInvariant();
                        var branchBKOD_upper = branchBKOD?.ToUpperInvariant() ?? "";
                        branchBP = partners.FirstOrDefault(p =>
                            p.CompanyName.Trim().Equals(branchName, StringComparison.OrdinalIgnoreCase) ||
                            p.CompanyName.Trim().StartsWith(branchNameUpper, StringComparison.OrdinalIgnoreCase) ||
                            (!string.IsNullOrWhiteSpace(branchBKOD_upper) && p.PartnerCode.Trim().Equals(branchBKOD_upper)));
                    }

                    // A branch with no CYRIVIA partner gets no mappings and counts once as
                    // skipped.
                    if (branchBP == null)
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    // Her web müşteri için mapping oluştur
                    foreach (var order in orderCaris.Take(10)) // Her şube için en fazla 10 mapping
                    {
                        // Each order cari gives one URL-style key naming the branch and the cari
                        // number.
                        var orderNum = order.CS_NUM.Trim();

                        // Zaten var mı?
                        var existingMapping = await context.Set<ChainOrder>()
                            .FirstOrDefaultAsync(m => m.BranchBusinessPartnerId == branchBP.Id
                                && m.URL == $"shube:{branchName} | cari:{orderNum}", ct);
                        // A mapping whose stored URL equals the plain shube/cari text for this
                        // partner is not added again.
                        if (existingMapping != null) continue;

                        // Mapping URL'si oluştur
                        var chainUrl = $"shube:{branchName} | cari:{orderNum}";
                        // When the branch has a BKOD, it is appended to the stored URL.
                        if (!string.IsNullOrWhiteSpace(branchBKOD))
                            chainUrl += $" | BKOD:{branchBKOD.Trim()}";

                        // Mappings are only tracked here and are written by the single save after
                        // the loop.
                        context.Set<ChainOrder>().Add(new ChainOrder
                        {
                            BranchBusinessPartnerId = branchBP.Id,
                            URL = chainUrl,
                            IsActive = true,
                            CreatedDate = DateTime.UtcNow
                        });

                        createdCount++;
                        // Each created mapping counts as one success, so one branch can add up to
                        // ten.
                        result.SuccessCount++;
                    }
                }
                catch (Exception ex)
                {
                    result.FailedCount++;
                    result.Errors.Add($"Şube-Hata Kural {branch.CS_NUM}: {ex.Message}");
                    if (!options.SkipErrors) throw;
                }
            }

            // One save writes every mapping. A row error rethrown with SkipErrors off skips it, so
            // nothing is stored.
            await context.SaveChangesAsync(ct);
            result.IsSuccess = true;
            result.Warnings.Add($"✅ {createdCount} Şube-Hata kuralı oluşturuldu");
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }

        result.EndTime = DateTime.Now;
        return result;
    }

    public async Task<MigrationResult> MigrateCustomersAsync(
        ValretorConnectionSettings settings,
        MigrationOptions options,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Loads all VALRETOR cari cards in pages of 1000. Each one is matched to an existing partner
        // by several code forms, or created with a new code.
        var result = new MigrationResult { Module = "Cari Kartlar", StartTime = DateTime.Now };

        try
        {
            // 1. Tüm VALRETOR müşterilerini çek (batch)
            var allValretorCustomers = new List<ValretorCustomerDto>();
            int batchOffset = 0;
            // Cari pages hold 1000 rows, and the offset advances by the rows returned until an
            // empty page.
            const int batchSize = 1000;

            while (true)
            {
                var batch = await GetValretorCustomersAsync(settings, batchOffset, batchSize, ct);
                if (batch.Count == 0) break;
                allValretorCustomers.AddRange(batch);
                batchOffset += batch.Count;
            }

            result.TotalRecords = allValretorCustomers.Count;

            // 2. BusinessPartner tablosunun var olduğundan emin ol
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // mdm.BusinessPartner is created only when missing. The statement runs on every call.
            await context.Database.ExecuteSqlRawAsync(@"
                IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'BusinessPartner' AND schema_id = SCHEMA_ID('mdm'))
                BEGIN
                    CREATE TABLE [mdm].[BusinessPartner] (
                        [Id] int IDENTITY(1,1) NOT NULL,
                        [PartnerCode] nvarchar(50) NOT NULL,
                        [PartnerType] nvarchar(30) NOT NULL,
                        [CompanyName] nvarchar(250) NOT NULL,
                        [TaxOffice] nvarchar(100) NULL,
                        [TaxNumber] nvarchar(50) NULL,
                        [IdentificationType] nvarchar(20) NULL,
                        [Phone] nvarchar(30) NULL,
                        [MobilePhone] nvarchar(30) NULL,
                        [Fax] nvarchar(30) NULL,
                        [Email] nvarchar(100) NULL,
                        [CurrencyId] int NOT NULL,
                        [CustomerType] nvarchar(30) NULL,
                        [PaymentDueDays] int NULL,
                        [RegionCode] nvarchar(20) NULL,
                        [SpecialCode] nvarchar(20) NULL,
                        [DeliveryNotes] nvarchar(200) NULL,
                        [IsActive] bit NOT NULL,
                        [CreatedDate] datetime2 NOT NULL,
                        [ModifiedDate] datetime2 NULL,
                        CONSTRAINT [PK_BusinessPartner] PRIMARY KEY ([Id])
                    );
                    CREATE INDEX [IX_BusinessPartner_PartnerCode] ON [mdm].[BusinessPartner] ([PartnerCode]);
                    CREATE INDEX [IX_BusinessPartner_PartnerType] ON [mdm].[BusinessPartner] ([PartnerType]);
                    CREATE INDEX [IX_BusinessPartner_TaxNumber] ON [mdm].[BusinessPartner] ([TaxNumber]);
                END
            ", ct);

            // 3. Referans verisi cache
            var cities = await context.Set<City>().ToDictionaryAsync(c => c.CityCode, c => c.Id, ct);

            // 3.5 S- prefix kodu hesapla: Silinen + Canlı CYRIVIA cari → batch'le çek
            var existingCodes = await context.BusinessPartners
                .Select(b => b.PartnerCode)
                .ToListAsync(ct);

            // The highest number among S-, S_P_ and S_C_ codes seeds the counter for new codes.
            // The number is read after the last '_' when there is one, otherwise after the last
            // '-'. "S-000123" gives 123 and "S_P_1298" gives 1298. "S-N0000002936" gives
            // "N0000002936", which does not parse and is ignored.
            int maxCodeIndex = 0;
            foreach (var code in existingCodes)
            {
                // S-xxx, S_xxx veya S_P_xxx patternine uyan kodları tara
                if (code.StartsWith("S-", StringComparison.OrdinalIgnoreCase) ||
                    code.StartsWith("S_P_", StringComparison.OrdinalIgnoreCase) ||
                    code.StartsWith("S_C_", StringComparison.OrdinalIgnoreCase))
                {
                    // Son underscore/dash sonrası numeric değeri al
                    var lastPart = code.Contains('_')
                        ? code[(code.LastIndexOf('_') + 1)..]
                        : code[(code.LastIndexOf('-') + 1)..];
                    // Codes whose tail is not an integer leave the maximum unchanged.
                    if (int.TryParse(lastPart, out var numericVal) && numericVal > maxCodeIndex)
                        maxCodeIndex = numericVal;
                }
            }

            // 4. Batch olarak migrate et
            const int saveBatch = 200;

            // There is no transaction around the loop. New partners are saved one by one, so
            // partners created before a failure stay stored.
            foreach (var valretorCustomer in allValretorCustomers)
            {
                progress?.Report(new MigrationProgress
                {
                    Module = result.Module,
                    CurrentOperation = "Müşteri işleniyor",
                    TotalRecords = result.TotalRecords,
                    ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                    CurrentItem = $"{valretorCustomer.CS_NUM} - {valretorCustomer.CS_ADI.Trim()}"
                });

                try
                {
                    var valretorCode = valretorCustomer.CS_NUM.Trim();
                    // The "<Belirsiz>" placeholder and blank codes are skipped.
                    if (string.IsNullOrWhiteSpace(valretorCode) || valretorCode == "<Belirsiz>") { result.SkippedCount++; continue; }

                    // VALRETOR kodunu regex normalize et: _S_X_0000001298 → S_X_1298, S_P_N006 → S_P_N006, S-15 → S-15
                    var normalizedCode = NormalizeValretorCode(valretorCode);

                    // The two prefixes are matched case-insensitively. They decide both the lookup
                    // order and whether a new partner keeps its VALRETOR-derived code.
                    bool isSupplierPrefix = valretorCode.StartsWith("S_P_", StringComparison.OrdinalIgnoreCase);
                    bool isCustomerPrefix = valretorCode.StartsWith("S_C_", StringComparison.OrdinalIgnoreCase);

                    BusinessPartner? existing = null;

                    if (isSupplierPrefix || isCustomerPrefix)
                    {
                        // S_P_ veya S_C_ prefix → normalize edilmiş hali ile ara (S_P_1298 / S_C_1298)
                        var normCode = normalizedCode;
                        // The first try is the normalized code, as written by earlier imports of
                        // S_P_ and S_C_ cari.
                        existing = await context.Set<BusinessPartner>().FirstOrDefaultAsync(p => p.PartnerCode == normCode, ct);

                        // Bulunamazsa S-N{num} formatında ara (silinip yeniden oluşturulmuş cariler)
                        if (existing == null)
                        {
                            // Leading zeros are stripped from the trailing number, which is then
                            // re-padded to ten digits. For example, "S_P_0000001298" gives
                            // "S-N0000001298". A number too large for int makes int.Parse throw,
                            // and the row then fails.
                            var leadingZerosS = System.Text.RegularExpressions.Regex.Match(valretorCode, @"0*(\d+)$");
                            if (leadingZerosS.Success)
                            {
                                var sPrefixCode = $"S-N{int.Parse(leadingZerosS.Groups[1].Value):0000000000}";
                                existing = await context.Set<BusinessPartner>().FirstOrDefaultAsync(p => p.PartnerCode == sPrefixCode, ct);
                            }
                        }

                        // Hala bulunamazsa legacy _PP ve _PC formatını dene (eski VALRETOR formatı)
                        if (existing == null)
                        {
                            // The legacy form swaps the four-character prefix, so "S_P_1298" is
                            // looked up as "_PP_1298" and "S_C_1298" as "_PC_1298".
                            var legacyCode = isSupplierPrefix
                                ? "_PP_" + valretorCode[4..]
                                : "_PC_" + valretorCode[4..];
                            var legCode = legacyCode;
                            existing = await context.Set<BusinessPartner>().FirstOrDefaultAsync(p => p.PartnerCode == legCode, ct);
                        }
                    }
                    else if (valretorCode.StartsWith("_P"))
                    {
                        // _PP0000_0000002936 formatı → S-N0000002936
                        var digits = System.Text.RegularExpressions.Regex.Match(valretorCode, @"(\d+)$");
                        if (digits.Success)
                        {
                            // The trailing digit run includes its zeros, and int.Parse drops them
                            // before padding. For example, "_PP0000_0000002936" gives 2936 and
                            // then "S-N0000002936".
                            var sCode = $"S-N{int.Parse(digits.Groups[1].Value):0000000000}";
                            existing = await context.Set<BusinessPartner>().FirstOrDefaultAsync(p => p.PartnerCode == sCode, ct);
                        }
                    }
                    else
                    {
                        // Normal normalize edilmiş kod: S_X_1298, S_P_N006
                        var normCode = normalizedCode;
                        // Other codes are first looked up in normalized form, then by their
                        // trailing number in the S-N form.
                        existing = await context.Set<BusinessPartner>().FirstOrDefaultAsync(p => p.PartnerCode == normCode, ct);

                        // Bulunamadıysa _KC0000_0000002936 formatı → S-N0000002936
                        if (existing == null)
                        {
                            var digits = System.Text.RegularExpressions.Regex.Match(valretorCode, @"(\d+)$");
                            if (digits.Success)
                            {
                                var sCode = $"S-N{int.Parse(digits.Groups[1].Value):0000000000}";
                                existing = await context.Set<BusinessPartner>().FirstOrDefaultAsync(p => p.PartnerCode == sCode, ct);
                            }
                        }
                    }

                    string generatedCode;

                    if (existing != null)
                    {
                        // For a match, the stored CYRIVIA code is kept, and it is what the alias
                        // step below compares against.
                        generatedCode = existing.PartnerCode;

                        if (options.UpdateExisting)
                        {
                            // The matched partner is refreshed from the VALRETOR row, with the
                            // city lookup passed along.
                            UpdateCustomerFromValretor(existing, valretorCustomer, cities);
                        }
                        else
                        {
                            // Without UpdateExisting, a matched partner is skipped and no alias is
                            // added for it.
                            result.SkippedCount++;
                            continue;
                        }
                    }
                    else
                    {
                        if (isSupplierPrefix || isCustomerPrefix)
                        {
                            // VALRETOR'daki kodu kullan: normalize edilmiş haliyle (S_P_1298 / S_C_1298)
                            generatedCode = normalizedCode;
                        }
                        else
                        {
                            // CYRIVIA'de pasif/faaliyetsiz olanlara yeni kod al (mevcut davranış)
                            maxCodeIndex++;
                            // The counter is shared across the whole run, so each new plain code
                            // takes the next number after the highest found at start. With
                            // CustomerCodeDigits 6 and a maximum of 123, the next code is
                            // "S-000124".
                            generatedCode = $"S-{maxCodeIndex.ToString($"D{options.CustomerCodeDigits}")}";
                        }

                        // The new partner is built from the VALRETOR row, the city lookup, the
                        // options and the chosen code.
                        var newPartner = CreateCustomerFromValretor(valretorCustomer, cities, options, generatedCode);
                        context.Set<BusinessPartner>().Add(newPartner);
                        // Each new partner is saved at once. Later lookups in this loop query the
                        // database, and the alias step just below looks the partner up by its
                        // code, so both need it stored.
                        await context.SaveChangesAsync(ct);
                    }

                    // Matched-and-updated and newly created partners both count as successes.
                    result.SuccessCount++;

                    // Define VALRETOR'ın asıl müşteri koduna alias ekle (ayrı kayıt olarak, örn: 600.K.NTCG00H0000000600)
                    // Define migration'daki MusteriKoduAliasMap(2 parametre) ile uyumlu olması için
                    if (valretorCustomer.IsCustomer && valretorCode != generatedCode && !string.IsNullOrWhiteSpace(valretorCode))
                    {
                        // An alias is added only for customer rows whose VALRETOR code differs
                        // from the CYRIVIA code. It is looked up by that VALRETOR code first, so a
                        // code already stored as an alias is not added twice.
                        var existingAlias = await context.Set<BusinessPartnerAlias>().FirstOrDefaultAsync(a => a.PartnerCode == valretorCode, ct);
                        var genCode = generatedCode;
                        if (existingAlias == null)
                        {
                            // The partner is found again by its code to get its Id. The alias
                            // description keeps at most the first 100 characters of the trimmed
                            // CS_BILGI.
                            var customerBP = await context.Set<BusinessPartner>().FirstOrDefaultAsync(p => p.PartnerCode == genCode, ct);
                            context.Set<BusinessPartnerAlias>().Add(new BusinessPartnerAlias
                            {
                                PartnerCode = valretorCode,
                                BusinessPartnerId = customerBP?.Id ?? 0,
                                AliasType = 0,
                                Description = $"Cari kodu: {valretorCode}, Bilgi: {valretorCustomer.CS_BILGI.Trim()[..Math.Min(100, valretorCustomer.CS_BILGI.Trim().Length)]}",
                                CreatedDate = DateTime.UtcNow
                            });
                        }
                        else
                        {
                            // An alias that already exists is not re-linked. It is only marked
                            // with SetIgnoreConflict(true).
                            existingAlias.SetIgnoreConflict(true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    result.FailedCount++;
                    result.Errors.Add($"Müşteri {valretorCustomer.CS_NUM}: {ex.Message}");
                    if (!options.SkipErrors) throw;
                }
            }

            // NTCG00H suffix'li masaüstü/web satış VKN'leri icin BusinessPartnerAlias kayitlari
            var cs3Alias = await context.Set<BusinessPartner>().FirstOrDefaultAsync(p => (p.PartnerCode == "S-CS3" || p.PartnerCode == "S-0000000600"), ct);
            // A template partner found by either of the two fixed codes receives the three fixed
            // web-sales alias codes below.
            if (cs3Alias != null)
            {
                // Each fixed alias code is added only when no alias with that code exists yet.
                var webSatisAliases = new[] { "600.K.NTCG00H0000000600", "600.K.NTCG00I0000000600", "600.K.NTCG00J0000000600" };
                foreach (var alias in webSatisAliases)
                {
                    var existing = await context.Set<BusinessPartnerAlias>().FirstOrDefaultAsync(a => a.PartnerCode == alias, ct);
                    if (existing == null)
                    {
                        context.Set<BusinessPartnerAlias>().Add(new BusinessPartnerAlias
                        {
                            PartnerCode = alias,
                            BusinessPartnerId = cs3Alias.Id,
                            AliasType = 0,
                            Description = "Web/Masaüstü satış VKN suffix — şablon müşteri",
                            CreatedDate = DateTime.UtcNow
                        });
                    }
                }
            }

            // This save writes the aliases and any updates not yet saved together with a new
            // partner.
            await context.SaveChangesAsync(ct);

            // Migration tamamlanınca cari kart cache'ini yeniden doldur
            try
            {
                // The context is disposed before the cache warm-up, which builds its own work from
                // _contextFactory and _logger.
                await context.DisposeAsync();
                var warmUp = new CYRIVIA.Infrastructure.Services.MDM.BusinessPartnerCacheWarmUp(_contextFactory, _logger);
                await warmUp.StartAsync(ct);
            }
            catch (Exception ex)
            {
                // A failed warm-up is only logged. The migration result still reports success.
                _logger.LogError(ex, "Cari kart cache warm-up başarısız (müşteriler)");
            }

            // Success is set after the final save, whatever the warm-up outcome.
            result.IsSuccess = true;
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            // Partners saved one by one inside the loop stay stored even when the method ends
            // here.
            result.Errors.Add($"Genel hata: {ex.Message}");
        }

        result.EndTime = DateTime.Now;
        return result;
    }
}
