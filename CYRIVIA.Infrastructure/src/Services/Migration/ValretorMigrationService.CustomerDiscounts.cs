/*
 * Copies customer discount rows from the DB_DISKON table of a VALRETOR2013 SQL Server database
 * into CYRIVIA's CustomerDiscount entities, wiping the existing discounts first.
 * MigrateCustomerDiscountsAsync reads all source rows into ValretorDiscountDto objects. It then
 * deletes the current discount data, builds case-insensitive lookup dictionaries of CYRIVIA
 * customers, products and categories, and matches each source row against them. Matched rows
 * become CustomerDiscount entities with tiers, saved in batches of 1000 with a one-by-one retry
 * when a batch fails. Counts, skips and diagnostics build up on one MigrationResult, with Warnings
 * serving as a run log.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Infrastructure.Services.Migration;

public partial class ValretorMigrationService : IValretorMigrationService
{
    /// <summary>
    /// VALRETOR2013 DB_DISKON tablosundan iskonto verilerini okuyup CYRIVIA'ye aktarir.
    /// </summary>
    public async Task<MigrationResult> MigrateCustomerDiscountsAsync(
        ValretorConnectionSettings settings, MigrationOptions options,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // The result is filled in as the method runs, and every exit path, including the early
        // returns, sets EndTime before handing it back.
        var result = new MigrationResult { Module = "Müşteri İskontoları", StartTime = DateTime.Now };

        try
        {
            progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = "VALRETOR2013'den iskontolar okunuyor..." });

            // 1. VALRETOR2013'den DB_DISKON verilerini oku
            var valretorList = new List<ValretorDiscountDto>();
            {
                // The source connection lives only inside this inner block, so it is disposed once
                // every row has been buffered into valretorList, before any CYRIVIA context is
                // opened.
                await using var valretorConn = new SqlConnection(settings.GetConnectionString());
                await valretorConn.OpenAsync(ct);

                // DB_DISKON tablosu var mi kontrol et
                using var checkCmd = new SqlCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'DB_DISKON'", valretorConn);
                var tableExists = await checkCmd.ExecuteScalarAsync(ct);
                // COUNT(*) comes back boxed as an int, and a null scalar is treated as 0. A
                // missing table ends the run as a failure before any CYRIVIA data is touched.
                if ((int)(tableExists ?? 0) <= 0)
                {
                    result.IsSuccess = false;
                    result.Errors.Add("DB_DISKON tablosu VALRETOR2013 veritabanında bulunamadı!");
                    result.EndTime = DateTime.Now;
                    return result;
                }

                using var cmd = new SqlCommand("SELECT * FROM DB_DISKON", valretorConn);
                // Every column is fetched and then located by name through the column map, so the
                // query does not depend on the table's exact column order. The long timeout allows
                // for a large table.
                cmd.CommandTimeout = 300;

                using var reader = await cmd.ExecuteReaderAsync(ct);

                var columnMap = BuildColumnMap(reader);
                // Lists each mapped column with its value from the map, so the layout found at run
                // time shows up in the result for checking.
                result.Warnings.Add($"DB_DISKON kolonları ({columnMap.Count}): {string.Join(", ", columnMap.Select(kv => $"{kv.Key}[{kv.Value}]"))}");

                // These indexes are only reported in the warning below; ReadDiscountRow parses
                // each row from the column map itself.
                int customerCodeIdx = FindCustomerColIndex(columnMap);
                int productCodeIdx = FindProductColIndex(columnMap);
                var (discount1Idx, discount2Idx, discount3Idx,
                     tIskonto1Idx, tIskonto2Idx, tIskonto3Idx) = FindAllDiscountColIndexes(columnMap);
                int fixedPriceIdx = FindPriceColIndex(columnMap);
                int groupCodeIdx = FindGroupColIndex(columnMap);
                var (startDateIdx, endDateIdx) = FindDateColIndexes(columnMap);

                result.Warnings.Add($"Kolon eşleşme: Müşteri={customerCodeIdx}, Ürün={productCodeIdx}, " +
                    $"ISK1={discount1Idx}, ISK2={discount2Idx}, ISK3={discount3Idx}, " +
                    $"TISK1={tIskonto1Idx}, TISK2={tIskonto2Idx}, TISK3={tIskonto3Idx}, Fiyat={fixedPriceIdx}, Grup={groupCodeIdx}, " +
                    $"TAR1={startDateIdx}, TAR2={endDateIdx}");

                // All rows are buffered in memory before any write, because the reader and
                // connection close when this block ends.
                while (await reader.ReadAsync(ct))
                {
                    valretorList.Add(ReadDiscountRow(reader, columnMap));
                }
                await reader.CloseAsync();
            }

            // TotalRecords counts every source row, including rows later skipped. An empty table
            // counts as success and deletes nothing in CYRIVIA.
            result.TotalRecords = valretorList.Count;
            if (result.TotalRecords == 0)
            {
                result.IsSuccess = true;
                result.Warnings.Add("DB_DISKON tablosunda kayıt bulunamadı.");
                result.EndTime = DateTime.Now;
                return result;
            }

            // Örnek verileri logla (doğrulama için)
            var sampleData = valretorList.Take(3).Select(d =>
                $"CH={d.TrimmedCustomerCode}, ST={d.TrimmedProductCode}, ISK1={d.Discount1}, ISK2={d.Discount2}, ISK3={d.Discount3}, FIY={d.FixedPrice}, TAR1={d.StartDate:dd.MM.yyyy}, TAR2={d.EndDate:dd.MM.yyyy}");
            result.Warnings.Add($"Örnek veriler: {string.Join(" | ", sampleData)}");

            // Quick sanity counts over the source: rows whose first discount is positive and rows
            // that carry a start date.
            var withDiscount = valretorList.Count(d => d.Discount1 > 0);
            var withDate = valretorList.Count(d => d.StartDate.HasValue);
            result.Warnings.Add($"İskonto > 0: {withDiscount} kayıt, Tarih bilgisi olan: {withDate} kayıt");

            // 2. CYRIVIA mevcut iskontoları temizle (tüm VALRETOR2013 verisini yeniden aktar)
            {
                await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
                // Set-based deletes run directly in the database without loading entities. Tiers
                // and exclusions go first, ahead of the CustomerDiscount rows that tiers belong
                // to, so every run is a full reload rather than an incremental one.
                var deletedTiers = await ctx.Set<CustomerDiscountTier>().ExecuteDeleteAsync(ct);
                var deletedExclusions = await ctx.Set<CustomerDiscountExclusion>().ExecuteDeleteAsync(ct);
                var deletedDiscounts = await ctx.Set<CustomerDiscount>().ExecuteDeleteAsync(ct);
                if (deletedDiscounts > 0)
                    result.Warnings.Add($"Silinen mevcut iskonto: {deletedDiscounts} iskonto + {deletedTiers} kademe + {deletedExclusions} istisna");
            }

            // Awaited before the customer map is built, because that map reads
            // _valretorCodeToPartnerId.
            await EnsureValretorCodeBridgeAsync(settings, ct);

            // 3. CYRIVIA'den müşteri, ürün ve kategori bilgilerini al
            progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = "CYRIVIA verileri yükleniyor...", TotalRecords = result.TotalRecords });

            Dictionary<string, int> customerMap;
            Dictionary<string, int> productMap;
            Dictionary<string, int> categoryMap;
            Dictionary<string, int> customerPrefixMap;

            HashSet<string> existingDiscounts;
            {
                await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
                // Partner codes containing ':' stay out of the main map. Because TryAdd is used,
                // the first Id loaded keeps each trimmed code, which is compared
                // case-insensitively.
                var customers = await ctx.Set<BusinessPartner>()
                    .Where(bp => !bp.IsDeleted && !bp.PartnerCode.Contains(":")) // ":" içeren bridge kayıtlarını ana sözlükten hariç tut
                    .Select(bp => new { bp.PartnerCode, bp.Id })
                    .ToListAsync(ct);
                customerMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var c in customers)
                {
                    var c2 = c.PartnerCode.Trim();
                    customerMap.TryAdd(c2, c.Id);
                }
                // Bridge lookup da eklenebilir (üzerine yazmaz)
                foreach (var kvp in _valretorCodeToPartnerId)
                    customerMap.TryAdd(kvp.Key, kvp.Value);

                // Prefix bazlı CYRIVIA müşteri map'i: son ayraçtan önceki kısım → id
                customerPrefixMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Keys a second map by the code without its last suffix. 'ABC.01' gives 'ABC';
                // 'AB-CD-5' has no dot, so it gives 'AB-CD'; 'A.B-C' gives 'A' because a dot is
                // looked for first. A separator at index 0, or none at all, adds nothing, and when
                // codes share a prefix the first one loaded wins.
                foreach (var c in customers)
                {
                    var pc = c.PartnerCode.Trim();
                    // Son nokta veya tire'den sonraki soneki kaldır
                    var dotIdx = pc.LastIndexOf('.');
                    if (dotIdx < 0) dotIdx = pc.LastIndexOf('-');
                    if (dotIdx > 0)
                    {
                        var prefix = pc.Substring(0, dotIdx);
                        customerPrefixMap.TryAdd(prefix, c.Id);
                    }
                }

                var products = await ctx.Set<Product>()
                    .Where(p => !p.IsDeleted)
                    .Select(p => new { p.ProductCode, p.LegacyCode, p.Id })
                    .ToListAsync(ct);
                productMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Each product can be found by ProductCode and by LegacyCode. If one product's
                // legacy code equals another product's code, whichever entry was added first keeps
                // it.
                foreach (var p in products)
                {
                    productMap.TryAdd(p.ProductCode.Trim(), p.Id);
                    if (!string.IsNullOrWhiteSpace(p.LegacyCode))
                        productMap.TryAdd(p.LegacyCode.Trim(), p.Id);
                }

                var categories = await ctx.Set<ProductCategory>()
                    .Where(c => !c.IsDeleted)
                    .Select(c => new { c.CategoryCode, c.Id })
                    .ToListAsync(ct);
                // Categories are keyed by trimmed CategoryCode. Only rows that have no product use
                // this map.
                categoryMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var c in categories)
                    categoryMap.TryAdd(c.CategoryCode.Trim(), c.Id);

                await LoadValretorCustomerNameLookupAsync(settings, ct);

                // Mevcut iskontolar (duplikasyon önleme)
                existingDiscounts = new HashSet<string>(
                    await ctx.Set<CustomerDiscount>()
                        .Where(d => !d.IsDeleted)
                        .Select(d => d.CustomerId + "_" + (int)d.DiscountType + "_" + (d.ProductId ?? 0) + "_" + (d.CategoryId ?? 0))
                        .ToListAsync(ct));
            }

            // Diagnostik: İlk birkaç CYRIVIA cari/ürün kodunu logla
            var sampleCustomerCodes = customerMap.Keys.Take(5).ToList();
            var sampleProductCodes = productMap.Keys.Take(5).ToList();
            // Logs map sizes and a few keys, so CYRIVIA code formats can be compared with the
            // source samples logged earlier.
            result.Warnings.Add($"CYRIVIA: {customerMap.Count} müşteri, {productMap.Count} ürün, {categoryMap.Count} kategori, {customerPrefixMap.Count} prefix");
            result.Warnings.Add($"CYRIVIA örnek müşteri: {string.Join(", ", sampleCustomerCodes)}");
            result.Warnings.Add($"CYRIVIA örnek ürün: {string.Join(", ", sampleProductCodes)}");

            // 5. CustomerDiscount entity'leri oluştur
            var newDiscounts = new List<CustomerDiscount>();
            // Distinct unmatched codes, reported once after the loop with at most five examples
            // each.
            var unmatchedCustomers = new HashSet<string>();
            var unmatchedProducts = new HashSet<string>();

            for (int i = 0; i < valretorList.Count; i++)
            {
                // Cancellation is checked per row. Throwing here reaches the outer handler before
                // any save, so no new discount is written.
                ct.ThrowIfCancellationRequested();
                var valretor = valretorList[i];

                // Rows with a blank customer code or one starting with '#' are counted as skipped
                // and never matched.
                if (string.IsNullOrWhiteSpace(valretor.TrimmedCustomerCode) || valretor.TrimmedCustomerCode.StartsWith("#"))
                {
                    result.SkippedCount++;
                    continue;
                }

                // "-" veya "." ayracı içermeyen kodları atla
                if (!valretor.TrimmedCustomerCode.Contains("-") && !valretor.TrimmedCustomerCode.Contains("."))
                {
                    result.SkippedCount++;
                    continue;
                }

                // Reports progress at i = 0, 100, 200 and so on. A row skipped by the checks above
                // at one of those indexes reports nothing.
                if (i % 100 == 0)
                {
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = "İskonto işleniyor",
                        TotalRecords = result.TotalRecords,
                        ProcessedRecords = i,
                        CurrentItem = $"{valretor.TrimmedCustomerCode} - {(valretor.HasProduct ? valretor.TrimmedProductCode : "GENEL")}"
                    });
                }

                // Müşteri eşleştir: 1) principal strip sonrası, 2) bridge lookup, 3) prefix (.CK → atla)
                var normalizedValretorCode = NormalizeValretorCode(valretor.TrimmedCustomerCode);
                // Lookup order is the normalized code in customerMap, then the trimmed raw code
                // there, then the normalized code in the prefix map. A row matched by none is
                // skipped, and its raw code is recorded.
                var normalizedValretorCodeForLookup = valretor.TrimmedCustomerCode.Trim();
                if (!customerMap.TryGetValue(normalizedValretorCode, out var customerId) &&
                    !customerMap.TryGetValue(normalizedValretorCodeForLookup, out customerId) &&
                    !customerPrefixMap.TryGetValue(normalizedValretorCode, out customerId))
                {
                    result.SkippedCount++;
                    unmatchedCustomers.Add(normalizedValretorCodeForLookup);
                    continue;
                }

                // Ürün eşleştir
                int? productId = null;
                // A row that names a product which cannot be found is skipped entirely rather than
                // downgraded to a category or general discount.
                if (valretor.HasProduct)
                {
                    if (productMap.TryGetValue(valretor.TrimmedProductCode, out var pid))
                        productId = pid;
                    else
                    {
                        result.SkippedCount++;
                        unmatchedProducts.Add(valretor.TrimmedProductCode);
                        continue;
                    }
                }

                // Kategori eşleştir (ürün grubu)
                int? categoryId = null;
                // A category is looked up only when there is no product. An unknown group code is
                // not recorded and leaves the row as a GENERAL discount.
                if (!productId.HasValue && valretor.HasGroup)
                {
                    if (categoryMap.TryGetValue(valretor.TrimmedGroupCode, out var catId))
                        categoryId = catId;
                }

                // DiscountType belirle: product > category > general
                var discountType = productId != null ? CustomerDiscountType.PRODUCT
                                 : categoryId != null ? CustomerDiscountType.CATEGORY
                                 : CustomerDiscountType.GENERAL;

                // Sabit fiyatlı kayıtlar: iskonto yok ama fiyat var → atla
                if (valretor.HasFixedPrice && valretor.Discount1 == 0 && valretor.Discount2 == 0 && valretor.Discount3 == 0)
                {
                    // Mevcut yapıda FixedPrice desteği yok, atlıyoruz
                    result.SkippedCount++;
                    // The cap counts every warning already in the list, not just fixed-price ones,
                    // so once the earlier diagnostics push the total to 50 these notices stop
                    // while the skips are still counted.
                    if (result.Warnings.Count < 50)
                        result.Warnings.Add($"Sabit fiyat kaydı atlandı: {valretor.TrimmedCustomerCode} - {valretor.TrimmedProductCode} ({valretor.FixedPrice:N2} TL)");
                    continue;
                }

                // Mevcut iskonto kontrolü (duplikasyon önleme)
                var discountKey = $"{customerId}_{(int)discountType}_{productId ?? 0}_{categoryId ?? 0}";
                if (existingDiscounts.Contains(discountKey))
                {
                    result.SkippedCount++;
                    continue;
                }

                // Tarih aralığı fallback
                var startDate = valretor.StartDate ?? DateTime.Today;
                var endDate = valretor.EndDate ?? new DateTime(DateTime.Today.Year, 12, 31);

                // Priority ranks PRODUCT (200) above CATEGORY (100) above GENERAL (50). The three
                // raw percentages are also copied onto the discount itself.
                var kopya = new CustomerDiscount
                {
                    CustomerId = customerId,
                    DiscountType = discountType,
                    ProductId = productId,
                    CategoryId = categoryId,
                    EffectiveDate = startDate,
                    ExpiryDate = endDate,
                    CascadeStrategy = DiscountCascadeStrategy.BestMatch,
                    Priority = discountType == CustomerDiscountType.CATEGORY ? 100
                             : discountType == CustomerDiscountType.PRODUCT ? 200
                             : 50,
                    IsActive = true,
                    Description = "VALRETOR2013'den göç edildi",
                    CreatedDate = DateTime.UtcNow,

                    // Çoklu iskonto seviyeleri (eski sistem uyumluluğu)
                    Discount1Percentage = valretor.Discount1,
                    Discount2Percentage = valretor.Discount2,
                    Discount3Percentage = valretor.Discount3
                };

                // Her VALRETOR2013 kaydı için bir CustomerDiscount oluştur (DB_DISKON 1:1)
                // Kademe bilgisi Discount1/2/3 alanlarında saklanır

                // ISK1/ISK2/ISK3'ü CustomerDiscountTier olarak da oluştur
                var tierSeq = 0;
                // Only positive discounts become tiers, and the sequence closes gaps. Discounts 0,
                // 5 and 3 give tier 1 "Kademe 1" at 5% and tier 2 "Kademe 2" at 3%.
                if (valretor.Discount1 > 0)
                    kopya.Tiers.Add(new CustomerDiscountTier { TierSequence = ++tierSeq, TierName = $"Kademe {tierSeq}", DiscountPercentage = valretor.Discount1, CreatedDate = DateTime.UtcNow });
                if (valretor.Discount2 > 0)
                    kopya.Tiers.Add(new CustomerDiscountTier { TierSequence = ++tierSeq, TierName = $"Kademe {tierSeq}", DiscountPercentage = valretor.Discount2, CreatedDate = DateTime.UtcNow });
                if (valretor.Discount3 > 0)
                    kopya.Tiers.Add(new CustomerDiscountTier { TierSequence = ++tierSeq, TierName = $"Kademe {tierSeq}", DiscountPercentage = valretor.Discount3, CreatedDate = DateTime.UtcNow });

                // SuccessCount is counted when the entity is built and lowered later for any
                // discount that fails to save.
                newDiscounts.Add(kopya);
                existingDiscounts.Add(discountKey);
                result.SuccessCount++;
            }

            // 6. Aktarım sırasında oluşan eşleşme hatalarını raporla
            if (unmatchedCustomers.Count > 0)
                result.Warnings.Add($"{unmatchedCustomers.Count} müşteri kodu eşleşmedi. Örnek: {string.Join(", ", unmatchedCustomers.Take(5))}");
            if (unmatchedProducts.Count > 0)
                result.Warnings.Add($"{unmatchedProducts.Count} ürün kodu eşleşmedi. Örnek: {string.Join(", ", unmatchedProducts.Take(5))}");

            // 7. DB'ye kaydet (hata olsa bile devam et — kısmi aktarım daha iyi)
            if (newDiscounts.Count > 0)
            {
                const int BatchSize = 1000;
                // Splits the list into slices of BatchSize; 2500 discounts give batches of 1000,
                // 1000 and 500.
                for (int i = 0; i < newDiscounts.Count; i += BatchSize)
                {
                    var batch = newDiscounts.Skip(i).Take(BatchSize).ToList();
                    try
                    {
                        // Each batch gets a fresh context, so tracked entities do not pile up
                        // across batches.
                        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
                        ctx.Set<CustomerDiscount>().AddRange(batch);
                        await ctx.SaveChangesAsync(ct);
                    }
                    catch (Exception batchEx) when (batchEx is not OperationCanceledException)
                    {
                        // Batch hatası — tek tek kaydetmeyi dene
                        foreach (var discount in batch)
                        {
                            // After a batch fails, each discount in it is retried alone in its own
                            // context. The when filters let cancellation reach the outer handler,
                            // leaving batches already saved in place.
                            try
                            {
                                await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
                                ctx.Set<CustomerDiscount>().Add(discount);
                                await ctx.SaveChangesAsync(ct);
                            }
                            catch (Exception saveEx) when (saveEx is not OperationCanceledException)
                            {
                                // A discount that still fails moves from the success count to the
                                // failed count, and its customer Id goes into Errors.
                                result.FailedCount++;
                                result.Errors.Add($"İskonto kaydedilemedi (Müşteri Id {discount.CustomerId}): {saveEx.InnerException?.Message ?? saveEx.Message}");
                                result.SuccessCount--;
                            }
                        }
                    }
                }
            }

            // The run counts as successful even when some discounts failed to save; those failures
            // show in FailedCount and Errors.
            result.IsSuccess = true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation only adds a warning and does not set IsSuccess, so the result keeps
            // whatever value MigrationResult starts with.
            result.Warnings.Add("İşlem iptal edildi.");
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            // The inner exception's message is preferred, since it usually carries the database
            // error text.
            result.Errors.Add($"Hata: {ex.InnerException?.Message ?? ex.Message}");
        }

        // Reached after success, cancellation or failure alike; the early returns above set
        // EndTime themselves.
        result.EndTime = DateTime.Now;
        return result;
    }
}
