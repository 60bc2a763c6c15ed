/*
 * Migrates collection and payment receipts from a Valretor SQL Server database into CYRIVIA
 * `PaymentReceipt` rows. The method first builds in-memory lookups from CYRIVIA: partner codes and
 * company names, bank account codes and cash register codes. It then reads `DB_TAHMAKBUZ` and
 * `DB_TEDMAKBUZ` fully into lists. Each usable record becomes a receipt whose partner, currency,
 * payment method and bank or cash account are resolved from those lookups. Receipts build up in
 * one context, which is saved every 200 successes and once at the end; after a failure the unsaved
 * receipts are retried one at a time by `SaveReceiptsOneByOneAsync`. Two verification queries then
 * add warnings to the returned `MigrationResult`.
 */
using ClosedXML.Excel;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Migration;

/// <summary>
/// Valretor → CYRIVIA Tahsilat/Tediye Makbuz migrasyonu.
/// Valretor'dan DOĞRUDAN SQL Server bağlantısı kullanır:
///   DB_TAHMAKBUZ  → Tahsilat (PaymentReceipt, ReceiptType=Collection)
///   DB_TEDMAKBUZ  → Tediye (PaymentReceipt, ReceiptType=Payment)
/// </summary>
public partial class ValretorMigrationService : IValretorMigrationService
{
    /// <summary>
    /// The outer catch records any exception that escapes the record loops as a general error, so
    /// the result is always returned. When `SkipErrors` is false, the first failing record is
    /// rethrown and ends the run there. Batches saved before that point stay in the database.
    /// </summary>
    public async Task<MigrationResult> MigratePaymentReceiptsAsync(
        ValretorConnectionSettings settings,
        MigrationOptions options,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // `StartTime` and `EndTime` use local time, while receipts get `CreatedDate` in UTC.
        var result = new MigrationResult
        {
            Module = "Tahsilat/Tediye Makbuzları",
            StartTime = DateTime.Now
        };

        try
        {
            // Ensure Valretor partner codes are mapped to CYRIVIA partner IDs
            await EnsureValretorCodeBridgeAsync(settings, ct);

            var connStr = settings.GetConnectionString();

            // Pre-load partner code → Id mapping from CYRIVIA DB
            Dictionary<string, (int PartnerId, BusinessPartnerType PartnerType)> partnerMapByCode;
            Dictionary<string, (int PartnerId, BusinessPartnerType PartnerType)> partnerMapByName;
            // Each preload uses its own short-lived context, which is disposed before the write
            // context is created. The lookups are therefore plain dictionaries that hold no
            // tracked entities.
            await using (var prepCtx = await _contextFactory.CreateDbContextAsync(ct))
            {
                // Kanonik parent partner map: Valretor code -> Id (sadece parent, ':' içermeyen)
                var allPartners = await prepCtx.BusinessPartners
                    .Where(p => !p.PartnerCode.Contains(":"))
                    .Select(p => new { p.Id, p.PartnerCode, p.PartnerType, p.CompanyName })
                    .AsNoTracking()
                    .ToListAsync(ct);

                // Both maps ignore case, so codes or names that differ only in case share one key,
                // and `TryAdd` keeps the first partner loaded for it.
                partnerMapByCode = new Dictionary<string, (int, BusinessPartnerType)>(StringComparer.OrdinalIgnoreCase);
                partnerMapByName = new Dictionary<string, (int, BusinessPartnerType)>(StringComparer.OrdinalIgnoreCase);
                foreach (var bp in allPartners)
                {
                    // İlk eşleşen kazanır
                    partnerMapByCode.TryAdd(bp.PartnerCode.Trim(), (bp.Id, bp.PartnerType));
                    // A partner is indexed under up to three keys: the trimmed code, its
                    // `NormalizeValretorCode` form and a form with '-' turned into '.'. For
                    // example, "320-10-1775" is also reachable as "320.10.1775". The extra keys
                    // are added only when they differ from the keys already added.
                    var normCode = NormalizeValretorCode(bp.PartnerCode.Trim());
                    if (normCode != bp.PartnerCode.Trim())
                    {
                        partnerMapByCode.TryAdd(normCode, (bp.Id, bp.PartnerType));
                    }
                    var dotCode = bp.PartnerCode.Trim().Replace("-", ".");
                    if (dotCode != bp.PartnerCode.Trim() && dotCode != normCode)
                    {
                        partnerMapByCode.TryAdd(dotCode, (bp.Id, bp.PartnerType));
                    }
                    // Also index by company name for name-based fallback
                    if (!string.IsNullOrWhiteSpace(bp.CompanyName))
                    {
                        // The name map is used only by the collection loop's name fallback. Blank
                        // company names are left out, so a blank CHADI can never match.
                        partnerMapByName.TryAdd(bp.CompanyName.Trim(), (bp.Id, bp.PartnerType));
                    }
                }

                // Add Valretor unmatched codes discovered during enrichment
                foreach (var kvp in _valretorCodeToPartnerId)
                {
                    // These entries come from `_valretorCodeToPartnerId` after
                    // `EnsureValretorCodeBridgeAsync` has run. The partner type is inferred from
                    // the code alone: a "320" prefix means Supplier and anything else means
                    // Customer. Only `PartnerId` is read from the map later in this method.
                    var bpType = kvp.Key.StartsWith("320")
                        ? BusinessPartnerType.Supplier
                        : BusinessPartnerType.Customer;
                    // The indexer overwrites, so a bridge entry replaces any partner loaded above
                    // under the same key. This differs from the first-wins `TryAdd` used for
                    // database partners.
                    partnerMapByCode[kvp.Key] = (kvp.Value, bpType);
                }
            }

            // Pre-load bank account mapping (code → Id)
            Dictionary<string, int> bankAccountMapByName;
            await using (var prepCtx = await _contextFactory.CreateDbContextAsync(ct))
            {
                var bankAccounts = await prepCtx.Set<BankAccount>()
                    .Select(b => new { b.Id, Code = (string?)b.Code })
                    .AsNoTracking()
                    .ToListAsync(ct);
                bankAccountMapByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var ba in bankAccounts)
                {
                    // Each code is indexed as written, with '.' replaced by '-' and with '-'
                    // replaced by '.'. The lookups below use dotted KR_CHNO, so the dotted form is
                    // the key that matches. A null Code throws here and fails the whole run.
                    bankAccountMapByName.TryAdd(ba.Code!.Trim(), ba.Id);
                    bankAccountMapByName.TryAdd(ba.Code!.Trim().Replace(".", "-"), ba.Id);
                    bankAccountMapByName.TryAdd(ba.Code!.Trim().Replace("-", "."), ba.Id);
                }
            }

            // Pre-load cash register mapping
            Dictionary<string, int> cashRegisterMapByCode;
            // Cash registers are keyed by code in the same three forms as bank accounts. A null
            // Code throws here as well.
            await using (var prepCtx = await _contextFactory.CreateDbContextAsync(ct))
            {
                var cashRegisters = await prepCtx.Set<CashRegister>()
                    .Select(c => new { c.Id, Code = (string?)c.Code })
                    .AsNoTracking()
                    .ToListAsync(ct);
                cashRegisterMapByCode = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var cr in cashRegisters)
                {
                    cashRegisterMapByCode.TryAdd(cr.Code!.Trim(), cr.Id);
                    cashRegisterMapByCode.TryAdd(cr.Code!.Trim().Replace(".", "-"), cr.Id);
                    cashRegisterMapByCode.TryAdd(cr.Code!.Trim().Replace("-", "."), cr.Id);
                }
            }

            // Valretor SQL Server'dan oku
            var tahsilatRecords = new List<ValretorPaymentReceiptDto>();

            // Both source tables are read completely into memory before anything is written, each
            // over its own connection. Source reads and CYRIVIA writes therefore never overlap.
            await using (var connection = new SqlConnection(connStr))
            {
                await connection.OpenAsync(ct);

                // 1) Tahsilat Makbuzları
                const string tahsilatQuery = @"
                    SELECT TH_NUM, TH_TAR, TH_TUTAR, TH_PARA, TH_KUR, TH_DOVIZ,
                           TH_CHNO, TH_CHADI, TH_ALT_NO, TH_ALT_ADI, TH_KR_CHNO, TH_KR_CHADI,
                           TH_ACIK1, TH_ACIK2, TH_TIP, TH_EVRAK, TH_IPTAL
                    FROM DB_TAHMAKBUZ ORDER BY TH_NUM";

                await using var cmd1 = new SqlCommand(tahsilatQuery, connection);
                await using var reader1 = await cmd1.ExecuteReaderAsync(ct);
                while (await reader1.ReadAsync(ct))
                {
                    // Reader ordinals follow the SELECT column order, so any change to the query
                    // must keep these indexes in step.
                    tahsilatRecords.Add(new ValretorPaymentReceiptDto
                    {
                        NUM = SafeGetString(reader1, 0),
                        TAR = SafeGetString(reader1, 1),
                        TUTAR = SafeGetDecimal(reader1, 2),
                        PARA = SafeGetString(reader1, 3),
                        KUR = SafeGetDecimal(reader1, 4),
                        DOVIZ = SafeGetDecimal(reader1, 5),
                        CHNO = SafeGetString(reader1, 6),
                        CHADI = SafeGetString(reader1, 7),
                        ALT_NO = SafeGetString(reader1, 8),
                        ALT_ADI = SafeGetString(reader1, 9),
                        KR_CHNO = SafeGetString(reader1, 10),
                        KR_CHADI = SafeGetString(reader1, 11),
                        ACIK1 = SafeGetString(reader1, 12),
                        ACIK2 = SafeGetString(reader1, 13),
                        TIP = SafeGetString(reader1, 14),
                        EVRAK = SafeGetString(reader1, 15),
                        IPTAL = SafeGetString(reader1, 16)
                    });
                }
            }

            var tediyeRecords = new List<ValretorPaymentReceiptDto>();

            // A fresh connection is opened because the previous one was disposed with its using
            // block.
            await using (var connection = new SqlConnection(connStr))
            {
                await connection.OpenAsync(ct);

                // 2) Tediye Makbuzları
                const string tediyeQuery = @"
                    SELECT TD_NUM, TD_TAR, TD_TUTAR, TD_PARA, TD_KUR, TD_DOVIZ,
                           TD_CHNO, TD_CHADI, TD_ALT_NO, TD_ALT_ADI, TD_KR_CHNO, TD_KR_CHADI,
                           TD_ACIK1, TD_ACIK2, TD_TIP, TD_EVRAK, TD_IPTAL
                    FROM DB_TEDMAKBUZ ORDER BY TD_NUM";

                await using var cmd2 = new SqlCommand(tediyeQuery, connection);
                await using var reader2 = await cmd2.ExecuteReaderAsync(ct);
                while (await reader2.ReadAsync(ct))
                {
                    tediyeRecords.Add(new ValretorPaymentReceiptDto
                    {
                        NUM = SafeGetString(reader2, 0),
                        TAR = SafeGetString(reader2, 1),
                        TUTAR = SafeGetDecimal(reader2, 2),
                        PARA = SafeGetString(reader2, 3),
                        KUR = SafeGetDecimal(reader2, 4),
                        DOVIZ = SafeGetDecimal(reader2, 5),
                        CHNO = SafeGetString(reader2, 6),
                        CHADI = SafeGetString(reader2, 7),
                        ALT_NO = SafeGetString(reader2, 8),
                        ALT_ADI = SafeGetString(reader2, 9),
                        KR_CHNO = SafeGetString(reader2, 10),
                        KR_CHADI = SafeGetString(reader2, 11),
                        ACIK1 = SafeGetString(reader2, 12),
                        ACIK2 = SafeGetString(reader2, 13),
                        TIP = SafeGetString(reader2, 14),
                        EVRAK = SafeGetString(reader2, 15),
                        IPTAL = SafeGetString(reader2, 16)
                    });
                }
            }

            // The total includes the cancelled and unnumbered rows that are later skipped, so it
            // equals success plus failed plus skipped once the run completes.
            result.TotalRecords = tahsilatRecords.Count + tediyeRecords.Count;

            // This single context collects every new receipt from both loops, and the batch and
            // final saves flush it.
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // ===== 1) Tahsilat Makbuzları =====
            foreach (var rec in tahsilatRecords)
            {
                // Cancelled records and records whose trimmed number is blank are counted as
                // skipped and create no receipt.
                if (rec.IsCancelled) { result.SkippedCount++; continue; }
                var num = rec.TrimmedNum;
                if (string.IsNullOrWhiteSpace(num)) { result.SkippedCount++; continue; }

                try
                {
                    // `ProcessedRecords` counts records already finished, not the one being
                    // reported.
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = "Tahsilat makbuzu işleniyor",
                        TotalRecords = result.TotalRecords,
                        ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                        CurrentItem = num
                    });

                    // Cari bul — partnerMapByCode'da tam kod yoksa prefix match (Valretor alt-hesap
                    // kaydı: "320.10.1775.01" için ana firma "320.10.1775" PartnerId çözülür).
                    var valretorCodeNorm = NormalizeValretorCode(rec.TrimmedChno);
                    // Two spellings of the code are kept: the normalized one and the raw trimmed
                    // one. Either may be the form that was indexed.
                    var callerChnoTrim = rec.TrimmedChno.Trim();
                    // Valretor sub-account suffixes follow ':'. The parent map holds no codes
                    // containing ':', so the part before ':' is tried as a separate key.
                    var parentCodeOnly = valretorCodeNorm.Contains(':') ? valretorCodeNorm.Split(':')[0] : valretorCodeNorm;
                    // ':' sonrasi eki ayikla — ana partner map ':' iceren kodlari icermiyor.
                    var origParentCustCode = callerChnoTrim.Contains(':')
                        ? callerChnoTrim.Split(':')[0].Trim()
                        : callerChnoTrim;
                    // `custId` stays null when no step below finds a partner, and the receipt is
                    // then saved without a customer.
                    int? custId = null;
                    if (!string.IsNullOrWhiteSpace(valretorCodeNorm))
                    {
                        // Five keys are tried in order, and the first hit wins: normalized code,
                        // raw code, normalized parent, raw parent, then the normalized raw parent.
                        // For "120.01.005:2", the raw parent key is "120.01.005".
                        if (partnerMapByCode.TryGetValue(valretorCodeNorm, out var m)
                            || partnerMapByCode.TryGetValue(callerChnoTrim, out m)
                            || partnerMapByCode.TryGetValue(parentCodeOnly, out m)
                            || partnerMapByCode.TryGetValue(origParentCustCode, out m)
                            || partnerMapByCode.TryGetValue(NormalizeValretorCode(origParentCustCode), out m))
                        {
                            custId = m.PartnerId;
                        }
                    }
                    // Prefix-match fallback
                    if (!custId.HasValue && !string.IsNullOrWhiteSpace(origParentCustCode))
                    {
                        // Takes the shortest key that continues the parent code after a '.' or
                        // '-' separator, so "320.10.1775" does not match "320.10.17750". Ties
                        // are broken by key order.
                        custId = partnerMapByCode
                            .Where(kvp => kvp.Key.Length > origParentCustCode.Length
                                && kvp.Key.StartsWith(origParentCustCode, StringComparison.OrdinalIgnoreCase)
                                && (kvp.Key[origParentCustCode.Length] == '.' || kvp.Key[origParentCustCode.Length] == '-'))
                            .OrderBy(kvp => kvp.Key.Length)
                            .ThenBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
                            .Select(kvp => (int?)kvp.Value.PartnerId)
                            .FirstOrDefault();
                    }
                    // Name-based fallback: match CHADI against CompanyName
                    if (!custId.HasValue && !string.IsNullOrWhiteSpace(rec.CHADI))
                    {
                        // The name fallback runs only after every code-based step has failed. It
                        // matches the trimmed CHADI exactly against company names, ignoring case.
                        var custName = rec.CHADI.Trim();
                        if (partnerMapByName.TryGetValue(custName, out var nameMatch))
                        {
                            custId = nameMatch.PartnerId;
                            // The cap counts every warning already in the result, including the
                            // Tediye loop's, so later warnings are dropped once 200 exist.
                            if (result.Warnings.Count < 200)
                                result.Warnings.Add($"Tahsilat {num}: kod eşleşmedi, isim eşleşmesi kullanıldı: '{callerChnoTrim}' → '{custName}' (Id={nameMatch.PartnerId})");
                        }
                        else if (result.Warnings.Count < 200)
                        {
                            // This warning appears only when CHADI is present. A record with no
                            // code match and a blank CHADI gets a null customer without a warning.
                            result.Warnings.Add($"Tahsilat {num}: müşteri bulunamadı — CHNO='{callerChnoTrim}' CHADI='{custName}' TUTAR={rec.TUTAR}");
                        }
                    }

                    // Tarih
                    var date = ParseValretorDate(rec.TAR.Trim(), DateTime.Today);
                    // A 10-character value containing '-' is re-parsed with DateTime.TryParse,
                    // which uses the current culture. This overrides the ParseValretorDate result, and
                    // today's date is its fallback.
                    if (rec.TAR.Trim().Length == 10 && rec.TAR.Contains('-') && DateTime.TryParse(rec.TAR.Trim(), out var dtAlt))
                        date = dtAlt;

                    // Para birimi
                    var currencyId = DetermineReceiptCurrency(rec.PARA.Trim());
                    // A zero or negative KUR becomes 1.0, so `AmountInLocalCurrency` then equals
                    // the amount.
                    var exchangeRate = rec.KUR > 0 ? rec.KUR : 1.0m;

                    // Ödeme yöntemi
                    var paymentMethod = DeterminePaymentMethod(rec.TIP.Trim());

                    // Currency id 1 is treated as local and the amount is copied. Any other
                    // currency is multiplied by the rate. For example, TUTAR 100 with KUR 32.5
                    // gives 3250. The "TAH-" prefix keeps collection numbers apart from "TED-"
                    // payment numbers that share a Valretor number.
                    var receipt = new PaymentReceipt
                    {
                        ReceiptNumber = $"TAH-{num}",
                        ReceiptDate = date,
                        ReceiptType = PaymentReceiptType.Collection,
                        CustomerId = custId,
                        PaymentMethod = paymentMethod,
                        Amount = rec.TUTAR,
                        CurrencyId = currencyId,
                        ExchangeRate = exchangeRate,
                        AmountInLocalCurrency = currencyId == 1 ? rec.TUTAR : rec.TUTAR * exchangeRate,
                        DocumentType = "COLLECTION",
                        DocumentNumber = rec.EVRAK.Trim(),
                        Description = BuildReceiptDescription(rec),
                        Status = PaymentReceiptStatus.Approved,
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    };

                    // BankAccountId veya CashRegisterId
                    var krChno = rec.KR_CHNO.Trim().Replace("-", ".");
                    // KR_CHNO is converted to the dotted form that matches the dotted keys in the
                    // bank and cash maps. A blank value leaves both account ids null.
                    if (!string.IsNullOrWhiteSpace(krChno))
                    {
                        // At most one of `BankAccountId` or `CashRegisterId` is set. A KASA code
                        // missing from the cash map still tries the bank map. A code in neither
                        // map leaves both ids null.
                        var category = CategorizeAccountCode(krChno);
                        if (category == "BANKA" && bankAccountMapByName.TryGetValue(krChno, out var bankId))
                        {
                            receipt.BankAccountId = bankId;
                        }
                        else if (category == "KASA" && cashRegisterMapByCode.TryGetValue(krChno, out var cashId))
                        {
                            receipt.CashRegisterId = cashId;
                        }
                        else if (bankAccountMapByName.TryGetValue(krChno, out var plausibleBankId))
                        {
                            receipt.BankAccountId = plausibleBankId;
                        }
                    }

                    // `SuccessCount` is raised when the receipt is added, before it is saved.
                    // `SaveReceiptsOneByOneAsync` takes the count back if the later save fails.
                    context.Set<PaymentReceipt>().Add(receipt);
                    result.SuccessCount++;
                    // Changes are saved every 200 successes. After a failure, receipts added since
                    // the last save are saved one at a time, and those that fail are recounted.
                    if (result.SuccessCount % 200 == 0)
                        await context.SaveChangesAsync(ct);
                }
                catch (Exception ex)
                {
                    // Save failures are not counted here, because `SaveReceiptsOneByOneAsync`
                    // counts each receipt that then fails on its own. Mapping failures happen
                    // before the add, so they are counted once here.
                    if (ex is not DbUpdateException) result.FailedCount++;
                    // Errors are capped at 50 entries in total, shared with the one-by-one save
                    // messages.
                    if (result.Errors.Count < 50) result.Errors.Add($"Tahsilat {rec.TrimmedNum}: {ex.Message}");
                    // The tracker is cleared so that a bad entity does not make later batch saves
                    // fail. Unsaved rows are then saved one by one.
                    var pendingReceipts = context.ChangeTracker.Entries<PaymentReceipt>()
                        .Where(e => e.State == EntityState.Added)
                        .Select(e => e.Entity)
                        .ToList();
                    // The pending list is captured before `Clear()`, because clearing detaches
                    // those entities.
                    context.ChangeTracker.Clear();
                    // Without `SkipErrors`, the exception reaches the outer catch, and the
                    // receipts captured since the last save are not written.
                    if (!options.SkipErrors) throw;
                    // If the failure was the 200th save, the pending list includes the current
                    // receipt. If it was a mapping step, it holds only earlier unsaved receipts.
                    await SaveReceiptsOneByOneAsync(context, pendingReceipts, result, "Tahsilat", ct);
                }
            }

            // ===== 2) Tediye Makbuzları =====
            foreach (var rec in tediyeRecords)
            {
                if (rec.IsCancelled) { result.SkippedCount++; continue; }
                var num = rec.TrimmedNum;
                if (string.IsNullOrWhiteSpace(num)) { result.SkippedCount++; continue; }

                try
                {
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = "Tediye makbuzu işleniyor",
                        TotalRecords = result.TotalRecords,
                        ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                        CurrentItem = num
                    });

                    // Partner resolution mirrors the collection loop, but the result goes to a
                    // customer or supplier field, and no name-based fallback follows.
                    var valretorCodeNorm = NormalizeValretorCode(rec.TrimmedChno);
                    var callerChnoTrim = rec.TrimmedChno.Trim();
                    var parentCodeOnly = valretorCodeNorm.Contains(':') ? valretorCodeNorm.Split(':')[0] : valretorCodeNorm;
                    // ':' sonrasi eki ayikla — ana partner map ':' iceren kodlari icermiyor.
                    var origParentPayCode = callerChnoTrim.Contains(':')
                        ? callerChnoTrim.Split(':')[0].Trim()
                        : callerChnoTrim;
                    int? custId = null, suppId = null;
                    // A counterparty code starting with "120" puts the resolved partner in
                    // `CustomerId`. Any other code puts it in `SupplierId`, and the other field
                    // stays null.
                    bool isAlacakHesap = rec.TrimmedChno.TrimStart().StartsWith("120");

                    // Step 1a: Exact code match (with normalization)
                    if (!string.IsNullOrWhiteSpace(valretorCodeNorm))
                    {
                        if (partnerMapByCode.TryGetValue(valretorCodeNorm, out var m)
                            || partnerMapByCode.TryGetValue(callerChnoTrim, out m)
                            || partnerMapByCode.TryGetValue(parentCodeOnly, out m)
                            || partnerMapByCode.TryGetValue(origParentPayCode, out m)
                            || partnerMapByCode.TryGetValue(NormalizeValretorCode(origParentPayCode), out m))
                        {
                            if (isAlacakHesap) custId = m.PartnerId;
                            else suppId = m.PartnerId;
                        }
                    }

                    // Step 1b: Prefix-match fallback (Tahsilat ile simetrik)
                    if (!custId.HasValue && !suppId.HasValue && !string.IsNullOrWhiteSpace(origParentPayCode))
                    {
                        // Same shortest-key prefix rule as the collection loop. `FirstOrDefault`
                        // on nullable ints yields null when no key qualifies.
                        var prefixResolved = partnerMapByCode
                            .Where(kvp => kvp.Key.Length > origParentPayCode.Length
                                && kvp.Key.StartsWith(origParentPayCode, StringComparison.OrdinalIgnoreCase)
                                && (kvp.Key[origParentPayCode.Length] == '.' || kvp.Key[origParentPayCode.Length] == '-'))
                            .OrderBy(kvp => kvp.Key.Length)
                            .ThenBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
                            .Select(kvp => (int?)kvp.Value.PartnerId)
                            .FirstOrDefault();
                        if (prefixResolved.HasValue)
                        {
                            if (isAlacakHesap) custId = prefixResolved.Value;
                            else suppId = prefixResolved.Value;
                        }
                    }

                    // Tarih
                    var date = ParseValretorDate(rec.TAR.Trim(), DateTime.Today);
                    // Same date rule as collections: a 10-character value with '-' is re-parsed
                    // under the current culture, and that result replaces the `ParseValretorDate`
                    // result.
                    if (rec.TAR.Trim().Length == 10 && rec.TAR.Contains('-') && DateTime.TryParse(rec.TAR.Trim(), out var dtTed))
                        date = dtTed;

                    var currencyId = DetermineReceiptCurrency(rec.PARA.Trim());
                    var exchangeRate = rec.KUR > 0 ? rec.KUR : 1.0m;
                    var paymentMethod = DeterminePaymentMethod(rec.TIP.Trim());

                    // Receipts are numbered "TED-" plus the Valretor number and carry PAYMENT as
                    // document type. The currency and local-amount rules match collections.
                    var receipt = new PaymentReceipt
                    {
                        ReceiptNumber = $"TED-{num}",
                        ReceiptDate = date,
                        ReceiptType = PaymentReceiptType.Payment,
                        CustomerId = custId,
                        SupplierId = suppId,
                        PaymentMethod = paymentMethod,
                        Amount = rec.TUTAR,
                        CurrencyId = currencyId,
                        ExchangeRate = exchangeRate,
                        AmountInLocalCurrency = currencyId == 1 ? rec.TUTAR : rec.TUTAR * exchangeRate,
                        DocumentType = "PAYMENT",
                        DocumentNumber = rec.EVRAK.Trim(),
                        Description = BuildReceiptDescription(rec),
                        Status = PaymentReceiptStatus.Approved,
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    };

                    // Bank or cash assignment follows the same order as for collections.
                    var krChno = rec.KR_CHNO.Trim().Replace("-", ".");
                    if (!string.IsNullOrWhiteSpace(krChno))
                    {
                        var category = CategorizeAccountCode(krChno);
                        if (category == "BANKA" && bankAccountMapByName.TryGetValue(krChno, out var bankId))
                        {
                            receipt.BankAccountId = bankId;
                        }
                        else if (category == "KASA" && cashRegisterMapByCode.TryGetValue(krChno, out var cashId))
                        {
                            receipt.CashRegisterId = cashId;
                        }
                        else if (bankAccountMapByName.TryGetValue(krChno, out var plausibleBankId))
                        {
                            receipt.BankAccountId = plausibleBankId;
                        }
                    }

                    context.Set<PaymentReceipt>().Add(receipt);
                    result.SuccessCount++;

                    // `SuccessCount` is shared by both loops, so the 200-receipt save boundary
                    // continues the count from the collection loop.
                    if (result.SuccessCount % 200 == 0)
                        await context.SaveChangesAsync(ct);
                }
                catch (Exception ex)
                {
                    // Failure handling matches the collection loop: mapping errors are counted
                    // here, and save errors are counted per receipt in the one-by-one retry.
                    if (ex is not DbUpdateException) result.FailedCount++;
                    if (result.Errors.Count < 50) result.Errors.Add($"Tediye {rec.TrimmedNum}: {ex.Message}");
                    var pendingReceipts = context.ChangeTracker.Entries<PaymentReceipt>()
                        .Where(e => e.State == EntityState.Added)
                        .Select(e => e.Entity)
                        .ToList();
                    context.ChangeTracker.Clear();
                    // Rethrowing leaves every earlier save in place. Receipts added since the last
                    // save are lost with the cleared tracker.
                    if (!options.SkipErrors) throw;
                    await SaveReceiptsOneByOneAsync(context, pendingReceipts, result, "Tediye", ct);
                }
            }

            // This saves the last fewer-than-200 receipts. A failure here is not retried one by
            // one. It goes to the outer catch, which sets `IsSuccess` to false.
            await context.SaveChangesAsync(ct);
            // With `SkipErrors` on, the run reports success even when some records failed.
            // `FailedCount` and `Errors` still carry the details.
            result.IsSuccess = result.FailedCount == 0 || options.SkipErrors;

            // POST-MIGRATION VERIFY: Null CustomerId audit (cari ekstre doldurmayacaklar)
            try
            {
                // The count covers every active collection receipt in the database with no
                // customer, including rows that came from earlier runs.
                var nullCustReceipts = await context.PaymentReceipts
                    .CountAsync(pr => pr.CustomerId == null && pr.ReceiptType == PaymentReceiptType.Collection && pr.IsActive, ct);
                if (nullCustReceipts > 0)
                {
                    result.Warnings.Add($"UYARI: {nullCustReceipts} tahsilat kaydı CustomerId eşleştirilemiyor (null) — ekstre'de görünmeyecek");
                }
            }
            catch { /* non-critical verification */ }

            // Errors in either verification block are swallowed, so they never change `IsSuccess`
            // or add errors.
            try
            {
                // Verification targets active partners whose company name contains the fixed text
                // in this filter, and their codes drive the receipt queries below.
                var seldanorCodes = await context.BusinessPartners
                    .Where(bp => bp.IsActive && bp.CompanyName.Contains("Seldanor"))
                    .Select(p => new { p.PartnerCode, p.CompanyName })
                    .ToListAsync(ct);
                if (seldanorCodes.Count > 0)
                {
                    var seldanorIds = seldanorCodes.Select(p => p.PartnerCode).ToList();
                    var bkod = string.Join(", ", seldanorCodes.Select(p => $"{p.PartnerCode} ({p.CompanyName})"));
                    // The join is on `CustomerId`, so receipts of any type are counted when they
                    // point at a matching partner. Receipts with only a `SupplierId` are left out.
                    var seldanorReceiptCount = await context.PaymentReceipts
                        .Join(context.BusinessPartners, pr => pr.CustomerId, bp => bp.Id, (pr, bp) => new { pr, bp })
                        .Where(x => seldanorIds.Contains(x.bp.PartnerCode))
                        .CountAsync(ct);
                    // `Amount` is summed as stored in each receipt's own currency. The nullable
                    // cast makes an empty set sum to 0 instead of failing.
                    var seldanorTotal = await context.PaymentReceipts
                        .Join(context.BusinessPartners, pr => pr.CustomerId, bp => bp.Id, (pr, bp) => new { pr, bp })
                        .Where(x => seldanorIds.Contains(x.bp.PartnerCode))
                        .SumAsync(x => (decimal?)x.pr.Amount, ct) ?? 0m;
                    result.Warnings.Add($"[Doğrulama-Tahsilat] {bkod}: {seldanorReceiptCount} makbuz, toplam {seldanorTotal:N2} TL");
                }
            }
            catch { /* non-critical verification */ }
        }
        catch (Exception ex)
        {
            // This catch also receives a rethrown record error when `SkipErrors` is off, along
            // with cancellation and any failure in the preloads, the source reads or the final
            // save.
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }

        result.EndTime = DateTime.Now;
        return result;
    }

    /// <summary>
    /// Re-adds each receipt captured before a tracker clear and saves it alone. Only the receipts
    /// that fail their own save are counted as failures. Each success is saved immediately, so a
    /// later failure cannot roll it back.
    /// </summary>
    private static async Task SaveReceiptsOneByOneAsync(
        DbContext context, List<PaymentReceipt> pending, MigrationResult result, string label, CancellationToken ct)
    {
        foreach (var pr in pending)
        {
            // Each receipt is added back to the now-empty tracker, so each `SaveChangesAsync` call
            // writes only this one row.
            context.Set<PaymentReceipt>().Add(pr);
            try
            {
                await context.SaveChangesAsync(ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Clearing drops only the failed receipt, because the earlier ones were already
                // saved. The next receipt then starts with an empty tracker.
                context.ChangeTracker.Clear();
                // This moves the receipt from success to failed, undoing the count it got when it
                // was first added in the loop.
                result.SuccessCount--;
                result.FailedCount++;
                if (result.Errors.Count < 50) result.Errors.Add($"{label} {pr.ReceiptNumber}: {ex.Message}");
            }
        }
    }
}
