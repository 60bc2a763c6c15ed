/*
 * Seeds two kinds of mapping rows into the CYRIVIA database from a legacy SQL Server source.
 * Product matches come from DB_ARTIKEL and branch code matches come from DB_CARALT_ADRES. First it
 * builds an in-memory partner lookup from live BusinessPartner codes and from bridge entries whose
 * ids still exist, plus a product lookup. It then reads both legacy tables over one SqlConnection
 * and writes each section with its own SaveChangesAsync inside its own try/catch. New rows are
 * checked against rows already stored, using a key that is trimmed and upper-cased under Turkish
 * rules, and all counts and messages go into one MigrationResult.
 */
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.MDM;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.Data.SqlClient;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace CYRIVIA.Infrastructure.Services.Migration;

public partial class ValretorMigrationService : IValretorMigrationService
{
    /// <summary>
    /// Zincir sipariş eşlemeleri: DB_ARTIKEL'deki müşteri ürün kodlarını CYRIVIA ürünlerine
    /// (EDocumentProductMatches), DB_CARALT_ADRES'teki şube numaralarını CYRIVIA şube carilerine
    /// (CustomerBranchCodeMatches) bağlar. Her bölüm ayrı kaydedilir ve ayrı hata verir.
    /// </summary>
    public async Task<MigrationResult> SeedChainOrderMappingsAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
    {
        // Both sections add to this one result's counters and message lists, so the totals are the
        // sum of the two sections.
        var result = new MigrationResult
        {
            Module = "Zincir Sipariş Eşlemeleri",
            StartTime = DateTime.Now
        };

        // A section rethrows when SkipErrors is false, and that exception also lands in the outer
        // catch. The method therefore returns a failed result and does not throw.
        try
        {
            // The code bridge has to be loaded before the partner lookup below reads
            // _valretorCodeToPartnerId.
            await EnsureValretorCodeBridgeAsync(settings, ct);
            // Both sections share this single context. The product section's catch clears the
            // change tracker so that its unsaved rows are not sent again by the branch section's
            // SaveChangesAsync.
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // Cari kodları: ham kod, normalize edilmiş kod ve "-" yerine "." içeren hali.
            var all = context.Set<BusinessPartner>().Where(p => !p.PartnerCode.Contains(":"));
            // The filter leaves out partner codes that contain ":". Only Id and PartnerCode are
            // loaded, without tracking.
            var partners = await all
                .Select(p => new { p.Id, p.PartnerCode })
                .AsNoTracking()
                .ToListAsync(ct);
            // The lookup ignores case, and TryAdd keeps the first id written for a key. When two
            // partners produce the same form, the partner that comes earlier in the query result
            // wins.
            var partnerLookup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in partners)
            {
                var code = p.PartnerCode.Trim();
                partnerLookup.TryAdd(code, p.Id);
                var norm = NormalizeValretorCode(code);
                if (norm != code) partnerLookup.TryAdd(norm, p.Id);
                // For example, the code "120-01" adds the key "120-01", then its normalized form
                // if that differs, then "120.01" if that form is not already one of the first two.
                var dotVariant = code.Replace("-", ".");
                if (dotVariant != code && dotVariant != norm) partnerLookup.TryAdd(dotVariant, p.Id);
            }

            // Köprüdeki eşlemeler yalnız id'si canlı DB'de hâlâ varsa eklenir; diğerleri bayat sayılır.
            var liveExistingPartnerIds = partners.Select(p => p.Id).ToHashSet();
            // Counts the bridge entries whose partner id no longer exists in the live table.
            int bayatSayisi = 0;
            // Bridge entries are added after the live codes. Because TryAdd keeps the first value,
            // a live code that is already present keeps its own id over a bridge mapping for the
            // same key.
            foreach (var kv in _valretorCodeToPartnerId)
            {
                if (!liveExistingPartnerIds.Contains(kv.Value))
                    bayatSayisi++;
                else
                    partnerLookup.TryAdd(kv.Key, kv.Value);
            }
            // The stale-bridge warning tells the operator how to rebuild the bridge but does not
            // stop the run.
            if (bayatSayisi > 0)
                result.Warnings.Add($"valretor_bridge.json bayat görünüyor: {bayatSayisi} eşleme canlı DB'de yok — " +
                    @"VeriGocLog\valretor_bridge.json dosyasını silip müşteri göçü köprüsünü yeniden kurun.");

            // Soft-deleted products are left out, so codes that point only to them end up as
            // missing stock codes.
            var productAll = context.Set<Product>().Where(p => !p.IsDeleted);
            var productRows = await productAll
                .Select(p => new { p.Id, p.ProductCode, p.LegacyCode, p.ProductName })
                .AsNoTracking()
                .ToListAsync(ct);
            // Legacy codes and product codes share one case-insensitive key space. If one
            // product's LegacyCode equals another product's ProductCode, the key resolves to the
            // product that owns the LegacyCode.
            var productLookup = new Dictionary<string, (int Id, string Name)>(StringComparer.OrdinalIgnoreCase);
            // LegacyCode (varsa) öncelikli; ardından ProductCode eklenir.
            foreach (var p in productRows)
            {
                if (!string.IsNullOrWhiteSpace(p.LegacyCode))
                    productLookup.TryAdd(p.LegacyCode.Trim(), (p.Id, p.ProductName));
            }
            // A ProductCode only becomes a key if no legacy code or earlier product has already
            // claimed that text.
            foreach (var p in productRows)
                productLookup.TryAdd(p.ProductCode.Trim(), (p.Id, p.ProductName));

            // Holds one entry per usable DB_ARTIKEL row: the partner code, the stock code, the
            // trimmed customer product code, and whether trailing dots were removed.
            var artimel = new List<(string PartnerCode, string StockCode, string Artikel, bool Normalized)>();
            // These counters record rows read, rows with a malformed key, and rows with an empty
            // name. They appear only in the summary warning.
            int artSatir = 0, artGecersizCikti = 0, artBosAd = 0;
            // Keeps at most ten malformed keys as samples for a warning.
            var artimelIlkKayit = new List<string>();
            // The connection stays open for the whole block, so both EF sections also run while it
            // is open.
            await using (SqlConnection aConn = new SqlConnection(settings.GetConnectionString()))
            {
                await aConn.OpenAsync(ct);

                // AR_CHNO_STNO packs the partner code into its first 30 characters and the stock
                // code into the rest.
                using (var aCmd = new SqlCommand(
                    "SELECT AR_CHNO_STNO, RTRIM(ISNULL(AR_ARTIKEL,'')) AS Artikel FROM DB_ARTIKEL WITH (NOLOCK) ORDER BY AR_CHNO_STNO", aConn))
                using (var aReader = await aCmd.ExecuteReaderAsync(ct))
                {
                    while (await aReader.ReadAsync(ct))
                    {
                        artSatir++;
                        var rawKey = aReader["AR_CHNO_STNO"]?.ToString() ?? "";
                        var adSource = aReader["Artikel"]?.ToString()?.Trim() ?? "";
                        // An empty product name is counted and skipped before the key is checked,
                        // so such a row never counts as malformed.
                        if (string.IsNullOrWhiteSpace(adSource)) { artBosAd++; continue; }
                        // A key of 30 characters or fewer has no stock-code part and counts as
                        // malformed.
                        if (rawKey.Length <= 30) { artGecersizCikti++;
                            if (artimelIlkKayit.Count < 10) artimelIlkKayit.Add(rawKey.Trim());
                            continue;
                        }
                        // For a 36-character key, characters 0 to 29 become the partner code and
                        // characters 30 to 35 become the stock code, each trimmed.
                        var partnerCode = rawKey.Substring(0, 30).Trim();
                        var stokKodu = rawKey.Substring(30).Trim();
                        // A key whose partner half or stock half is blank after trimming is also
                        // counted as malformed.
                        if (string.IsNullOrWhiteSpace(partnerCode) || string.IsNullOrWhiteSpace(stokKodu))
                        { artGecersizCikti++;
                            if (artimelIlkKayit.Count < 10) artimelIlkKayit.Add(rawKey.Trim());
                            continue; }
                        // AR_ARTIKEL sonundaki noktalar atılır; atılmış olması işaretlenir.
                        var normalizedAd = adSource.TrimEnd('.');
                        // A name made only of dots becomes empty after trimming and is counted as
                        // an empty name.
                        if (string.IsNullOrWhiteSpace(normalizedAd)) { artBosAd++; continue; }
                        // For example, "AB12.." is stored as "AB12" with the flag set, while
                        // "AB12" keeps the flag cleared.
                        artimel.Add((partnerCode, stokKodu, normalizedAd, normalizedAd != adSource));
                    }
                }

                // DB_CARALT_ADRES bazı kurulumlarda yok — önce varlığını kontrol et.
                var caralt = new List<(string Chno, string Num, string Adi)>();
                // ExecuteScalarAsync returns an object. The pattern yields true only for an int
                // count above zero, which is what SQL Server's COUNT(*) returns.
                bool ayarVar = await (new SqlCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'DB_CARALT_ADRES'", aConn))
                    .ExecuteScalarAsync(ct) is int n && n > 0;
                if (ayarVar)
                {
                    using (var saCmd = new SqlCommand(
                        "SELECT RTRIM(ISNULL(ALT_CHNO,'')) AS Chno, RTRIM(ISNULL(ALT_NUM,'')) AS Num, RTRIM(ISNULL(ALT_ADI,'')) AS Adi FROM DB_CARALT_ADRES WITH (NOLOCK)", aConn))
                    using (var saReader = await saCmd.ExecuteReaderAsync(ct))
                    {
                        while (await saReader.ReadAsync(ct))
                        {
                            var chno = saReader["Chno"]?.ToString()?.Trim() ?? "";
                            var num = saReader["Num"]?.ToString()?.Trim() ?? "";
                            var ad = saReader["Adi"]?.ToString()?.Trim() ?? "";
                            // Rows without a customer code or branch number are dropped here. They
                            // never reach the skipped count or TotalRecords.
                            if (!string.IsNullOrWhiteSpace(chno) && !string.IsNullOrWhiteSpace(num))
                                caralt.Add((chno, num, ad));
                        }
                    }
                }
                else
                    result.Warnings.Add("DB_CARALT_ADRES tablosu bulunamadı — şube kodu tohumu atlandı.");

                // The total counts every DB_ARTIKEL row read, including empty and malformed ones,
                // but only the DB_CARALT_ADRES rows that were kept.
                result.TotalRecords = artSatir + caralt.Count;

                // NormalizeKey upper-cases with this culture, so "i" becomes "İ". Stored codes and
                // incoming codes pass through the same function, which keeps the comparisons
                // consistent.
                var trCulture = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

                try
                {
                    // Anahtar: (cari, müşteri ürün kodu) → (stok kodu, nokta atıldı mı).
                    var productRequested = new Dictionary<(int PartnerId, string Artikel), (string StockCode, bool Normalized)>();
                    // Collects keys that were seen with two different stock codes. All of them are
                    // removed before anything is inserted.
                    var productConflictKeys = new HashSet<(int PartnerId, string Artikel)>();
                    var productRequestedConflicts = new List<string>();
                    // Unresolved partner codes and stock codes are gathered as sets, so each
                    // appears once in the warnings.
                    var productPartnerMissing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var productBridgeMissing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var (valretorCode, stokKodu, artikel, normalized) in artimel)
                    {
                        // ResolvePartnerId returns 0 when none of the three code forms is found.
                        var partnerId = ResolvePartnerId(valretorCode);
                        if (partnerId == 0)
                        {
                            productPartnerMissing.Add(valretorCode);
                            result.SkippedCount++;
                            continue;
                        }

                        var productKey = (partnerId, artikel);
                        if (productRequested.TryGetValue(productKey, out var existing))
                        {
                            // The key uses the dot-trimmed code, so "AB12." and "AB12" for the
                            // same partner meet here. The stock code from the row without dots is
                            // kept whichever row arrives first, and stock codes are not compared
                            // in this case.
                            if (existing.Normalized != normalized)
                            {
                                // Sonu noktasız gelen ham kod, noktası atılmış olana tercih edilir.
                                if (existing.Normalized && !normalized)
                                    productRequested[productKey] = (stokKodu, normalized);
                                // The second row counts as skipped whether or not it replaced the
                                // stored entry.
                                result.SkippedCount++;
                            }
                            else if (!string.Equals(existing.StockCode, stokKodu, StringComparison.OrdinalIgnoreCase))
                            {
                                // HashSet.Add returns false for a key that is already in conflict,
                                // so each key is reported once, showing the first stored stock
                                // code and the first different one.
                                if (productConflictKeys.Add(productKey))
                                    productRequestedConflicts.Add($"{valretorCode}/{artikel}: {existing.StockCode} ↔ {stokKodu}");
                                result.SkippedCount++;
                            }
                            else
                            {
                                // A row with the same flag and the same stock code, ignoring case,
                                // is an exact repeat.
                                result.SkippedCount++;
                            }
                        }
                        else
                        {
                            productRequested[productKey] = (stokKodu, normalized);
                        }
                    }
                    // Çakışan kodlar hiç eklenmez.
                    foreach (var conflictKey in productConflictKeys)
                        productRequested.Remove(conflictKey);

                    // Existing matches for all partners are loaded so that a rerun does not insert
                    // a code twice.
                    var productExistingRows = await context.EDocumentProductMatches
                        .Select(m => new { m.BusinessPartnerId, m.SupplierProductCode })
                        .AsNoTracking()
                        .ToListAsync(ct);
                    // Stored codes are normalized, so a stored "ab12 " and an incoming "AB12"
                    // count as the same code.
                    var productExisting = new HashSet<(int PartnerId, string Code)>(
                        productExistingRows.Select(m => (m.BusinessPartnerId, NormalizeKey(m.SupplierProductCode))));
                    int productAdded = 0;
                    foreach (var entry in productRequested)
                    {
                        // Cancellation throws into this section's catch and is recorded as a
                        // section failure.
                        ct.ThrowIfCancellationRequested();
                        var (partnerId, artikel) = entry.Key;
                        // A pair that is already stored is skipped before its stock code is looked
                        // up.
                        if (productExisting.Contains((partnerId, NormalizeKey(artikel))))
                        {
                            result.SkippedCount++;
                        }
                        else if (!productLookup.TryGetValue(entry.Value.StockCode, out var product))
                        {
                            productBridgeMissing.Add(entry.Value.StockCode);
                            result.SkippedCount++;
                        }
                        else
                        {
                            // The row stores the dot-trimmed customer code, and its name is the
                            // CYRIVIA product name rather than anything read from DB_ARTIKEL.
                            context.EDocumentProductMatches.Add(new EDocumentProductMatch
                            {
                                BusinessPartnerId = partnerId,
                                SupplierProductCode = artikel,
                                SupplierProductName = product.Name,
                                ProductId = product.Id,
                                IsActive = true,
                                CreatedDate = DateTime.UtcNow
                            });
                            // Dictionary keys are compared ordinally, so "ab12" and "AB12" are
                            // separate requests that share one normalized key. Adding the key here
                            // keeps the second request from being inserted as well.
                            productExisting.Add((partnerId, NormalizeKey(artikel)));
                            productAdded++;
                        }
                    }
                    // All product rows are written in one save. If the save throws, SuccessCount
                    // is never increased for them.
                    await context.SaveChangesAsync(ct);

                    result.SuccessCount += productAdded;
                    result.Warnings.Add($"Ürün eşlemesi: {productAdded} eklendi (DB_ARTIKEL {artSatir} satır; " +
                        $"boş AR_ARTIKEL: {artBosAd}, biçimsiz AR_CHNO_STNO: {artGecersizCikti}).");
                    if (artimelIlkKayit.Count > 0)
                        result.Warnings.Add("Biçimsiz AR_CHNO_STNO örnekleri: " + string.Join(" | ", artimelIlkKayit));
                    if (productRequestedConflicts.Count > 0)
                        result.Warnings.Add($"ÇAKIŞAN müşteri kodu ({productRequestedConflicts.Count} — elle çözün, eklenmedi): {string.Join(" | ", productRequestedConflicts.Take(10))}");
                    if (productPartnerMissing.Count > 0)
                        result.Warnings.Add($"CYRIVIA'de bulunamayan cari kodu ({productPartnerMissing.Count}): {string.Join(", ", productPartnerMissing.Take(10))}");
                    if (productBridgeMissing.Count > 0)
                        result.Warnings.Add($"CYRIVIA'de bulunamayan stok kodu ({productBridgeMissing.Count}): {string.Join(", ", productBridgeMissing.Take(10))}");
                }
                catch (Exception ex)
                {
                    // Detaches the unsaved product matches so that the branch section's save on
                    // the same context does not send them.
                    context.ChangeTracker.Clear();
                    result.FailedCount++;
                    result.Errors.Add($"Ürün eşlemesi bölümü: {ex.Message}");
                    // When SkipErrors is false, the rethrow goes straight to the outer catch, and
                    // the branch section does not run.
                    if (!options.SkipErrors) throw;
                }

                try
                {
                    // Şube carisi: kök cari + şube adı (ad boşsa "Şube {no}") ile bulunur.
                    var existingByCustbranch = await context.Set<BusinessPartner>()
                        .Where(p => p.ParentCustomerId != null)
                        .Select(p => new { p.Id, p.ParentCustomerId, p.CompanyName })
                        .AsNoTracking()
                        .ToListAsync(ct);
                    // Existing branch partners are keyed by parent id and normalized company name.
                    // If two branches share a name, the first one read wins.
                    var branchByKey = new Dictionary<(int ParentId, string NormalizedName), int>();
                    foreach (var a in existingByCustbranch)
                        branchByKey.TryAdd((a.ParentCustomerId!.Value, NormalizeKey(a.CompanyName.Trim())), a.Id);

                    var branchExistingByK = await context.CustomerBranchCodeMatches
                        .Select(m => new { m.CustomerId, m.ExternalBranchCode })
                        .AsNoTracking()
                        .ToListAsync(ct);
                    // Existing branch code matches are keyed by customer and normalized branch
                    // number, and new ones are checked against this set.
                    var branchExisting = new HashSet<(int CustomerId, string NormalizedCode)>(
                        branchExistingByK.Select(x => (x.CustomerId, NormalizeKey(x.ExternalBranchCode))));
                    var branchMissingLookup = new List<string>();
                    int branchNameMismatch = 0, branchAdded = 0;
                    var branchMissingCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    foreach (var caralt1 in caralt)
                    {
                        ct.ThrowIfCancellationRequested();
                        // The customer code is resolved through the same three-form lookup used
                        // for product rows.
                        var customerId = ResolvePartnerId(caralt1.Chno);
                        if (customerId == 0)
                        {
                            branchMissingCodes.Add(caralt1.Chno);
                            result.SkippedCount++;
                        }
                        else if (branchExisting.Contains((customerId, NormalizeKey(caralt1.Num))))
                        {
                            result.SkippedCount++;
                        }
                        else
                        {
                            // When the name is empty, the number stands in. For example, branch
                            // "7" is looked up as "Şube 7", normalized to "ŞUBE 7", under the
                            // resolved customer.
                            var branchName = string.IsNullOrWhiteSpace(caralt1.Adi) ? "Şube " + caralt1.Num : caralt1.Adi;
                            if (!branchByKey.TryGetValue((customerId, NormalizeKey(branchName)), out var branchPartnerId))
                            {
                                branchNameMismatch++;
                                // The count covers every name mismatch, but only ten samples are
                                // kept.
                                if (branchMissingLookup.Count < 10)
                                    branchMissingLookup.Add(caralt1.Num + " '" + caralt1.Adi + "'");
                                result.SkippedCount++;
                            }
                            else
                            {
                                // An empty branch name is stored as null rather than as an empty
                                // string.
                                context.CustomerBranchCodeMatches.Add(new CustomerBranchCodeMatch
                                {
                                    CustomerId = customerId,
                                    ExternalBranchCode = caralt1.Num,
                                    ExternalBranchName = string.IsNullOrWhiteSpace(caralt1.Adi) ? null : caralt1.Adi,
                                    BranchPartnerId = branchPartnerId,
                                    IsActive = true,
                                    CreatedDate = DateTime.UtcNow
                                });
                                // Recording the pair here stops a later row with the same customer
                                // and number from adding a second match.
                                branchExisting.Add((customerId, NormalizeKey(caralt1.Num)));
                                branchAdded++;
                            }
                        }
                    }
                    // All branch rows are written in one save, so a failure leaves none of them
                    // counted as added.
                    await context.SaveChangesAsync(ct);

                    result.SuccessCount += branchAdded;
                    result.Warnings.Add($"Şube kodu eşlemesi: {branchAdded} eklendi (DB_CARALT_ADRES {caralt.Count} satır; adı CYRIVIA şubesiyle eşleşmeyen: {branchNameMismatch}).");
                    if (branchMissingLookup.Count > 0)
                        result.Warnings.Add("Eşleşmeyen şube örnekleri: " + string.Join(" | ", branchMissingLookup));
                    if (branchMissingCodes.Count > 0)
                        result.Warnings.Add($"CYRIVIA'de bulunamayan şube cari kodu ({branchMissingCodes.Count}): {string.Join(", ", branchMissingCodes.Take(10))}");
                }
                catch (Exception ex)
                {
                    // The failure is counted. The rethrow, when SkipErrors is false, is handled by
                    // the outer catch.
                    result.FailedCount++;
                    result.Errors.Add($"Şube kodu bölümü: {ex.Message}");
                    if (!options.SkipErrors) throw;
                }

                // Null becomes an empty string before trimming and upper-casing, so every stored
                // or incoming value yields a usable key.
                string NormalizeKey(string? value) => (value ?? "").Trim().ToUpper(trCulture);
            }

            // With SkipErrors set, the run reports success even if a section failed, and that
            // failure remains visible in FailedCount and Errors.
            result.IsSuccess = result.FailedCount == 0 || options.SkipErrors;

            // A code is tried in three forms: as given, after NormalizeValretorCode, and with "-"
            // replaced by ".". This follows the order the lookup was filled. 0 means no form
            // matched.
            int ResolvePartnerId(string code)
            {
                var trimmed = code.Trim();
                if (partnerLookup.TryGetValue(trimmed, out var id)) return id;
                if (partnerLookup.TryGetValue(NormalizeValretorCode(trimmed), out id)) return id;
                return partnerLookup.TryGetValue(trimmed.Replace("-", "."), out id) ? id : 0;
            }
        }
        catch (Exception ex)
        {
            // Reached for failures outside the sections, such as loading the bridge or lookups,
            // and for section errors rethrown when SkipErrors is false.
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }
        // The end time is set on every return path, success or failure.
        result.EndTime = DateTime.Now;
        return result;
    }
}
