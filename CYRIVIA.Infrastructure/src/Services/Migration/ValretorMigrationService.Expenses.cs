/*
 * Copies expense records from the VALRETOR tables DB_GIDERLER and DB_GIDER_DETAY into posted
 * journal entries, one entry per expense, and returns a MigrationResult with counts, warnings and
 * errors. It first builds in-memory lookups of account codes, partner codes and purchase invoice
 * numbers, then reads every header row and groups the detail rows by expense number. Each expense
 * is then handled in source order: an entry with the same GD- number is deleted, the credited
 * payment account is resolved, debit lines come from the detail rows or from the header alone, and
 * one credit line closes the entry. EnsureValretorCodeBridgeAsync must run before the partner
 * lookup is built. A failing expense either counts as failed and the loop goes on, or it ends the
 * run, depending on options.SkipErrors.
 */
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.DTOs.MDM;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Entities.Finance;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Options;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Infrastructure.Services.Migration;

/// <summary>
/// VALRETOR (GIDERLER) Migration Servisi - Expense modülü migration işlemleri
/// </summary>
public partial class ValretorMigrationService : IValretorMigrationService
{
    /// <summary>
    /// VALRETOR GIDERLER tablosundaki giderleri aktarır (DB_GIDERLER)
    /// </summary>
    public async Task<MigrationResult> MigrateExpensesAsync(
        ValretorConnectionSettings settings,
        MigrationOptions options,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // StartTime and EndTime use local time, while every CreatedDate written below uses UTC.
        var result = new MigrationResult
        {
            Module = "Giderler",
            StartTime = DateTime.Now
        };

        // Any exception that escapes the loop, including one rethrown per expense when SkipErrors
        // is off, ends up in the outer catch. The counts gathered so far stay in the returned
        // result.
        try
        {
            // The code bridge must be loaded before the partner map below, which reads
            // _valretorCodeToPartnerId.
            await EnsureValretorCodeBridgeAsync(settings, ct);

            // The same connection string is used for two separate reads, each on its own
            // connection that is disposed at the end of its block, so the two readers are never
            // open at once.
            var connectionString = settings.GetConnectionString();
            // This context serves only the warm-up queries. The per-expense writes use a second
            // context created further down.
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // ============================================
            // WARM-UP: Cache hesap ve cari maps
            // ============================================
            Dictionary<string, int> accountCodeToId;
            {
                // Every account is loaded once and kept in memory, so the per-expense lookups
                // below make no database round trips for account codes.
                var accountMap = await context.Set<Account>()
                    .AsNoTracking()
                    .Select(a => new { a.Id, a.Code })
                    .ToListAsync(ct);
                // Keys are trimmed and compared case-insensitively. Because TryAdd keeps the first
                // Id, two accounts whose trimmed codes differ only in case map to whichever row
                // the query returned first.
                accountCodeToId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var am in accountMap)
                    accountCodeToId.TryAdd(am.Code.Trim(), am.Id);
            }

            // Maps a partner code spelling to the partner Id and its type. The type later decides
            // whether the credit line carries a CustomerId or a SupplierId.
            Dictionary<string, (int Id, BusinessPartnerType PartnerType)> partnerCodeToId;
            {
                // Only active partners whose code has no ':' are loaded.
                var partners = await context.Set<BusinessPartner>()
                    .Where(p => p.IsActive && !p.PartnerCode.Contains(":"))
                    .AsNoTracking()
                    .Select(p => new { p.Id, p.PartnerCode, p.PartnerType })
                    .ToListAsync(ct);
                partnerCodeToId = new Dictionary<string, (int Id, BusinessPartnerType PartnerType)>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in partners)
                {
                    // Each partner is registered under up to three spellings: the trimmed code,
                    // its NormalizeValretorCode form when that differs, and a form with dashes
                    // turned into dots. For example, "320-01" also gets the key "320.01". TryAdd
                    // keeps the first partner that claims a spelling.
                    var trimmedCode = p.PartnerCode.Trim();
                    partnerCodeToId.TryAdd(trimmedCode, (p.Id, p.PartnerType));
                    var normalizedCode = NormalizeValretorCode(trimmedCode);
                    if (normalizedCode != trimmedCode)
                        partnerCodeToId.TryAdd(normalizedCode, (p.Id, p.PartnerType));
                    var dotVariant = trimmedCode.Replace("-", ".");
                    if (dotVariant != trimmedCode && dotVariant != normalizedCode)
                        partnerCodeToId.TryAdd(dotVariant, (p.Id, p.PartnerType));
                }

                // VALRETOR kodu ile eşleşen carileri de ekle
                foreach (var kv in _valretorCodeToPartnerId)
                {
                    // Bridge codes starting with "320" are tagged Supplier and every other bridge
                    // code is tagged Customer, whatever the partner's stored type is.
                    var pType = kv.Key.StartsWith("320")
                        ? BusinessPartnerType.Supplier
                        : BusinessPartnerType.Customer;
                    // The indexer overwrites, so a bridge entry replaces any key already taken by
                    // a partner code with the same spelling.
                    partnerCodeToId[kv.Key] = (kv.Value, pType);
                }
            }

            // ============================================
            // ADIM 1: VALRETOR GIDERLER tablosundan giderleri oku
            // ============================================
            var valretorExpenses = new List<ValretorExpenseDto>();

            {
                // Header rows are read in full into memory before any write starts, ordered by
                // GD_NUM.
                using var valretorConnection = new SqlConnection(connectionString);
                await valretorConnection.OpenAsync(ct);

                // Column order in this query must match the ordinal indexes passed to
                // SafeGetString and SafeGetDecimal below.
                const string expenseSql = @"SELECT GD_NUM, GD_TAR, GD_CHNO, GD_CHADI, GD_GCHNO, GD_GCHADI,
                                   GD_KCHNO, GD_KCHADI, GD_PARA, GD_KUR, GD_DOVIZ,
                                   GD_TUTAR, GD_KDVY, GD_KDV, GD_YEK, GD_TIP, GD_EVRAK, GD_IPTAL
                            FROM DB_GIDERLER ORDER BY GD_NUM";

                using var expenseCommand = new SqlCommand(expenseSql, valretorConnection);
                using var expenseReader = await expenseCommand.ExecuteReaderAsync(ct);

                while (await expenseReader.ReadAsync(ct))
                {
                    valretorExpenses.Add(new ValretorExpenseDto
                    {
                        GD_NUM = SafeGetString(expenseReader, 0),
                        GD_TAR = SafeGetString(expenseReader, 1),
                        GD_CHNO = SafeGetString(expenseReader, 2),
                        GD_CHADI = SafeGetString(expenseReader, 3),
                        GD_GCHNO = SafeGetString(expenseReader, 4),
                        GD_GCHADI = SafeGetString(expenseReader, 5),
                        GD_KCHNO = SafeGetString(expenseReader, 6),
                        GD_KCHADI = SafeGetString(expenseReader, 7),
                        GD_PARA = SafeGetString(expenseReader, 8),
                        GD_KUR = SafeGetDecimal(expenseReader, 9),
                        GD_DOVIZ = SafeGetDecimal(expenseReader, 10),
                        GD_TUTAR = SafeGetDecimal(expenseReader, 11),
                        GD_KDVY = SafeGetDecimal(expenseReader, 12),
                        GD_KDV = SafeGetDecimal(expenseReader, 13),
                        GD_YEK = SafeGetDecimal(expenseReader, 14),
                        GD_TIP = SafeGetString(expenseReader, 15),
                        GD_EVRAK = SafeGetString(expenseReader, 16),
                        GD_IPTAL = SafeGetString(expenseReader, 17)
                    });
                }
            }

            // TotalRecords counts every row read, including cancelled and blank-number rows that
            // are later skipped.
            result.TotalRecords = valretorExpenses.Count;

            // VALRETOR GIDER_DETAY tablosundan detay satırları oku
            var detailsByGiderNum = new Dictionary<string, List<ValretorExpenseDetailDto>>(StringComparer.OrdinalIgnoreCase);

            {
                // Detail rows are read on a fresh connection after the header reader's block has
                // closed.
                using var detailConnection = new SqlConnection(connectionString);
                await detailConnection.OpenAsync(ct);

                // Ordering by GDT_NUM and GDT_SIRA keeps each expense's detail list in sequence
                // order, which fixes the line numbers and makes the first row the one used for the
                // description.
                const string detailSql = @"SELECT GDT_NUM, GDT_SIRA, GDT_GCHNO, GDT_GCHADI, GDT_KCHNO, GDT_KCHADI,
                                      GDT_KDVY, GDT_TUTAR, GDT_KDV, GDT_YEKUN
                               FROM DB_GIDER_DETAY ORDER BY GDT_NUM, GDT_SIRA";

                using var detailCommand = new SqlCommand(detailSql, detailConnection);
                using var detailReader = await detailCommand.ExecuteReaderAsync(ct);

                while (await detailReader.ReadAsync(ct))
                {
                    var detail = new ValretorExpenseDetailDto
                    {
                        GDT_NUM = SafeGetString(detailReader, 0),
                        GDT_SIRA = SafeGetDecimal(detailReader, 1),
                        GDT_GCHNO = SafeGetString(detailReader, 2),
                        GDT_GCHADI = SafeGetString(detailReader, 3),
                        GDT_KCHNO = SafeGetString(detailReader, 4),
                        GDT_KCHADI = SafeGetString(detailReader, 5),
                        GDT_KDVY = SafeGetDecimal(detailReader, 6),
                        GDT_TUTAR = SafeGetDecimal(detailReader, 7),
                        GDT_KDV = SafeGetDecimal(detailReader, 8),
                        GDT_YEKUN = SafeGetDecimal(detailReader, 9)
                    };

                    // Only detail rows with a non-blank GDT_GCHNO are kept. An expense whose rows
                    // are all blank there is handled by the header-only branch. Keys match
                    // case-insensitively against the expense's TrimmedNum.
                    var key = detail.TrimmedNum;
                    if (!string.IsNullOrWhiteSpace(detail.TrimmedGchno))
                    {
                        if (!detailsByGiderNum.ContainsKey(key))
                            detailsByGiderNum[key] = new List<ValretorExpenseDetailDto>();
                        detailsByGiderNum[key].Add(detail);
                    }
                }
            }

            // ============================================
            // ADIM 2: Journal Entry oluştur (giderleri Muhasebe'ye fiş olarak aktar)
            // ============================================
            await using var dbContext = await _contextFactory.CreateDbContextAsync(ct);

            // Fatura numarasından ID eşlemesi (Faturalı giderlerin header/reverse charge kısmını bulmak için)
            var invCodeToId = new Dictionary<string, (int Id, int SupplierId)>(StringComparer.OrdinalIgnoreCase);
            {
                // Every purchase invoice is indexed by both its own number and the supplier's
                // number, so GD_EVRAK can match either one. On duplicates the first invoice read
                // wins.
                var invsRaw = await dbContext.PurchaseInvoices
                    .AsNoTracking()
                    .Select(pi => new { pi.Id, pi.InvoiceNumber, pi.SupplierInvoiceNumber, pi.SupplierId })
                    .ToListAsync(ct);

                foreach (var inv in invsRaw)
                {
                    if (!string.IsNullOrWhiteSpace(inv.InvoiceNumber))
                        invCodeToId.TryAdd(inv.InvoiceNumber.Trim(), (inv.Id, inv.SupplierId));
                    if (!string.IsNullOrWhiteSpace(inv.SupplierInvoiceNumber))
                        invCodeToId.TryAdd(inv.SupplierInvoiceNumber.Trim(), (inv.Id, inv.SupplierId));
                }
            }

            // Each expense ends as exactly one of success, failure or skip. Those three counters
            // also drive ProcessedRecords in the progress report.
            foreach (var expense in valretorExpenses)
            {
                // Cancelled rows and rows with a blank number are skipped before progress is
                // reported and before any database work.
                if (expense.IsCancelled) { result.SkippedCount++; continue; }

                var giderNum = expense.TrimmedNum;
                if (string.IsNullOrWhiteSpace(giderNum)) { result.SkippedCount++; continue; }

                // ProcessedRecords counts the expenses finished before this one, so the current
                // item is not yet included.
                progress?.Report(new MigrationProgress
                {
                    Module = result.Module,
                    CurrentOperation = "Gider işleniyor",
                    TotalRecords = result.TotalRecords,
                    ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                    CurrentItem = giderNum
                });

                // Everything for one expense sits in this try, so a failure affects only that
                // expense when SkipErrors is set.
                try
                {
                    // The entry number is built from the trimmed source number, for example
                    // "GD-00123". That makes a rerun find and replace the entry it created before.
                    var entryNumber = $"GD-{giderNum}";

                    // Duplicate detection: EntryNumber bazlı - önceki migration'da oluşturulmuş olanları sil
                    var existingJournal = await dbContext.Set<JournalEntry>()
                        .Include(j => j.Details)
                        .FirstOrDefaultAsync(j => j.EntryNumber == entryNumber, ct);
                    // The old entry and its lines are deleted and committed right away, before the
                    // new header is added under the same EntryNumber.
                    if (existingJournal is not null)
                    {
                        if (existingJournal.Details is not null && existingJournal.Details.Any())
                            dbContext.Set<JournalEntryDetail>().RemoveRange(existingJournal.Details);
                        dbContext.Set<JournalEntry>().Remove(existingJournal);
                        // The deletion is committed before the payment account is resolved, so an
                        // expense that is skipped later in this block ends with no entry under its
                        // number.
                        await dbContext.SaveChangesAsync(ct);
                    }

                    // Hesap kodu -> AccountId lookup
                    var chNo = expense.TrimmedChno;
                    // chNo is the account credited for the payment. Without it no credit line can
                    // be built, so the expense is skipped.
                    if (string.IsNullOrWhiteSpace(chNo)) { result.SkippedCount++; continue; }

                    // The account map is tried with three spellings: normalized, dashes as dots,
                    // and raw. On any miss, TryGetValue leaves chnoAccountId at 0, which the check
                    // below relies on.
                    var normalizedChNo = NormalizeValretorCode(chNo);
                    var chnoDot = chNo.Replace("-", ".");

                    if (!accountCodeToId.TryGetValue(normalizedChNo, out var chnoAccountId)
                        && !accountCodeToId.TryGetValue(chnoDot, out chnoAccountId)
                        && !accountCodeToId.TryGetValue(chNo, out chnoAccountId))
                    {
                        // VALRETOR kod dönüştürme üzerinden cari tabloda ara
                        if (!partnerCodeToId.TryGetValue(normalizedChNo, out var pInfo)
                            && !partnerCodeToId.TryGetValue(chnoDot, out pInfo)
                            && !partnerCodeToId.TryGetValue(chNo, out pInfo))
                        {
                            // Warnings are capped at 100, so in large runs some misses are counted
                            // as skips without a message.
                            if (result.Warnings.Count < 100)
                                result.Warnings.Add($"Ödeme hesabı bulunamadı: {chNo} → {normalizedChNo} (Gider: {giderNum})");
                            result.SkippedCount++;
                            continue;
                        }

                        // Carinin AccountId'sini al; yoksa cari kodunu hesap planında ara
                        var partner = await dbContext.Set<BusinessPartner>()
                            .Where(p => p.Id == pInfo.Id)
                            .Select(p => new { p.PartnerCode, p.AccountId })
                            .FirstOrDefaultAsync(ct);

                        // A partner's own AccountId is used when it is set and positive. Otherwise
                        // the partner code is looked up in the account map exactly as stored, and
                        // a miss leaves the Id at 0.
                        if (partner?.AccountId is int pAccId && pAccId > 0)
                        {
                            chnoAccountId = pAccId;
                        }
                        else if (partner != null)
                        {
                            accountCodeToId.TryGetValue(partner.PartnerCode, out chnoAccountId);
                        }
                    }

                    // Zero means no path above produced an account, whether because the partner
                    // has none or because its code is not an account code.
                    if (chnoAccountId == 0)
                    {
                        if (result.Warnings.Count < 100)
                            result.Warnings.Add($"Ödeme hesabı bulunamadı: {chNo} → {normalizedChNo} (Gider: {giderNum})");
                        result.SkippedCount++;
                        continue;
                    }

                    // Tarih parse
                    var entryDate = ParseValretorDate(expense.GD_TAR.Trim(), DateTime.Today);
                    // A 10-character value containing '-' is treated as an ISO-style date and
                    // overrides ParseValretorDate. When neither parse succeeds, ParseValretorDate's
                    // fallback is today's date.
                    if (expense.GD_TAR.Trim().Length == 10 && expense.GD_TAR.Contains('-')
                        && DateTime.TryParse(expense.GD_TAR.Trim(), out var isoDate))
                        entryDate = isoDate;

                    // Açıklama
                    var evrak = expense.GD_EVRAK.Trim();
                    // This flag picks one of the two line-building branches below and also how the
                    // total is computed.
                    var hasDetails = detailsByGiderNum.TryGetValue(giderNum, out var expDetails) && expDetails.Count > 0;
                    // Each source row counts its gross amount when positive, and otherwise net
                    // plus VAT. For example, a detail with GDT_YEKUN 0, GDT_TUTAR 100 and GDT_KDV
                    // 18 adds 118. This total is the header's debit and credit and the amount of
                    // the single credit line.
                    var totalWithVat = hasDetails
                        ? expDetails!.Sum(d => d.GDT_YEKUN > 0 ? d.GDT_YEKUN : d.GDT_TUTAR + d.GDT_KDV)
                        : (expense.GD_YEK > 0 ? expense.GD_YEK : expense.GD_TUTAR + expense.GD_KDV);

                    // The description name comes from the first detail row, or else the header's
                    // GD_GCHADI, or else GD_CHADI. A blank first detail name also falls back to
                    // GD_CHADI.
                    var firstGchadi = hasDetails
                        ? expDetails!.First().GDT_GCHADI.Trim()
                        : (!string.IsNullOrWhiteSpace(expense.GD_GCHADI.Trim())
                            ? expense.GD_GCHADI.Trim()
                            : expense.GD_CHADI.Trim());
                    if (string.IsNullOrWhiteSpace(firstGchadi)) firstGchadi = expense.GD_CHADI.Trim();

                    // For example, "Gider: Kira (Evrak: A123)", and the parenthesis is dropped
                    // when GD_EVRAK is blank.
                    var entryDesc = $"Gider: {firstGchadi}";
                    if (!string.IsNullOrWhiteSpace(evrak)) entryDesc += $" (Evrak: {evrak})";

                    // Fatura bilgisi bul
                    int? matchedInvoiceId = null;
                    int? matchedSupplierId = null;
                    // GD_EVRAK is matched against both invoice number fields. A hit sets the
                    // header's ReferenceId and may supply the supplier for the credit line.
                    if (!string.IsNullOrWhiteSpace(evrak) && invCodeToId.TryGetValue(evrak, out var invMatch))
                    {
                        matchedInvoiceId = invMatch.Id;
                        matchedSupplierId = invMatch.SupplierId;
                    }

                    // Header JournalEntry
                    var header = new JournalEntry
                    {
                        EntryNumber = entryNumber,
                        EntryDate = entryDate,
                        EntryType = JournalEntryType.ADJUSTMENT,
                        Source = JournalEntrySource.OTHER,
                        TotalDebit = totalWithVat,
                        TotalCredit = totalWithVat,
                        Status = JournalEntryStatus.POSTED,
                        Description = entryDesc,
                        FiscalYear = entryDate.Year,
                        FiscalMonth = entryDate.Month,
                        ReferenceType = "EXPENSE",
                        ReferenceId = matchedInvoiceId,
                        ReferenceNumber = !string.IsNullOrWhiteSpace(evrak) ? evrak : giderNum,
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    };
                    dbContext.Set<JournalEntry>().Add(header);
                    // This save makes the database assign header.Id, which every line below needs.
                    // If a later step fails, this header stays saved without lines until a rerun
                    // deletes it by EntryNumber.
                    await dbContext.SaveChangesAsync(ct); // Header Id
                    
                    var lineNum = 1;

                    // With details, each row yields a net debit line and, when it has VAT, a VAT
                    // debit line.
                    if (hasDetails)
                    {
                        foreach (var det in expDetails!)
                        {
                            var detailGchno = det.TrimmedGchno;
                            // Detail codes are looked up exactly as stored, with no dash-to-dot
                            // conversion. The fallback order is "632.01", then the lowest key
                            // starting with "632", then the payment account itself.
                            if (string.IsNullOrWhiteSpace(detailGchno) || !accountCodeToId.TryGetValue(detailGchno, out var detDebitAccId))
                            {
                                if (!accountCodeToId.TryGetValue("632.01", out detDebitAccId)) // Genel gider
                                {
                                    // Only "632" accounts are considered, ordered by code so the
                                    // pick does not depend on dictionary order.
                                    var giderKey = accountCodeToId.Where(a => a.Key.StartsWith("632")).OrderBy(a => a.Key, StringComparer.Ordinal).FirstOrDefault();
                                    detDebitAccId = giderKey.Key != null ? giderKey.Value : chnoAccountId;
                                }
                                
                                // The warning is added whichever fallback account was chosen.
                                if (result.Warnings.Count < 100)
                                    result.Warnings.Add($"Detay gider hesabı bulunamadı: {detailGchno}, fallback (Gider: {giderNum}, Sıra: {det.GDT_SIRA})");
                            }

                            // Net amount is GDT_TUTAR when positive, or else gross minus VAT. For
                            // example, TUTAR 0, YEKUN 118 and KDV 18 give 100, and a negative
                            // result is written as 0.
                            var detailBase = det.GDT_TUTAR > 0 ? det.GDT_TUTAR : (det.GDT_YEKUN - det.GDT_KDV);

                            dbContext.Set<JournalEntryDetail>().Add(new JournalEntryDetail
                            {
                                JournalEntryId = header.Id,
                                LineNumber = lineNum++,
                                AccountId = detDebitAccId,
                                DebitAmount = detailBase > 0 ? detailBase : 0,
                                CreditAmount = 0,
                                Description = det.GDT_GCHADI.Trim(),
                                IsActive = true,
                                CreatedDate = DateTime.UtcNow
                            });

                            // KDV varsa
                            if (det.GDT_KDV > 0)
                            {
                                // The VAT account comes from GDT_KCHNO as stored. It falls back to
                                // "191.20", then "191.01", then this row's expense debit account,
                                // and a warning is added.
                                var detailKchno = det.TrimmedKchno;
                                if (string.IsNullOrWhiteSpace(detailKchno) || !accountCodeToId.TryGetValue(detailKchno, out var detVatAccId))
                                {
                                    if (!accountCodeToId.TryGetValue("191.20", out detVatAccId) && !accountCodeToId.TryGetValue("191.01", out detVatAccId))
                                        detVatAccId = detDebitAccId;
                                    if (result.Warnings.Count < 100)
                                        result.Warnings.Add($"Detay KDV hesabı bulunamadı: {detailKchno}, fallback (Gider: {giderNum}, Sıra: {det.GDT_SIRA})");
                                }
                                // The VAT rate is formatted with no decimals, so 18.00 appears as
                                // "KDV %18".
                                dbContext.Set<JournalEntryDetail>().Add(new JournalEntryDetail
                                {
                                    JournalEntryId = header.Id,
                                    LineNumber = lineNum++,
                                    AccountId = detVatAccId,
                                    DebitAmount = det.GDT_KDV,
                                    CreditAmount = 0,
                                    Description = $"KDV %{det.GDT_KDVY:0} - {det.GDT_GCHADI.Trim()}",
                                    IsActive = true,
                                    CreatedDate = DateTime.UtcNow
                                });
                            }
                        }
                    }
                    else
                    {
                        // Without details, the header gives one expense debit line plus a VAT line
                        // when GD_KDV is positive.
                        var gchno = expense.TrimmedGchno;
                        // For header-only expenses, dashes in the code become dots before the
                        // lookup. The fallback order is "632.01", then "770.01", then the lowest
                        // key starting with 632, then with 770, then the payment account.
                        var normalizedGchno = gchno.Replace("-", ".");
                        
                        if (string.IsNullOrWhiteSpace(normalizedGchno) || !accountCodeToId.TryGetValue(normalizedGchno, out var debitAccId))
                        {
                            if (!accountCodeToId.TryGetValue("632.01", out debitAccId) && !accountCodeToId.TryGetValue("770.01", out debitAccId))
                            {
                                var giderKey = accountCodeToId.Where(a => a.Key.StartsWith("632") || a.Key.StartsWith("770")).OrderBy(a => a.Key.StartsWith("632") ? 0 : 1).ThenBy(a => a.Key, StringComparer.Ordinal).FirstOrDefault();
                                debitAccId = giderKey.Key != null ? giderKey.Value : chnoAccountId;
                            }
                        }

                        // Gider kaydı: Borç (Gider/Masraf hesabı)
                        var hasKdv = expense.GD_KDV > 0;
                        // With VAT, the expense line takes only the net GD_TUTAR and VAT gets its
                        // own line. Without VAT, the whole total goes to the expense line. The
                        // debits equal the credit when GD_YEK is zero or equals GD_TUTAR plus
                        // GD_KDV. For example, 100 plus 18 against a credit of 118.
                        var giderAmount = hasKdv ? expense.GD_TUTAR : totalWithVat;
                        
                        dbContext.Set<JournalEntryDetail>().Add(new JournalEntryDetail
                        {
                            JournalEntryId = header.Id,
                            LineNumber = lineNum++,
                            AccountId = debitAccId,
                            DebitAmount = giderAmount,
                            CreditAmount = 0,
                            Description = firstGchadi,
                            IsActive = true,
                            CreatedDate = DateTime.UtcNow
                        });

                        // KDV kaydı: KDV numarasıyla aktar
                        if (hasKdv)
                        {
                            // GD_KCHNO gets the same dash-to-dot conversion as the expense code.
                            // Unlike the detail branch, a fallback here adds no warning.
                            var kchNo = expense.GD_KCHNO.Trim().Replace("-", ".");
                            
                            if (string.IsNullOrWhiteSpace(kchNo) || !accountCodeToId.TryGetValue(kchNo, out var vatAccId))
                            {
                                // The fallback order is "191.20", then "191.01", then the expense
                                // debit account chosen above.
                                if (!accountCodeToId.TryGetValue("191.20", out vatAccId) && !accountCodeToId.TryGetValue("191.01", out vatAccId))
                                    vatAccId = debitAccId;
                            }

                            dbContext.Set<JournalEntryDetail>().Add(new JournalEntryDetail
                            {
                                JournalEntryId = header.Id,
                                LineNumber = lineNum++,
                                AccountId = vatAccId,
                                DebitAmount = expense.GD_KDV,
                                CreditAmount = 0,
                                Description = $"KDV %{expense.GD_KDVY:0} - {firstGchadi}",
                                IsActive = true,
                                CreatedDate = DateTime.UtcNow
                            });
                        }
                    }

                    // Ödeme kaydı: Alacak (Ödeme hesabı) hat (Revize: Cari hesap id lerini atamak önemli)
                    // Masraf Tipi (GD_CHNO) kasa/banka/315/600 ise sadece hesap, cari ise Customer/Supplier.
                    var chnoCode = NormalizeValretorCode(expense.TrimmedChno);
                    // At most one of the two Ids is set. A Customer partner fills CustomerId, and
                    // any other partner type fills SupplierId.
                    int? entryCustomerId = null;
                    int? entrySupplierId = null;
                    
                    // The partner map is tried with the normalized trimmed code, the normalized
                    // code from the earlier lookup, and the trimmed raw code.
                    if (partnerCodeToId.TryGetValue(chnoCode, out var chnoInfo) || 
                        partnerCodeToId.TryGetValue(normalizedChNo, out chnoInfo) || 
                        partnerCodeToId.TryGetValue(expense.TrimmedChno, out chnoInfo))
                    {
                        if (chnoInfo.PartnerType == BusinessPartnerType.Customer)
                            entryCustomerId = chnoInfo.Id;
                        else
                            entrySupplierId = chnoInfo.Id;
                    }

                    // When the payment account is not a partner, the supplier of the invoice
                    // matched by GD_EVRAK is used instead.
                    if (!entrySupplierId.HasValue && !entryCustomerId.HasValue && matchedSupplierId.HasValue)
                        entrySupplierId = matchedSupplierId;

                    // The single credit line carries the full total on the payment account.
                    // lineNum is not advanced because no line follows it.
                    dbContext.Set<JournalEntryDetail>().Add(new JournalEntryDetail
                    {
                        JournalEntryId = header.Id,
                        LineNumber = lineNum,
                        AccountId = chnoAccountId,
                        DebitAmount = 0,
                        CreditAmount = totalWithVat,
                        Description = expense.GD_CHADI.Trim(),
                        CustomerId = entryCustomerId,
                        SupplierId = entrySupplierId,
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    });

                    // All lines for this expense are committed together in this one save.
                    await dbContext.SaveChangesAsync(ct);
                    result.SuccessCount++;
                }
                catch (Exception expEx)
                {
                    // The inner exception's message is preferred because Entity Framework wraps
                    // database errors in an update exception whose own message is generic.
                    var errMsg = expEx.InnerException?.Message ?? expEx.Message;
                    result.FailedCount++;
                    // Per-expense errors are capped at 50. The general error from the outer catch
                    // is added without a cap.
                    if (result.Errors.Count < 50)
                        result.Errors.Add($"Gider {expense.TrimmedNum}: {errMsg}");
                    // Clearing the tracker drops the unsaved lines of the failed expense, so the
                    // next expense's save does not try to write them again.
                    dbContext.ChangeTracker.Clear();
                    if (!options.SkipErrors) throw;
                }
            }

            // With SkipErrors on, the run reports success even when some expenses failed. The
            // failures stay visible in FailedCount and Errors.
            result.IsSuccess = result.FailedCount == 0 || options.SkipErrors;
        }
        catch (Exception ex)
        {
            // Reaching this catch means the run stopped early. Expenses committed before the
            // failure stay in the database.
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }

        result.EndTime = DateTime.Now;
        return result;
    }
}
