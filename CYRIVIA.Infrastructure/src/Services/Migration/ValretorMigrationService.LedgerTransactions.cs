/*
 * Copies journal vouchers from a VALRETOR SQL Server database into the ledger as LedgerTransaction
 * entries with their lines. It first prepares ledger accounts and accounting periods. It then
 * builds in-memory lookups for account codes, periods, cost centers and voucher numbers already
 * stored. All detail lines and object rows are read up front and grouped under a voucher key cut
 * from each row's sequence key. Headers are then paged in batches, each is matched to its grouped
 * lines, and the entries are saved through a fresh DbContext per page in chunks of 50, with
 * counts, warnings and errors gathered in one MigrationResult.
 */
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace CYRIVIA.Infrastructure.Services.Migration
{
    public partial class ValretorMigrationService : IValretorMigrationService
    {
        /// <summary>
        /// Returns a MigrationResult on every path: any exception that escapes the inner steps,
        /// including those rethrown when SkipErrors is false, is caught at the end and recorded as
        /// a general error with IsSuccess set to false.
        /// </summary>
        public async Task<MigrationResult> MigrateLedgerTransactionsAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
        {
            // StartTime and EndTime use local time, while the CreatedDate of each entry and line
            // uses UTC.
            var result = new MigrationResult { Module = "Defteri Kebir Fişleri", StartTime = DateTime.Now };
            try
            {
                await EnsureValretorCodeBridgeAsync(settings, ct);

                // ─── 1. ÖN HAZIRLIK ───
                progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = "LedgerAccount senkronize ediliyor..." });
                // Both preparation steps run before the lookups below are loaded, so any ledger
                // accounts or periods they write are included in those lookups.
                await SyncLedgerAccountsFromAccountsAsync(ct);

                // Without a DateRangeStart the year defaults to 2025; this one year drives period
                // creation and the year filter of the header, count and detail queries.
                int startYear = options.DateRangeStart?.Year ?? 2025;
                progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = $"Muhasebe dönemleri oluşturuluyor ({startYear}+)..." });
                await EnsureAccountingPeriodsExistAsync(startYear, 1, ct);

                // DbContext for main inserts
                await using var context = await this._contextFactory.CreateDbContextAsync(ct);

                // ─── 3. CACHE'LER ───
                // LedgerAccount: Id ↔ AccountCode
                var allLedgerAccounts = await context.LedgerAccounts.AsNoTracking().Select(la => new { la.Id, la.AccountCode }).ToListAsync(ct);
                // Keyed by trimmed code and compared case-insensitively; TryAdd keeps the first Id
                // when two accounts share a code after trimming.
                var ledgerAcctCodeToId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var la in allLedgerAccounts)
                    ledgerAcctCodeToId.TryAdd(la.AccountCode.Trim(), la.Id);

                // BusinessPartner AccountId ↔ VALRETOR kodu köprü key'leri ekle
                var valretorPartnerAccts = await context.Set<BusinessPartner>()
                    .Where(p => p.AccountId != null)
                    .Select(p => new { p.Id, p.AccountId })
                    .AsNoTracking()
                    .ToListAsync(ct);
                // Maps each partner's Id to that partner's AccountId, and only partners with an
                // AccountId are included.
                var accountIdToPartnerId = valretorPartnerAccts.ToDictionary(p => p.Id, p => p.AccountId!.Value);
                // Adds extra keys so a VALRETOR partner code resolves to the ledger account of that
                // partner's AccountId. Both the dotted and the original spelling are keys, because
                // detail codes are normalized to dots before lookup.
                foreach (var kv in this._valretorCodeToPartnerId)          // ej. "320.001.2749"
                {
                    // A bridge entry must pass four checks in turn: a positive partner Id, a
                    // partner with an AccountId, a ledger account with that Id, and that account's
                    // trimmed code already in the lookup; failing any one leaves the entry out.
                    if (kv.Value <= 0) continue;
                    if (!accountIdToPartnerId.TryGetValue(kv.Value, out var acctId)) continue;
                    // Linear search over the loaded accounts, repeated for every bridge entry.
                    var acctCode = allLedgerAccounts.FirstOrDefault(la => la.Id == acctId)?.AccountCode?.Trim();
                    if (acctCode == null) continue;
                    if (!ledgerAcctCodeToId.TryGetValue(acctCode, out var laId)) continue;
                    
                    // For example a key "320-001-2749" adds both "320.001.2749" and the original
                    // spelling, each pointing to the partner's ledger account; TryAdd never
                    // overrides a code that is already present, such as a real ledger account
                    // code.
                    var underscoreKey = kv.Key.Replace("-", ".");
                    ledgerAcctCodeToId.TryAdd(underscoreKey, laId);
                    ledgerAcctCodeToId.TryAdd(kv.Key, laId); // Orijinal format de duralım
                }

                // AccountingPeriod: (year,month) → Id
                var periods = await context.AccountingPeriods.AsNoTracking().Select(p => new { p.Id, p.Year, p.Month }).ToListAsync(ct);
                // Duplicate year-month pairs keep the first period row returned.
                var periodMap = new Dictionary<(int Year, int Month), int>();
                foreach (var p in periods)
                    periodMap.TryAdd((p.Year, p.Month), p.Id);
                // Fallback for dates with no matching period: the first period row returned by the
                // query above, which has no ORDER BY, or 0 when there are no periods at all, and 0
                // later makes the voucher be skipped.
                int defaultPeriodId = periods.Count > 0 ? periods[0].Id : 0;

                // CostCenter Code ↔ Id
                var allCostCenters = await context.Set<CYRIVIA.Domain.Entities.Finance.CostCenter>().AsNoTracking().Select(c => new { c.Id, c.Code }).ToListAsync(ct);
                var ccCodeToId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var cc in allCostCenters)
                    ccCodeToId.TryAdd(cc.Code.Trim(), cc.Id);

                // Mevcut yevmiye numaraları (dedupe)
                var existingMnums = await context.LedgerTransactions.AsNoTracking().Select(t => t.VoucherNumber).ToListAsync(ct);
                // Compared case-insensitively; vouchers added in this run join the set too, so a
                // voucher number repeated in the source is imported once and later copies are
                // skipped.
                var existingMnumSet = new HashSet<string>(existingMnums, StringComparer.OrdinalIgnoreCase);

                // ─── 4. TOPLU DATA ÇEK ───
                string filterYear = startYear.ToString();
                string connString = settings.GetConnectionString();
                int totalCount = 0;
                // The count becomes TotalRecords, which sets the progress total and bounds the
                // paging loop below.
                await using (var countConn = new Microsoft.Data.SqlClient.SqlConnection(connString))
                {
                    await countConn.OpenAsync(ct);
                    // FSS_YILI is compared as trimmed text against the year string, e.g. '2026' >=
                    // '2025'; for four-digit years this text order matches numeric order.
                    string countSql = "SELECT COUNT(*) FROM DB_ERP_FISSICIL WHERE RTRIM(FSS_YILI) >= @Year";
                    await using var cmd = new Microsoft.Data.SqlClient.SqlCommand(countSql, countConn);
                    cmd.Parameters.AddWithValue("@Year", filterYear);
                    // A null scalar becomes 0, and the paging loop still runs once because it also
                    // runs while offset is 0.
                    totalCount = (int?)(await cmd.ExecuteScalarAsync(ct))  ?? 0;
                }
                result.TotalRecords = totalCount;

                progress?.Report(new MigrationProgress
                {
                    Module = result.Module,
                    CurrentOperation = $"Fiş detayları yükleniyor ({filterYear}+)...",
                    TotalRecords = result.TotalRecords,
                    ProcessedRecords = 0
                });

                // Pre-load ALL detail lines grouped by MNUM_SIRA
                var headerToLines = new Dictionary<string, List<ValretorJournalDetailDto>>(StringComparer.OrdinalIgnoreCase);
                // Detail lines are grouped under a cut voucher key; object rows are nested one
                // level deeper, cut key to full sequence key to row, so a detail line can later
                // find its own object row by its full key.
                var headerToObjLines = new Dictionary<string, Dictionary<string, ValretorJournalDetail2Dto>>(StringComparer.OrdinalIgnoreCase);

                await using (var detConn = new Microsoft.Data.SqlClient.SqlConnection(connString))
                {
                    await detConn.OpenAsync(ct);
                    // The ORDER BY keeps each voucher's lines in sequence-key order as they are
                    // appended, and that order becomes the LineNumber order of the saved lines.
                    string detailSql = @"
                    SELECT FSD_MNUM_SIRA, FSD_TAR, FSD_KNUM, FSD_CHNO, FSD_CHADI,
                           FSD_BOR, FSD_ALA, FSD_ACIK, FSD_ALT_NO, FSD_PARA, FSD_KUR, FSD_KDVY, FSD_YILI
                    FROM DB_ERP_FISDATA
                    WHERE RTRIM(FSD_YILI) >= @Year
                    ORDER BY FSD_MNUM_SIRA";
                    await using var detCmd = new Microsoft.Data.SqlClient.SqlCommand(detailSql, detConn);
                    detCmd.Parameters.AddWithValue("@Year", filterYear);
                    // Timeout in seconds; the whole detail set for the year range is read in this
                    // single query.
                    detCmd.CommandTimeout = 600;
                    await using var detRdr = await detCmd.ExecuteReaderAsync(ct);
                    while (await detRdr.ReadAsync(ct))
                    {
                        var line = new ValretorJournalDetailDto
                        {
                            FSD_MNUM_SIRA = SafeGetString(detRdr, 0),
                            FSD_TAR = SafeGetString(detRdr, 1),
                            FSD_KNUM = SafeGetString(detRdr, 2),
                            FSD_CHNO = SafeGetString(detRdr, 3),
                            FSD_CHADI = SafeGetString(detRdr, 4),
                            FSD_BOR = SafeGetDecimal(detRdr, 5), // IMPORTANT: Index 5 is Debit
                            FSD_ALA = SafeGetDecimal(detRdr, 6), // IMPORTANT: Index 6 is Credit
                            FSD_ACIK = SafeGetString(detRdr, 7),
                            FSD_ALT_NO = SafeGetString(detRdr, 8),
                            FSD_PARA = SafeGetString(detRdr, 9),
                            FSD_KUR = SafeGetDecimal(detRdr, 10),
                            FSD_DOVIZ = 0m, // Not used for calc in this version
                            FSD_KDVY = SafeGetDecimal(detRdr, 11),
                            FSD_YILI = SafeGetString(detRdr, 12)
                        };
                        // Fiş numarasını satırdaki sıraya göre çöz
                        var fisNo = line.TrimmedMnumSira;
                        // The voucher key is cut by the first rule that applies: text before the
                        // last dash when that dash is past the first character ("A100-3" gives
                        // "A100"), else text before a double space ("A100  3" gives "A100"), else
                        // for keys over 10 characters the key minus its last five ("ABCDEFGHIJKL"
                        // gives "ABCDEFG"); otherwise the whole key is used.
                        var cutFis = fisNo;
                        var dashIdx = fisNo.LastIndexOf('-');
                        if (dashIdx > 0) cutFis = fisNo.Substring(0, dashIdx);
                        else if (fisNo.Contains("  "))
                            cutFis = fisNo.Split("  ", StringSplitOptions.None)[0].Trim();
                        else if (fisNo.Length > 10)
                            cutFis = fisNo[..^5].Trim();

                        // Lines for one key accumulate in reader order.
                        if (!headerToLines.TryGetValue(cutFis, out var lines))
                        {
                            lines = new List<ValretorJournalDetailDto>();
                            headerToLines[cutFis] = lines;
                        }
                        lines.Add(line);
                    }
                    // The reader is closed before the second command runs on the same connection,
                    // since a SqlConnection without multiple active result sets allows only one
                    // open reader at a time.
                    await detRdr.CloseAsync();

                    // Object data (cost center details)
                    try
                    {
                        // This query has no year filter, so object rows of all years are loaded.
                        // Any exception while reading them is swallowed by the catch below,
                        // leaving the object lookup as far as it was filled; lines without an
                        // object row simply get no cost center.
                        await using var detCmd2 = new Microsoft.Data.SqlClient.SqlCommand(@"
                        SELECT FSD2_MNUM_SIRA, FSD2_ODKOD, FSD2_ODADI, FSD2_EVRAK, FSD2_HESVN, FSD2_EVTAR
                        FROM DB_ERP_FISDATA2
                        ORDER BY FSD2_MNUM_SIRA", detConn);
                        detCmd2.CommandTimeout = 600;
                        await using var detRdr2 = await detCmd2.ExecuteReaderAsync(ct);
                        while (await detRdr2.ReadAsync(ct))
                        {
                            var d2 = new ValretorJournalDetail2Dto
                            {
                                FSD2_MNUM_SIRA = SafeGetString(detRdr2, 0), FSD2_ODKOD = SafeGetString(detRdr2, 1),
                                FSD2_ODADI = SafeGetString(detRdr2, 2), FSD2_EVRAK = SafeGetString(detRdr2, 3),
                                FSD2_HESVN = SafeGetString(detRdr2, 4), FSD2_EVTAR = SafeGetString(detRdr2, 5)
                            };
                            var full = d2.TrimmedMnumSira;
                            var dashIdx = full.LastIndexOf('-');
                            // Object rows are cut by the same rule as detail lines. Each row is stored under
                            // its full key so that a detail line can find its own row by its full
                            // MNUM_SIRA.
                            var cut2 = full;
                            if (dashIdx > 0) cut2 = full.Substring(0, dashIdx);
                            else if (full.Contains("  "))
                                cut2 = full.Split("  ", StringSplitOptions.None)[0].Trim();
                            else if (full.Length > 10)
                                cut2 = full[..^5].Trim();
                            if (!headerToObjLines.TryGetValue(cut2, out var objDict))
                            {
                                objDict = new Dictionary<string, ValretorJournalDetail2Dto>(StringComparer.OrdinalIgnoreCase);
                                headerToObjLines[cut2] = objDict;
                            }
                            // TryAdd keeps the first object row when two rows share the same full
                            // sequence key.
                            objDict.TryAdd(full, d2);
                        }
                    }
                    catch { /* FISDATA2 might not exist or be needed strongly */ }
                }

                // Reports how many voucher keys have detail lines before header processing starts.
                progress?.Report(new MigrationProgress
                {
                    Module = result.Module,
                    CurrentOperation = $"Detaylar yüklendi ({headerToLines.Count} fiş). Header'lar işleniyor...",
                    TotalRecords = result.TotalRecords,
                    ProcessedRecords = 0
                });

                // ─── 5. HEADER'LARI AKIŞLA OKU VE İŞLE ───
                int offset = 0;
                // The batch size comes from the options when positive, otherwise 2000.
                int batchSize = options.BatchSize > 0 ? options.BatchSize : 2000;
                // Hard cap on loop passes: with 5000 headers and a batch size of 2000 it is 5000 /
                // 2000 + 10 = 12, which ends the loop even if paging never reaches TotalRecords.
                int maxBatches = (result.TotalRecords / batchSize) + 10;
                int batchCount = 0;

                // The offset == 0 clause lets the first page run even when the count was 0;
                // batchCount++ counts each pass against maxBatches.
                while ((offset < result.TotalRecords || offset == 0) && batchCount++ < maxBatches)
                {
                    var headers = new List<ValretorJournalHeaderDto>();
                    // A new connection per page, closed before that page's vouchers are saved.
                    await using (var headerConn = new Microsoft.Data.SqlClient.SqlConnection(connString))
                    {
                        await headerConn.OpenAsync(ct);
                        // OFFSET and FETCH page through the headers in FSS_MNUM order, so each
                        // page continues where the last one ended as long as the source rows stay
                        // the same between pages.
                        string headerSql = @"
                        SELECT FSS_MNUM, FSS_TIP, FSS_TAR, FSS_YILI, FSS_FIS_TUR,
                               FSS_BOR, FSS_ALA, FSS_PLASNO, FSS_ACIK
                        FROM DB_ERP_FISSICIL
                        WHERE RTRIM(FSS_YILI) >= @Year
                        ORDER BY FSS_MNUM
                        OFFSET @Skip ROWS FETCH NEXT @Take ROWS ONLY";
                        await using var cmd = new Microsoft.Data.SqlClient.SqlCommand(headerSql, headerConn);
                        cmd.Parameters.AddWithValue("@Year", filterYear);
                        cmd.Parameters.AddWithValue("@Skip", offset);
                        cmd.Parameters.AddWithValue("@Take", batchSize);
                        await using var reader = await cmd.ExecuteReaderAsync(ct);
                        while (await reader.ReadAsync(ct))
                        {
                            headers.Add(new ValretorJournalHeaderDto
                            {
                                FSS_MNUM = SafeGetString(reader, 0), FSS_TIP = SafeGetString(reader, 1),
                                FSS_TAR = SafeGetString(reader, 2), FSS_YILI = SafeGetString(reader, 3),
                                FSS_FIS_TUR = SafeGetString(reader, 4), FSS_BOR = SafeGetDecimal(reader, 5),
                                FSS_ALA = SafeGetDecimal(reader, 6), FSS_PLASNO = SafeGetString(reader, 7),
                                FSS_ACIK = SafeGetString(reader, 8)
                            });
                        }
                    }

                    // An empty page ends the loop even before TotalRecords is reached.
                    if (headers.Count == 0) break;

                    // One DbContext per page; automatic change detection is off, so DetectChanges
                    // is called explicitly before each save below.
                    await using var context2 = await this._contextFactory.CreateDbContextAsync(ct);
                    context2.ChangeTracker.AutoDetectChangesEnabled = false;

                    int batchEntryCount = 0;
                    var pendingMnums = new List<string>();
                    foreach (var h in headers)
                    {
                        try
                        {
                            // The header's trimmed FSS_MNUM is the key used to find its detail
                            // lines among the cut keys built above.
                            var fisNo = h.TrimmedMnum;
                            if (string.IsNullOrWhiteSpace(fisNo))
                            {
                                result.SkippedCount++; continue;
                            }
                            // A voucher already in the ledger, or added earlier in this run,
                            // counts as skipped.
                            if (existingMnumSet.Contains(fisNo))
                            {
                                result.SkippedCount++; continue;
                            }

                            // Reported before each voucher; ProcessedRecords sums the success,
                            // failed and skipped counts so far.
                            progress?.Report(new MigrationProgress
                            {
                                Module = result.Module, CurrentOperation = "Defteri Kebir fişi işleniyor",
                                TotalRecords = result.TotalRecords, ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                                CurrentItem = fisNo
                            });

                            // A 10-character value containing a dash is re-read with
                            // DateTime.TryParse, and a successful parse overrides the
                            // ParseValretorDate result.
                            var transDate = ParseValretorDate(h.FSS_TAR.Trim(), DateTime.Today);
                            if (h.FSS_TAR.Trim().Length == 10 && h.FSS_TAR.Contains('-') && DateTime.TryParse(h.FSS_TAR.Trim(), out var isoDate))
                                transDate = isoDate;

                            // The start date is checked again per voucher because the SQL filter
                            // looks only at the year column; with a start of 15 March, a voucher
                            // dated 2 March of that year is read but skipped.
                            if (options.DateRangeStart.HasValue && transDate < options.DateRangeStart.Value)
                            {
                                result.SkippedCount++; continue;
                            }

                            var voucherType = MapFisTurToVoucherType(h.FSS_FIS_TUR.Trim());

                            // A missing period adds a warning while fewer than 100 warnings exist,
                            // and the voucher goes to the default period.
                            if (!periodMap.TryGetValue((transDate.Year, transDate.Month), out var periodId))
                            {
                                if (result.Warnings.Count < 100)
                                    result.Warnings.Add($"Dönem bulunamadı: {transDate.Year}/{transDate.Month} (Fiş: {fisNo}), varsayılan dönem kullanılıyor.");
                                periodId = defaultPeriodId;
                            }
                            // Only reached with 0 when no period matched the date and no periods
                            // exist at all.
                            if (periodId == 0)
                            {
                                result.SkippedCount++;
                                if (result.Warnings.Count < 100)
                                    result.Warnings.Add($"Geçerli dönem bulunamadı, fiş atlandı: {fisNo}");
                                continue;
                            }

                            // Both lookups use the header number as the cut key; a voucher without
                            // detail lines is skipped below, and one without object rows gets an
                            // empty map, so none of its lines gets a cost center.
                            var lines = headerToLines.GetValueOrDefault(fisNo, new List<ValretorJournalDetailDto>());
                            var objMap = headerToObjLines.GetValueOrDefault(fisNo, new Dictionary<string, ValretorJournalDetail2Dto>());

                            if (lines.Count == 0)
                            {
                                result.SkippedCount++;
                                // This warning uses a higher cap of 200, so it can still be added
                                // after the warnings capped at 100 stop.
                                if (result.Warnings.Count < 200)
                                    result.Warnings.Add($"Fiş {fisNo}: Detay satırı bulunamadı, atlanıyor");
                                continue;
                            }

                            // Totals come from the header's debit and credit columns, not from the
                            // lines, so lines left out for a missing account leave the totals
                            // unchanged; each imported voucher is stored as approved and posted on
                            // its transaction date.
                            var entry = new LedgerTransaction
                            {
                                VoucherNumber = fisNo,
                                TransactionDate = transDate,
                                VoucherType = voucherType,
                                Status = VoucherStatus.Approved,
                                PeriodId = periodId,
                                TotalDebit = h.FSS_BOR,
                                TotalCredit = h.FSS_ALA,
                                Description = !string.IsNullOrWhiteSpace(h.FSS_ACIK.Trim()) ? h.FSS_ACIK.Trim() : $"VALRETOR Fiş: {fisNo}",
                                Reference = fisNo,
                                SourceModule = "VALRETOR2013",
                                PostedDate = transDate,
                                CreatedDate = DateTime.UtcNow,
                                IsActive = true
                            };

                            // lineNum rises before the account check, so a skipped line leaves a
                            // gap: if the second of three lines has no account, the saved lines
                            // are numbered 1 and 3.
                            int lineNum = 0;
                            foreach (var l in lines)
                            {
                                lineNum++;
                                
                                // Valretor kodunu standart formata (x.xxx.xxxx) çevir
                                var standardValretor = NormalizeValretorCode(l.TrimmedChno).Replace("-", ".");

                                // A line whose code matches neither a ledger account code nor a
                                // bridge key is left out of the voucher with a warning.
                                if (!ledgerAcctCodeToId.TryGetValue(standardValretor, out var acctId))
                                {
                                    if (result.Warnings.Count < 100)
                                        result.Warnings.Add($"LedgerAccount bulunamadı: {standardValretor} (Fiş: {fisNo})");
                                    continue;
                                }

                                int? objId = null;
                                var objKey = l.TrimmedMnumSira;
                                // The object row is looked up by this line's full sequence key
                                // within the voucher's group; the cost center is set only when
                                // that row has a code matching a cost center code
                                // case-insensitively.
                                if (objMap.TryGetValue(objKey, out var objDto))
                                {
                                    var objCode = objDto.TrimmedOdkod;
                                    if (!string.IsNullOrWhiteSpace(objCode) && ccCodeToId.TryGetValue(objCode, out var ccId))
                                        objId = ccId;
                                }

                                int? lineCurrencyId = null;
                                decimal? lineExchangeRate = null;
                                decimal? lineForeignDebit = null;
                                decimal? lineForeignCredit = null;
                                
                                var currencyStr = l.FSD_PARA.Trim().ToUpperInvariant();
                                // Empty, TL and TRY count as the base currency and leave all four
                                // foreign fields null.
                                if (!string.IsNullOrWhiteSpace(currencyStr) && currencyStr != "TL" && currencyStr != "TRY")
                                {
                                    // USD, $ and DOLAR map to currency Id 2, EUR and EURO to 3,
                                    // and any other non-empty code to 1.
                                    if (currencyStr == "USD" || currencyStr == "$" || currencyStr == "DOLAR") lineCurrencyId = 2;
                                    else if (currencyStr == "EUR" || currencyStr == "EURO") lineCurrencyId = 3;
                                    else lineCurrencyId = 1;

                                    // A zero or negative rate is stored as 1.
                                    lineExchangeRate = l.FSD_KUR > 0 ? l.FSD_KUR : 1m;
                                    // Foreign amounts are computed only when the rate is above 1:
                                    // debit 3500 at rate 35 gives a foreign debit of 100, while at
                                    // rate 1 both foreign amounts stay null.
                                    if (lineExchangeRate > 1)
                                    {
                                        if (l.FSD_BOR > 0) lineForeignDebit = l.FSD_BOR / lineExchangeRate.Value;
                                        if (l.FSD_ALA > 0) lineForeignCredit = l.FSD_ALA / lineExchangeRate.Value;
                                    }
                                }

                                // Debit and credit are copied from the source line unchanged, in
                                // the base currency.
                                entry.Lines.Add(new LedgerTransactionLine
                                {
                                    LineNumber = lineNum,
                                    AccountId = acctId,
                                    DebitAmount = l.FSD_BOR,
                                    CreditAmount = l.FSD_ALA,
                                    CurrencyId = lineCurrencyId,
                                    ExchangeRate = lineExchangeRate,
                                    ForeignDebitAmount = lineForeignDebit,
                                    ForeignCreditAmount = lineForeignCredit,
                                    Description = !string.IsNullOrWhiteSpace(l.FSD_ACIK.Trim()) ? l.FSD_ACIK.Trim() : null,
                                    CostCenterId = objId,
                                    IsActive = true,
                                    CreatedDate = DateTime.UtcNow
                                });
                            }

                            // The voucher counts as a success as soon as it is added, before it is
                            // saved; a failed save later takes the count back.
                            context2.LedgerTransactions.Add(entry);
                            // Marking it as existing right away makes a later header with the same
                            // number in this run count as skipped.
                            existingMnumSet.Add(fisNo);
                            pendingMnums.Add(fisNo);
                            batchEntryCount++;
                            result.SuccessCount++;

                            // Saves every 50 vouchers, then clears the tracker so the context does
                            // not grow across the page.
                            if (batchEntryCount >= 50)
                            {
                                context2.ChangeTracker.DetectChanges();
                                await context2.SaveChangesAsync(ct);
                                context2.ChangeTracker.Clear();
                                batchEntryCount = 0;
                                pendingMnums.Clear();
                            }
                        }
                        catch (Exception ex)
                        {
                            var inner = ex.InnerException?.Message ?? ex.Message;
                            result.FailedCount++;
                            // Error messages stop at 50, while the failure counts keep rising past
                            // that cap.
                            if (result.Errors.Count < 50)
                                result.Errors.Add($"Fiş {h.TrimmedMnum}: {inner}");
                            // A failed chunk save drops every entry not yet saved in the chunk, so
                            // those vouchers are counted as failed and no longer marked as existing.
                            // A failure before the entry was added leaves the chunk in place.
                            if (pendingMnums.Contains(h.TrimmedMnum))
                            {
                                foreach (var m in pendingMnums) existingMnumSet.Remove(m);
                                result.SuccessCount -= pendingMnums.Count;
                                // The current voucher was already counted by the increment above,
                                // so only the rest are added: with 50 pending, SuccessCount drops
                                // by 50 and FailedCount rises by 1 + 49 = 50.
                                result.FailedCount += pendingMnums.Count - 1;
                                pendingMnums.Clear();
                                context2.ChangeTracker.Clear();
                                batchEntryCount = 0;
                            }
                            // Rethrowing leaves the page loop and reaches the outer catch, which
                            // marks the whole run as failed.
                            if (!options.SkipErrors) throw;
                        }
                    }

                    // Saves the vouchers left over after the last full chunk of 50 on this page.
                    if (batchEntryCount > 0)
                    {
                        try
                        {
                            context2.ChangeTracker.DetectChanges();
                            await context2.SaveChangesAsync(ct);
                            context2.ChangeTracker.Clear();
                        }
                        catch (Exception ex)
                        {
                            // Every pending voucher is counted as failed here, since none was
                            // counted by a per-voucher catch: 20 left-over vouchers move 20 from
                            // SuccessCount to FailedCount and are dropped from the existing set.
                            foreach (var m in pendingMnums) existingMnumSet.Remove(m);
                            result.SuccessCount -= pendingMnums.Count;
                            result.FailedCount += pendingMnums.Count;
                            if (result.Errors.Count < 50)
                                result.Errors.Add($"Fiş kaydı: {ex.InnerException?.Message ?? ex.Message}");
                            if (!options.SkipErrors) throw;
                        }
                    }

                    // Offset advances by the rows actually read, so a short last page ends the
                    // loop once offset reaches TotalRecords.
                    offset += headers.Count;
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module, CurrentOperation = $"Defteri Kebir fişleri göç ediliyor",
                        TotalRecords = result.TotalRecords, ProcessedRecords = offset
                    });
                }
                // With SkipErrors set the run is reported as successful even when vouchers failed;
                // the counts and errors still show those failures.
                result.IsSuccess = result.FailedCount == 0 || options.SkipErrors;
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.Errors.Add($"Genel hata: {ex.Message}");
            }
            // Set on both the success and the failure path before the result is returned.
            result.EndTime = DateTime.Now;
            return result;
        }
    }
}
