/*
 * Two operations of the migration service live here. The first finds current-account transactions
 * numbered "GD-CAT-" that carry a debit but no credit, moves each debit into credit, saves once
 * and reports the count in a MigrationResult. The second fills the shared _valretorCodeToPartnerId
 * cache, which maps Valretor account codes to BusinessPartner ids. It first tries the bridge JSON
 * file, and otherwise matches every DB_CARI_SICIL row against partner lookups by tax number, then
 * code variants, then normalized name. Unmatched 120-/320- sub-account codes are written to a text
 * file.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Extensions;

namespace CYRIVIA.Infrastructure.Services.Migration
{
    public partial class ValretorMigrationService : IValretorMigrationService
    {
        // ═══════════════════════════════════════════════════════════════════════════
        // YÖN DÜZELTME: Gider Fişi — Borç↔Alacak takas (ters kayıt düzeltme)
        // ═══════════════════════════════════════════════════════════════════════════
        /// <summary>
        /// CYRIVIA'de gider fişi olarak kaydedilmiş (GD-CAT-) kayıtlarının
        /// yönü ters kaydedilmişse (borç>0, alacak=0)
        /// Borç↔Alacak swap edilir.
        /// </summary>
        public async Task<MigrationResult> FixExpenseTransactionDirectionAsync(CancellationToken ct = default)
        {
            var result = new MigrationResult
            {
                Module = "Gider Fişi Yön Düzeltme",
                StartTime = DateTime.Now
            };

            try
            {
                // A new context is created for each call and disposed when the try block ends, so
                // change tracking is limited to this run.
                await using var db = await _contextFactory.CreateDbContextAsync(ct);

                // Gider fişi olan ve ters yazılmış kayıtları bul
                var wrongEntries = await db.CurrentAccountTransactions
                    .Where(t => t.TransactionNumber.StartsWith("GD-CAT-"))
                    .Where(t => t.DebitAmount > 0 && t.CreditAmount == 0)
                    .ToListAsync(ct);

                // The entities are tracked, so assigning the properties is enough for
                // SaveChangesAsync to update them. For example, Debit 150 / Credit 0 becomes
                // Credit 150 / Debit 0. Because the filter requires CreditAmount == 0, a second
                // run finds nothing to change.
                foreach (var tx in wrongEntries)
                {
                    // Swap: Borç'u Alacak'a taşı, Borç'u sıfırla
                    tx.CreditAmount = tx.DebitAmount;
                    tx.DebitAmount = 0;
                }

                // This skips the database round trip when nothing matched.
                if (wrongEntries.Count > 0)
                    await db.SaveChangesAsync(ct);

                // SuccessCount is the number of swapped rows. If loading or saving throws, this
                // line is not reached.
                result.SuccessCount = wrongEntries.Count;
                result.IsSuccess = true;
            }
            catch (Exception ex)
            {
                // The exception is recorded in Errors instead of being rethrown. EndTime is still
                // set below, so callers always get a completed result.
                result.IsSuccess = false;
                result.Errors.Add($"Gider fişi yön düzeltme hatası: {ex.Message}");
            }

            result.EndTime = DateTime.Now;
            return result;
        }

        private async Task YukleDoldurCariPartnerd(ValretorConnectionSettings settings, CancellationToken ct)
        {
            // A non-empty cache is treated as already loaded, so the method never refreshes or
            // merges new data once filled.
            if (_valretorCodeToPartnerId.Count > 0)
                return; // Zaten yuklendi

            // 1. Önce bridge dosyasından oku
            var bridgePath = BridgeFilePath;
            if (System.IO.File.Exists(bridgePath))
            {
                try
                {
                    // The bridge file is expected to hold a JSON object of code-to-id pairs.
                    // Unreadable or invalid content is caught by the empty catch, and control
                    // falls through to the database path.
                    var json = await System.IO.File.ReadAllTextAsync(bridgePath, ct);
                    var data = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, int>>(json);
                    // An empty or null dictionary also falls through, so an empty bridge file does
                    // not block the database match.
                    if (data?.Count > 0)
                    {
                        foreach (var kv in data)
                            _valretorCodeToPartnerId.TryAdd(kv.Key, kv.Value);
                        return;
                    }
                }
                catch { }
            }

            // 2. Bridge'den gelmediyse CYRIVIA veritabanından dene
            await using var db = await _contextFactory.CreateDbContextAsync(ct);

            // IgnoreQueryFilters includes partners that global query filters would otherwise hide,
            // so they can still be matched.
            var allPartners = await db.Set<BusinessPartner>()
                .IgnoreQueryFilters()
                .Select(p => new { p.Id, p.PartnerCode, p.TaxNumber, p.CompanyName })
                .ToListAsync(ct);

            // Tekrara düşmeyi önlemek için iki kez PartnerCode'u TryAdd et; önce önceliklendirilebilir partnerleri at (Normalized ile farklı kodlar eklenebilmesi için)
            var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // The tax-number and name lookups are filled only from partners whose code has no
            // colon. Tax numbers are trimmed and must be at least 9 characters long.
            var vkn = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var ad = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            // Önce ':' içermeyen PartnerCode'lar doldurulur ki çarpışmalarda kazansınlar
            foreach (var p in allPartners
                .Where(x => !x.PartnerCode.Contains(':')))
            {
                // TryAdd keeps the first id for a key. With case-insensitive keys, "c-10" and
                // "C-10" collide, and the earlier partner wins.
                d.TryAdd(p.PartnerCode, p.Id);
                if (!string.IsNullOrWhiteSpace(p.TaxNumber) && p.TaxNumber.Trim().Length >= 9)
                    vkn.TryAdd(p.TaxNumber.Trim(), p.Id);
                if (!string.IsNullOrWhiteSpace(p.CompanyName))
                    ad.TryAdd(NormalizeTurkishName(p.CompanyName), p.Id);
            }

            // "C-XXXX:Y" gibi ':' içeren kodlar sonra eklenir
            foreach (var p in allPartners
                .Where(x => x.PartnerCode.Contains(':')))
            {
                // Codes containing a colon go only into the code lookup and lose any collision to
                // colon-free codes added above.
                d.TryAdd(p.PartnerCode, p.Id);
            }

            System.Collections.Generic.List<string> unmatched = new();

            await using var conn = new Microsoft.Data.SqlClient.SqlConnection(settings.GetConnectionString());
            await conn.OpenAsync(ct);

            // ISNULL turns missing tax numbers and names into empty strings, so the checks below
            // skip them.
            const string sql = "SELECT RTRIM(CS_NUM) AS Code, RTRIM(ISNULL(CS_VN,'')) AS VKN, RTRIM(ISNULL(CS_ADI,'')) AS Adi FROM DB_CARI_SICIL";
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, conn);
            using var reader = await cmd.ExecuteReaderAsync(ct);

            while (await reader.ReadAsync(ct))
            {
                var valretorCode = reader.GetString(0).Trim();
                var valretorVkn  = reader.GetString(1).Trim();
                var valretorAd   = reader.GetString(2).Trim();

                if (string.IsNullOrWhiteSpace(valretorCode)) continue;

                // Three variants of the code are tried: the raw code, the NormalizeValretorCode
                // form, and a form with dashes replaced by dots, e.g. "120-01-005" becomes
                // "120.01.005".
                var normalized = NormalizeValretorCode(valretorCode);
                var noDash = valretorCode.Replace("-", ".");
                // Zero means "not found". TryGetValue writes 0 on a miss, so each later step still
                // runs until an id is found.
                var cyriviaId = 0;

                // 1. VKN eşleşmesi — Valretor'dan direkt VKN varsa (en güvenilir, Valretor'dan geldi)
                if (cyriviaId == 0 && !string.IsNullOrWhiteSpace(valretorVkn) && valretorVkn.Length >= 9)
                    vkn.TryGetValue(valretorVkn, out cyriviaId);

                // 2. PartnerCode eşleşmesi (orijinal + normalize)
                if (cyriviaId == 0) d.TryGetValue(valretorCode, out cyriviaId);
                if (cyriviaId == 0) d.TryGetValue(normalized, out cyriviaId);
                if (cyriviaId == 0) d.TryGetValue(noDash, out cyriviaId);

                // 3. Ad eşleşmesi — Valretor'dan direkt Ad varsa (VKN sonrası, dikkatli)
                if (cyriviaId == 0 && !string.IsNullOrWhiteSpace(valretorAd))
                    ad.TryGetValue(NormalizeTurkishName(valretorAd), out cyriviaId);

                // All three code variants are cached under the same id, so later lookups succeed
                // whichever form they use.
                if (cyriviaId > 0)
                {
                    _valretorCodeToPartnerId.TryAdd(valretorCode, cyriviaId);
                    _valretorCodeToPartnerId.TryAdd(normalized, cyriviaId);
                    _valretorCodeToPartnerId.TryAdd(noDash, cyriviaId);
                }
                else
                {
                    if (valretorCode.StartsWith("120-") || valretorCode.StartsWith("320-"))
                    {
                        // Only codes with at least two dashes are logged, e.g. "120-01-005" but
                        // not "120-01".
                        if (valretorCode.Count(c => c == '-') >= 2)
                            unmatched.Add($"{valretorCode} VKN={valretorVkn} Ad={valretorAd}");
                    }
                }
            }

            if (unmatched.Count > 0)
            {
                // The file lives under the application base directory and is overwritten on each
                // run. Directory and write failures are ignored, so logging never stops the load.
                var logPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VeriGocLog", "Bridge_Unmatch.txt");
                try { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(logPath)!); } catch { }
                try { System.IO.File.WriteAllLines(logPath, unmatched); } catch { }
            }
        }
    }
}
