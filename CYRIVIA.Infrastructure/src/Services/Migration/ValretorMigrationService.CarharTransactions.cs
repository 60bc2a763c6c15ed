/*
 * Rebuilds CYRIVIA's current-account movement table from a legacy SQL Server accounting database,
 * in one long async method of the partial migration service. It first builds a case-insensitive
 * code-to-partner lookup from CYRIVIA business partners and the shared _valretorCodeToPartnerId
 * bridge. It then reads legacy movement and opening-balance rows over ADO.NET, empties the target
 * tables and writes opening records. Movements come straight from the legacy movement table or,
 * when that returned no rows, from invoices, receipts, checks and expense journal lines already in
 * CYRIVIA; legacy transfers are added in both cases, and legacy voucher rows plus per-partner
 * difference records only in the second. One DbContext carries every insert, saved in batches with
 * its change tracker cleared between them, while counts, warnings and errors build up in a single
 * MigrationResult.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using MDM = CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Infrastructure.Services.Migration;

/// <summary>
/// Alternatif Bilgisayar VALRETOR muhasebe yazılımından (SQL Server) cari ve hareket
/// verilerini CYRIVIA veritabanına migrate eden servis.
/// </summary>
public partial class ValretorMigrationService : IValretorMigrationService
{
    // ==================== ANA MIGRATION METODU ====================

    /// <summary>
    /// Cari hareket migration'ı:
    /// 1. DB_CARIDEVIR devir bakiyeleri açılış kaydı olarak yazılır.
    /// 2. DB_CARHAR doluysa: hareketler doğrudan migrate edilir (Path A).
    ///    DB_CARHAR boşsa: CYRIVIA'deki SalesInvoice, PurchaseInvoice, PaymentReceipt,
    ///    Check ve JournalEntryDetail kayıtlarından yeniden oluşturulur (Path B).
    /// 3. DB_VIRMANLAR'daki cari virmanlar her iki durumda da eklenir.
    /// 4. DB_CARHAR boşsa DB_ERP_FISDATA'dan MF/TH/TD hareketleri ve iade/gider fark kayıtları eklenir.
    /// </summary>
    public async Task<MigrationResult> MigrateCurrentAccountTransactionsFromCarharAsync(
        ValretorConnectionSettings settings,
        MigrationOptions options,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Module labels every progress report sent below. StartTime and EndTime use local time,
        // while each written record's CreatedDate uses UTC.
        var result = new MigrationResult
        {
            Module = "Cari Hareketler (DB_CARHAR)",
            StartTime = DateTime.Now
        };

        // Every exception inside, cancellation included, is caught by the outer handler, so the
        // method never throws. It returns a result with IsSuccess false and a "Genel hata" error
        // instead, and whatever was already saved stays in the database.
        try
        {
            // The bridge must be loaded before the lookup is built, because _valretorCodeToPartnerId
            // is read below.
            await EnsureValretorCodeBridgeAsync(settings, cancellationToken);
            // The same connection string opens each of the separate legacy connections below:
            // movements, openings, transfers and voucher data.
            var connectionString = settings.GetConnectionString();

            // ---- VALRETOR kodu → CYRIVIA PartnerId haritası kur ----
            await using var ctxPre = await _contextFactory.CreateDbContextAsync(cancellationToken);
            // Partners whose code contains a colon are left out of the lookup entirely. Only Id,
            // code and type are loaded, untracked, because the list is used only to build the two
            // dictionaries.
            var allPartners = await ctxPre.Set<Domain.Entities.MDM.BusinessPartner>()
                .AsNoTracking()
                .Where(p => !p.PartnerCode.Contains(":"))
                .Select(p => new { p.Id, p.PartnerCode, p.PartnerType })
                .ToListAsync(cancellationToken);

            // Keys ignore case, so codes that differ only in letter case resolve to the same
            // partner. TryAdd keeps the first partner seen for a key, so when two partners share a
            // code or a variant, the one earlier in the query result wins.
            var partnerLookup = new Dictionary<string, (int Id, BusinessPartnerType Type)>(StringComparer.OrdinalIgnoreCase);
            foreach (var bp in allPartners)
            {
                // Each partner is registered under up to three keys: the trimmed code, its
                // normalized form, and the code with dashes turned into dots. The last two are
                // added only when they differ from the keys already tried.
                var code = bp.PartnerCode.Trim();
                var tuple = (bp.Id, bp.PartnerType);
                partnerLookup.TryAdd(code, tuple);

                // Normalized — "120-V1-040" → "120.V1.040"
                var normalized = NormalizeValretorCode(code);
                if (normalized != code)
                    partnerLookup.TryAdd(normalized, tuple);

                // Dot variant — "120.V1.040"
                var dotVariant = code.Replace("-", ".");
                if (dotVariant != code && dotVariant != normalized)
                    partnerLookup.TryAdd(dotVariant, tuple);
            }

            // PartnerId → kod haritası (devir belge numaraları için)
            var partnerIdToCode = allPartners.ToDictionary(p => p.Id, p => p.PartnerCode.Trim());

            // Köprü kayıtları: VALRETOR kodu → partner ID eşlemeleri de aramaya eklenir.
            foreach (var (valretorKod, partnerId) in _valretorCodeToPartnerId)
            {
                // Bridge entries are classified only by prefix: a code starting with 320 is
                // treated as a supplier, anything else as a customer. The indexer assignment
                // overwrites any key added from the partner list, so bridge mappings take
                // precedence over it.
                var type = valretorKod.StartsWith("320")
                    ? BusinessPartnerType.Supplier
                    : BusinessPartnerType.Customer;
                partnerLookup[valretorKod] = (partnerId, type);
            }

            // ===== DB_CARHAR bağlan ve oku =====
            var chnoInClause = await GetValretorChnoInClauseAsync(connectionString, options, cancellationToken);

            // A non-null chnoInClause is interpolated as is into IN (...) for the movement and
            // opening queries; null means both tables are read in full. The progress text only
            // reflects which of the two cases applies.
            progress?.Report(new MigrationProgress { Module = result.Module,
                CurrentOperation = chnoInClause is not null
                    ? "DB_CARHAR okunuyor (test filtresi aktif)..."
                    : "DB_CARHAR okunuyor..." });

            // Movement rows are buffered fully in memory before anything is written. The row count
            // decides between Path A and Path B, and the earliest date fixes the opening date.
            var carharRows = new List<ValretorCariHareketDto>();
            await using (var carharConn = new SqlConnection(connectionString))
            {
                await carharConn.OpenAsync(cancellationToken);
                // With no filter the WHERE text is empty and the query is a plain SELECT. The
                // ORDER BY makes each account's rows arrive grouped and in CH_TAR order, and Path
                // A accumulates its running balance in that order.
                var carharWhere = chnoInClause is null ? "" : $" WHERE CH_CHNO IN ({chnoInClause})";
                var carharSql = $@"SELECT CH_NUM_YAG_SIRA, CH_CHNO, CH_TAR, CH_TIP, CH_EVRAK,
                                   CH_VADE, CH_ACIK, CH_KNUM, CH_PARA, CH_KUR,
                                   CH_BOR, CH_ALA, CH_DBOR, CH_DALA
                            FROM DB_CARHAR{carharWhere} ORDER BY CH_CHNO, CH_TAR";
                await using var carharCmd = new SqlCommand(carharSql, carharConn);
                // This command gets 300 seconds; the opening-balance query below sets no
                // CommandTimeout and keeps the default.
                carharCmd.CommandTimeout = 300;
                await using var reader = await carharCmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    // SafeGetString and SafeGetDecimal read by column position, so these indexes
                    // must stay in step with the SELECT list above.
                    carharRows.Add(new ValretorCariHareketDto
                    {
                        CH_NUM_YAG_SIRA = SafeGetString(reader, 0),
                        CH_CHNO = SafeGetString(reader, 1),
                        CH_TAR = SafeGetString(reader, 2),
                        CH_TIP = SafeGetString(reader, 3),
                        CH_EVRAK = SafeGetString(reader, 4),
                        CH_VADE = SafeGetString(reader, 5),
                        CH_ACIK = SafeGetString(reader, 6),
                        CH_KNUM = SafeGetString(reader, 7),
                        CH_PARA = SafeGetString(reader, 8),
                        CH_KUR = SafeGetDecimal(reader, 9),
                        CH_BOR = SafeGetDecimal(reader, 10),
                        CH_ALA = SafeGetDecimal(reader, 11),
                        CH_DBOR = SafeGetDecimal(reader, 12),
                        CH_DALA = SafeGetDecimal(reader, 13)
                    });
                }
            }

            // ---- Devir Kayıtları (CRD_CHNO) — DB_CARIDEVIR'den ----
            var deviRows = new List<ValretorCurrentAccountOpeningDto>();
            await using (var carhadrConn = new SqlConnection(connectionString))
            {
                await carhadrConn.OpenAsync(cancellationToken);
                var devirWhere = chnoInClause is null ? "" : $" WHERE CRD_CHNO IN ({chnoInClause})";
                // Openings are filtered by the same IN clause on CRD_CHNO, so a filtered run reads
                // only the matching accounts from both tables.
                var devirSql = $@"SELECT CRD_CHNO, CRD_CHADI, CRD_BOR, CRD_ALA, CRD_DBOR, CRD_DALA FROM DB_CARIDEVIR{devirWhere} ORDER BY CRD_CHNO";
                await using var devirCmd = new SqlCommand(devirSql, carhadrConn);
                await using var reader = await devirCmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    deviRows.Add(new ValretorCurrentAccountOpeningDto
                    {
                        CRD_CHNO = SafeGetString(reader, 0),
                        CRD_CHADI = SafeGetString(reader, 1),
                        CRD_BOR = SafeGetDecimal(reader, 2),
                        CRD_ALA = SafeGetDecimal(reader, 3),
                        CRD_DBOR = SafeGetDecimal(reader, 4),
                        CRD_DALA = SafeGetDecimal(reader, 5)
                    });
                }
            }

            // Test filtresi: CHNO'ya göre manuel filtre (DEVIR ve CARHAR için)
            if (options.HasTestFilter)
            {
                // validPids is built from the lookup's own values, so any code that resolves also
                // passes the Contains check. In effect the filter keeps only rows whose normalized
                // code is found in the lookup and drops the rest before anything is counted.
                var validPids = new HashSet<int>(partnerLookup.Values.Select(v => v.Id));
                carharRows = carharRows.Where(r =>
                {
                    var norm = NormalizeValretorCode(r.CH_CHNO.Trim());
                    return partnerLookup.TryGetValue(norm, out var pid) &&
                           validPids.Contains(pid.Id);
                }).ToList();
                deviRows = deviRows.Where(r =>
                {
                    var norm = NormalizeValretorCode(r.CRD_CHNO.Trim());
                    return partnerLookup.TryGetValue(norm, out var pid) &&
                           validPids.Contains(pid.Id);
                }).ToList();
                // The warning reports the row counts left after filtering, not how many rows were
                // removed.
                result.Warnings.Add($"[TestFiltre] DB_CARHAR: {carharRows.Count} satır, DB_CARIDEVIR: {deviRows.Count} satır filtrelendi");
            }

            // TotalRecords counts only legacy movement and opening rows. Records from Path B,
            // transfers and voucher data also raise SuccessCount, so SuccessCount can exceed
            // TotalRecords.
            result.TotalRecords = carharRows.Count + deviRows.Count;

            // ---- Mevcut cari hareket ve bakiye kayıtlarını temizle ----
            progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = "Mevcut cari hareket kayitlari temizleniyor..." });

            // This one context is reused for every insert through the end of the method: openings,
            // Path A or Path B, transfers and voucher data.
            await using var ctxClear = await _contextFactory.CreateDbContextAsync(cancellationToken);
            // Both target tables are emptied in full, not only rows from an earlier run, before
            // any new row is written. This method itself inserts no balance rows.
            await ctxClear.Database.ExecuteSqlRawAsync(
                "DELETE FROM [Finance].[CurrentAccountTransactions]", cancellationToken);
            await ctxClear.Database.ExecuteSqlRawAsync(
                "DELETE FROM [Finance].[CurrentAccountBalances]", cancellationToken);

            // ---- DEVIR KAYITLARI (CRD_CHNO) ----
            // Her devir satırı tek açılış kaydı olarak yazılır (borç, alacak ve net bakiye).
            // Devir tarihi: en erken CARHAR tarihinden bir gün önce (C# tarafında hesaplanır).
            var startSentinel = new DateTime(2000, 1, 1);
            // The sentinel is passed to ParseValretorDate as its second argument for every row and
            // also stands in when there are no movement rows. A minimum equal to the sentinel is
            // therefore read as no usable date.
            var minCarharDate = carharRows.Count > 0
                ? carharRows.Select(r => ParseValretorDate(r.CH_TAR, startSentinel)).DefaultIfEmpty(startSentinel).Min()
                : startSentinel;
            // Tarih bulunamadıysa sentinel kullan
            var deviDate = minCarharDate == startSentinel
                ? startSentinel
                : minCarharDate.AddDays(-1);

            // If the earliest parsed movement date equals the sentinel, openings use the sentinel
            // itself. For any other earliest date, openings fall on the day before it, so they
            // sort ahead of every movement.
            progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = "Devir kayitlari isleniyor..." });

            // Each opening row has its own try block, so with SkipErrors a bad row only raises
            // FailedCount and the loop moves on.
            foreach (var row in deviRows)
            {
                try
                {
                    // Normalize edilmiş kod ile öncelikli, trim edilmiş kod ile yedek arama
                    var trimmedChno = NormalizeValretorCode(row.TrimmedChno);
                    var trimmedChnoDot = row.TrimmedChno.Trim();

                    // A code that normalizes to blank is skipped before any lookup.
                    if (string.IsNullOrWhiteSpace(trimmedChno))
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    // Yalnızca 120./320. kodlu cari hesaplar devir olarak alınır.
                    if (!(trimmedChno.StartsWith("120.") || trimmedChno.StartsWith("320.") ||
                          trimmedChno.StartsWith("120.") || trimmedChno.StartsWith("320.")))
                    {
                        // Codes outside the 120./320. ranges are counted as skipped, not failed.
                        result.SkippedCount++;
                        continue;
                    }

                    // Only rows with both sides zero are skipped. A row with equal non-zero debit
                    // and credit is still written, with a balance of zero.
                    if (row.CRD_BOR == 0 && row.CRD_ALA == 0)
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    // Partner lookup (normalized kod ile öncelik, fallback trimmed)
                    if (!partnerLookup.TryGetValue(trimmedChno, out var devirPartner))
                    {
                        if (!partnerLookup.TryGetValue(trimmedChnoDot, out devirPartner))
                        {
                            // Warnings share one list, so this cap of 100 also counts warnings
                            // from earlier steps. Past the cap, unmatched openings are only
                            // counted as skipped.
                            if (result.Warnings.Count < 100)
                                result.Warnings.Add($"Devir - iş ortağı bulunamadı: {trimmedChno}");
                            result.SkippedCount++;
                            continue;
                        }
                    }

                    // The partner's type from the lookup, not the code prefix, decides whether the
                    // record goes on the customer side or the supplier side.
                    var isDevirCustomer = devirPartner.Type == BusinessPartnerType.Customer;
                    // devirCode prefers the partner's own code from CYRIVIA and falls back to the
                    // normalized legacy code. It forms both TransactionNumber and DocumentNumber,
                    // so two opening rows for one partner get the same number.
                    var devirCode = partnerIdToCode.GetValueOrDefault(devirPartner.Id, trimmedChno);

                    // Example: CRD_BOR 1500 and CRD_ALA 400 give DebitAmount 1500, CreditAmount
                    // 400, BalanceAfter 1100 and AmountInLocalCurrency 1100. With the sides
                    // swapped, BalanceAfter is -1100 and the local amount is still 1100. Currency
                    // is fixed to id 1 at rate 1.
                    var devirRecord = new CurrentAccountTransaction
                    {
                        TransactionNumber = $"DVR-{devirCode}",
                        TransactionDate = deviDate,
                        AccountType = isDevirCustomer ? CurrentAccountType.Customer : CurrentAccountType.Supplier,
                        CustomerId = isDevirCustomer ? devirPartner.Id : null,
                        SupplierId = isDevirCustomer ? null : devirPartner.Id,
                        TransactionType = CurrentTransactionType.OPENING_BALANCE,
                        DebitAmount = row.CRD_BOR,
                        CreditAmount = row.CRD_ALA,
                        BalanceAfter = row.CRD_BOR - row.CRD_ALA,
                        CurrencyId = 1, // TRY
                        ExchangeRate = 1,
                        AmountInLocalCurrency = Math.Abs(row.CRD_BOR - row.CRD_ALA),
                        DocumentType = "OPENING",
                        DocumentNumber = $"DVR-{devirCode}",
                        Description = $"Cari devir: {row.CRD_CHADI.Trim()}",
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    };
                    ctxClear.CurrentAccountTransactions.Add(devirRecord);
                    result.SuccessCount++;

                    // The batch test uses the shared SuccessCount, so a save fires whenever the
                    // total success count reaches a multiple of 200. The tracker is not cleared
                    // here, so saved openings stay tracked until the next clear.
                    if (result.SuccessCount % 200 == 0)
                        await ctxClear.SaveChangesAsync(cancellationToken);
                }
                catch (Exception ex)
                {
                    // Clearing the tracker discards every record added since the last save, not
                    // just the failing one. Without SkipErrors the exception goes to the outer
                    // handler and ends the run.
                    result.FailedCount++;
                    if (result.Errors.Count < 50)
                    {
                        var inner = ex.InnerException?.Message ?? "";
                        result.Errors.Add($"Devir {row.TrimmedChno}: {ex.Message} | Inner: {inner} | BOR={row.CRD_BOR} ALA={row.CRD_ALA}");
                    }

                    ctxClear.ChangeTracker.Clear();
                    if (!options.SkipErrors)
                        throw;
                }
            }

            // Kalan devir kayıtlarını kaydet
            try { await ctxClear.SaveChangesAsync(cancellationToken); }
            catch (Exception ex)
            {
                // A failed final save is reported as a warning, not a failure. FailedCount and
                // IsSuccess are left alone, and the unsaved openings are dropped with the tracker.
                if (result.Warnings.Count < 200)
                    result.Warnings.Add($"Devir save hatası: {ex.InnerException?.Message ?? ex.Message}");
                ctxClear.ChangeTracker.Clear();
            }

            // This warning records which path the rest of the method takes. The choice rests only
            // on whether any movement rows remain after the optional filter.
            result.Warnings.Add($"[CARHAR] {carharRows.Count} kayıt bulundu → {(carharRows.Count > 0 ? "Path A (DB_CARHAR doğrudan)" : "Path B (Entity rebuild)")} alınıyor");

            // Entity'lerden hesaplanan iade satış ve gider toplamları (FISDATA fark kayıtları için)
            var iadeSatisTotals = new Dictionary<int, decimal>();
            // Both totals dictionaries are filled only in Path B. They are read only in the
            // voucher-data step, which also runs only when no movement rows exist.
            var iadeAlisTotals = new Dictionary<int, decimal>();

            // Path A trusts the legacy movement rows completely. Path B ignores them and rebuilds
            // movements from documents already migrated into CYRIVIA.
            if (carharRows.Count > 0)
            {
                // ===== PATH A: DB_CARHAR — doğrudan migrate =====
                // Devir bakiyeleri başlangıç bakiyesi olarak alınır; her hareketle yürüyen bakiye güncellenir.
                var deviCarharBalance = new Dictionary<int, decimal>(); // partnerId → yürüyen bakiye
                // Running balances are seeded from the opening rows, using the same two lookups as
                // the opening loop but without its 120./320. prefix check. Rows with both sides
                // zero are left out. When two opening rows map to one partner, the later row's BOR
                // minus ALA replaces the earlier one, although the opening loop wrote both.
                foreach (var dr in deviRows)
                {
                    var dn = NormalizeValretorCode(dr.TrimmedChno);
                    if (partnerLookup.TryGetValue(dn, out var dp) || partnerLookup.TryGetValue(dr.TrimmedChno.Trim(), out dp))
                    {
                        if (dr.CRD_BOR != 0 || dr.CRD_ALA != 0)
                        {
                            deviCarharBalance[dp.Id] = dr.CRD_BOR - dr.CRD_ALA;
                        }
                    }
                }

                // carharProcessed counts every row, skipped ones included, and triggers a progress
                // report every 500 rows.
                var carharProcessed = 0;
                foreach (var row in carharRows)
                {
                    try
                    {
                        carharProcessed++;
                        if (carharProcessed % 500 == 0)
                            progress?.Report(new MigrationProgress
                            {
                                Module = result.Module,
                                CurrentOperation = $"DB_CARHAR isleniyor...",
                                TotalRecords = carharRows.Count,
                                ProcessedRecords = carharProcessed,
                                CurrentItem = row.TrimmedChno
                            });

                        // 120-V1-001 → 120.V1.001 normalize edip lookup
                        var trimmedChno = NormalizeValretorCode(row.TrimmedChno);
                        var trimmedChnoDot = row.TrimmedChno.Trim();

                        if (string.IsNullOrWhiteSpace(trimmedChno))
                        {
                            result.SkippedCount++;
                            continue;
                        }

                        // A row passes if the DTO's IsCustomer or IsSupplier flag is set or its
                        // normalized code starts with 120. or 320.; anything else is counted as
                        // skipped.
                        if (!row.IsCustomer && !row.IsSupplier && !trimmedChno.StartsWith("120.") && !trimmedChno.StartsWith("320.") &&
                            !trimmedChno.StartsWith("120.") && !trimmedChno.StartsWith("320."))
                        {
                            result.SkippedCount++;
                            continue;
                        }

                        // Rows with zero on both sides are skipped and do not move the running
                        // balance.
                        if (row.CH_BOR == 0 && row.CH_ALA == 0)
                        {
                            result.SkippedCount++;
                            continue;
                        }

                        // The lookup tries the normalized code, then the trimmed raw code, then
                        // the raw code with dashes turned into dots. Only when all three miss is
                        // the row skipped, with a capped warning.
                        if (!partnerLookup.TryGetValue(trimmedChno, out var partner) &&
                            !partnerLookup.TryGetValue(trimmedChnoDot, out partner))
                        {
                            var alt = trimmedChnoDot.Replace("-", ".");
                            if (!partnerLookup.TryGetValue(alt, out partner))
                            {
                                if (result.Warnings.Count < 100)
                                    result.Warnings.Add($"İş ortağı bulunamadı: {trimmedChno}");
                                result.SkippedCount++;
                                continue;
                            }
                        }

                        var isCustomer = partner.Type == BusinessPartnerType.Customer;

                        // Example: a partner seeded with 1100 from its opening gets 1300 after a
                        // row with CH_BOR 200, then 800 after a row with CH_ALA 500. A partner
                        // with no opening starts from 0. The stored value becomes BalanceAfter.
                        var currentBalance = deviCarharBalance.GetValueOrDefault(partner.Id) + (row.CH_BOR - row.CH_ALA);
                        deviCarharBalance[partner.Id] = currentBalance;

                        // TransactionDate passes DateTime.Today as ParseValretorDate's second
                        // argument. A blank CH_VADE leaves DueDate null; otherwise it is parsed
                        // with the transaction date as second argument. A rate of zero or less is
                        // stored as 1, and AmountInLocalCurrency is the larger side as read, not
                        // multiplied by the rate. DocumentNumber falls back from the document to
                        // CH_KNUM, and Description falls back to a text built from the type code.
                        var carharRecord = new CurrentAccountTransaction
                        {
                            TransactionNumber = $"CH-{row.CH_NUM_YAG_SIRA.Trim()}",
                            TransactionDate = ParseValretorDate(row.CH_TAR, DateTime.Today),
                            DueDate = string.IsNullOrWhiteSpace(row.CH_VADE.Trim())
                                ? null
                                : ParseValretorDate(row.CH_VADE, ParseValretorDate(row.CH_TAR, DateTime.Today)),
                            AccountType = isCustomer ? CurrentAccountType.Customer : CurrentAccountType.Supplier,
                            CustomerId = isCustomer ? partner.Id : null,
                            SupplierId = isCustomer ? null : partner.Id,
                            TransactionType = MapCarharTipToTransactionType(row.TrimmedTip, isCustomer),
                            DebitAmount = row.CH_BOR,
                            CreditAmount = row.CH_ALA,
                            BalanceAfter = deviCarharBalance[partner.Id],
                            CurrencyId = DetermineReceiptCurrency(row.CH_PARA.Trim()),
                            ExchangeRate = row.CH_KUR > 0 ? row.CH_KUR : 1,
                            AmountInLocalCurrency = Math.Max(row.CH_BOR, row.CH_ALA),
                            DocumentType = MapCarharTipToDocumentType(row.TrimmedTip),
                            DocumentNumber = !string.IsNullOrWhiteSpace(row.TrimmedEvrak) ? row.TrimmedEvrak : row.TrimmedKnum,
                            Description = !string.IsNullOrWhiteSpace(row.TrimmedAcik) ? row.TrimmedAcik : $"VALRETOR: {row.TrimmedTip}",
                            IsActive = true,
                            CreatedDate = DateTime.UtcNow
                        };

                        ctxClear.CurrentAccountTransactions.Add(carharRecord);
                        result.SuccessCount++;

                        // Path A saves and clears every 200 successes. Rows added after the last
                        // multiple stay pending on this context and are written by a later save in
                        // the transfer step.
                        if (result.SuccessCount % 200 == 0)
                        {
                            await ctxClear.SaveChangesAsync(cancellationToken);
                            ctxClear.ChangeTracker.Clear();
                        }
                    }
                    catch (Exception ex)
                    {
                        // As in the opening loop, the clear below drops every pending movement
                        // since the last batch save. Without SkipErrors the exception then ends
                        // the whole run through the outer handler.
                        result.FailedCount++;
                        if (result.Errors.Count < 50)
                            result.Errors.Add($"CARHAR {row.CH_NUM_YAG_SIRA.Trim()}: {ex.Message}");

                        ctxClear.ChangeTracker.Clear();
                        if (!options.SkipErrors)
                            throw;
                    }
                }
            }
            else
            {
                // ===== PATH B: DB_CARHAR boş — CYRIVIA'deki entity'lerden rebuild =====
                progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = "DB_CARHAR bos, CYRIVIA entity'lerden yeniden olusturuluyor..." });

                // 6a: Satış faturaları → SF / SI
                var salesInvoices = await ctxClear.SalesInvoices
                    .Where(si => si.IsActive && si.CustomerId > 0 && si.TotalAmount > 0)
                    .Select(si => new { si.Id, si.InvoiceNumber, si.InvoiceDate, si.DueDate, si.CustomerId, si.TotalAmount, si.InvoiceTypeCode })
                    .AsNoTracking()
                    .ToListAsync(cancellationToken);

                // Only active invoices with a customer and a positive total are loaded. An IADE
                // invoice becomes a credit to the customer under an SI- number, any other type a
                // debit under SF-, and DocumentId links back to the invoice.
                foreach (var inv in salesInvoices)
                {
                    var isReturn = inv.InvoiceTypeCode == "IADE";
                    ctxClear.CurrentAccountTransactions.Add(new CurrentAccountTransaction
                    {
                        TransactionNumber = isReturn ? $"SI-{inv.InvoiceNumber}" : $"SF-{inv.InvoiceNumber}",
                        TransactionDate = inv.InvoiceDate,
                        DueDate = inv.DueDate,
                        AccountType = CurrentAccountType.Customer,
                        CustomerId = inv.CustomerId,
                        TransactionType = isReturn ? CurrentTransactionType.SALES_RETURN : CurrentTransactionType.SALES_INVOICE,
                        DebitAmount = isReturn ? 0 : inv.TotalAmount,
                        CreditAmount = isReturn ? inv.TotalAmount : 0,
                        CurrencyId = 1,
                        ExchangeRate = 1,
                        AmountInLocalCurrency = inv.TotalAmount,
                        DocumentType = isReturn ? "RETURN" : "INVOICE",
                        DocumentId = inv.Id,
                        DocumentNumber = inv.InvoiceNumber,
                        Description = isReturn ? $"Satis iadesi: {inv.InvoiceNumber}" : $"Satis faturasi: {inv.InvoiceNumber}",
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    });
                    result.SuccessCount++;
                }
                // Each Path B stage ends with one save. A failure there drops the whole stage and
                // becomes a warning, not a failure, while SuccessCount has already been raised for
                // those records.
                try
                {
                    await ctxClear.SaveChangesAsync(cancellationToken);
                }
                catch (Exception ex2)
                {
                    result.Warnings.Add($"6a save: {ex2.InnerException?.Message ?? ex2.Message}");
                }
                // Clearing after each stage, whether or not the save worked, keeps the next stage
                // from saving this stage's entities again.
                ctxClear.ChangeTracker.Clear();

                // 6b: Alış faturaları → AF / AF-IADE
                var purchaseInvoices = await ctxClear.PurchaseInvoices
                    .Where(pi => pi.IsActive && pi.SupplierId > 0 && pi.TotalAmount > 0)
                    .Select(pi => new { pi.Id, pi.InvoiceNumber, pi.InvoiceDate, pi.DueDate, pi.SupplierId, pi.TotalAmount, pi.InvoiceTypeCode })
                    .AsNoTracking()
                    .ToListAsync(cancellationToken);

                // Purchase invoices mirror the sales rule on the supplier side: an IADE invoice
                // debits the supplier under AF-IADE-, any other type credits it under AF-.
                // Example: a 2500 purchase invoice gives CreditAmount 2500, and its return gives
                // DebitAmount 2500.
                foreach (var inv in purchaseInvoices)
                {
                    var isReturn = inv.InvoiceTypeCode == "IADE";
                    ctxClear.CurrentAccountTransactions.Add(new CurrentAccountTransaction
                    {
                        TransactionNumber = isReturn ? $"AF-IADE-{inv.InvoiceNumber}" : $"AF-{inv.InvoiceNumber}",
                        TransactionDate = inv.InvoiceDate,
                        DueDate = inv.DueDate,
                        AccountType = CurrentAccountType.Supplier,
                        SupplierId = inv.SupplierId,
                        TransactionType = isReturn ? CurrentTransactionType.PURCHASE_RETURN : CurrentTransactionType.PURCHASE_INVOICE,
                        DebitAmount = isReturn ? inv.TotalAmount : 0,
                        CreditAmount = isReturn ? 0 : inv.TotalAmount,
                        CurrencyId = 1,
                        ExchangeRate = 1,
                        AmountInLocalCurrency = inv.TotalAmount,
                        DocumentType = isReturn ? "RETURN" : "INVOICE",
                        DocumentId = inv.Id,
                        DocumentNumber = inv.InvoiceNumber,
                        Description = isReturn ? $"Alis iadesi: {inv.InvoiceNumber}" : $"Alis faturasi: {inv.InvoiceNumber}",
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    });
                    result.SuccessCount++;
                }
                try
                {
                    await ctxClear.SaveChangesAsync(cancellationToken);
                }
                catch (Exception ex2)
                {
                    result.Warnings.Add($"6b save: {ex2.InnerException?.Message ?? ex2.Message}");
                }
                ctxClear.ChangeTracker.Clear();

                // 6c: Tahsilat → TAH, Tediye → TED
                var validCustomerIds = await ctxClear.BusinessPartners
                    .Where(bp => bp.IsActive || !bp.IsActive)
                    .Select(bp => bp.Id)
                    .ToHashSetAsync(cancellationToken);
                var validSupplierIds = validCustomerIds;

                var receipts = await ctxClear.PaymentReceipts
                    .Where(pr => pr.IsActive && pr.Amount > 0)
                    .Select(pr => new { pr.Id, pr.ReceiptNumber, pr.ReceiptDate, pr.ReceiptType, pr.CustomerId, pr.SupplierId, pr.Amount, pr.Description })
                    .AsNoTracking()
                    .ToListAsync(cancellationToken);

                // A collection with a customer credits that customer under TAH-, and a payment
                // with a supplier debits that supplier under TED-. A receipt of any other type, or
                // one lacking the matching party, is neither written nor counted as skipped.
                foreach (var receipt in receipts)
                {
                    if (receipt.ReceiptType == PaymentReceiptType.Collection && receipt.CustomerId is not null && validCustomerIds.Contains(receipt.CustomerId.Value))
                    {
                        ctxClear.CurrentAccountTransactions.Add(new CurrentAccountTransaction
                        {
                            TransactionNumber = $"TAH-{receipt.ReceiptNumber}",
                            TransactionDate = receipt.ReceiptDate,
                            AccountType = CurrentAccountType.Customer,
                            CustomerId = receipt.CustomerId,
                            TransactionType = CurrentTransactionType.Collection,
                            DebitAmount = 0,
                            CreditAmount = receipt.Amount,
                            CurrencyId = 1,
                            ExchangeRate = 1,
                            AmountInLocalCurrency = receipt.Amount,
                            DocumentType = "RECEIPT",
                            DocumentId = receipt.Id,
                            DocumentNumber = receipt.ReceiptNumber,
                            Description = receipt.Description ?? $"Tahsilat: {receipt.ReceiptNumber}",
                            IsActive = true,
                            CreatedDate = DateTime.UtcNow
                        });
                        result.SuccessCount++;
                    }
                    else if (receipt.ReceiptType == PaymentReceiptType.Payment && receipt.SupplierId is not null && validSupplierIds.Contains(receipt.SupplierId.Value))
                    {
                        ctxClear.CurrentAccountTransactions.Add(new CurrentAccountTransaction
                        {
                            TransactionNumber = $"TED-{receipt.ReceiptNumber}",
                            TransactionDate = receipt.ReceiptDate,
                            AccountType = CurrentAccountType.Supplier,
                            SupplierId = receipt.SupplierId,
                            TransactionType = CurrentTransactionType.Payment,
                            DebitAmount = receipt.Amount,
                            CreditAmount = 0,
                            CurrencyId = 1,
                            ExchangeRate = 1,
                            AmountInLocalCurrency = receipt.Amount,
                            DocumentType = "RECEIPT",
                            DocumentId = receipt.Id,
                            DocumentNumber = receipt.ReceiptNumber,
                            Description = receipt.Description ?? $"Tediye: {receipt.ReceiptNumber}",
                            IsActive = true,
                            CreatedDate = DateTime.UtcNow
                        });
                        result.SuccessCount++;
                    }
                }
                try
                {
                    await ctxClear.SaveChangesAsync(cancellationToken);
                }
                catch (Exception ex2)
                {
                    result.Warnings.Add($"6c save: {ex2.InnerException?.Message ?? ex2.Message}");
                }
                ctxClear.ChangeTracker.Clear();

                // 6d: Çekler → CEK / CEK-CIR
                var checks = await ctxClear.Checks
                    .Where(c => c.IsActive && c.Amount > 0)
                    .Select(c => new { c.Id, c.PortfolioNumber, c.CheckNumber, c.IssueDate, c.DueDate, c.Amount, c.Direction, c.CustomerId, c.SupplierId, c.EndorsedToSupplierId, c.EndorsedToCustomerId })
                    .AsNoTracking()
                    .ToListAsync(cancellationToken);

                foreach (var chk in checks)
                {
                    // checkRef falls back from the portfolio number to the check number to the
                    // check's Id. It supplies both the TransactionNumber suffix and
                    // DocumentNumber.
                    var checkRef = chk.PortfolioNumber ?? chk.CheckNumber ?? chk.Id.ToString();
                    // A received check with a customer credits that customer, and an issued check
                    // with a supplier debits that supplier. The endorsement branch below is a
                    // separate if, so an issued check with both a supplier and an endorsement
                    // supplier yields two debit records.
                    if (chk.Direction == CheckDirection.RECEIVED && chk.CustomerId is not null)
                    {
                        ctxClear.CurrentAccountTransactions.Add(new CurrentAccountTransaction
                        {
                            TransactionNumber = $"CEK-{checkRef}",
                            TransactionDate = chk.IssueDate,
                            DueDate = chk.DueDate,
                            AccountType = CurrentAccountType.Customer,
                            CustomerId = chk.CustomerId,
                            TransactionType = CurrentTransactionType.CUSTOMER_CHECK,
                            DebitAmount = 0,
                            CreditAmount = chk.Amount,
                            CurrencyId = 1,
                            ExchangeRate = 1,
                            AmountInLocalCurrency = chk.Amount,
                            DocumentType = "CHECK",
                            DocumentId = chk.Id,
                            DocumentNumber = checkRef,
                            Description = $"Alınan çek: {checkRef}",
                            IsActive = true,
                            CreatedDate = DateTime.UtcNow
                        });
                        result.SuccessCount++;
                    }
                    if (chk.Direction == CheckDirection.ISSUED && chk.SupplierId is not null)
                    {
                        ctxClear.CurrentAccountTransactions.Add(new CurrentAccountTransaction
                        {
                            TransactionNumber = $"CEK-{checkRef}",
                            TransactionDate = chk.IssueDate,
                            DueDate = chk.DueDate,
                            AccountType = CurrentAccountType.Supplier,
                            SupplierId = chk.SupplierId,
                            TransactionType = CurrentTransactionType.SUPPLIER_CHECK,
                            DebitAmount = chk.Amount,
                            CreditAmount = 0,
                            CurrencyId = 1,
                            ExchangeRate = 1,
                            AmountInLocalCurrency = chk.Amount,
                            DocumentType = "CHECK",
                            DocumentId = chk.Id,
                            DocumentNumber = checkRef,
                            Description = $"Verilen çek: {checkRef}",
                            IsActive = true,
                            CreatedDate = DateTime.UtcNow
                        });
                        result.SuccessCount++;
                    }

                    // Ciro edilen çek → ciro edilen tedarikçiye borç kaydı
                    if (chk.Direction == CheckDirection.ISSUED && chk.EndorsedToSupplierId is not null)
                    {
                        ctxClear.CurrentAccountTransactions.Add(new CurrentAccountTransaction
                        {
                            TransactionNumber = $"CEK-CIR-{checkRef}",
                            TransactionDate = chk.IssueDate,
                            DueDate = chk.DueDate,
                            AccountType = CurrentAccountType.Supplier,
                            SupplierId = chk.EndorsedToSupplierId,
                            TransactionType = CurrentTransactionType.SUPPLIER_CHECK,
                            DebitAmount = chk.Amount,
                            CreditAmount = 0,
                            CurrencyId = 1,
                            ExchangeRate = 1,
                            AmountInLocalCurrency = chk.Amount,
                            DocumentType = "CHECK",
                            DocumentId = chk.Id,
                            DocumentNumber = checkRef,
                            Description = $"Ciro edilen çek: {checkRef}",
                            IsActive = true,
                            CreatedDate = DateTime.UtcNow
                        });
                        result.SuccessCount++;
                    }
                }
                try
                {
                    await ctxClear.SaveChangesAsync(cancellationToken);
                }
                catch (Exception ex2)
                {
                    result.Warnings.Add($"6d save: {ex2.InnerException?.Message ?? ex2.Message}");
                }
                ctxClear.ChangeTracker.Clear();

                // Müşteri bazında entity iade satış toplamları
                foreach (var inv in salesInvoices.Where(x => x.InvoiceTypeCode == "IADE"))
                {
                    // Sales return totals are summed per customer from the invoice list loaded in
                    // 6a, whether or not the 6a save succeeded. Example: returns of 300 and 200
                    // for one customer give 500.
                    if (!iadeSatisTotals.ContainsKey(inv.CustomerId))
                        iadeSatisTotals[inv.CustomerId] = 0;
                    iadeSatisTotals[inv.CustomerId] += inv.TotalAmount;
                }

                // 6e: Gider fişleri (GD-) → GD-CAT
                var jeDetails = await ctxClear.Set<JournalEntryDetail>()
                    .Where(jd => jd.JournalEntry.EntryNumber.StartsWith("GD-") &&
                           (jd.CustomerId != null || jd.SupplierId != null) &&
                           jd.CreditAmount > 0)
                    .Select(jd => new { jd.Id, EntryNumber = jd.JournalEntry.EntryNumber, EntryDate = jd.JournalEntry.EntryDate, jd.CustomerId, jd.SupplierId, jd.CreditAmount, jd.Description })
                    .AsNoTracking()
                    .ToListAsync(cancellationToken);

                // Detail lines come from journal entries numbered GD- that name a customer or
                // supplier and carry a credit. When CustomerId is set the record is a customer
                // collection, otherwise a supplier payment, and both ids are copied as loaded. All
                // lines of one entry share the same GD-CAT- transaction number.
                foreach (var je in jeDetails)
                {
                    var isCust = je.CustomerId != null;
                    ctxClear.CurrentAccountTransactions.Add(new CurrentAccountTransaction
                    {
                        TransactionNumber = $"GD-CAT-{je.EntryNumber}",
                        TransactionDate = je.EntryDate,
                        AccountType = isCust ? CurrentAccountType.Customer : CurrentAccountType.Supplier,
                        CustomerId = je.CustomerId,
                        SupplierId = je.SupplierId,
                        TransactionType = isCust ? CurrentTransactionType.Collection : CurrentTransactionType.Payment,
                        DebitAmount = 0,
                        CreditAmount = je.CreditAmount,
                        CurrencyId = 1,
                        ExchangeRate = 1,
                        AmountInLocalCurrency = je.CreditAmount,
                        DocumentType = "EXPENSE",
                        DocumentNumber = je.EntryNumber,
                        Description = je.Description ?? $"Gider fişi: {je.EntryNumber}",
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    });
                    result.SuccessCount++;
                }
                try
                {
                    await ctxClear.SaveChangesAsync(cancellationToken);
                }
                catch (Exception ex2)
                {
                    result.Warnings.Add($"6e save: {ex2.InnerException?.Message ?? ex2.Message}");
                }
                ctxClear.ChangeTracker.Clear();

                // İş ortağı bazında entity gider toplamları
                foreach (var je in jeDetails)
                {
                    // iadeAlisTotals collects these expense credits per partner, keyed by
                    // CustomerId when set and otherwise SupplierId. A line with neither would map
                    // to 0 and is skipped.
                    var partnerId = je.CustomerId ?? je.SupplierId ?? 0;
                    if (partnerId != 0)
                    {
                        if (!iadeAlisTotals.ContainsKey(partnerId))
                            iadeAlisTotals[partnerId] = 0;
                        iadeAlisTotals[partnerId] += je.CreditAmount;
                    }
                }
            }

            // ===== Adım 6f: DB_VIRMANLAR'dan cari virmanlar =====
            progress?.Report(new MigrationProgress
            {
                Module = result.Module,
                CurrentOperation = "DB_VIRMANLAR'dan cari virmanlar okunuyor..."
            });

            // Transfers are read in full on every run; the CHNO IN clause used for movements and
            // openings is not applied here. Partners outside a filtered set simply miss the
            // lookup.
            var virmanRows = new List<ValretorTransferDto>();
            await using (var vConn = new SqlConnection(connectionString))
            {
                await vConn.OpenAsync(cancellationToken);
                var virmanSql = @"SELECT VM_NUM, VM_TAR, VM_ACHNO, VM_ACHADI, VM_BCHNO, VM_BCHADI,
                                          VM_TUTAR, VM_PARA, VM_KUR, VM_DOVIZ, VM_TIP, VM_EVRAK,
                                          VM_ISIM, VM_ACIKLAMA, VM_ABANKA, VM_BBANKA, VM_IPTAL
                                   FROM DB_VIRMANLAR ORDER BY VM_NUM";
                await using var vCmd = new SqlCommand(virmanSql, vConn);
                vCmd.CommandTimeout = 300;
                await using var reader = await vCmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    virmanRows.Add(new ValretorTransferDto
                    {
                        VM_NUM = SafeGetString(reader, 0),
                        VM_TAR = SafeGetString(reader, 1),
                        VM_ACHNO = SafeGetString(reader, 2),
                        VM_ACHADI = SafeGetString(reader, 3),
                        VM_BCHNO = SafeGetString(reader, 4),
                        VM_BCHADI = SafeGetString(reader, 5),
                        VM_TUTAR = SafeGetDecimal(reader, 6),
                        VM_PARA = SafeGetString(reader, 7),
                        VM_KUR = SafeGetDecimal(reader, 8),
                        VM_DOVIZ = SafeGetDecimal(reader, 9),
                        VM_TIP = SafeGetString(reader, 10),
                        VM_EVRAK = SafeGetString(reader, 11),
                        VM_ISIM = SafeGetString(reader, 12),
                        VM_ACIKLAMA = SafeGetString(reader, 13),
                        VM_ABANKA = SafeGetString(reader, 14),
                        VM_BBANKA = SafeGetString(reader, 15),
                        VM_IPTAL = SafeGetString(reader, 16)
                    });
                }
            }

            var virmanProcessed = 0;
            foreach (var vm in virmanRows)
            {
                // Cancelled or zero-amount transfers are skipped, as are transfers where neither
                // side categorizes as MUSTERI or TEDARIKCI. These skips do not touch SkippedCount.
                if (vm.IsCancelled || vm.VM_TUTAR == 0) continue;
                var acht = vm.VM_ACHNO.Trim();
                var bcht = vm.VM_BCHNO.Trim();
                var achCat = CategorizeAccountCode(acht);
                var bchCat = CategorizeAccountCode(bcht);
                var relevant = achCat == "MUSTERI" || achCat == "TEDARIKCI";
                var relevantB = bchCat == "MUSTERI" || bchCat == "TEDARIKCI";
                if (!relevant && !relevantB) continue;

                // Each relevant side becomes its own record: the A side is credited and the B side
                // debited with the full amount. Example: a 1000 transfer from customer A to
                // supplier B gives the customer CreditAmount 1000 and the supplier DebitAmount
                // 1000, both under the same VM- number.
                var accounts = new List<(string cdkno, string cat, bool isA)>();
                if (relevant) accounts.Add((acht, achCat, true));
                if (relevantB) accounts.Add((bcht, bchCat, false));

                foreach (var (cdkno, cat, isA) in accounts)
                {
                    // The lookup tries the normalized form of the dash-to-dot code, then the raw
                    // code, then the dash-to-dot code. A side whose partner is not found is
                    // dropped without a warning or skipped count.
                    var normalized = NormalizeValretorCode(cdkno.Replace("-", "."));
                    if (!partnerLookup.TryGetValue(normalized, out var partner) && !partnerLookup.TryGetValue(cdkno, out partner) && !partnerLookup.TryGetValue(cdkno.Replace("-", "."), out partner))
                    {
                        continue;
                    }

                    // In this step the category from CategorizeAccountCode decides the customer or
                    // supplier side, not the partner's stored type.
                    var isCust2 = cat == "MUSTERI";

                    var vmDate = ParseValretorDate(vm.VM_TAR.Trim(), DateTime.Today);
                    // A 10-character date with dashes is reparsed with DateTime.TryParse, so ISO
                    // dates are not left to ParseValretorDate. Parsing follows the current culture.
                    if (vm.VM_TAR.Trim().Length == 10 && vm.VM_TAR.Contains('-'))
                    {
                        // Zaten "YYYY-MM-DD" formatında ise doğrudan parse et
                        if (DateTime.TryParse(vm.VM_TAR.Trim(), out var sqlParsed))
                            vmDate = sqlParsed;
                    }

                    // TransactionType follows the category only: Collection for a customer side,
                    // Payment for a supplier side, whichever side of the transfer it is on.
                    // DocumentNumber falls back from VM_EVRAK to the transfer number, and
                    // Description falls back from VM_ACIKLAMA to VM_ISIM to an A → B text.
                    var vmRecord = new CurrentAccountTransaction
                    {
                        TransactionNumber = $"VM-{vm.TrimmedNum}",
                        TransactionDate = vmDate,
                        AccountType = isCust2 ? CurrentAccountType.Customer : CurrentAccountType.Supplier,
                        CustomerId = isCust2 ? partner.Id : null,
                        SupplierId = isCust2 ? null : partner.Id,
                        TransactionType = isCust2 ? CurrentTransactionType.Collection : CurrentTransactionType.Payment,
                        DebitAmount = isA ? 0 : vm.VM_TUTAR,
                        CreditAmount = isA ? vm.VM_TUTAR : 0,
                        CurrencyId = DetermineReceiptCurrency(vm.VM_PARA.Trim()),
                        ExchangeRate = vm.VM_KUR > 0 ? vm.VM_KUR : 1,
                        AmountInLocalCurrency = vm.VM_TUTAR,
                        DocumentType = "TRANSFER",
                        DocumentNumber = !string.IsNullOrWhiteSpace(vm.VM_EVRAK.Trim()) ? vm.VM_EVRAK.Trim() : vm.TrimmedNum,
                        Description = !string.IsNullOrWhiteSpace(vm.VM_ACIKLAMA.Trim()) ? vm.VM_ACIKLAMA.Trim()
                            : !string.IsNullOrWhiteSpace(vm.VM_ISIM.Trim()) ? vm.VM_ISIM.Trim()
                            : $"Virman: {acht} → {bcht}",
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    };

                    ctxClear.CurrentAccountTransactions.Add(vmRecord);
                    virmanProcessed++;
                    result.SuccessCount++;
                }

                // The batch check runs once per relevant transfer. It also fires while
                // virmanProcessed is still 0, and again on later transfers that add nothing while
                // the count rests on a multiple of 200. A failed batch save is only a warning, and
                // the clear then drops those records.
                if (virmanProcessed % 200 == 0)
                {
                    try
                    {
                        await ctxClear.SaveChangesAsync(cancellationToken);
                        ctxClear.ChangeTracker.Clear();
                    }
                    catch (Exception ex2)
                    {
                        result.Warnings.Add($"6f batch save: {ex2.InnerException?.Message ?? ex2.Message}");
                        ctxClear.ChangeTracker.Clear();
                    }
                }
            }
            // This final save flushes whatever the transfer loop left pending, including any Path
            // A movements that no batch save in that loop picked up.
            try
            {
                await ctxClear.SaveChangesAsync(cancellationToken);
            }
            catch (Exception ex2)
            {
                result.Warnings.Add($"6f save: {ex2.InnerException?.Message ?? ex2.Message}");
            }
            ctxClear.ChangeTracker.Clear();

            if (virmanProcessed > 0)
                result.Warnings.Add($"DB_VIRMANLAR'dan {virmanProcessed} cari virman kaydı oluşturuldu.");

            // ===== Adım 6g: DB_ERP_FISDATA'dan MF/TH/TD hareketleri (yalnızca DB_CARHAR boşsa) =====
            // A1/A2 (kapama) ve GD (gider) satırları yazılmaz; entity toplamlarıyla farkları için toplanır.
            if (carharRows.Count == 0)
            {
                // This step runs only when Path B ran, so its records are always added alongside
                // the entity rebuild.
                progress?.Report(new MigrationProgress
                {
                    Module = result.Module,
                    CurrentOperation = "DB_ERP_FISDATA'dan A1/GD/MF/TH/TD hareketleri okunuyor (dedup)..."
                });

                var fisdataRows = new List<ValretorFisdataDto>();
                await using (var fConn = new SqlConnection(connectionString))
                {
                    await fConn.OpenAsync(cancellationToken);
                    // The query keeps accounts whose code starts with 120 or 320 and rows whose
                    // FSD_MNUM_SIRA begins with A1, A2, GD, MF, TH or TD. Like the transfer query,
                    // it ignores the CHNO IN clause.
                    var fisdataSql = @"SELECT FSD_MNUM_SIRA, FSD_CHNO, FSD_CHADI, FSD_TAR, FSD_VTAR,
                                         FSD_BOR, FSD_ALA, FSD_DBOR, FSD_DALA, FSD_PARA, FSD_KUR,
                                         FSD_EVRAK_NO, FSD_ACIK
                                  FROM DB_ERP_FISDATA
                                  WHERE (FSD_CHNO LIKE '120%' OR FSD_CHNO LIKE '320%')
                                    AND LEFT(FSD_MNUM_SIRA,2) IN ('A1','A2','GD','MF','TH','TD')
                                  ORDER BY FSD_CHNO, FSD_TAR";
                    await using var fCmd = new SqlCommand(fisdataSql, fConn);
                    fCmd.CommandTimeout = 300;
                    await using var reader = await fCmd.ExecuteReaderAsync(cancellationToken);
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        fisdataRows.Add(new ValretorFisdataDto
                        {
                            FSD_MNUM_SIRA = SafeGetString(reader, 0),
                            FSD_CHNO = SafeGetString(reader, 1),
                            FSD_CHADI = SafeGetString(reader, 2),
                            FSD_TAR = SafeGetString(reader, 3),
                            FSD_VTAR = SafeGetString(reader, 4),
                            FSD_BOR = SafeGetDecimal(reader, 5),
                            FSD_ALA = SafeGetDecimal(reader, 6),
                            FSD_DBOR = SafeGetDecimal(reader, 7),
                            FSD_DALA = SafeGetDecimal(reader, 8),
                            FSD_PARA = SafeGetString(reader, 9),
                            FSD_KUR = SafeGetDecimal(reader, 10),
                            FSD_EVRAK = SafeGetString(reader, 11),
                            FSD_ACIK = SafeGetString(reader, 12)
                        });
                    }
                }

                // İş ortağı bazında FISDATA borç/alacak toplamları
                var kapamaTotals = new Dictionary<int, (decimal TotalBor, decimal TotalAla)>(); // A1/A2
                var giderTotals = new Dictionary<int, (decimal TotalBor, decimal TotalAla)>();  // GD

                var mfProcessed = 0;
                foreach (var row in fisdataRows)
                {
                    // Rows with zero on both sides are dropped before the lookup. Rows whose
                    // account misses all three lookup keys are dropped without a warning or
                    // skipped count.
                    if (row.FSD_BOR == 0 && row.FSD_ALA == 0)
                        continue;

                    var trimmedChno = NormalizeValretorCode(row.FSD_CHNO.Trim());
                    var trimmedChnoDot = row.FSD_CHNO.Trim();

                    if (!partnerLookup.TryGetValue(trimmedChno, out var finalPartner) &&
                        !partnerLookup.TryGetValue(trimmedChnoDot, out finalPartner) &&
                        !partnerLookup.TryGetValue(trimmedChnoDot.Replace("-", "."), out finalPartner))
                        continue;

                    var finalIsCustomer = finalPartner.Type == BusinessPartnerType.Customer;
                    var trh = row.TipCode;

                    // A1 and A2 rows are only summed per partner into kapamaTotals, and GD rows
                    // into giderTotals; the other rows are written as records. Example: two A1
                    // rows with FSD_ALA 300 and 200 for one partner leave (0, 500).
                    if (trh == "A1" || trh == "A2")
                    {
                        // Kapama kayıtları yazılmaz — iade fark hesabı için toplanır
                        if (!kapamaTotals.TryGetValue(finalPartner.Id, out var existingBor))
                            existingBor = (0, 0);
                        kapamaTotals[finalPartner.Id] = (
                            existingBor.TotalBor + row.FSD_BOR,
                            existingBor.TotalAla + row.FSD_ALA
                        );
                        continue;
                    }
                    else if (trh == "GD")
                    {
                        // Gider fişleri yazılmaz — gider fark hesabı için toplanır
                        if (!giderTotals.TryGetValue(finalPartner.Id, out var existingBor2))
                            existingBor2 = (0, 0);
                        giderTotals[finalPartner.Id] = (
                            existingBor2.TotalBor + row.FSD_BOR,
                            existingBor2.TotalAla + row.FSD_ALA
                        );
                        continue;
                    }
                    else
                    {
                        // MF (Muhasebe), TH (Tahsilat), TD (Ödeme) → direkt ekle
                        var transactionType = trh switch
                        {
                            "TH" => CurrentTransactionType.Collection,
                            "TD" => CurrentTransactionType.Payment,
                            "MF" => CurrentTransactionType.ADJUSTMENT,
                            _ => CurrentTransactionType.OPENING_BALANCE
                        };
                        // MF, TH and TD map to ADJUSTMENT/ACCOUNTING, Collection/RECEIPT and
                        // Payment/PAYMENT. Any other code that reaches this branch falls to
                        // OPENING_BALANCE and OTHER.
                        var docType = trh switch
                        {
                            "TH" => "RECEIPT",
                            "TD" => "PAYMENT",
                            "MF" => "ACCOUNTING",
                            _ => "OTHER"
                        };
                        // A blank FSD_VTAR leaves DueDate null; otherwise it is parsed with the
                        // transaction date as ParseValretorDate's second argument.
                        var txDate = ParseValretorDate(row.FSD_TAR.Trim(), DateTime.Today);
                        var vadeDate = !string.IsNullOrWhiteSpace(row.FSD_VTAR.Trim())
                            ? (DateTime?)ParseValretorDate(row.FSD_VTAR.Trim(), txDate)
                            : null;

                        // AmountInLocalCurrency takes the debit when it is positive, else the
                        // credit, and a rate of zero or less becomes 1. The FD- number comes from
                        // FSD_MNUM_SIRA, and Description falls back to the account name.
                        var cat = new CurrentAccountTransaction
                        {
                            TransactionNumber = $"FD-{row.FSD_MNUM_SIRA.Trim()}",
                            TransactionDate = txDate,
                            DueDate = vadeDate,
                            AccountType = finalIsCustomer ? CurrentAccountType.Customer : CurrentAccountType.Supplier,
                            CustomerId = finalIsCustomer ? finalPartner.Id : null,
                            SupplierId = finalIsCustomer ? null : finalPartner.Id,
                            TransactionType = transactionType,
                            DebitAmount = row.FSD_BOR,
                            CreditAmount = row.FSD_ALA,
                            CurrencyId = DetermineReceiptCurrency(row.FSD_PARA.Trim()),
                            ExchangeRate = row.FSD_KUR > 0 ? row.FSD_KUR : 1,
                            AmountInLocalCurrency = row.FSD_BOR > 0 ? row.FSD_BOR : row.FSD_ALA,
                            DocumentType = docType,
                            DocumentNumber = row.FSD_EVRAK.Trim(),
                            Description = !string.IsNullOrWhiteSpace(row.FSD_ACIK.Trim()) ? row.FSD_ACIK.Trim() : row.FSD_CHADI.Trim(),
                            IsActive = true,
                            CreatedDate = DateTime.UtcNow
                        };
                        ctxClear.CurrentAccountTransactions.Add(cat);
                        mfProcessed++;
                        result.SuccessCount++;

                        // This step batches every 500 of its own records, counted by mfProcessed
                        // rather than SuccessCount. A failed batch save is only a warning, and the
                        // clear drops that batch.
                        if (mfProcessed % 500 == 0)
                        {
                            try
                            {
                                await ctxClear.SaveChangesAsync(cancellationToken);
                                ctxClear.ChangeTracker.Clear();
                            }
                            catch (Exception ex2)
                            {
                                result.Warnings.Add($"6g batch save: {ex2.InnerException?.Message ?? ex2.Message}");
                                ctxClear.ChangeTracker.Clear();
                            }
                        }
                    }
                }

                try
                {
                    await ctxClear.SaveChangesAsync(cancellationToken);
                }
                catch (Exception ex2)
                {
                    result.Warnings.Add($"6g save: {ex2.InnerException?.Message ?? ex2.Message}");
                }
                ctxClear.ChangeTracker.Clear();

                // İade fark: FISDATA A1/A2 alacak toplamı − entity iade satış toplamı
                var iadeSatisDedup = 0;
                // Only partners with A1/A2 rows get a return difference, so a partner with entity
                // returns but no such rows produces nothing here.
                foreach (var (partnerId, totals) in kapamaTotals)
                {
                    var entityIade = iadeSatisTotals.GetValueOrDefault(partnerId, 0m);
                    // Example: A1/A2 credits of 500 against entity returns of 350 give fark 150,
                    // written as CreditAmount 150. With entity returns of 600, fark is -100:
                    // CreditAmount is 0, and with a zero debit total the record is still written,
                    // with AmountInLocalCurrency 100.
                    var fark = totals.TotalAla - entityIade;
                    var borc = totals.TotalBor;

                    // A record is written when either the difference or the A1/A2 debit total
                    // reaches 0.01 in magnitude; smaller residues count as zero.
                    if (Math.Abs(fark) >= 0.01m || Math.Abs(borc) >= 0.01m)
                    {
                        // The side is chosen by scanning every lookup value for an entry with this
                        // id and Customer type. A partner reached only through supplier entries is
                        // booked as a supplier purchase return.
                        var isCustomer = partnerLookup.Values.Any(v => v.Id == partnerId && v.Type == BusinessPartnerType.Customer);
                        // Difference records are dated DateTime.Today and numbered by partner id,
                        // so there is at most one per partner in each difference loop.
                        ctxClear.CurrentAccountTransactions.Add(new CurrentAccountTransaction
                        {
                            TransactionNumber = $"FD-IADE-FARK-{partnerId}",
                            TransactionDate = DateTime.Today,
                            AccountType = isCustomer ? CurrentAccountType.Customer : CurrentAccountType.Supplier,
                            CustomerId = isCustomer ? partnerId : null,
                            SupplierId = isCustomer ? null : partnerId,
                            TransactionType = isCustomer ? CurrentTransactionType.SALES_RETURN : CurrentTransactionType.PURCHASE_RETURN,
                            DebitAmount = borc > 0 ? borc : 0,
                            CreditAmount = fark > 0 ? fark : 0,
                            CurrencyId = 1,
                            ExchangeRate = 1,
                            AmountInLocalCurrency = Math.Abs(fark) > Math.Abs(borc) ? Math.Abs(fark) : Math.Abs(borc),
                            DocumentType = "RETURN_DIFF",
                            DocumentNumber = $"IADE-FARK-{partnerId}",
                            Description = $"İade fark düzeltme: FISDATA={totals.TotalAla:F2} Entity={entityIade:F2} Fark={fark:F2}",
                            IsActive = true,
                            CreatedDate = DateTime.UtcNow
                        });
                        iadeSatisDedup++;
                        result.SuccessCount++;
                    }
                }

                // Gider fark: FISDATA GD alacak toplamı − entity gider fişi toplamı
                var iadeAlisDedup = 0;
                // Expense differences use the same arithmetic against the 6e totals: FISDATA GD
                // credits minus entity expense credits, with the GD debits as the debit side.
                // Example: GD credits of 800 against entity credits of 800, with no debits, give
                // no record.
                foreach (var (partnerId, totals) in giderTotals)
                {
                    var entityGider = iadeAlisTotals.GetValueOrDefault(partnerId, 0m);
                    var farkAlis = totals.TotalAla - entityGider;
                    var borcAlis = totals.TotalBor;

                    if (Math.Abs(farkAlis) >= 0.01m || Math.Abs(borcAlis) >= 0.01m)
                    {
                        var isCustomer2 = partnerLookup.Values.Any(v => v.Id == partnerId && v.Type == BusinessPartnerType.Customer);
                        ctxClear.CurrentAccountTransactions.Add(new CurrentAccountTransaction
                        {
                            TransactionNumber = $"FD-GIDER-FARK-{partnerId}",
                            TransactionDate = DateTime.Today,
                            AccountType = isCustomer2 ? CurrentAccountType.Customer : CurrentAccountType.Supplier,
                            CustomerId = isCustomer2 ? partnerId : null,
                            SupplierId = isCustomer2 ? null : partnerId,
                            TransactionType = CurrentTransactionType.ADJUSTMENT,
                            DebitAmount = borcAlis > 0 ? borcAlis : 0,
                            CreditAmount = farkAlis > 0 ? farkAlis : 0,
                            CurrencyId = 1,
                            ExchangeRate = 1,
                            AmountInLocalCurrency = Math.Abs(farkAlis) > Math.Abs(borcAlis) ? Math.Abs(farkAlis) : Math.Abs(borcAlis),
                            DocumentType = "EXPENSE_DIFF",
                            DocumentNumber = $"GIDER-FARK-{partnerId}",
                            Description = $"Gider fark düzeltme: FISDATA={totals.TotalAla:F2} Entity={entityGider:F2} Fark={farkAlis:F2}",
                            IsActive = true,
                            CreatedDate = DateTime.UtcNow
                        });
                        iadeAlisDedup++;
                        result.SuccessCount++;
                    }
                }

                // One save covers both difference loops. A failure loses all of their records and
                // is reported only as a warning.
                try
                {
                    await ctxClear.SaveChangesAsync(cancellationToken);
                }
                catch (Exception ex2)
                {
                    result.Warnings.Add($"6g-dedup save: {ex2.InnerException?.Message ?? ex2.Message}");
                }
                ctxClear.ChangeTracker.Clear();

                // The summary warning appears only when this step wrote something.
                if (mfProcessed > 0 || iadeSatisDedup > 0 || iadeAlisDedup > 0)
                    result.Warnings.Add($"DB_ERP_FISDATA: {mfProcessed} MF/TH/TD + {iadeSatisDedup} iade fark + {iadeAlisDedup} gider fark kaydı oluşturuldu.");
            }

            // ---- Genel Sonuç ----
            result.IsSuccess = result.FailedCount == 0 || options.SkipErrors;
            // With SkipErrors the run counts as successful even if rows failed, and saves wrapped
            // in their own try blocks only add warnings, so they leave IsSuccess untouched. The
            // summary line goes to the front of Warnings so that it is read first.
            result.Warnings.Insert(0,
                carharRows.Count > 0
                    ? $"DB_CARHAR: {carharRows.Count} satir, DEVIR: {deviRows.Count} satir"
                    : $"DB_CARHAR bos — CYRIVIA entity'lerden yeniden olusturuldu. DEVIR: {deviRows.Count} satir");
        }
        catch (Exception ex)
        {
            // Any exception that reaches here marks the whole run failed, whether it is a row
            // error rethrown without SkipErrors or a cancellation. The deletions and the batches
            // saved before it remain.
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }

        // EndTime is set on both the success and the failure path before the result is returned.
        result.EndTime = DateTime.Now;
        return result;
    }
}
