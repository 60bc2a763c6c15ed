/*
 * Imports the source system's DB_VIRMANLAR rows into this application's Transfer and
 * BankTransaction tables. It first deletes earlier imported rows. It then builds case-insensitive
 * code-to-id lookups for bank accounts, active cash registers and business partners, adding dash,
 * dot and normalized spellings so that differently formatted source codes still match. Each source
 * row is classified by the categories of its two account codes: a row touching a customer or
 * supplier yields at most one bank movement, a row between two bank or cash accounts yields a
 * Transfer plus one movement per bank side, and other rows are skipped. Inserts are saved every
 * 100 successes, and a failing row rolls the counts back to the last save; a duplicate-cleanup
 * pass then runs whatever the import's outcome.
 */
using ClosedXML.Excel;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Maintenance;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using TransferType = CYRIVIA.Domain.Entities.Finance.TransferType;
using TransferStatus = CYRIVIA.Domain.Entities.Finance.TransferStatus;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Migration;

public partial class ValretorMigrationService : IValretorMigrationService
{
    /// <summary>
    /// Returns a MigrationResult rather than throwing for most failures. Only options.SkipErrors
    /// decides whether a bad row aborts the loop, and even then the outer catch turns the exception
    /// into an error entry.
    /// </summary>
    public async Task<MigrationResult> MigrateTransfersAsync(
        ValretorConnectionSettings settings,
        MigrationOptions options,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // StartTime and EndTime use local time, while the CreatedDate values written to entities
        // use UTC.
        var result = new MigrationResult { Module = "Virmanlar (Banka Transferleri)", StartTime = DateTime.Now };

        // Catches every exception from setup, reading, the loop and the final save, including
        // cancellation through ct, and records it as a "Genel hata" error with IsSuccess false.
        try
        {
            // Awaited inside the try and before the delete, so if it throws, nothing has been
            // deleted yet.
            await EnsureValretorCodeBridgeAsync(settings, ct);
            
            // Mevcut transfer kayıtlarını temizle
            await using (var ctx = await _contextFactory.CreateDbContextAsync(ct))
            {
                // All Transfer rows are deleted before import, so a rerun starts from empty and
                // the "VIR-" numbers do not collide. Bank movements from earlier runs ("VM-" numbers) are deleted too.
                var deleted = await ctx.Set<Transfer>().ExecuteDeleteAsync(ct);
                await ctx.Set<BankTransaction>()
                    .Where(t => t.TransactionNumber.StartsWith("VM-") && (t.ReferenceType == "VIRMAN" || t.ReferenceType == "TRANSFER"))
                    .ExecuteDeleteAsync(ct);
                // The count covers only deleted Transfer rows; the BankTransaction delete's count
                // is discarded.
                if (deleted > 0)
                    result.Warnings.Add($"Silinen mevcut virman: {deleted}");
            }
            
            // Points at the source database that is read below, not at the application's own
            // context.
            var connectionString = settings.GetConnectionString();

            // === BankAccount lookup (Code → Id) ===
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            var bankAccounts = await context.Set<BankAccount>()
                .Select(b => new { b.Id, b.Code })
                .AsNoTracking()
                .ToListAsync(ct);
            // The trimmed codes go in first, so an exact code always keeps its own id. A dotted
            // alias added next cannot displace it, because TryAdd keeps the first id stored for a
            // key.
            var bankLookup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var ba in bankAccounts)
                bankLookup.TryAdd(ba.Code.Trim(), ba.Id);
            foreach (var ba in bankAccounts)
            {
                // For example, "102.01" also becomes reachable as "102-01", matching the dash form
                // that source account codes use.
                var normalized = ba.Code.Trim().Replace(".", "-");
                bankLookup.TryAdd(normalized, ba.Id);
            }

            // === CashRegister lookup (Code, Account.Code, veya KASA-Code → Id) ===
            var cashRegisters = await context.Set<CashRegister>()
                .Include(c => c.Account)
                .Where(c => c.IsActive)
                .Select(c => new { c.Id, c.Code, AccountCode = c.Account != null ? c.Account.Code : null })
                .AsNoTracking()
                .ToListAsync(ct);
            // Unlike bankLookup, register codes are added untrimmed, and only active registers are
            // included.
            var cashLookup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var cr in cashRegisters)
            {
                // Lookups later try the raw code and its dash-to-dot form, so both account-code
                // spellings are stored here.
                cashLookup.TryAdd(cr.Code, cr.Id);
                // Account Code ile de kasayı bul
                if (!string.IsNullOrWhiteSpace(cr.AccountCode))
                {
                    cashLookup.TryAdd(cr.AccountCode, cr.Id);
                    cashLookup.TryAdd(cr.AccountCode.Replace(".", "-"), cr.Id);
                }
                // KASA-001 → 100-001 veya 100.001 gibi kasa hesap kodları için fallback
                if (int.TryParse(cr.Code.Replace("KASA-", ""), out var kasaIdx))
                {
                    // Worked example: "KASA-001" parses to 1 and adds "100-001", "100.001" and
                    // "100-001" again, which TryAdd ignores; "KASA-12" adds "100-012", "100.012"
                    // and "100-0012". Codes whose remainder is not an integer add nothing here.
                    cashLookup.TryAdd($"100-{kasaIdx:D3}", cr.Id);
                    cashLookup.TryAdd($"100.{kasaIdx:D3}", cr.Id);
                    cashLookup.TryAdd($"100-00{kasaIdx}", cr.Id);
                }
            }

            // Kasa hesap kodları için fallback: sıralı aktif kasalar bu kodlara eşlenir
            var kasaTlCodes = new[] { "100-001", "100-002", "100-003", "100-010" };
            // The OrderBy runs in memory on string codes. The first four registers in that order
            // claim the four fixed codes, but only where an earlier step has not already taken the
            // key.
            var kasaIds = cashRegisters.OrderBy(c => c.Code).Select(c => c.Id).ToList();
            for (int k = 0; k < Math.Min(kasaTlCodes.Length, kasaIds.Count); k++)
            {
                cashLookup.TryAdd(kasaTlCodes[k], kasaIds[k]);
                cashLookup.TryAdd(kasaTlCodes[k].Replace("-", "."), kasaIds[k]);
            }

            // === BusinessPartner lookup (Code → Id + PartnerType) ===
            // Sadece ana partner kayıtları (kodunda ':' olmayanlar)
            var partners = await context.Set<BusinessPartner>()
                .Where(p => !p.PartnerCode.Contains(":"))
                .Select(p => new { p.Id, p.PartnerCode, p.PartnerType })
                .AsNoTracking()
                .ToListAsync(ct);
            // Keys are compared case-insensitively. Each partner can be reached by its trimmed
            // code, by its NormalizeValretorCode form and by its dash-to-dot form; the extra forms
            // are added only when they differ from the ones already stored.
            var partnerLookup = new Dictionary<string, (int Id, BusinessPartnerType Type)>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in partners)
            {
                var code = p.PartnerCode.Trim();
                partnerLookup.TryAdd(code, (p.Id, p.PartnerType));
                // Normalizasyon ile de bul
                var normalized = NormalizeValretorCode(code);
                if (normalized != code) partnerLookup.TryAdd(normalized, (p.Id, p.PartnerType));
                // Nokta desteğini de ekle (320-001 → 320.001 araması için)
                var withDot = code.Replace("-", ".");
                if (withDot != code && withDot != normalized)
                    partnerLookup.TryAdd(withDot, (p.Id, p.PartnerType));
            }
            // _valretorCodeToPartnerId'den de ekle
            foreach (var kvp in _valretorCodeToPartnerId)
            {
                // The type comes only from the "320" prefix, and the indexer assignment overwrites
                // any entry built from the database rows, so these mapped ids win on a clash.
                var pType = kvp.Key.StartsWith("320") ? BusinessPartnerType.Supplier : BusinessPartnerType.Customer;
                partnerLookup[kvp.Key] = (kvp.Value, pType);
            }

            // === Read VIRMANLAR ===
            var records = new List<ValretorTransferDto>();
            await using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync(ct);
                // The whole table is loaded into memory before any insert, ordered by VM_NUM, so
                // processing and progress follow that order.
                var sql = @"SELECT VM_NUM, VM_TAR, VM_ACHNO, VM_ACHADI, VM_BCHNO, VM_BCHADI,
                                   VM_TUTAR, VM_PARA, VM_KUR, VM_DOVIZ, VM_TIP, VM_EVRAK,
                                   VM_ISIM, VM_ACIKLAMA, VM_ABANKA, VM_BBANKA, VM_IPTAL
                            FROM DB_VIRMANLAR ORDER BY VM_NUM";

                // The reader ordinals 0 to 16 below follow the SELECT column order, so adding or
                // reordering columns means renumbering them.
                await using var cmd = new SqlCommand(sql, conn);
                await using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    records.Add(new ValretorTransferDto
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

            // The total includes rows that are later skipped, so progress can reach it only when
            // skips are counted too.
            result.TotalRecords = records.Count;

            // === Insert ===
            await using var ctx2 = await _contextFactory.CreateDbContextAsync(ct);
            // skippedCustomerSupplier counts rows rejected because a side is neither bank nor
            // cash. savedSuccessCount holds SuccessCount as of the last successful save, and the
            // catch block rolls back to it.
            var skippedCustomerSupplier = 0;
            var savedSuccessCount = 0;

            foreach (var r in records)
            {
                // Rows with a blank number or marked cancelled are skipped before a progress
                // report is sent for them.
                if (string.IsNullOrWhiteSpace(r.TrimmedNum)) { result.SkippedCount++; continue; }
                if (r.IsCancelled) { result.SkippedCount++; continue; }

                // ProcessedRecords excludes the current row, so it reports the rows finished
                // before this one.
                progress?.Report(new MigrationProgress
                {
                    Module = result.Module,
                    CurrentOperation = "Virman işleniyor",
                    TotalRecords = result.TotalRecords,
                    ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                    CurrentItem = r.TrimmedNum
                });

                // Captured before this row can add to SuccessCount, so the catch can tell how many
                // earlier successes were still unsaved.
                var successBefore = result.SuccessCount;
                try
                {
                    // From here on both codes are used trimmed for categorizing and lookups.
                    var achHesap = r.VM_ACHNO.Trim();
                    var bchHesap = r.VM_BCHNO.Trim();

                    var acType = CategorizeAccountCode(achHesap);
                    var bcType = CategorizeAccountCode(bchHesap);

                    // Checked before the bank-and-cash rules. If both sides are customer or
                    // supplier, the source side is taken as the partner and no bank movement can
                    // result.
                    if (acType == "MUSTERI" || acType == "TEDARIKCI" || bcType == "MUSTERI" || bcType == "TEDARIKCI")
                    {
                        // Banka-Müşteri/Satıcı: partner'ı bul ve tahsilat/ödeme olarak işle
                        var partnerHesap = acType is "MUSTERI" or "TEDARIKCI" ? achHesap : bchHesap;
                        // The lookups run in order: normalized dotted form, raw code, then dotted
                        // form; the first hit supplies the id.
                        var partnerCode = NormalizeValretorCode(partnerHesap.Replace("-", "."));
                        int? partnerId = null;
                        if (partnerLookup.TryGetValue(partnerCode, out var partnerInfo) ||
                            partnerLookup.TryGetValue(partnerHesap, out partnerInfo) ||
                            partnerLookup.TryGetValue(partnerHesap.Replace("-", "."), out partnerInfo))
                        {
                            partnerId = partnerInfo.Id;
                        }

                        if (partnerId == null)
                        {
                            // Warnings stop growing at 100 entries, but the row is still counted
                            // as skipped.
                            if (result.Warnings.Count < 100)
                                result.Warnings.Add($"Virman partner bulunamadı: {partnerHesap} (Virman: {r.TrimmedNum})");
                            result.SkippedCount++;
                            continue;
                        }

                        var transDate = ParseValretorDate(r.VM_TAR.Trim(), DateTime.Today);
                        // A 10-character dashed date such as "2023-05-14" replaces the
                        // ParseValretorDate result. DateTime.TryParse uses the current culture. An
                        // unparsable date falls back to today.
                        if (r.VM_TAR.Trim().Length == 10 && r.VM_TAR.Contains('-') && DateTime.TryParse(r.VM_TAR.Trim(), out var vmDate))
                            transDate = vmDate;

                        // The description falls back from VM_ACIKLAMA to VM_ISIM, then to a
                        // generated text naming both codes.
                        var transDesc = !string.IsNullOrWhiteSpace(r.VM_ACIKLAMA.Trim()) ? r.VM_ACIKLAMA.Trim()
                            : !string.IsNullOrWhiteSpace(r.VM_ISIM.Trim()) ? r.VM_ISIM.Trim()
                            : $"Virman: {achHesap} → {bchHesap}";

                        // partnerHareket and bankaType describe the non-partner side: its code and
                        // its category.
                        var partnerHareket = acType is "MUSTERI" or "TEDARIKCI" ? bchHesap : achHesap;
                        var bankaType = acType is "MUSTERI" or "TEDARIKCI" ? bcType : acType;

                        // Karşı taraf banka/kasa ise banka hareketi oluştur (müşteri/satıcı kaynaksa giriş, değilse çıkış)
                        if (bankaType == "BANKA" || bankaType == "KASA")
                        {
                            int bankaCashId = 0;
                            // Only bankLookup is consulted here. A side whose code is missing from
                            // that lookup gets no movement, yet the row still counts as a success
                            // below and no Transfer row is created in this branch.
                            if (bankLookup.TryGetValue(partnerHareket, out bankaCashId) || bankLookup.TryGetValue(partnerHareket.Replace("-", "."), out bankaCashId))
                            {
                                // When the partner is the source, money enters the bank: a Deposit
                                // numbered, for example, "VM-1234-IN". Otherwise the bank is the
                                // source: a Withdrawal ending in "-OUT". ReferenceType "VIRMAN"
                                // matches the delete filter at the start, so a rerun removes these
                                // rows.
                                var bankaTransType = acType is "MUSTERI" or "TEDARIKCI" ? BankTransactionType.Deposit : BankTransactionType.Withdrawal;
                                var transaction = new BankTransaction
                                {
                                    BankAccountId = bankaCashId,
                                    TransactionNumber = $"VM-{r.TrimmedNum}-{(acType is "MUSTERI" or "TEDARIKCI" ? "IN" : "OUT")}",
                                    TransactionDate = transDate,
                                    ValueDate = transDate,
                                    TransactionType = bankaTransType,
                                    Amount = r.VM_TUTAR,
                                    BalanceAfter = 0,
                                    ReferenceType = "VIRMAN",
                                    ReferenceNumber = r.TrimmedNum,
                                    Description = transDesc,
                                    IsActive = true,
                                    CreatedDate = DateTime.UtcNow
                                };
                                ctx2.Set<BankTransaction>().Add(transaction);
                            }
                        }

                        result.SuccessCount++;

                        // Saves every 100 successes, e.g. at 100, 200 and 300, and records that
                        // count so a later failure loses only what was added since.
                        if (result.SuccessCount % 100 == 0)
                        {
                            await ctx2.SaveChangesAsync(ct);
                            savedSuccessCount = result.SuccessCount;
                        }
                        continue;
                    }

                    // Her iki taraf banka/kasa olmalı
                    if (acType != "BANKA" && acType != "KASA") { result.SkippedCount++; skippedCustomerSupplier++; continue; }
                    if (bcType != "BANKA" && bcType != "KASA") { result.SkippedCount++; skippedCustomerSupplier++; continue; }

                    // Hesapları bul (önce BankAccount, sonra CashRegister)
                    int achBankId = 0;
                    int achCashId = 0;
                    // Bank accounts are tried before cash registers. The value 0 means "not
                    // found", so a bank hit leaves the cash id at 0 and the cash lookup is not
                    // tried.
                    if (!bankLookup.TryGetValue(achHesap, out achBankId) &&
                        !bankLookup.TryGetValue(achHesap.Replace("-", "."), out achBankId))
                    {
                        if (!cashLookup.TryGetValue(achHesap, out achCashId) &&
                            !cashLookup.TryGetValue(achHesap.Replace("-", "."), out achCashId))
                        {
                            if (result.Warnings.Count < 100)
                                result.Warnings.Add($"Kaynak hesap bulunamadı: {achHesap} (Virman: {r.TrimmedNum})");
                            result.SkippedCount++;
                            continue;
                        }
                    }

                    int bchBankId = 0;
                    int bchCashId = 0;
                    if (!bankLookup.TryGetValue(bchHesap, out bchBankId) &&
                        !bankLookup.TryGetValue(bchHesap.Replace("-", "."), out bchBankId))
                    {
                        if (!cashLookup.TryGetValue(bchHesap, out bchCashId) &&
                            !cashLookup.TryGetValue(bchHesap.Replace("-", "."), out bchCashId))
                        {
                            if (result.Warnings.Count < 100)
                                result.Warnings.Add($"Hedef hesap bulunamadı: {bchHesap} (Virman: {r.TrimmedNum})");
                            result.SkippedCount++;
                            continue;
                        }
                    }

                    // Tarih
                    var transferDate = ParseValretorDate(r.VM_TAR.Trim(), DateTime.Today);
                    // The same dashed-date override as in the partner branch.
                    if (r.VM_TAR.Trim().Length == 10 && r.VM_TAR.Contains('-') && DateTime.TryParse(r.VM_TAR.Trim(), out var tDate))
                        transferDate = tDate;

                    // VM_ISIM is left out of this fallback because it is prepended to the Transfer
                    // description below.
                    var description = !string.IsNullOrWhiteSpace(r.VM_ACIKLAMA.Trim()) ? r.VM_ACIKLAMA.Trim()
                        : $"Virman: {achHesap} → {bchHesap}";

                    // Banka Hareketleri oluştur (BankAccount için)
                    if (achBankId > 0)
                    {
                        // Movements are created only for sides resolved as bank accounts;
                        // cash-register sides get none. ReferenceType "TRANSFER" is also covered
                        // by the delete at the start.
                        ctx2.Set<BankTransaction>().Add(new BankTransaction
                        {
                            BankAccountId = achBankId,
                            TransactionNumber = $"VM-{r.TrimmedNum}-OUT",
                            TransactionDate = transferDate,
                            ValueDate = transferDate,
                            TransactionType = BankTransactionType.Withdrawal,
                            Amount = r.VM_TUTAR,
                            BalanceAfter = 0,
                            ReferenceType = "TRANSFER",
                            ReferenceNumber = r.TrimmedNum,
                            Description = description,
                            IsActive = true,
                            CreatedDate = DateTime.UtcNow
                        });
                    }
                    if (bchBankId > 0)
                    {
                        ctx2.Set<BankTransaction>().Add(new BankTransaction
                        {
                            BankAccountId = bchBankId,
                            TransactionNumber = $"VM-{r.TrimmedNum}-IN",
                            TransactionDate = transferDate,
                            ValueDate = transferDate,
                            TransactionType = BankTransactionType.Deposit,
                            Amount = r.VM_TUTAR,
                            BalanceAfter = 0,
                            ReferenceType = "TRANSFER",
                            ReferenceNumber = r.TrimmedNum,
                            Description = description,
                            IsActive = true,
                            CreatedDate = DateTime.UtcNow
                        });
                    }

                    // Transfer kaydı oluştur
                    var transferType = (acType, bcType) switch
                    {
                        ("BANKA", "BANKA") => TransferType.BANK_TO_BANK,
                        ("BANKA", "KASA") => TransferType.BANK_TO_CASH,
                        ("KASA", "BANKA") => TransferType.CASH_TO_BANK,
                        ("KASA", "KASA") => TransferType.CASH_TO_CASH,
                        _ => TransferType.BANK_TO_BANK
                    };

                    // The currency always comes from options.DefaultCurrencyId, and the row is
                    // stored as Completed. The "VIR-" prefix is the number space that the delete
                    // at the start clears.
                    var transfer = new Transfer
                    {
                        TransferNumber = $"VIR-{r.TrimmedNum}",
                        TransferDate = transferDate,
                        TransferType = transferType,
                        Amount = r.VM_TUTAR,
                        CurrencyId = options.DefaultCurrencyId,
                        Description = !string.IsNullOrWhiteSpace(r.VM_ISIM.Trim()) ? $"{r.VM_ISIM.Trim()} - {description}" : description,
                        Status = TransferStatus.Completed,
                        Notes = !string.IsNullOrWhiteSpace(r.VM_EVRAK.Trim()) ? $"Evrak: {r.VM_EVRAK.Trim()}" : null,
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    };

                    // Kaynak tarafı set et
                    if (acType == "BANKA" && achBankId > 0)
                        transfer.SourceBankAccountId = achBankId;
                    else
                    {
                        // On a KASA side, or on a BANKA side that was not found as a bank account,
                        // both ids may be set. For example, a KASA code found in bankLookup keeps
                        // SourceBankAccountId and also gets SourceCashRegisterId if cashLookup
                        // matches.
                        if (achBankId > 0) transfer.SourceBankAccountId = achBankId;
                        if (achCashId > 0) transfer.SourceCashRegisterId = achCashId;
                        // Ayrıca cashLookup ile var mı kontrol et
                        var normalizedAch = achHesap.Replace("-", ".");
                        // This second cashLookup check tries the dotted form first and overwrites
                        // any cash id set just above.
                        if (cashLookup.TryGetValue(normalizedAch, out var cashId2) || cashLookup.TryGetValue(achHesap, out cashId2))
                            transfer.SourceCashRegisterId = cashId2;
                    }

                    // Hedef tarafı set et
                    if (bcType == "BANKA" && bchBankId > 0)
                        transfer.TargetBankAccountId = bchBankId;
                    else
                    {
                        // The same rule as for the source side applies to the target side.
                        if (bchBankId > 0) transfer.TargetBankAccountId = bchBankId;
                        if (bchCashId > 0) transfer.TargetCashRegisterId = bchCashId;
                        var normalizedBch = bchHesap.Replace("-", ".");
                        if (cashLookup.TryGetValue(normalizedBch, out var cashId3) || cashLookup.TryGetValue(bchHesap, out cashId3))
                            transfer.TargetCashRegisterId = cashId3;
                    }

                    ctx2.Set<Transfer>().Add(transfer);
                    result.SuccessCount++;

                    if (result.SuccessCount % 100 == 0)
                    {
                        await ctx2.SaveChangesAsync(ct);
                        savedSuccessCount = result.SuccessCount;
                    }
                }
                catch (Exception ex)
                {
                    // Prefers the inner exception's message, which for EF save failures usually
                    // carries the database error.
                    var msg = ex.InnerException?.Message ?? ex.Message;
                    // Worked example: last save at 200 successes, and this row starts with 237, so
                    // 37 pending rows are lost. SuccessCount returns to 200 and FailedCount grows
                    // by 38. When a save itself fails at 300, successBefore is 299, giving 99 lost
                    // plus this row.
                    var lost = successBefore - savedSuccessCount;
                    result.SuccessCount = savedSuccessCount;
                    result.FailedCount += lost + 1;
                    // The lost-rows message is added even when the 50-error cap below is already
                    // reached.
                    if (lost > 0)
                        result.Errors.Add($"Virman {r.TrimmedNum}: son kayıttan beri bekleyen {lost} virman kaydedilmedi");
                    if (result.Errors.Count < 50)
                        result.Errors.Add($"Virman {r.TrimmedNum}: {msg}");

                    // DbContext'i hata sonrası temizle — sonraki kayıtları etkilemesin
                    ctx2.ChangeTracker.Clear();

                    // Rethrowing leaves the loop; the outer catch then records the error and the
                    // final save is never reached.
                    if (!options.SkipErrors) throw;
                }
            }

            // Saves the rows added since the last batch. A failure here goes to the outer catch,
            // and SuccessCount is not rolled back.
            await ctx2.SaveChangesAsync(ct);

            // Inserted at index 0 so this summary comes before the per-row warnings.
            if (skippedCustomerSupplier > 0)
                result.Warnings.Insert(0, $"{skippedCustomerSupplier} virman banka/kasa dışı hesap olduğu için atlandı (müşteri/satıcı/diğer GL)");
            // With SkipErrors, the result counts as successful even when some rows failed.
            result.IsSuccess = result.FailedCount == 0 || options.SkipErrors;
        }
        catch (Exception ex)
        {
            // Counts gathered before the exception are left as they were.
            result.IsSuccess = false;
            var inner = ex.InnerException?.Message;
            result.Errors.Add(inner != null ? $"Genel hata: {ex.Message} | Inner: {inner}" : $"Genel hata: {ex.Message}");
        }

        // Set before the cleanup, so the cleanup's duration is not included.
        result.EndTime = DateTime.Now;

        // Çift kayıt temizliği — sadece TAH/TED ile eşleşen VIR kayıtlarını sil
        try
        {
            // Runs after the outer try/catch, so it also runs after a failed import. Only its
            // SuccessCount is reported.
            var cleanupResult = await CleanupDuplicateVirmanTransactionsAsync(ct);
            if (cleanupResult.SuccessCount > 0)
                result.Warnings.Add($"Çift kayıt temizliği: {cleanupResult.SuccessCount} VIR- kaydı silindi (TAH/TED eşleşmesi)");
        }
        catch (Exception ex)
        {
            // A cleanup failure becomes a warning and does not change IsSuccess.
            result.Warnings.Add($"Çift kayıt temizliği sırasında hata: {ex.Message}");
        }

        return result;
    }
}
