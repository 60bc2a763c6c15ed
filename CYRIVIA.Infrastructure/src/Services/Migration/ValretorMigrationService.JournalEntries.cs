/*
 * Copies accounting vouchers from a VALRETOR SQL Server database into JournalEntries and their
 * detail lines, reporting progress and returning counts, warnings and errors in a MigrationResult.
 * The method first builds in-memory lookups from the target database: accounts, cost centers,
 * business partners and the entry numbers that already exist. It then loads every detail row and
 * every extra-detail row from the source, grouped by voucher number. After that it pages through
 * the voucher headers and builds one JournalEntry per header from the grouped rows, saving every
 * 50 vouchers on a fresh context per page. A failing voucher either aborts the run or, with
 * SkipErrors, is counted and the run continues.
 */
using System.Runtime.CompilerServices;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Migration;

public partial class ValretorMigrationService : IValretorMigrationService
{
    /// <summary>
    /// VALRETOR SQL Server'dan Muhasebe Fişleri aktarımı.
    /// Kaynak: DB_ERP_FISSICIL + DB_ERP_FISDATA + DB_ERP_FISDATA2
    /// Hedef: JournalEntries + JournalEntryDetails
    ///
    /// Akış: Tüm detaylar toplu sorgularla belleğe alınır (N+1 yok),
    /// ardından fiş başlıkları sayfa sayfa okunur ve her 50 fişte bir kaydedilir.
    /// </summary>
    public async Task<MigrationResult> MigrateJournalEntriesAsync(
        ValretorConnectionSettings settings,
        MigrationOptions? options = null,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // StartTime and EndTime use local time, while the entities created below get UTC
        // CreatedDate values.
        var result = new MigrationResult
        {
            Module = "Muhasebe Fişleri",
            StartTime = DateTime.Now
        };

        // Anything thrown inside, including a row error rethrown when SkipErrors is off, lands in
        // the outer catch at the end, which marks the whole result as failed.
        try
        {
            // A null options falls back to default settings, so BatchSize, DateRangeStart and
            // SkipErrors take their default values.
            options ??= new MigrationOptions();

            // Runs before the lookups are built, because the loops below read _valretorCodeToPartnerId
            // to map VALRETOR customer and supplier codes.
            await EnsureValretorCodeBridgeAsync(settings, ct);

            // This context only serves the lookup queries; each header page later gets its own
            // context, so tracked vouchers never pile up here.
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

            // Preload lookup dictionaries
            var accountList = await ctx.Set<Account>()
                .Select(a => new { a.Id, a.Code })
                .AsNoTracking()
                .ToListAsync(ct);
            // Keys are trimmed and compared case-insensitively, and TryAdd keeps the first account
            // for a duplicate code.
            var accountByCode = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in accountList)
            {
                // Ledger codes from the Account table are added first, so a bridge-derived key
                // added below never replaces a real account code.
                accountByCode.TryAdd(a.Code.Trim(), a.Id);
            }

            // Keyed by partner id, so a VALRETOR code that resolves to a partner can be turned into
            // that partner's ledger account.
            var partnerByAccountId = (await ctx.Set<BusinessPartner>()
                .Where(p => p.AccountId != null)
                .Select(p => new { p.Id, p.AccountId })
                .AsNoTracking()
                .ToListAsync(ct))
                .ToDictionary(p => p.Id, p => p.AccountId!.Value);

            // VALRETOR cari kodlarını (ör. "120-001-001") ilgili carinin hesabına eşle
            foreach (var kvp in _valretorCodeToPartnerId)
            {
                // Only bridge entries with a positive partner id whose partner has an account are
                // mapped; other codes get no account entry from this loop.
                if (kvp.Value > 0 && partnerByAccountId.TryGetValue(kvp.Value, out var accountIdForPartner))
                {
                    // Both the dotted and the original form are registered, so a detail code
                    // matches after the dash-to-dot conversion done when lines are built.
                    var dottedKey = kvp.Key.Replace("-", ".");
                    accountByCode.TryAdd(dottedKey, accountIdForPartner);
                    accountByCode.TryAdd(kvp.Key, accountIdForPartner);
                }
            }

            // Cost centers are indexed by trimmed code, case-insensitively, and the first one
            // wins, for the FSD2_ODKOD lookup on each detail line.
            var costCenterList = await ctx.Set<CostCenter>()
                .Select(c => new { c.Id, c.Code })
                .AsNoTracking()
                .ToListAsync(ct);
            var costCenterByCode = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in costCenterList)
            {
                costCenterByCode.TryAdd(c.Code.Trim(), c.Id);
            }

            // Partners whose code contains a colon are left out of the code index entirely.
            var partnerList = await ctx.Set<BusinessPartner>()
                .Where(p => !p.PartnerCode.Contains(":"))
                .Select(p => new { p.Id, p.PartnerCode, p.PartnerType })
                .AsNoTracking()
                .ToListAsync(ct);

            // Each partner is reachable by its raw code, by its NormalizeValretorCode form and by its
            // dashes-to-dots form. The first partner to claim a key keeps it.
            var bpByNormalizedCode = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var bp in partnerList)
            {
                var raw = bp.PartnerCode.Trim();
                bpByNormalizedCode.TryAdd(raw, bp.Id);
                var normalized = NormalizeValretorCode(raw);

                // The extra forms are only added when they differ, so a code that is already
                // normalized gets a single key.
                if (normalized != raw)
                {
                    bpByNormalizedCode.TryAdd(normalized, bp.Id);
                }

                var valretorStyle = raw.Replace("-", ".");
                if (valretorStyle != raw && valretorStyle != normalized)
                {
                    bpByNormalizedCode.TryAdd(valretorStyle, bp.Id);
                }
            }

            // Indexer assignment, not TryAdd, so the VALRETOR code bridge overrides any partner-code
            // match made above for the same key.
            foreach (var kvp in _valretorCodeToPartnerId)
            {
                bpByNormalizedCode[kvp.Key] = kvp.Value;
            }

            // Loaded once for the whole run and updated as vouchers are queued, so a number seen
            // earlier in this run is skipped like one already in the database.
            var existingEntryNumbers = (await ctx.Set<JournalEntry>()
                .Select(j => j.EntryNumber)
                .AsNoTracking()
                .ToListAsync(ct))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The year filter is compared as text against RTRIM of the year column, so with
            // DateRangeStart in 2020 the string "2020" is sent; without a start date "1900" lets
            // every year through.
            var dateRangeStart = options.DateRangeStart?.Year.ToString() ?? "1900";
            var connectionString = settings.GetConnectionString();

            // 1) Header count (kucuk)
            using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync(ct);
                var countSql = "SELECT COUNT(*) FROM DB_ERP_FISSICIL WHERE RTRIM(FSS_YILI) >= @DateStart";
                using var cmd = new SqlCommand(countSql, conn);
                cmd.Parameters.AddWithValue("@DateStart", dateRangeStart);
                // TotalRecords drives the paging loop below, so the count uses the same year
                // filter as the header query.
                result.TotalRecords = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct) ?? 0);
            }

            progress?.Report(new MigrationProgress
            {
                Module = result.Module,
                CurrentOperation = $"Fiş detayları yükleniyor ({dateRangeStart}+)...",
                TotalRecords = result.TotalRecords,
                ProcessedRecords = 0
            });

            // Details are grouped by the bare voucher number. Extra-detail rows are grouped the
            // same way and then keyed by their full trimmed sequence key, which is what each
            // detail line is matched on.
            var detailsByFis = new Dictionary<string, List<ValretorJournalDetailDto>>(StringComparer.OrdinalIgnoreCase);
            var headerDetailsByFis = new Dictionary<string, Dictionary<string, ValretorJournalDetail2Dto>>(StringComparer.OrdinalIgnoreCase);

            // 2) Detay satırları - fiş numarasına göre gruplanır
            var detSql = @"
                SELECT FSD_MNUM_SIRA, FSD_TAR, FSD_KNUM, FSD_CHNO, FSD_CHADI,
                       FSD_BOR, FSD_ALA, FSD_ACIK, FSD_ALT_NO, FSD_PARA, FSD_KUR, FSD_KDVY, FSD_YILI
                FROM DB_ERP_FISDATA
                WHERE RTRIM(FSD_YILI) >= @DateStart
                ORDER BY FSD_MNUM_SIRA";

            // The detail reader is closed before the second command runs on the same connection,
            // because a SqlConnection allows only one open reader at a time unless MARS is
            // enabled.
            using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync(ct);
                using var cmd = new SqlCommand(detSql, conn);
                cmd.Parameters.AddWithValue("@DateStart", dateRangeStart);
                // CommandTimeout is in seconds, so these full-table reads get ten minutes instead
                // of the default thirty seconds.
                cmd.CommandTimeout = 600;
                using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    // FSD_DOVIZ is not selected and is set to zero for every row.
                    var det = new ValretorJournalDetailDto
                    {
                        FSD_MNUM_SIRA = SafeGetString(reader, 0),
                        FSD_TAR = SafeGetString(reader, 1),
                        FSD_KNUM = SafeGetString(reader, 2),
                        FSD_CHNO = SafeGetString(reader, 3),
                        FSD_CHADI = SafeGetString(reader, 4),
                        FSD_BOR = SafeGetDecimal(reader, 5),
                        FSD_ALA = SafeGetDecimal(reader, 6),
                        FSD_ACIK = SafeGetString(reader, 7),
                        FSD_ALT_NO = SafeGetString(reader, 8),
                        FSD_PARA = SafeGetString(reader, 9),
                        FSD_KUR = SafeGetDecimal(reader, 10),
                        FSD_DOVIZ = 0m,
                        FSD_KDVY = SafeGetDecimal(reader, 11),
                        FSD_YILI = SafeGetString(reader, 12)
                    };
                    // The bare voucher key is cut from the sequence key. With a dash past index 0,
                    // everything before the last dash is kept ("000123-2" becomes "000123").
                    // Otherwise, with a double space, the text before it is kept ("000123  7"
                    // becomes "000123"). Otherwise a key longer than 10 characters loses its last
                    // five ("12345678901234" becomes "123456789"). A shorter key is used as is.
                    var baseKey = det.TrimmedMnumSira;
                    var bareKey = baseKey;
                    var dashIdx = baseKey.LastIndexOf('-');
                    if (dashIdx > 0) bareKey = baseKey[..dashIdx];
                    else if (baseKey.Contains("  ")) bareKey = baseKey.Split("  ")[0].Trim();
                    else if (baseKey.Length > 10) bareKey = baseKey[..^5].Trim();

                    if (!detailsByFis.TryGetValue(bareKey, out var list))
                    {
                        list = new List<ValretorJournalDetailDto>();
                        detailsByFis[bareKey] = list;
                    }
                    list.Add(det);
                }
                // The reader has to be closed here so that cmd2 can open its own reader on the
                // same connection.
                await reader.CloseAsync();

                // DB_ERP_FISDATA2 - satıra özel ek bilgiler (masraf merkezi vb.)
                var det2Sql = @"
                SELECT FSD2_MNUM_SIRA, FSD2_ODKOD, FSD2_ODADI, FSD2_EVRAK, FSD2_HESVN, FSD2_EVTAR
                FROM DB_ERP_FISDATA2
                ORDER BY FSD2_MNUM_SIRA";

                using var cmd2 = new SqlCommand(det2Sql, conn);
                cmd2.CommandTimeout = 600;
                using var reader2 = await cmd2.ExecuteReaderAsync(ct);
                while (await reader2.ReadAsync(ct))
                {
                    var d2 = new ValretorJournalDetail2Dto
                    {
                        FSD2_MNUM_SIRA = SafeGetString(reader2, 0),
                        FSD2_ODKOD = SafeGetString(reader2, 1),
                        FSD2_ODADI = SafeGetString(reader2, 2),
                        FSD2_EVRAK = SafeGetString(reader2, 3),
                        FSD2_HESVN = SafeGetString(reader2, 4),
                        FSD2_EVTAR = SafeGetString(reader2, 5)
                    };
                    // The extra-detail table is read without a year filter, and its keys go
                    // through the same bare-key cut as the details so both dictionaries group
                    // under the same voucher number.
                    var baseKey = d2.TrimmedMnumSira;
                    var bareKey = baseKey;
                    var dashIdx = baseKey.LastIndexOf('-');
                    if (dashIdx > 0) bareKey = baseKey[..dashIdx];
                    else if (baseKey.Contains("  ")) bareKey = baseKey.Split("  ")[0].Trim();
                    else if (baseKey.Length > 10) bareKey = baseKey[..^5].Trim();

                    if (!headerDetailsByFis.TryGetValue(bareKey, out var hd))
                    {
                        hd = new Dictionary<string, ValretorJournalDetail2Dto>(StringComparer.OrdinalIgnoreCase);
                        headerDetailsByFis[bareKey] = hd;
                    }
                    // For a repeated full key, only the first row read is kept.
                    hd.TryAdd(baseKey, d2);
                }
            }

            progress?.Report(new MigrationProgress
            {
                Module = result.Module,
                CurrentOperation = $"Detaylar yüklendi ({detailsByFis.Count} fiş). Header'lar işleniyor...",
                TotalRecords = result.TotalRecords,
                ProcessedRecords = 0
            });

            // 3) Header batch - OFFSET/FETCH ile chunk chunk oku, her chunk batch halinde isle
            var processed = 0;
            // The batch size sets how many headers each OFFSET/FETCH page reads; saving still
            // happens every 50 vouchers within a page.
            var batchSize = options.BatchSize > 0 ? options.BatchSize : 2000;

            // The "processed == 0" clause makes the first page run even when the count is zero;
            // that page returns no rows and the loop breaks.
            while (processed < result.TotalRecords || processed == 0)
            {
                // Header'lari chunk chunk oku
                var headers = new List<ValretorJournalHeaderDto>();
                // Each page opens a new connection and pages by the running processed count in
                // FSS_MNUM order, so with a size of 2000 the second page is OFFSET 2000 FETCH
                // 2000.
                using (var conn = new SqlConnection(connectionString))
                {
                    await conn.OpenAsync(ct);
                    var headerSql = @"
                        SELECT FSS_MNUM, FSS_TIP, FSS_TAR, FSS_YILI, FSS_FIS_TUR,
                               FSS_BOR, FSS_ALA, FSS_PLASNO, FSS_ACIK
                        FROM DB_ERP_FISSICIL
                        WHERE RTRIM(FSS_YILI) >= @DateStart
                        ORDER BY FSS_MNUM
                        OFFSET @Skip ROWS FETCH NEXT @Take ROWS ONLY";

                    using var cmd = new SqlCommand(headerSql, conn);
                    cmd.Parameters.AddWithValue("@DateStart", dateRangeStart);
                    cmd.Parameters.AddWithValue("@Skip", processed);
                    cmd.Parameters.AddWithValue("@Take", batchSize);
                    using var reader = await cmd.ExecuteReaderAsync(ct);
                    while (await reader.ReadAsync(ct))
                    {
                        headers.Add(new ValretorJournalHeaderDto
                        {
                            FSS_MNUM = SafeGetString(reader, 0),
                            FSS_TIP = SafeGetString(reader, 1),
                            FSS_TAR = SafeGetString(reader, 2),
                            FSS_YILI = SafeGetString(reader, 3),
                            FSS_FIS_TUR = SafeGetString(reader, 4),
                            FSS_BOR = SafeGetDecimal(reader, 5),
                            FSS_ALA = SafeGetDecimal(reader, 6),
                            FSS_PLASNO = SafeGetString(reader, 7),
                            FSS_ACIK = SafeGetString(reader, 8)
                        });
                    }
                }

                // An empty page ends the loop even if processed is still below TotalRecords, for
                // example when rows were removed after the count was taken.
                if (headers.Count == 0) break; // Daha fazla kayit yok

                await using var batchCtx = await _contextFactory.CreateDbContextAsync(ct);

                // With automatic change detection off, DetectChanges must be called before each
                // SaveChangesAsync, or the added vouchers would not be seen.
                batchCtx.ChangeTracker.AutoDetectChangesEnabled = false;
                var batchCount = 0;
                // This holds the numbers queued since the last successful save, so a failure can
                // undo their bookkeeping.
                var pendingNumbers = new List<string>();

                foreach (var header in headers)
                {
                    try
                    {
                        // A blank number or one already seen counts as skipped, and no entity is
                        // created for it.
                        var fisNo = header.TrimmedMnum;
                        if (string.IsNullOrWhiteSpace(fisNo))
                        {
                            result.SkippedCount++;
                            continue;
                        }

                        if (existingEntryNumbers.Contains(fisNo))
                        {
                            result.SkippedCount++;
                            continue;
                        }

                        // Progress is reported per header, using the sum of success, failed and
                        // skipped counts as the processed figure.
                        progress?.Report(new MigrationProgress
                        {
                            Module = result.Module,
                            CurrentOperation = "Muhasebe fişi işleniyor",
                            TotalRecords = result.TotalRecords,
                            ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                            CurrentItem = fisNo
                        });

                        // The ParseValretorDate result falls back to today. A ten-character value with
                        // a dash, such as "2021-03-15", is instead read with DateTime.TryParse
                        // under the current culture.
                        var entryDate = ParseValretorDate(header.FSS_TAR.Trim(), DateTime.Today);
                        // If both parses fail, the entry date stays at today's date.
                        var hdrTarTrim = header.FSS_TAR.Trim();
                        if (hdrTarTrim.Length == 10 && hdrTarTrim.Contains('-') && DateTime.TryParse(hdrTarTrim, out var directDate))
                            entryDate = directDate;
                        // A missing or unparseable year leaves parsedYear at 0, so the fiscal year
                        // falls back to the entry date's year; "2021" gives 2021.
                        var yili = header.FSS_YILI.Trim();
                        int.TryParse(yili, out var parsedYear);
                        if (parsedYear == 0)
                            parsedYear = entryDate.Year;
                        var fisTur = MapFisTur(header.FSS_FIS_TUR.Trim());

                        // The lookup uses the trimmed header number, so it must equal the bare key
                        // cut from the detail rows.
                        var details = detailsByFis.GetValueOrDefault(fisNo, new List<ValretorJournalDetailDto>());
                        var headerDetails = headerDetailsByFis.GetValueOrDefault(fisNo, new Dictionary<string, ValretorJournalDetail2Dto>());

                        // Bos fis kontrolü: detay yoksa atla (invalid JournalEntry önle)
                        if (details.Count == 0)
                        {
                            result.SkippedCount++;
                            // The warning list is shared, so these notes stop at 200 entries in
                            // total and the account-not-found notes below stop at 100.
                            if (result.Warnings.Count < 200)
                                result.Warnings.Add($"Fiş {fisNo}: Detay satırı bulunamadı, atlanıyor");
                            continue;
                        }

                        // The header totals are copied from the source header, not summed from the
                        // detail lines added below.
                        var journal = new JournalEntry
                        {
                            EntryNumber = fisNo,
                            EntryDate = entryDate,
                            EntryType = fisTur,
                            Source = JournalEntrySource.MANUAL,
                            TotalDebit = header.FSS_BOR,
                            TotalCredit = header.FSS_ALA,
                            Status = JournalEntryStatus.POSTED,
                            Description = !string.IsNullOrWhiteSpace(header.FSS_ACIK.Trim())
                                ? header.FSS_ACIK.Trim()
                                : $"VALRETOR Fiş: {fisNo}",
                            FiscalYear = parsedYear,
                            FiscalMonth = entryDate.Month,
                            IsActive = true,
                            CreatedDate = DateTime.UtcNow
                        };

                        var lineNo = 0;
                        foreach (var det in details)
                        {
                            lineNo++;
                            // The account key is the normalized code with dashes turned into dots,
                            // matching the dotted keys added from the bridge earlier.
                            var accountCode = NormalizeValretorCode(det.TrimmedChno).Replace("-", ".");
                            if (!accountByCode.TryGetValue(accountCode, out var accountId))
                            {
                                if (result.Warnings.Count < 100)
                                    result.Warnings.Add($"Hesap bulunamadı: {accountCode} (Fiş: {fisNo})");
                                continue;
                            }

                            // Masraf merkezi satıra ait FSD2_ODKOD'dan
                            int? costCenterId = null;
                            var dKey = det.TrimmedMnumSira;
                            // The cost center is found through the full sequence key of this
                            // detail line, then that row's FSD2_ODKOD; if either lookup misses,
                            // the line has no cost center.
                            if (headerDetails.TryGetValue(dKey, out var d2) && !string.IsNullOrWhiteSpace(d2.TrimmedOdkod) && costCenterByCode.TryGetValue(d2.TrimmedOdkod, out var dccid))
                                costCenterId = dccid;

                            int? currencyId = null;
                            var exchangeRate = 1m;
                            var amountForeign = 0m;
                            var dPara = det.FSD_PARA.Trim().ToUpperInvariant();
                            // Blank, TL and TRY leave the currency null with a rate of 1. USD, $
                            // and DOLAR map to 2, EUR and EURO to 3, and any other code to 1.
                            if (!string.IsNullOrWhiteSpace(dPara) && dPara != "TL" && dPara != "TRY")
                            {
                                currencyId = dPara == "USD" || dPara == "$" || dPara == "DOLAR" ? 2
                                           : dPara == "EUR" || dPara == "EURO" ? 3
                                           : 1;
                                // The foreign amount is the debit (or the credit when there is no
                                // debit) divided by the rate: 3000 at a rate of 30 gives 100. A
                                // rate of 1 or less gives 0.
                                exchangeRate = det.FSD_KUR > 0 ? det.FSD_KUR : 1m;
                                amountForeign = exchangeRate > 1
                                    ? (det.FSD_BOR > 0 ? det.FSD_BOR / exchangeRate : det.FSD_ALA / exchangeRate)
                                    : 0m;
                            }

                            int? customerId = null;
                            int? supplierId = null;
                            // The partner lookup uses the normalized code without the dash-to-dot
                            // step. Codes starting with "120." set the customer and codes starting
                            // with "320." set the supplier.
                            var chnoBare = NormalizeValretorCode(det.TrimmedChno);
                            if (chnoBare.StartsWith("120.") && bpByNormalizedCode.TryGetValue(chnoBare, out var custId))
                                customerId = custId;
                            else if (chnoBare.StartsWith("320.") && bpByNormalizedCode.TryGetValue(chnoBare, out var supId))
                                supplierId = supId;

                            journal.Details.Add(new JournalEntryDetail
                            {
                                LineNumber = lineNo,
                                AccountId = accountId,
                                DebitAmount = det.FSD_BOR,
                                CreditAmount = det.FSD_ALA,
                                CurrencyId = currencyId,
                                ExchangeRate = exchangeRate,
                                AmountInForeignCurrency = amountForeign,
                                CostCenterId = costCenterId,
                                CustomerId = customerId,
                                SupplierId = supplierId,
                                Description = !string.IsNullOrWhiteSpace(det.FSD_ACIK.Trim()) ? det.FSD_ACIK.Trim() : null,
                                IsActive = true,
                                CreatedDate = DateTime.UtcNow
                            });
                        }

                        // The voucher is counted as a success when it is queued, before it is
                        // saved; the catch blocks take that count back if saving fails.
                        batchCtx.Set<JournalEntry>().Add(journal);
                        existingEntryNumbers.Add(fisNo);
                        pendingNumbers.Add(fisNo);
                        batchCount++;
                        result.SuccessCount++;

                        // Her 50 fişte bir kaydet ve ChangeTracker'ı temizle
                        if (batchCount >= 50)
                        {
                            // Clearing the tracker after each save releases the saved vouchers,
                            // which keeps a large page from growing the context.
                            batchCtx.ChangeTracker.DetectChanges();
                            await batchCtx.SaveChangesAsync(ct);
                            batchCtx.ChangeTracker.Clear();
                            batchCount = 0;
                            pendingNumbers.Clear();
                        }
                    }
                    catch (Exception rowEx)
                    {
                        // The inner exception's message is preferred, since SaveChanges failures
                        // usually carry the database error there.
                        var message = rowEx.InnerException?.Message ?? rowEx.Message;
                        result.FailedCount++;
                        if (result.Errors.Count < 50)
                            result.Errors.Add($"Fiş {header.TrimmedMnum}: {message}");
                        // Clearing drops every unsaved voucher in the current batch, not only the
                        // failing one, so those are counted as failed and unmarked as existing.
                        batchCtx.ChangeTracker.Clear();
                        batchCount = 0;
                        foreach (var pending in pendingNumbers)
                            existingEntryNumbers.Remove(pending);
                        result.SuccessCount -= pendingNumbers.Count;
                        // The failing header was already counted once above, so only the other
                        // pending numbers are added. The success count is reduced by all pending
                        // numbers, including this one if it had been queued.
                        result.FailedCount += pendingNumbers.Count(n => n != header.TrimmedMnum);
                        pendingNumbers.Clear();
                        // Without SkipErrors the exception reaches the outer catch and ends the
                        // whole run.
                        if (!options.SkipErrors)
                            throw;
                    }
                }

                // Kalan degisiklikler
                if (batchCount > 0)
                {
                    // Vouchers left over after the last full group of 50 in this page are saved
                    // here.
                    try
                    {
                        batchCtx.ChangeTracker.DetectChanges();
                        await batchCtx.SaveChangesAsync(ct);
                        // Kalan batch sonrasi da tracker'i temizle.
                        batchCtx.ChangeTracker.Clear();
                    }
                    catch (Exception ex)
                    {
                        // If the final save fails, every voucher still pending is moved from
                        // success to failed and becomes eligible again by its number.
                        foreach (var pending in pendingNumbers)
                            existingEntryNumbers.Remove(pending);
                        result.SuccessCount -= pendingNumbers.Count;
                        result.FailedCount += pendingNumbers.Count;
                        if (result.Errors.Count < 50)
                            result.Errors.Add($"Fiş kaydı: {ex.InnerException?.Message ?? ex.Message}");
                        if (!options.SkipErrors)
                            throw;
                    }
                }

                // The offset grows by the number of headers read, whether they were saved, skipped
                // or failed, so the next page never rereads rows.
                processed += headers.Count;

                progress?.Report(new MigrationProgress
                {
                    Module = result.Module,
                    CurrentOperation = "Muhasebe fişleri göç ediliyor",
                    TotalRecords = result.TotalRecords,
                    ProcessedRecords = processed
                });
            }

            // With SkipErrors the run counts as successful even when some vouchers failed.
            result.IsSuccess = result.FailedCount == 0 || options.SkipErrors;
        }
        catch (Exception ex)
        {
            // Only the top-level exception's message is recorded here, not its inner exception.
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }

        // EndTime is set on both the success path and the failure path before the result is
        // returned.
        result.EndTime = DateTime.Now;
        return result;
    }
}
