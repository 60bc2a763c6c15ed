/*
 * Copies campaign prices from a SQL Server table into price lists through an Entity Framework
 * context. The method first checks that the table exists, discovers its column names and reads
 * every row with a non-blank stock code into memory. It then maps stock codes to products and
 * customer codes to business partners through dictionaries loaded once up front. Rows without a
 * customer go into one shared list, and rows with a customer go into a per-customer list that is
 * found or created once and cached. Items are inserted or, when allowed, updated, and saved in
 * batches; each batch flush clears the change tracker and the cached list instances.
 */
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Migration;

/// <summary>
/// DB_KAMPANYA → PriceList / PriceListItem göçü.
/// Şema keşfedilir; kolonlar (STNO · TAR1 · TAR2 · FIY · CHNO) adlarına göre aranır;
/// müşteriye özel fiyat listeleri mükerrer oluşmaması için önbellekle geri kullanılır.
/// </summary>
public partial class ValretorMigrationService : IValretorMigrationService
{
    /// <summary>
    /// Returns a result in every path: a missing table or an empty read ends early with success and
    /// a warning, while cancellation and other exceptions are caught and reported as errors instead
    /// of being rethrown.
    /// </summary>
    public async Task<MigrationResult> MigrateKampanyaAsync(
        ValretorConnectionSettings settings,
        MigrationOptions options, IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        var result = new MigrationResult
        {
            Module = "Kampanya Fiyatları (DB_KAMPANYA)",
            StartTime = DateTime.Now
        };

        try
        {
            // ──────────────────────────────────────────────────────────────────
            // 1. SQL Server'dan verileri oku (şema keşifli)
            // ──────────────────────────────────────────────────────────────────
            var connectionString = settings.GetConnectionString();
            // Rows are buffered in full so both SQL Server connections are closed before any
            // writes to the target context begin.
            var rows = new List<(string StokCode, string StartDate, string EndDate, decimal Price, string CustomerCode)>();

            using (var checkConn = new SqlConnection(connectionString))
            {
                await checkConn.OpenAsync(ct);
                using var checkCmd = new SqlCommand(
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'DB_KAMPANYA'",
                    checkConn);
                // The table is matched by name alone in any schema, and the COUNT result comes
                // back boxed as an int.
                var tableExists = (int)(await checkCmd.ExecuteScalarAsync(ct) ?? 0);
                if (tableExists == 0)
                {
                    result.IsSuccess = true;
                    result.Warnings.Add("DB_KAMPANYA tablosu bulunamadı — kampanya göçü atlandı.");
                    result.EndTime = DateTime.Now;
                    return result;
                }
            }

            using (var connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync(ct);

                // Kolon şemasını keşfet (STNO, TAR1, TAR2, FIY/KFIY, CHNO içeren kolonlar)
                var discoveredColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // TOP 0 returns no rows but still exposes the column names, which are collected
                // case-insensitively.
                using (var schemaCmd = new SqlCommand("SELECT TOP 0 * FROM DB_KAMPANYA", connection))
                using (var schemaReader = await schemaCmd.ExecuteReaderAsync(ct))
                {
                    for (int i = 0; i < schemaReader.FieldCount; i++)
                        discoveredColumns.Add(schemaReader.GetName(i));
                }

                // The first column whose name contains the fragment is used; if none matches, the
                // fixed fallback name is queried and will fail inside the catch if it does not
                // exist.
                var stkCol = discoveredColumns.FirstOrDefault(c => c.Contains("STNO")) ?? "KM_STNO";
                var tar1Col = discoveredColumns.FirstOrDefault(c => c.Contains("TAR1")) ?? "KM_TAR1";
                var tar2Col = discoveredColumns.FirstOrDefault(c => c.Contains("TAR2")) ?? "KM_TAR2";
                var fiyCol = discoveredColumns.FirstOrDefault(c => c.Contains("FIY") || c.Contains("KFIY")) ?? "KM_KFIY";

                // Wraps a discovered name in brackets and doubles any closing bracket, so a name
                // like a]b becomes [a]]b] and stays a single identifier.
                static string QuoteColumn(string name) => "[" + name.Replace("]", "]]") + "]";

                // The customer column is optional: without it, the query selects an empty CHNO so
                // every row later falls to the shared list.
                var chCol = discoveredColumns.FirstOrDefault(c => c.Contains("CHNO"));
                string query;
                if (!string.IsNullOrEmpty(chCol))
                {
                    // ISNULL and RTRIM make text columns arrive as trimmed strings and a null
                    // price arrive as 0, which the price check later skips.
                    query = $@"SELECT RTRIM(ISNULL({QuoteColumn(stkCol)},'')) AS STNO,
                        RTRIM(ISNULL({QuoteColumn(tar1Col)},'')) AS TAR1, RTRIM(ISNULL({QuoteColumn(tar2Col)},'')) AS TAR2,
                        ISNULL({QuoteColumn(fiyCol)},0) AS FIY, RTRIM(ISNULL({QuoteColumn(chCol)},'')) AS CHNO
                        FROM DB_KAMPANYA WITH (NOLOCK)";
                }
                else
                {
                    query = $@"SELECT RTRIM(ISNULL({QuoteColumn(stkCol)},'')) AS STNO,
                        RTRIM(ISNULL({QuoteColumn(tar1Col)},'')) AS TAR1, RTRIM(ISNULL({QuoteColumn(tar2Col)},'')) AS TAR2,
                        ISNULL({QuoteColumn(fiyCol)},0) AS FIY, '' AS CHNO
                        FROM DB_KAMPANYA WITH (NOLOCK)";
                    result.Warnings.Add("DB_KAMPANYA'da CHNO kolonu bulunamadı — tüm kampanyalar genel olarak işlenecek.");
                }

                using var readCmd = new SqlCommand(query, connection);
                // A 60-second timeout covers the full table read; exceeding it raises an exception
                // that ends up in the general error branch.
                readCmd.CommandTimeout = 60;
                using var reader = await readCmd.ExecuteReaderAsync(ct);

                while (await reader.ReadAsync(ct))
                {
                    var stock = reader["STNO"]?.ToString() ?? "";
                    // Rows with a blank stock code are dropped here and are not counted in
                    // TotalRecords or SkippedCount.
                    if (string.IsNullOrWhiteSpace(stock)) continue;

                    rows.Add((stock,
                              reader["TAR1"]?.ToString() ?? "",
                              reader["TAR2"]?.ToString() ?? "",
                              Convert.ToDecimal(reader["FIY"]),
                              reader["CHNO"]?.ToString() ?? ""));
                }
            }

            result.TotalRecords = rows.Count;

            if (rows.Count == 0)
            {
                result.IsSuccess = true;
                result.Warnings.Add("DB_KAMPANYA tablosunda kayıt bulunamadı.");
                result.EndTime = DateTime.Now;
                return result;
            }

            // ──────────────────────────────────────────────────────────────────
            // 2. PostgreSQL'e aktar
            // ──────────────────────────────────────────────────────────────────
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // Önbellek: kod ⇒ id (Product, BusinessPartner)
            var productCache = (await context.Set<Product>()
                .OrderBy(p => p.Id)
                .Select(p => new { p.Id, p.LegacyCode, p.ProductCode })
                .ToListAsync(ct))
                .GroupBy(p => (p.LegacyCode ?? p.ProductCode).Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

            // Only active partners whose code contains no colon can be matched, and keys are
            // trimmed for case-insensitive lookup.
            var businessPartnerCache = await context.Set<BusinessPartner>()
                .Where(bp => bp.IsActive && !bp.PartnerCode.Contains(":"))
                .Select(bp => new { bp.Id, bp.PartnerCode })
                .ToDictionaryAsync(bp => bp.PartnerCode.Trim(), bp => bp.Id, StringComparer.OrdinalIgnoreCase, ct);

            var currencyId = await context.Set<Currency>()
                .Where(c => c.CurrencyCode == "TRY")
                .Select(c => c.Id)
                .FirstOrDefaultAsync(ct);
            // FirstOrDefault yields 0 when no TRY currency row exists, so the configured default
            // currency is used instead.
            if (currencyId == 0) currencyId = options.DefaultCurrencyId;

            var generalListCode = "VALRETOR_KAMPANYA";

            // Genel kampanya fiyat listesini bul veya oluştur
            var generalList = await context.Set<PriceList>()
                .FirstOrDefaultAsync(pl => pl.Code == generalListCode, ct);

            // The shared list is saved at once so it has a database Id before any item references
            // it.
            if (generalList == null)
            {
                generalList = new PriceList
                {
                    Code = generalListCode,
                    Name = "VALRETOR Kampanya Fiyatları",
                    Description = "DB_KAMPANYA'dan aktarılan kampanya fiyatları",
                    ListType = PriceListType.Satis,
                    CurrencyId = currencyId,
                    EffectiveDate = new DateTime(2000, 1, 1),
                    IsDefault = false,
                    Priority = 50,
                    IsActive = true,
                    CreatedDate = DateTime.UtcNow
                };
                context.Set<PriceList>().Add(generalList);
                await context.SaveChangesAsync(ct);
            }

            // Kampanyaları cari (müşteri) bazında ayır; CHNO boş ise genel kampanya
            var customerListCache = new Dictionary<int, PriceList>();

            // Each row ends in exactly one of three outcomes: skipped, updated or added.
            foreach (var (stokCode, tar1, tar2, fiyat, customerCode) in rows)
            {
                ct.ThrowIfCancellationRequested();

                if (!productCache.TryGetValue(stokCode, out var productId))
                {
                    result.SkippedCount++;
                    continue;
                }

                if (fiyat <= 0)
                {
                    result.SkippedCount++;
                    continue;
                }

                // Dates must be exactly eight digits in year-month-day order; empty or malformed
                // text becomes null rather than failing the row.
                DateTime? startDate = DateTime.TryParseExact(tar1, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out var sd) ? sd : null;
                DateTime? endDate = DateTime.TryParseExact(tar2, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out var ed) ? ed : null;

                PriceList targetList;

                if (!string.IsNullOrWhiteSpace(customerCode))
                {
                    // The normalized code is tried first and the trimmed raw code second; if
                    // neither matches, the row is skipped rather than moved to the shared list.
                    var normalizedCh = ValretorMigrationService.NormalizeValretorCode(customerCode);
                    if (!businessPartnerCache.TryGetValue(normalizedCh, out var customerId)
                        && !businessPartnerCache.TryGetValue(customerCode.Trim(), out customerId))
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    // For customer 42 the list code is VALRETOR_KM_42; an existing list with that
                    // code is reused, so repeated runs do not duplicate it.
                    if (!customerListCache.TryGetValue(customerId, out var custList))
                    {
                        var custCode = $"VALRETOR_KM_{customerId}";
                        custList = await context.Set<PriceList>()
                            .FirstOrDefaultAsync(pl => pl.Code == custCode, ct)
                            ?? new PriceList
                            {
                                Code = custCode,
                                Name = $"Kampanya — Müşteri {customerId}",
                                Description = "DB_KAMPANYA müşteriye özel",
                                ListType = PriceListType.Satis,
                                CurrencyId = currencyId,
                                CustomerOwnerId = customerId,
                                EffectiveDate = startDate ?? new DateTime(2000, 1, 1),
                                IsDefault = false,
                                Priority = 30,
                                IsActive = true,
                                CreatedDate = DateTime.UtcNow
                            };

                        // An Id of 0 marks a list built just above rather than loaded; saving it
                        // immediately assigns the Id that items need, and also flushes any items
                        // still pending.
                        if (custList.Id == 0)
                        {
                            context.Set<PriceList>().Add(custList);
                            await context.SaveChangesAsync(ct);
                        }
                        customerListCache[customerId] = custList;
                    }
                    targetList = custList;
                }
                else
                {
                    targetList = generalList;
                }

                // The tracked Local set is checked first because items added since the last save
                // are not yet in the database, and a second row for the same list and product
                // would otherwise be inserted twice.
                var existingItem = context.Set<PriceListItem>().Local
                    .FirstOrDefault(pi => pi.PriceListId == targetList.Id && pi.ProductId == productId)
                    ?? await context.Set<PriceListItem>()
                    .FirstOrDefaultAsync(pi => pi.PriceListId == targetList.Id && pi.ProductId == productId, ct);

                if (existingItem != null)
                {
                    if (options.UpdateExisting)
                    {
                        existingItem.UnitPrice = fiyat;
                        // An update overwrites both dates, so an unparsable date in the newer row
                        // clears the stored date.
                        existingItem.EffectiveDate = startDate;
                        existingItem.ExpiryDate = endDate;
                        result.SuccessCount++;
                    }
                    else
                    {
                        result.SkippedCount++;
                    }
                }
                else
                {
                    context.Set<PriceListItem>().Add(new PriceListItem
                    {
                        PriceListId = targetList.Id,
                        ProductId = productId,
                        UnitPrice = fiyat,
                        EffectiveDate = startDate,
                        ExpiryDate = endDate,
                        IsActive = true
                    });
                    result.SuccessCount++;

                    // SuccessCount includes updates, so the flush happens when an insert brings
                    // the combined count to a multiple of BatchSize; with 100, ninety-nine updates
                    // followed by one insert trigger it.
                    if (result.SuccessCount % options.BatchSize == 0)
                    {
                        await context.SaveChangesAsync(ct);
                        // Clearing the tracker detaches every entity, so the shared list is
                        // reloaded by code and the customer cache is emptied, making later rows
                        // load their lists from the database again.
                        context.ChangeTracker.Clear();

                        generalList = await context.Set<PriceList>().FirstAsync(pl => pl.Code == generalListCode, ct);
                        customerListCache.Clear();
                    }
                }
            }

            // Saves the items and updates left over after the last full batch.
            await context.SaveChangesAsync(ct);

            result.IsSuccess = true;
        }
        catch (OperationCanceledException)
        {
            // Batches already saved stay in the database; only pending changes are lost on
            // cancellation or error.
            result.IsSuccess = false;
            result.Errors.Add("İşlem iptal edildi.");
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            // The inner exception message is preferred because it usually carries the database
            // error behind an update failure.
            result.Errors.Add($"Genel hata: {ex.InnerException?.Message ?? ex.Message}");
        }

        result.EndTime = DateTime.Now;
        return result;
    }
}
