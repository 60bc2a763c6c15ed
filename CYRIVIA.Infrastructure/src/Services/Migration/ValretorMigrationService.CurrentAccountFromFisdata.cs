/*
 * Copies current-account movements from the legacy DB_ERP_FISDATA table into the Finance
 * transaction and balance tables, replacing everything those tables held before. It first awaits
 * EnsureValretorCodeBridgeAsync and then reads the _valretorCodeToPartnerId map, so the bridge
 * step has to come before the lookup is built. Only rows whose account code starts with 120 or 320
 * are read, and all of them are buffered before anything is deleted. Each row is matched to a
 * partner, given a running balance and written in batches of 500. Balance rows are then rebuilt
 * from the saved totals, and any exception ends up in the returned MigrationResult instead of
 * escaping.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Migration;

public partial class ValretorMigrationService : IValretorMigrationService
{
    /// <summary>
    /// Returns a result in every case: counts, up to 50 errors and up to 100 unmatched-code
    /// warnings, with IsSuccess set only when every step finished.
    /// </summary>
    public async Task<MigrationResult> MigrateCurrentAccountFromFisdataAsync(
        ValretorConnectionSettings settings,
        MigrationOptions options,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // StartTime and EndTime use local time, while the rows written below are stamped with UTC.
        var result = new MigrationResult { Module = "Cari Hareketler (FISDATA)", StartTime = DateTime.Now };

        try
        {
            // Ensure PartnerCode bridge first
            await EnsureValretorCodeBridgeAsync(settings, ct);

            var connStr = settings.GetConnectionString();

            // This context is used only for the partner read; every write goes through
            // clearContext, opened in step 3.
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // 1. Load all BusinessPartners by PartnerCode
            //    First: raw PartnerCodes (preserves original codes)
            //    Then: ValretorCode bridge overwrites (replaces with ValretorCode)
            var partners = await context.Set<BusinessPartner>()
                .Where(p => !p.PartnerCode.Contains(":")) // Only raw PartnerCodes first
                .Select(p => new { p.Id, p.PartnerCode, p.PartnerType })
                .AsNoTracking()
                .ToListAsync(ct);

            // OrdinalIgnoreCase makes "120-a" and "120-A" the same key, and because the loop uses
            // TryAdd, the first partner read wins when two raw codes collide.
            var partnerByCode = new Dictionary<string, (int Id, BusinessPartnerType Type)>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in partners)
            {
                var code = p.PartnerCode.Trim();
                var norm = NormalizeValretorCode(code);
                var entry = (p.Id, p.PartnerType);

                partnerByCode.TryAdd(code, entry);

                // Each partner is registered under up to three keys: the trimmed code, its
                // NormalizeValretorCode form and its dash-to-dot form. A movement then resolves
                // whichever of these shapes it was written in.
                if (norm != code)
                    partnerByCode.TryAdd(norm, entry);

                // Also register the dash-to-dot variant of the code
                var altNorm = code.Replace("-", ".");
                if (altNorm != code && altNorm != norm)
                    partnerByCode.TryAdd(altNorm, entry);
            }

            // Register ValretorCode bridge entries (codes starting with 320 are suppliers)
            foreach (var kvp in _valretorCodeToPartnerId)
            {
                // Unlike the loop above, bridge entries overwrite with the indexer, so a ValretorCode
                // always wins over a raw PartnerCode with the same text. The type comes only from
                // the prefix: "320..." becomes Supplier and anything else becomes Customer,
                // whatever the partner's stored PartnerType is.
                var ptype = kvp.Key.StartsWith("320") ? BusinessPartnerType.Supplier : BusinessPartnerType.Customer;
                partnerByCode[kvp.Key] = (kvp.Value, ptype);
            }

            // 2. Read all FISDATA records
            progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = "DB_ERP_FISDATA okunuyor..." });

            // Buffering every row here lets the source connection close before the target tables
            // are emptied, at the cost of holding the whole result set in memory.
            var records = new List<(string Sıra, string Knum, string EvrakNo, string CariKod, string CariAd, string Tarih, string VadeTarihi, decimal Borc, decimal Alacak, string Para, decimal Kur, decimal DovBorc, decimal DovAlacak, string Aciklama, string AltNo)>();

            using (var sqlConn = new SqlConnection(connStr))
            {
                await sqlConn.OpenAsync(ct);

                // The rows come back grouped by account code and then by date and sequence, and
                // this order is what the running balance in step 4 accumulates in.
                var sql = @"
                    SELECT FSD_MNUM_SIRA, FSD_KNUM, FSD_EVRAK_NO, FSD_CHNO, FSD_CHADI,
                           FSD_TAR, FSD_VTAR, FSD_BOR, FSD_ALA, FSD_PARA, FSD_KUR,
                           FSD_DBOR, FSD_DALA, FSD_ACIK, FSD_ALT_NO
                    FROM DB_ERP_FISDATA
                    WHERE (RTRIM(FSD_CHNO) LIKE '120%' OR RTRIM(FSD_CHNO) LIKE '320%')
                    ORDER BY FSD_CHNO, FSD_TAR, FSD_MNUM_SIRA";

                using var cmd = new SqlCommand(sql, sqlConn);
                // 300 seconds allows for a large table, since the default command timeout is 30
                // seconds.
                cmd.CommandTimeout = 300;
                using var reader = await cmd.ExecuteReaderAsync(ct);

                while (await reader.ReadAsync(ct))
                {
                    // Text columns go through ToString, so a database NULL becomes an empty
                    // string. A NULL in the decimal columns makes GetDecimal throw, and because
                    // that happens outside the per-row try, it goes straight to the outer catch.
                    records.Add((
                        Sıra: reader["FSD_MNUM_SIRA"]?.ToString()?.Trim() ?? "",
                        Knum: reader["FSD_KNUM"]?.ToString()?.Trim() ?? "",
                        EvrakNo: reader["FSD_EVRAK_NO"]?.ToString()?.Trim() ?? "",
                        CariKod: reader["FSD_CHNO"]?.ToString()?.Trim() ?? "",
                        CariAd: reader["FSD_CHADI"]?.ToString()?.Trim() ?? "",
                        Tarih: reader["FSD_TAR"]?.ToString()?.Trim() ?? "",
                        VadeTarihi: reader["FSD_VTAR"]?.ToString()?.Trim() ?? "",
                        Borc: reader.GetDecimal(reader.GetOrdinal("FSD_BOR")),
                        Alacak: reader.GetDecimal(reader.GetOrdinal("FSD_ALA")),
                        Para: reader["FSD_PARA"]?.ToString()?.Trim() ?? "",
                        Kur: reader.GetDecimal(reader.GetOrdinal("FSD_KUR")),
                        DovBorc: reader.GetDecimal(reader.GetOrdinal("FSD_DBOR")),
                        DovAlacak: reader.GetDecimal(reader.GetOrdinal("FSD_DALA")),
                        Aciklama: reader["FSD_ACIK"]?.ToString()?.Trim() ?? "",
                        AltNo: reader["FSD_ALT_NO"]?.ToString()?.Trim() ?? ""));
                }
            }

            progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = $"DB_ERP_FISDATA: {records.Count} satir okundu. Mevcut kayitlar temizleniyor..." });

            // 3. Clear existing transactions
            await using var clearContext = await _contextFactory.CreateDbContextAsync(ct);
            // Every row in both tables is deleted, not only rows from an earlier FISDATA run. The
            // inserts that follow are saved batch by batch, so a later failure leaves only the
            // batches saved up to that point.
            await clearContext.Database.ExecuteSqlRawAsync("DELETE FROM [Finance].[CurrentAccountTransactions]", ct);
            await clearContext.Database.ExecuteSqlRawAsync("DELETE FROM [Finance].[CurrentAccountBalances]", ct);

            // 4. Insert transactions
            var balanceTracker = new Dictionary<int, decimal>();
            // Holds the side each partner's rows were last written under, overwritten on every
            // record. Step 5 reads it to query the matching Customer or Supplier column.
            var sideByPartner = new Dictionary<int, bool>();
            // Counts every record, skipped ones included, so the progress report every 1000 rows
            // tracks position in the list rather than inserts.
            var processed = 0;

            foreach (var rec in records)
            {
                try
                {
                    processed++;
                    if (processed % 1000 == 0)
                    {
                        progress?.Report(new MigrationProgress
                        {
                            Module = result.Module,
                            CurrentOperation = "FISDATA isleniyor...",
                            TotalRecords = records.Count,
                            ProcessedRecords = processed,
                            CurrentItem = rec.CariKod
                        });
                    }

                    // Resolve partner
                    var normalizedCode = NormalizeValretorCode(rec.CariKod);

                    // A code that normalizes to blank cannot match any partner and is counted as
                    // skipped without a warning.
                    if (string.IsNullOrWhiteSpace(normalizedCode))
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    // Skip zero-amount records
                    if (rec.Borc == 0 && rec.Alacak == 0)
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    // Three lookups are tried in turn: the normalized code, the raw trimmed code,
                    // then its dash-to-dot form. For example "120-01" is tried as its normalized
                    // form, then as "120-01", then as "120.01".
                    if (!partnerByCode.TryGetValue(normalizedCode, out var partnerInfo))
                    {
                        if (!partnerByCode.TryGetValue(rec.CariKod, out partnerInfo))
                        {
                            // Try the dash-to-dot variant of the code
                            var altCode = rec.CariKod.Replace("-", ".");
                            if (!partnerByCode.TryGetValue(altCode, out partnerInfo))
                            {
                                // Once the list reaches 100 warnings, further misses are still
                                // counted as skipped but not named.
                                if (result.Warnings.Count < 100)
                                    result.Warnings.Add($"Is ortagi bulunamadi: {rec.CariKod}");
                                result.SkippedCount++;
                                continue;
                            }
                        }
                    }

                    // A partner typed Both is booked on the customer side.
                    var isCustomer = partnerInfo.Type == BusinessPartnerType.Customer || partnerInfo.Type == BusinessPartnerType.Both;
                    var partnerId = partnerInfo.Id;
                    sideByPartner[partnerId] = isCustomer;

                    // Calculate running balance
                    balanceTracker.TryGetValue(partnerId, out var currentBalance);
                    // Debit minus credit is added to the partner's running total. For example, a
                    // balance of 1000 followed by Borc 250 and Alacak 100 becomes 1150. The
                    // tracker is updated before the entity is built, so a row that fails later in
                    // mapping has still moved the balance.
                    var amount = rec.Borc - rec.Alacak;
                    balanceTracker[partnerId] = currentBalance + amount;

                    // Determine transaction type
                    var (txType, docType) = MapFisdataKnumToTypes(rec.Knum.ToUpperInvariant(), isCustomer);

                    // The number is "FD-" plus the sequence. A blank due date stays null, and
                    // otherwise the parsed transaction date is passed as the second argument. A
                    // rate of zero or below becomes 1. The local amount is the larger side, so
                    // Borc 0 with Alacak 300 gives 300. The document number falls back to Knum.
                    var transaction = new CurrentAccountTransaction
                    {
                        TransactionNumber = $"FD-{rec.Sıra}",
                        TransactionDate = ParseValretorDate(rec.Tarih, DateTime.Today),
                        DueDate = !string.IsNullOrWhiteSpace(rec.VadeTarihi) ? ParseValretorDate(rec.VadeTarihi, ParseValretorDate(rec.Tarih, DateTime.Today)) : null,
                        AccountType = isCustomer ? CurrentAccountType.Customer : CurrentAccountType.Supplier,
                        CustomerId = isCustomer ? partnerInfo.Id : (int?)null,
                        SupplierId = isCustomer ? (int?)null : partnerInfo.Id,
                        TransactionType = txType,
                        DebitAmount = rec.Borc,
                        CreditAmount = rec.Alacak,
                        BalanceAfter = balanceTracker[partnerId],
                        CurrencyId = DetermineReceiptCurrency(rec.Para),
                        ExchangeRate = rec.Kur > 0 ? rec.Kur : 1m,
                        AmountInLocalCurrency = Math.Max(rec.Borc, rec.Alacak),
                        DocumentType = docType,
                        DocumentNumber = !string.IsNullOrWhiteSpace(rec.EvrakNo) ? rec.EvrakNo : rec.Knum,
                        Description = !string.IsNullOrWhiteSpace(rec.Aciklama) ? rec.Aciklama : $"VALRETOR FIS: {rec.Knum}",
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    };

                    // This is the same context that ran the deletes, reused for all inserts and
                    // for the balance step.
                    clearContext.CurrentAccountTransactions.Add(transaction);
                    result.SuccessCount++;

                    // Batch save every 500
                    if (result.SuccessCount % 500 == 0)
                    {
                        // Clearing the tracker after each save keeps the context from holding
                        // every inserted row across the whole run.
                        await clearContext.SaveChangesAsync(ct);
                        clearContext.ChangeTracker.Clear();
                    }
                }
                catch (Exception ex)
                {
                    // Counts the row and records at most 50 messages, each tagged with the FISDATA
                    // sequence.
                    result.FailedCount++;
                    if (result.Errors.Count < 50) result.Errors.Add($"FISDATA {rec.Sıra}: {ex.Message}");
                    // A failed batch save clears every unsaved row of that batch; a failure while
                    // mapping leaves the batch tracked for the next save. Without
                    // SkipErrors, rethrowing ends the run through the outer catch.
                    if (ex is DbUpdateException) clearContext.ChangeTracker.Clear();
                    if (!options.SkipErrors) throw;
                }
            }

            // Save remaining
            await clearContext.SaveChangesAsync(ct);
            clearContext.ChangeTracker.Clear();

            // 5. Recalculate balances from actual totals
            progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = "Cari bakiyeler yeniden hesaplaniyor..." });

            // Covers every partner that got at least one mapped row, including rows whose save
            // later failed.
            foreach (var kvp in balanceTracker)
            {
                // The partner's type is taken from the raw-code list. A partner that was reached
                // only through the ValretorCode bridge is not in that list, so it gets no balance row.
                var partner = partners.FirstOrDefault(p => p.Id == kvp.Key);
                if (partner == null) continue;

                // The side here is the one the partner's transactions were written under, so the
                // totals query looks on the same side as the saved rows.
                var isC = sideByPartner[kvp.Key];

                // Grouping on a constant makes the database return both sums in one row.
                // FirstOrDefault yields null when the partner has no saved rows, and in that case
                // no balance row is added.
                var totals = await clearContext.CurrentAccountTransactions
                    .Where(t => (isC && t.CustomerId == kvp.Key) || (!isC && t.SupplierId == kvp.Key))
                    .GroupBy(t => 1)
                    .Select(g => new { Borc = g.Sum(t => t.DebitAmount), Alacak = g.Sum(t => t.CreditAmount) })
                    .FirstOrDefaultAsync(ct);

                if (totals != null)
                {
                    // Balance is debit minus credit, so totals of 5000 and 3200 give 1800. The
                    // currency is fixed at 1 and the last transaction date is set to today,
                    // whatever the rows contain.
                    var balanceEntity = new CurrentAccountBalance
                    {
                        AccountType = isC ? CurrentAccountType.Customer : CurrentAccountType.Supplier,
                        CustomerId = isC ? kvp.Key : (int?)null,
                        SupplierId = isC ? (int?)null : kvp.Key,
                        TotalDebit = totals.Borc,
                        TotalCredit = totals.Alacak,
                        Balance = totals.Borc - totals.Alacak,
                        CurrencyId = 1,
                        LastTransactionDate = DateTime.Today,
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    };

                    clearContext.Set<CurrentAccountBalance>().Add(balanceEntity);
                }
            }

            // All balance rows are written in this single save.
            await clearContext.SaveChangesAsync(ct);

            result.IsSuccess = true;
            progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = $"Tamamlandi: {result.SuccessCount} kayit, {result.SkippedCount} atlandi", TotalRecords = records.Count, ProcessedRecords = records.Count });
        }
        catch (Exception ex)
        {
            // Catches everything, including rows rethrown when SkipErrors is off and cancellation.
            // Batches already saved are kept, and the result is still returned with its counts.
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }

        // EndTime is set on both the success and the failure path before returning.
        result.EndTime = DateTime.Now;
        return result;
    }
}
