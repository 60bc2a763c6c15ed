/*
 * Copies received and issued checks and promissory notes from the source tables DB_ACEKLER and
 * DB_BCEKLER into the Checks table, through one async method of the partial migration service. It
 * awaits the code bridge, deletes all CheckHistory rows and then all Check rows, and builds
 * in-memory lookups for partners, bank accounts and postable accounts. It reads both source tables
 * completely into DTO lists, then processes each list row by row in one DbContext, saving after
 * every insert or status change and retrying foreign-key failures with a reduced record. The
 * portfolio-to-Id map and the partner map then go to SyncCheckResultsAsync, and a validation count
 * is added to the warnings.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Extensions;

namespace CYRIVIA.Infrastructure.Services.Migration;

public partial class ValretorMigrationService
{
    /// <summary>
    /// VALRETOR DB_ACEKLER (Alınan Çekler) ve DB_BCEKLER (Verilen Çekler) tablolarından
    /// MSSQL Checks tablosuna migration yapar. Tüm VALRETOR çek/senet verisi bu fonksiyonla taşınır.
    /// </summary>
    public async Task<MigrationResult> MigrateChecksAsync(
        ValretorConnectionSettings settings,
        MigrationOptions options,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // StartTime and EndTime use local time, while each new Check gets CreatedDate in UTC.
        // Warnings, Errors and the three counters on this object are shared by both loops and by
        // SyncCheckResultsAsync.
        var result = new MigrationResult
        {
            Module = "Çekler ve Senetler",
            StartTime = DateTime.Now
        };

        // The outer catch takes every exception that escapes, including rethrows from the row
        // loops when SkipErrors is false and cancellation through ct. The method therefore reports
        // failure in the result instead of throwing, and it still sets EndTime.
        try
        {
            // VALRETOR cari köprüsü zorunlu — çek/senet FK'lerinin hepsi BusinessPartners'a bağlı
            await EnsureValretorCodeBridgeAsync(settings, ct);

            // Devir tamamlanmış veritabanı olduğu varsayılır — transfer tablolarını temizle
            await using (var clearContext = await _contextFactory.CreateDbContextAsync(ct))
            {
                // Detay tablosunu önce sil (FK: Checks.Id)
                var clearedHistory = await clearContext.Set<CheckHistory>().ExecuteDeleteAsync(ct);

                // ExecuteDeleteAsync sends a set-based DELETE straight to the database without
                // loading or tracking entities, so it runs here before any other context touches
                // these tables. The warning is written only when at least one check was deleted,
                // and the history count appears only inside that message.
                var clearedChecks = await clearContext.Set<Check>().ExecuteDeleteAsync(ct);
                if (clearedChecks > 0)
                    result.Warnings.Add($"Silinen mevcut: {clearedChecks} çek/senet + {clearedHistory} hareket");
            }

            // The same source connection string is used for both table reads and is passed to
            // SyncCheckResultsAsync.
            var connectionString = settings.GetConnectionString();

            // Lookup tabloları: VALRETOR kodu → DB Id
            await using var lookupContext = await _contextFactory.CreateDbContextAsync(ct);

            // 1. Müşteri ve tedarikçi haritası: PartnerCode → (Id, PartnerType)
            //    VALRETOR kod formatları birbirine karışabilir:
            //      320.xx.xxx (nokta) vs 320-xx-xxx (tire) — aynı partner iki formatta da bulunabilir
            //      Bu yüzden çift anahtar (hem original hem normalize) ile saklıyoruz.
            var allPartners = await lookupContext.Set<BusinessPartner>()
                .Where(p => !p.PartnerCode.Contains(":"))
                .Select(p => new { p.Id, p.PartnerCode, p.PartnerType })
                .AsNoTracking()
                .ToListAsync(ct);

            // Keys are compared case-insensitively. Because TryAdd keeps the first value, the
            // partner that claims a shared key first wins. The query has no ORDER BY, so that
            // depends on the order in which the database returns rows.
            var partnerCodeMap = new Dictionary<string, (int Id, BusinessPartnerType Type)>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in allPartners)
            {
                // Partner codes containing ':' were already excluded by the query, so only trimmed
                // codes without a colon become keys.
                var key = p.PartnerCode.Trim();
                var val = (p.Id, p.PartnerType);

                // Orijinal format (320-xx-xxx veya 320.xx.xxx)
                partnerCodeMap.TryAdd(key, val);

                // Normalize format (320-... → 320.xx.xxx)
                var normalized = NormalizeValretorCode(key);
                // The normalized spelling is stored as an alias only when it differs from the
                // trimmed code, which avoids a redundant TryAdd.
                if (normalized != key) partnerCodeMap.TryAdd(normalized, val);

                // Ters format (320.xx.xxx → 320-xx-xxx)
                var reverseCode = key.Replace("-", ".");
                // For example, key "320-01-005" gives reverseCode "320.01.005". It is added unless
                // it equals the key itself or the normalized form already stored.
                if (reverseCode != key && reverseCode != normalized)
                    partnerCodeMap.TryAdd(reverseCode, val);
            }

            // Köprüde NOKTA formatında tutulan müşteri kodlarını (320.xx.xxx) deterministik olarak OVERRIDE et.
            // (Aynı partner hem tire hem nokta içeriyorsa yukarıdaki TryAdd ilkine kilitleniyordu;
            // çek/senet müşteri bağını doğru partner'a bağlamak için nokta formatı kazanmalı.)
            var bridgedDotCodes = 0;
            // Bridge entries are written with the indexer, so they replace any TryAdd value for
            // the same key. Codes starting with "320" are typed Supplier and all others Customer.
            // That type later decides whether an endorsement fills EndorsedToSupplierId or
            // EndorsedToCustomerId.
            foreach (var (valretorCode, partnerId) in _valretorCodeToPartnerId)
            {
                var kt = valretorCode.StartsWith("320") ? BusinessPartnerType.Supplier : BusinessPartnerType.Customer;
                partnerCodeMap[valretorCode] = (partnerId, kt);
                bridgedDotCodes++;
            }

            // The key total is usually larger than the partner count, because one partner can own
            // up to three spellings plus bridge keys. bridgedDotCodes counts every bridge entry,
            // including entries that replaced nothing.
            result.Warnings.Add($"Partner lookup: {allPartners.Count} partner + {bridgedDotCodes} köprü override. Toplam: {partnerCodeMap.Count} key");

            // 2. Banka hesap haritası: AccountCode → Id
            var bankAccounts = await lookupContext.Set<BankAccount>()
                .Select(b => new { b.Id, b.Code })
                .AsNoTracking()
                .ToListAsync(ct);
            // Bank codes are trimmed and matched case-insensitively. When two accounts share a
            // code, the first one returned wins.
            var bankMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var b in bankAccounts)
                bankMap.TryAdd(b.Code.Trim(), b.Id);

            // 2b. Muhasebe hesap (Account) haritası: Code → Id
            var accounts = await lookupContext.Set<Account>()
                .Where(a => a.AllowPosting && a.IsActive)
                .Select(a => new { a.Id, a.Code })
                .AsNoTracking()
                .ToListAsync(ct);
            // Only active accounts that allow posting are loaded. This map is consulted only for
            // issued checks whose recipient code matches no partner.
            var accountMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in accounts)
                accountMap.TryAdd(a.Code.Trim(), a.Id);

            // 3. DB_ACEKLER oku (Alınan / Müşteri çekleri)
            var receivedChecks = new List<ValretorReceivedCheckDto>();
            // Each source table is read on its own connection, and the whole result set is held in
            // memory before any write begins. The ORDER BY therefore fixes the processing order,
            // which matters when portfolio numbers repeat.
            using (var srcConn2 = new SqlConnection(connectionString))
            {
                await srcConn2.OpenAsync(ct);

                // The column order here must match the ordinal indexes used below: ACK_TUTAR is 9,
                // ACK_KISMI_TAHSIL is 10 and ACK_VRK_TAR is 18. Inserting a column anywhere but
                // the end shifts every later index.
                var recSql = "SELECT ACK_PORTFOY_NO, ACK_CS, ACK_ALK_NUM, ACK_ALK_TAR, ACK_CEKNO, " +
                    "ACK_BANKA_NO, ACK_BANKA_ADI, ACK_BANKA_SUBE, ACK_VADE, ACK_TUTAR, " +
                    "ACK_KISMI_TAHSIL, ACK_SONUC, ACK_VRK_NUM, ACK_VRK_CHNO, ACK_VRK_CHADI, " +
                    "ACK_ALK_CHNO, ACK_ALK_CHADI, ACK_BORCLU, ACK_VRK_TAR " +
                    "FROM DB_ACEKLER ORDER BY ACK_PORTFOY_NO";

                using (var recCommand = new SqlCommand(recSql, srcConn2))
                using (var recReader = await recCommand.ExecuteReaderAsync(ct))
                {
                    while (await recReader.ReadAsync(ct))
                    {
                        // Every column is read as a string except the two amounts, which are read
                        // as decimals. Dates stay raw text until ParseValretorDate converts them
                        // per row.
                        receivedChecks.Add(new ValretorReceivedCheckDto
                        {
                            ACK_PORTFOY_NO = SafeGetString(recReader, 0),
                            ACK_CS = SafeGetString(recReader, 1),
                            ACK_ALK_NUM = SafeGetString(recReader, 2),
                            ACK_ALK_TAR = SafeGetString(recReader, 3),
                            ACK_CEKNO = SafeGetString(recReader, 4),
                            ACK_BANKA_NO = SafeGetString(recReader, 5),
                            ACK_BANKA_ADI = SafeGetString(recReader, 6),
                            ACK_BANKA_SUBE = SafeGetString(recReader, 7),
                            ACK_VADE = SafeGetString(recReader, 8),
                            ACK_TUTAR = SafeGetDecimal(recReader, 9),
                            ACK_KISMI_TAHSIL = SafeGetDecimal(recReader, 10),
                            ACK_SONUC = SafeGetString(recReader, 11),
                            ACK_VRK_NUM = SafeGetString(recReader, 12),
                            ACK_VRK_CHNO = SafeGetString(recReader, 13),
                            ACK_VRK_CHADI = SafeGetString(recReader, 14),
                            ACK_ALK_CHNO = SafeGetString(recReader, 15),
                            ACK_ALK_CHADI = SafeGetString(recReader, 16),
                            ACK_BORCLU = SafeGetString(recReader, 17),
                            ACK_VRK_TAR = SafeGetString(recReader, 18)
                        });
                    }
                }
            }

            // 4. DB_BCEKLER oku (Verilen / Firma çekleri)
            var issuedChecks = new List<ValretorIssuedCheckDto>();
            // This is a second, independent connection for the issued table, closed once
            // issuedChecks is filled.
            using (var srcConn3 = new SqlConnection(connectionString))
            {
                await srcConn3.OpenAsync(ct);

                // Twelve columns map to ordinals 0 through 11. BCK_TUTAR is ordinal 8 and
                // BCK_VRK_CHADI is ordinal 11.
                var issSql = "SELECT BCK_PORTFOY_NO, BCK_CS, BCK_VRK_NUM, BCK_VRK_TAR, BCK_CEKNO, " +
                    "BCK_BANKA_ADI, BCK_BANKA_SUBE, BCK_VADE, BCK_TUTAR, BCK_SONUC, " +
                    "BCK_VRK_CHNO, BCK_VRK_CHADI " +
                    "FROM DB_BCEKLER ORDER BY BCK_PORTFOY_NO";

                using (var issCommand = new SqlCommand(issSql, srcConn3))
                using (var issReader = await issCommand.ExecuteReaderAsync(ct))
                {
                    while (await issReader.ReadAsync(ct))
                    {
                        issuedChecks.Add(new ValretorIssuedCheckDto
                        {
                            BCK_PORTFOY_NO = SafeGetString(issReader, 0),
                            BCK_CS = SafeGetString(issReader, 1),
                            BCK_VRK_NUM = SafeGetString(issReader, 2),
                            BCK_VRK_TAR = SafeGetString(issReader, 3),
                            BCK_CEKNO = SafeGetString(issReader, 4),
                            BCK_BANKA_ADI = SafeGetString(issReader, 5),
                            BCK_BANKA_SUBE = SafeGetString(issReader, 6),
                            BCK_VADE = SafeGetString(issReader, 7),
                            BCK_TUTAR = SafeGetDecimal(issReader, 8),
                            BCK_SONUC = SafeGetString(issReader, 9),
                            BCK_VRK_CHNO = SafeGetString(issReader, 10),
                            BCK_VRK_CHADI = SafeGetString(issReader, 11)
                        });
                    }
                }
            }

            // The total includes rows that are skipped later, such as blank portfolio numbers and
            // counter rows. It is used as the progress denominator.
            result.TotalRecords = receivedChecks.Count + issuedChecks.Count;

            // DEBUG: SONUC dağılımı — VALRETOR kodlarını doğrulamak için (validate sırasında görülür)
            var recSonucDist = receivedChecks
                .GroupBy(r => r.TrimmedSonuc.ToUpperInvariant())
                .OrderByDescending(g => g.Count())
                .Select(g => $"{g.Key}={g.Count()}")
                .ToList();
            // The distribution groups on the trimmed, upper-cased SONUC value and is listed from
            // most to least frequent, in the form "KEY=count". These warnings are added before any
            // row runs, so they count toward the later 200 and 100 warning caps.
            result.Warnings.Add($"[Çekler] Alınan SONUC dağılımı: {string.Join(", ", recSonucDist)}");

            var issSonucDist = issuedChecks
                .GroupBy(r => r.TrimmedSonuc.ToUpperInvariant())
                .OrderByDescending(g => g.Count())
                .Select(g => $"{g.Key}={g.Count()}")
                .ToList();
            // This mirrors the received distribution for DB_BCEKLER, in the same "KEY=count" form.
            result.Warnings.Add($"[Çekler] Verilen SONUC dağılımı: {string.Join(", ", issSonucDist)}");

            // 5. Alınan çekleri migrate et
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // Portföy no → çek Id (hareket geçmişi bağlantısı için)
            var portfolioToCheckId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // This local counter tracks only the counter rows skipped in both loops and feeds the
            // final warning. result.SkippedCount also includes blank portfolio numbers and
            // unchanged existing rows.
            var skippedCount = 0; // COBOL "000000" portföy satırları — gerçek çek DEĞİL, sayaç kayıtları

            // İlk geçiş: Alınan çekleri migrate et
            foreach (var rec in receivedChecks)
            {
                // Each row has its own try block, so a failing row is counted and the loop
                // continues unless SkipErrors is false.
                try
                {
                    var portfolioNo = rec.TrimmedPortfoyNo;
                    if (string.IsNullOrWhiteSpace(portfolioNo))
                    {
                        // A blank portfolio number cannot key portfolioToCheckId or the existence
                        // lookup, so the row is dropped without a warning.
                        result.SkippedCount++;
                        continue;
                    }

                    // COBOL sayaç satırı: portföy "000000" ile biten satırlar gerçek çek DEĞİL (counter state'leri)
                    if (portfolioNo.EndsWith("000000"))
                    {
                        // Both counters are incremented here, so the final warning and the overall
                        // skip total agree on counter rows.
                        skippedCount++;
                        result.SkippedCount++;
                        continue;
                    }

                    // ProcessedRecords is computed before the current row is counted. For example,
                    // after 5 successes, 0 failures and 2 skips, the report for row 8 shows 7.
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = "Alınan çek işleniyor",
                        TotalRecords = result.TotalRecords,
                        ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                        CurrentItem = portfolioNo
                    });

                    // Idempotent: aynı portföy + aynı yön varsa güncelle
                    var existing = await context.Set<Check>()
                        .FirstOrDefaultAsync(c =>
                            c.PortfolioNumber == portfolioNo &&
                            c.Direction == CheckDirection.RECEIVED, ct);

                    // The table was emptied at the start and every insert is saved immediately. A
                    // match here is therefore an earlier row of this run with the same portfolio
                    // number and direction, and only its status is reconsidered.
                    if (existing != null)
                    {
                        // Status is re-derived with the same "101" and seven-day rules as a new
                        // insert, while every other field of the existing row is left as it is. A
                        // save happens only when the status actually changes.
                        var updatedStatus = MapCheckSonuc(rec.TrimmedSonuc);
                        // A Ciro result whose counterparty code starts with "101" is treated as
                        // still in the portfolio, matching the reclassification done for new rows
                        // below.
                        if (updatedStatus == CheckStatus.Ciro && rec.ACK_VRK_CHNO.Trim().StartsWith("101")) updatedStatus = CheckStatus.IN_PORTFOLIO;
                        // Vade +7 gün geçmişse Portföyde → Tahsil Edildi
                        if (updatedStatus == CheckStatus.IN_PORTFOLIO && existing.DueDate < DateTime.Today.AddDays(-7))
                        {
                            // For example, with a due date 10 days ago the threshold of today
                            // minus 7 is later, so the row becomes COLLECTED. The ??= assignments
                            // keep any dates that are already set.
                            updatedStatus = CheckStatus.COLLECTED;
                            existing.CollectionDate ??= existing.DueDate;
                            existing.ExitDate ??= existing.DueDate;
                        }
                        // Equal statuses are counted as skipped, not as successes.
                        if (existing.Status != updatedStatus)
                        {
                            existing.Status = updatedStatus;
                            await context.SaveChangesAsync(ct);
                            result.SuccessCount++;
                        }
                        else
                        {
                            result.SkippedCount++;
                        }
                        // The map points to the row saved first, so history for a repeated
                        // portfolio number links to that single check.
                        portfolioToCheckId[portfolioNo] = existing.Id;
                        continue;
                    }

                    // CS alanından 1. karakter = Ç veya S
                    var csChar = rec.ACK_CS.Trim().ToUpperInvariant();
                    // The CS value is upper-cased first, so a lowercase 'c' also counts as a
                    // check. An empty value or any other leading character makes the row a
                    // promissory note.
                    var checkType = (csChar.StartsWith("C") || csChar.StartsWith("Ç") || csChar.StartsWith("Ç"))
                        ? CheckType.CHECK
                        : CheckType.PROMISSORY_NOTE;

                    // SONUC durumu map
                    var status = MapCheckSonuc(rec.TrimmedSonuc);

                    // Müşteri: ACK_ALK_CHNO normalize, orijinal veya nokta formatıyla eşleşir
                    int? customerId = null;
                    // Three spellings are tried in order (normalized, trimmed and dash-to-dot),
                    // and the first hit wins. The lookup is attempted only when the normalized
                    // code is non-blank.
                    var alkNorm = NormalizeValretorCode(rec.ACK_ALK_CHNO);
                    var alkTrimmed = rec.ACK_ALK_CHNO.Trim();
                    var alkDotted = alkTrimmed.Replace("-", ".");
                    if (!string.IsNullOrWhiteSpace(alkNorm))
                    {
                        if (partnerCodeMap.TryGetValue(alkNorm, out var customerPartner)
                            || partnerCodeMap.TryGetValue(alkTrimmed, out customerPartner)
                            || partnerCodeMap.TryGetValue(alkDotted, out customerPartner))
                        {
                            customerId = customerPartner.Id;
                        }
                    }

                    // The warning is written only for a non-blank raw code. The cap of 200 applies
                    // to the total warning count, including the distribution and lookup warnings
                    // above.
                    if (customerId == null && !string.IsNullOrWhiteSpace(alkTrimmed) && result.Warnings.Count < 200)
                    {
                        result.Warnings.Add($"Çek müşteri eşleşmedi: {alkTrimmed} → {alkNorm} (Portföy: {portfolioNo})");
                    }

                    // ExtractDateFromPortfolioNumber may yield null. In that case the due date is
                    // computed from today plus one month, and the entry date from the due date
                    // minus one month. Example: with no portfolio date and unparsable text, today
                    // plus one month goes to ParseValretorDate for the due date, and that value
                    // minus one month for the entry date.
                    var portfolioDate = ExtractDateFromPortfolioNumber(portfolioNo);
                    var dueDate = ParseValretorDate(rec.ACK_VADE.Trim(), (portfolioDate ?? DateTime.Today).AddMonths(1));
                    // The entry date's second argument depends on dueDate, so the due date has to
                    // be parsed first.
                    var entryDate = ParseValretorDate(rec.ACK_ALK_TAR.Trim(), portfolioDate ?? dueDate.AddMonths(-1));

                    // Keşideci: BORCLU ile ALK_CHADI ilk 8 karakteri farklıysa ayrı keşideci var
                    var borclu = rec.ACK_BORCLU.Trim();
                    var alkName = rec.ACK_ALK_CHADI.Trim();
                    var borcluPrefix = borclu.Length >= 8 ? borclu.Substring(0, 8) : borclu;
                    var alkNamePrefix = alkName.Length >= 8 ? alkName.Substring(0, 8) : alkName;
                    // Only the first 8 characters are compared, ignoring case. For example,
                    // "ABCDEFGHIJ" and "abcdefghXY" count as the same drawer. A blank BORCLU also
                    // counts as the same drawer, and then the customer name becomes DrawerName.
                    var sameDrawer = string.IsNullOrWhiteSpace(borclu)
                        || string.Equals(borcluPrefix, alkNamePrefix, StringComparison.OrdinalIgnoreCase);

                    // CheckNumber falls back to the portfolio number when the check number is
                    // blank. IssueDate and EntryDate both take entryDate. Status may still be
                    // changed by the Ciro and seven-day rules before the save.
                    var check = new Check
                    {
                        CheckNumber = string.IsNullOrWhiteSpace(rec.ACK_CEKNO.Trim())
                            ? portfolioNo
                            : rec.ACK_CEKNO.Trim(),
                        PortfolioNumber = portfolioNo,
                        CheckType = checkType,
                        Direction = CheckDirection.RECEIVED,
                        Amount = rec.ACK_TUTAR,
                        CurrencyId = 1, // TL
                        IssueDate = entryDate,
                        DueDate = dueDate,
                        BankName = rec.ACK_BANKA_ADI.Trim(),
                        BranchName = rec.ACK_BANKA_SUBE.Trim(),
                        AccountNumber = rec.ACK_BANKA_NO.Trim(),
                        EntryReceiptNumber = string.IsNullOrWhiteSpace(rec.ACK_ALK_NUM.Trim())
                            ? null
                            : rec.ACK_ALK_NUM.Trim(),
                        EntryDate = entryDate,
                        ExitReceiptNumber = string.IsNullOrWhiteSpace(rec.ACK_VRK_NUM.Trim())
                            ? null
                            : rec.ACK_VRK_NUM.Trim(),
                        HasSeparateDrawer = !sameDrawer,
                        DrawerName = sameDrawer
                            ? (!string.IsNullOrWhiteSpace(alkName) ? alkName : string.Empty)
                            : (!string.IsNullOrWhiteSpace(borclu) ? borclu : string.Empty),
                        CustomerId = customerId,
                        Status = status,
                        Description = $"VALRETOR göç - Portföy: {portfolioNo}",
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    };

                    // ACK_VRK_CHNO (cirolayan/bankaya giren kişi) → ciro edildiyse EndorsedToSupplierId/CustomerId
                    if (status == CheckStatus.Ciro)
                    {
                        // Both spellings of the counterparty code are computed up front and are
                        // used only in the endorsement branch below.
                        var vrkCodeNorm = NormalizeValretorCode(rec.ACK_VRK_CHNO);
                        var vrkCodeTrimmed = rec.ACK_VRK_CHNO.Trim();

                        // Eğer VRK_CHNO "101" ile başlıyorsa bu kayıt ciro değil, tahsile yazılmış demektir.
                        if (vrkCodeTrimmed.StartsWith("101"))
                        {
                            // The local status is changed too, not only check.Status, so that the
                            // seven-day promotion and the bank-account lookup below also apply to
                            // this row.
                            status = CheckStatus.IN_PORTFOLIO;
                            check.Status = status;
                            check.IsEndorsed = false;

                            var endDate = rec.ACK_VRK_TAR.Trim();
                            if (!string.IsNullOrWhiteSpace(endDate))
                            {
                                // The exit date is set only when VRK_TAR holds text, and entryDate
                                // is the second argument to the parse.
                                var parsedExitDate = ParseValretorDate(endDate, entryDate);
                                check.ExitDate = parsedExitDate;
                            }
                            // The description records the counterparty name from ACK_VRK_CHADI,
                            // while the ExitReceiptNumber set earlier is kept.
                            check.Description = $"VALRETOR göç - Portföy: {portfolioNo} - Tahsilat: {rec.ACK_VRK_CHADI.Trim()}";
                        }
                        else
                        {
                            check.IsEndorsed = true;
                            // EndorserName is taken from the customer name in ACK_ALK_CHADI, not
                            // from the counterparty columns.
                            check.EndorserName = rec.ACK_ALK_CHADI.Trim();

                            var endDate = rec.ACK_VRK_TAR.Trim();
                            if (!string.IsNullOrWhiteSpace(endDate))
                            {
                                var parsedExitDate = ParseValretorDate(endDate, entryDate);
                                check.ExitDate = parsedExitDate;
                            }

                            // Only the normalized and trimmed spellings are tried here, without
                            // the dotted variant used for the customer. An unmatched code leaves
                            // both EndorsedTo ids null and writes no warning.
                            if (!string.IsNullOrWhiteSpace(vrkCodeNorm))
                            {
                                if (partnerCodeMap.TryGetValue(vrkCodeNorm, out var p)
                                    || partnerCodeMap.TryGetValue(vrkCodeTrimmed, out p))
                                {
                                    if (p.Type == BusinessPartnerType.Supplier)
                                        check.EndorsedToSupplierId = p.Id;
                                    else
                                        check.EndorsedToCustomerId = p.Id;
                                }
                            }
                        }
                    }

                    // Vade +7 gün geçmişse Portföyde → Tahsil Edildi
                    var nowToday = DateTime.Today;
                    // DateTime.Today is local time, so the seven-day cutoff moves with the
                    // server's local date.
                    var tahsilEdildiThreshold = nowToday.AddDays(-7);

                    // The promotion uses the local status variable, which is also Portfoyde for
                    // rows reclassified from Ciro.
                    if (status == CheckStatus.IN_PORTFOLIO && dueDate < tahsilEdildiThreshold)
                    {
                        // Both dates are overwritten with the due date, which replaces any exit
                        // date parsed from ACK_VRK_TAR in the "101" branch.
                        status = CheckStatus.COLLECTED;
                        check.Status = status;
                        check.CollectionDate = dueDate;
                        check.ExitDate = dueDate;
                    }

                    // This covers rows that map straight to COLLECTED. After the promotion above,
                    // both dates are already set and the ??= assignments change nothing.
                    if (status == CheckStatus.COLLECTED)
                    {
                        check.CollectionDate ??= dueDate;
                        check.ExitDate ??= dueDate;
                    }

                    // Banka hesabı: TahsilEdildi/Portföyde için ACK_VRK_CHNO → BankAccountId
                    if (status == CheckStatus.COLLECTED || status == CheckStatus.IN_PORTFOLIO)
                    {
                        // The counterparty code doubles as a bank account code. The dash-to-dot
                        // form is tried first, then the normalized form, and a miss leaves
                        // BankAccountId null.
                        var vrkChNoNorm = NormalizeValretorCode(rec.ACK_VRK_CHNO);
                        if (!string.IsNullOrWhiteSpace(vrkChNoNorm))
                        {
                            var valretorCode = vrkChNoNorm.Replace("-", ".");
                            if (bankMap.TryGetValue(valretorCode, out var bid) || bankMap.TryGetValue(vrkChNoNorm, out bid))
                            {
                                check.BankAccountId = bid;
                            }
                        }
                    }

                    // Saving per row gives the database-generated Id that is needed for
                    // portfolioToCheckId. It also confines a failure to this row, so that the
                    // catch can clear and retry it.
                    context.Set<Check>().Add(check);
                    await context.SaveChangesAsync(ct);
                    portfolioToCheckId[portfolioNo] = check.Id; // Linkler için cache
                    result.SuccessCount++;
                }
                catch (Exception ex)
                {
                    // EF Core wraps SQL Server errors in DbUpdateException, so the inner message
                    // is preferred. That message is what the "FOREIGN KEY" text check below
                    // inspects.
                    var realError = ex.InnerException?.Message ?? ex.Message;
                    // Clearing detaches the failed entity and everything else tracked, so the next
                    // SaveChangesAsync does not resend the rejected insert. This includes existing
                    // rows that were updated earlier.
                    context.ChangeTracker.Clear();

                    // FK hatası → EndorsedTo'yu null yaparak retry et
                    if (realError.Contains("FOREIGN KEY"))
                    {
                        // The retry rebuilds the check with its basic fields, customer, entry
                        // receipt and the status from MapCheckSonuc. It sets no endorsement, bank
                        // account, exit or separate-drawer fields, and DrawerName is always the
                        // customer name.
                        try
                        {
                            var pNo = rec.TrimmedPortfoyNo;
                            // EndorsedTo FK düşürerek tam check'i rebuild
                            var cs = rec.ACK_CS.Trim().ToUpperInvariant();
                            var checkType = (cs.StartsWith("C") || cs.StartsWith("Ç") || cs.StartsWith("Ç"))
                                ? CheckType.CHECK : CheckType.PROMISSORY_NOTE;
                            var portfolioDate = ExtractDateFromPortfolioNumber(pNo);
                            var dueDate = ParseValretorDate(rec.ACK_VADE.Trim(), (portfolioDate ?? DateTime.Today).AddMonths(1));
                            var entryDate = ParseValretorDate(rec.ACK_ALK_TAR.Trim(), portfolioDate ?? dueDate.AddMonths(-1));

                            int? custIdRetry = null;
                            var alkNorm = NormalizeValretorCode(rec.ACK_ALK_CHNO);
                            var alkTrimmedRetry = rec.ACK_ALK_CHNO.Trim();
                            // The retry customer lookup tries the normalized and trimmed spellings
                            // only.
                            if (!string.IsNullOrWhiteSpace(alkNorm) &&
                                (partnerCodeMap.TryGetValue(alkNorm, out var retryPid) ||
                                 partnerCodeMap.TryGetValue(alkTrimmedRetry, out retryPid)))
                            {
                                custIdRetry = retryPid.Id;
                            }

                            var retry = new Check
                            {
                                CheckNumber = string.IsNullOrWhiteSpace(rec.ACK_CEKNO.Trim()) ? pNo : rec.ACK_CEKNO.Trim(),
                                PortfolioNumber = pNo,
                                CheckType = checkType,
                                Direction = CheckDirection.RECEIVED,
                                Amount = rec.ACK_TUTAR,
                                CurrencyId = 1,
                                IssueDate = entryDate,
                                DueDate = dueDate,
                                BankName = rec.ACK_BANKA_ADI.Trim(),
                                BranchName = rec.ACK_BANKA_SUBE.Trim(),
                                AccountNumber = rec.ACK_BANKA_NO.Trim(),
                                DrawerName = rec.ACK_ALK_CHADI.Trim(),
                                EntryReceiptNumber = string.IsNullOrWhiteSpace(rec.ACK_ALK_NUM.Trim()) ? null : rec.ACK_ALK_NUM.Trim(),
                                EntryDate = entryDate,
                                CustomerId = custIdRetry,
                                Status = MapCheckSonuc(rec.TrimmedSonuc),
                                Description = $"VALRETOR göç - Portföy: {pNo} (FK düzeltildi)",
                                IsActive = true,
                                CreatedDate = DateTime.UtcNow
                            };

                            // After a successful retry the row counts as a success, its Id enters
                            // the map, and continue skips the failure accounting below. The retry
                            // warning is capped at a total warning count of 100.
                            context.Set<Check>().Add(retry);
                            await context.SaveChangesAsync(ct);
                            portfolioToCheckId[pNo] = retry.Id;
                            result.SuccessCount++;
                            if (result.Warnings.Count < 100)
                                result.Warnings.Add($"Alınan çek {pNo}: FK hatası, EndorsedTo null ile kaydedildi");
                            continue;
                        }
                        catch
                        {
                            // If the retry also fails, the context is cleared again and control
                            // falls through to record the original error, not the retry's error.
                            context.ChangeTracker.Clear();
                        }
                    }

                    // FailedCount always increments, while the message list stops at 50 entries.
                    result.FailedCount++;
                    if (result.Errors.Count < 50)
                        result.Errors.Add($"Alınan çek {rec.TrimmedPortfoyNo}: {realError}");

                    // throw rethrows the original exception to the outer catch, which ends the
                    // whole migration. Rows saved earlier stay in the database because each one
                    // was committed separately.
                    if (!options.SkipErrors)
                        throw;
                }
            }

            // İkinci geçiş: Verilen çekleri migrate et
            foreach (var iss in issuedChecks)
            {
                // The issued loop follows the same per-row rules as the received loop, except for
                // the differences noted below.
                try
                {
                    var portfolioNo = iss.TrimmedPortfoyNo;
                    if (string.IsNullOrWhiteSpace(portfolioNo))
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    // COBOL sayaç satırı atla (alınan çeklerde yaptığımız ile aynı kural)
                    if (portfolioNo.EndsWith("000000"))
                    {
                        // Counter rows here add to the same local total as in the received loop.
                        skippedCount++;
                        result.SkippedCount++;
                        continue;
                    }

                    // The denominator still includes the received rows, so progress keeps rising
                    // across both loops.
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = "Verilen çek işleniyor",
                        TotalRecords = result.TotalRecords,
                        ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                        CurrentItem = portfolioNo
                    });

                    // Matching on Direction lets the same portfolio number exist once as RECEIVED
                    // and once as ISSUED without being treated as a duplicate.
                    var existing = await context.Set<Check>()
                        .FirstOrDefaultAsync(c =>
                            c.PortfolioNumber == portfolioNo &&
                            c.Direction == CheckDirection.ISSUED, ct);

                    if (existing != null)
                    {
                        // Issued rows get only the seven-day promotion and have no "101"
                        // reclassification.
                        var updatedStatus = MapCheckSonuc(iss.TrimmedSonuc);
                        // Vade +7 gün geçmişse Portföyde → Tahsil Edildi
                        if (updatedStatus == CheckStatus.IN_PORTFOLIO && existing.DueDate < DateTime.Today.AddDays(-7))
                        {
                            updatedStatus = CheckStatus.COLLECTED;
                            existing.CollectionDate ??= existing.DueDate;
                            existing.ExitDate ??= existing.DueDate;
                        }
                        if (existing.Status != updatedStatus)
                        {
                            existing.Status = updatedStatus;
                            await context.SaveChangesAsync(ct);
                            result.SuccessCount++;
                        }
                        else
                        {
                            result.SkippedCount++;
                        }
                        portfolioToCheckId[portfolioNo] = existing.Id;
                        continue;
                    }

                    var csChar = iss.BCK_CS.Trim().ToUpperInvariant();
                    // The check or note choice uses the same first-character rule as the received
                    // loop.
                    var checkType = (csChar.StartsWith("C") || csChar.StartsWith("Ç") || csChar.StartsWith("Ç"))
                        ? CheckType.CHECK
                        : CheckType.PROMISSORY_NOTE;

                    var status = MapCheckSonuc(iss.TrimmedSonuc);

                    // BCK_VRK_CHNO → müşteri veya tedarikçi (verilen çekin hangi firmaya verildiği)
                    int? endorsedToCustomerId = null;
                    int? endorsedToSupplierId = null;
                    // At most one of the three recipient ids ends up set: the supplier or customer
                    // from the partner map, otherwise the account fallback.
                    int? endorsedToAccountId = null; // Cari bulunamazsa muhasebe hesabı
                    var vrkCodeNorm = NormalizeValretorCode(iss.BCK_VRK_CHNO);
                    var vrkCodeTrimmed = iss.BCK_VRK_CHNO.Trim();

                    if (!string.IsNullOrWhiteSpace(vrkCodeNorm))
                    {
                        // The partner type decides the column. Bridge keys are typed by their
                        // "320" prefix and other keys by the stored PartnerType.
                        if (partnerCodeMap.TryGetValue(vrkCodeNorm, out var p) ||
                            partnerCodeMap.TryGetValue(vrkCodeTrimmed, out p))
                        {
                            if (p.Type == BusinessPartnerType.Supplier)
                                endorsedToSupplierId = p.Id;
                            else
                                endorsedToCustomerId = p.Id;
                        }
                    }

                    // Cari bulunamadıysa MuhasebeHesabi olarak dene (ör: BCK_VRK_CHNO="190.01.004" = Personel Avansı)
                    if (endorsedToCustomerId == null && endorsedToSupplierId == null && !string.IsNullOrWhiteSpace(vrkCodeNorm))
                    {
                        // Accounts are tried only after both partner lookups miss, using the
                        // dash-to-dot forms of the normalized and trimmed codes.
                        var normalized = vrkCodeNorm.Replace("-", ".");
                        var trimmedDotted = vrkCodeTrimmed.Replace("-", ".");
                        if (accountMap.TryGetValue(normalized, out var aid) || accountMap.TryGetValue(trimmedDotted, out aid))
                        {
                            endorsedToAccountId = aid;
                        }
                    }

                    var portfolioDate = ExtractDateFromPortfolioNumber(portfolioNo);
                    var vadeDate = ParseValretorDate(iss.BCK_VADE.Trim(), (portfolioDate ?? DateTime.Today).AddMonths(1));
                    // One parsed date fills IssueDate, EntryDate and ExitDate. Its default comes
                    // from the portfolio date or from the due date minus one month.
                    var verDate = ParseValretorDate(iss.BCK_VRK_TAR.Trim(), portfolioDate ?? vadeDate.AddMonths(-1));
                    // Issued rows have no drawer or bank account number in the source, so both are
                    // set to empty strings.
                    var check = new Check
                    {
                        CheckNumber = string.IsNullOrWhiteSpace(iss.BCK_CEKNO.Trim())
                            ? portfolioNo
                            : iss.BCK_CEKNO.Trim(),
                        PortfolioNumber = portfolioNo,
                        CheckType = checkType,
                        Direction = CheckDirection.ISSUED,
                        Amount = iss.BCK_TUTAR,
                        CurrencyId = 1,
                        IssueDate = verDate,
                        DueDate = vadeDate,
                        BankName = iss.BCK_BANKA_ADI.Trim(),
                        BranchName = iss.BCK_BANKA_SUBE.Trim(),
                        AccountNumber = string.Empty,
                        DrawerName = string.Empty,
                        EntryDate = verDate, // Verme tarihi (audit)
                        EndorsedToCustomerId = endorsedToCustomerId,
                        EndorsedToSupplierId = endorsedToSupplierId,
                        EndorsedToAccountId = endorsedToAccountId,
                        ExitDate = verDate,
                        ExitReceiptNumber = string.IsNullOrWhiteSpace(iss.BCK_VRK_NUM.Trim())
                            ? null
                            : iss.BCK_VRK_NUM.Trim(),
                        Status = status,
                        Description = $"VALRETOR göç - Portföy: {portfolioNo}",
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    };

                    // Vade +7 gün geçmişse Portföyde → Tahsil Edildi
                    var nowToday = DateTime.Today;
                    // The threshold is again local today minus 7 days, matching the received loop.
                    var tahsilEdildiThreshold = nowToday.AddDays(-7);
                    if (status == CheckStatus.IN_PORTFOLIO && vadeDate < tahsilEdildiThreshold)
                    {
                        status = CheckStatus.COLLECTED;
                        check.Status = status;
                        // The promotion replaces the ExitDate that was set to verDate with the due
                        // date.
                        check.CollectionDate = vadeDate;
                        check.ExitDate = vadeDate;
                    }

                    // Tahsil: tahsil tarihi = vade tarihi
                    if (status == CheckStatus.Tahsil)
                    {
                        // Only the Tahsil status sets CollectionDate here, to the due date,
                        // without changing ExitDate.
                        check.CollectionDate = vadeDate;
                    }

                    // The insert is saved immediately so that check.Id is known for the map.
                    context.Set<Check>().Add(check);
                    await context.SaveChangesAsync(ct);
                    portfolioToCheckId[portfolioNo] = check.Id;
                    result.SuccessCount++;
                }
                catch (Exception ex)
                {
                    // Error handling matches the received loop: the inner message is preferred and
                    // the tracker is cleared.
                    var realError = ex.InnerException?.Message ?? ex.Message;
                    context.ChangeTracker.Clear();

                    if (realError.Contains("FOREIGN KEY"))
                    {
                        try
                        {
                            var pNo = iss.TrimmedPortfoyNo;
                            var cs = iss.BCK_CS.Trim().ToUpperInvariant();
                            var checkType = (cs.StartsWith("C") || cs.StartsWith("Ç") || cs.StartsWith("Ç"))
                                ? CheckType.CHECK : CheckType.PROMISSORY_NOTE;
                            var portfolioDate = ExtractDateFromPortfolioNumber(pNo);
                            var dueDate = ParseValretorDate(iss.BCK_VADE.Trim(), (portfolioDate ?? DateTime.Today).AddMonths(1));
                            var entryDate = ParseValretorDate(iss.BCK_VRK_TAR.Trim(), portfolioDate ?? dueDate.AddMonths(-1));

                            // The retry record keeps the dates, receipt number and mapped status.
                            // It leaves all three EndorsedTo ids unset, so a bad recipient
                            // reference cannot fail the insert again.
                            var retry = new Check
                            {
                                CheckNumber = string.IsNullOrWhiteSpace(iss.BCK_CEKNO.Trim())
                                    ? pNo : iss.BCK_CEKNO.Trim(),
                                PortfolioNumber = pNo,
                                CheckType = checkType,
                                Direction = CheckDirection.ISSUED,
                                Amount = iss.BCK_TUTAR,
                                CurrencyId = 1,
                                IssueDate = entryDate,
                                DueDate = dueDate,
                                BankName = iss.BCK_BANKA_ADI.Trim(),
                                BranchName = iss.BCK_BANKA_SUBE.Trim(),
                                AccountNumber = string.Empty,
                                DrawerName = string.Empty,
                                EntryDate = entryDate,
                                ExitDate = entryDate,
                                ExitReceiptNumber = string.IsNullOrWhiteSpace(iss.BCK_VRK_NUM.Trim())
                                    ? null : iss.BCK_VRK_NUM.Trim(),
                                Status = MapCheckSonuc(iss.TrimmedSonuc),
                                Description = $"VALRETOR göç - Portföy: {pNo} (EndorsedTo FK düzeltildi)",
                                IsActive = true,
                                CreatedDate = DateTime.UtcNow
                            };

                            // A successful retry counts as a success and continues, and its
                            // warning is capped at a total of 100 warnings.
                            context.Set<Check>().Add(retry);
                            await context.SaveChangesAsync(ct);
                            portfolioToCheckId[pNo] = retry.Id;
                            result.SuccessCount++;
                            if (result.Warnings.Count < 100)
                                result.Warnings.Add($"Verilen çek {pNo}: FK hatası, EndorsedTo null ile kaydedildi");
                            continue;
                        }
                        catch
                        {
                            // A failed retry is cleared and falls through to record the first
                            // error.
                            context.ChangeTracker.Clear();
                        }
                    }

                    // The failure accounting and rethrow behave exactly as in the received loop.
                    result.FailedCount++;
                    if (result.Errors.Count < 50)
                        result.Errors.Add($"Verilen çek {iss.TrimmedPortfoyNo}: {realError}");

                    if (!options.SkipErrors)
                        throw;
                }
            }

            // 6. CheckHistory (hareket detay) migration
            await SyncCheckResultsAsync(context, connectionString, result, portfolioToCheckId, partnerCodeMap, options, ct);

            // FK doğrulama: ilgili cari için çeklere/senetlere CustomerId atanmış mı?
            try
            {
                // İlgili cari kodlarını çek (LINQ translation hatası yerine in-memory)
                var akyurtPartners = await context.Set<BusinessPartner>()
                    .Where(bp => bp.IsActive && bp.CompanyName.Contains("Akyurt"))
                    .Select(bp => new { bp.PartnerCode, bp.CompanyName })
                    .ToListAsync(ct);

                // The validation runs only if some active partner's company name contains the
                // fixed text, and it loads their codes into memory. The codes then become a plain
                // list for the Contains filter in the queries below.
                if (akyurtPartners.Count > 0)
                {
                    var akyurtCodes = akyurtPartners.Select(p => p.PartnerCode).ToList();
                    // The label joins every matching partner as "code (name)", separated by
                    // commas.
                    var akyurtNamesJoined = string.Join(", ", akyurtPartners.Select(p => $"{p.PartnerCode} ({p.CompanyName})"));

                    // The join uses CustomerId only, so checks that reach these partners only
                    // through an EndorsedTo column are not counted.
                    var akyurtCheckCount = await context.Set<Check>()
                        .Join(context.Set<BusinessPartner>(),
                              c => c.CustomerId,
                              bp => (int?)bp.Id,
                              (c, bp) => new { c, bp })
                        .Where(x => akyurtCodes.Contains(x.bp.PartnerCode))
                        .CountAsync(ct);

                    // Casting Amount to decimal? makes an empty match return null instead of
                    // throwing, and ?? turns that null into 0.
                    var totalAkyurtAmount = await context.Set<Check>()
                        .Join(context.Set<BusinessPartner>(),
                              c => c.CustomerId,
                              bp => (int?)bp.Id,
                              (c, bp) => new { c, bp })
                        .Where(x => akyurtCodes.Contains(x.bp.PartnerCode))
                        .SumAsync(x => (decimal?)x.c.Amount, ct) ?? 0m;

                    // N2 formats the total with two decimals in the current culture's number
                    // format.
                    result.Warnings.Add(
                        $"[Doğrulama-Çek] {akyurtNamesJoined}: {akyurtCheckCount} çek/senet, toplam {totalAkyurtAmount:N2} TL");
                }
            }
            catch
            {
                // Doğrulama başarısız olursa migration'ı durdurma
            }

            if (skippedCount > 0)
            {
                // Insert at index 0 puts the counter-row summary before every other warning.
                result.Warnings.Insert(0, $"Atlanan {skippedCount} COBOL sayaç satırı (portföy 000000 suffix — gerçek çek değil)");
            }

            // With SkipErrors set, the run reports success even when FailedCount is above zero.
            result.IsSuccess = result.FailedCount == 0 || options.SkipErrors;
        }
        catch (Exception ex)
        {
            // Only the top-level message is recorded here, not the inner exception that the row
            // handlers used.
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }

        // EndTime is set on both the success and the failure path before the result is returned.
        result.EndTime = DateTime.Now;
        return result;
    }
}
