/*
 * Recomputes, checks and coordinates finance data for the migration service. The recalculation
 * method loads every non-deleted current-account transaction, writes running and open amounts onto
 * each one, and inserts or updates one balance snapshot per customer or supplier. The verification
 * method compares those snapshots, and the raw transaction sums, against balances read from the
 * source system. A third method runs the finance sub-migrations in a fixed order and merges their
 * results. Two paging readers query source SQL Server tables. Target work uses a context created
 * from _contextFactory for each call, and source reads open their own SqlConnection from the
 * settings.
 */
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Migration
{
    /// <summary>
    /// VALRETOR ERP'den PostgreSQL'e canlı geçiş servisi facade implementasyonu.
    /// </summary>
    public partial class ValretorMigrationService : IValretorMigrationService
    {
        /// <summary>
        /// Works fully in memory on one tracked context, first over customer groups and then over
        /// supplier groups. All edits to transactions and snapshots are written by the single
        /// SaveChangesAsync at the end, so an exception thrown before that call leaves none of the
        /// recalculated values stored.
        /// </summary>
        public async Task<MigrationResult> RecalculateCurrentAccountBalancesAsync(IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
        {
            var result = new MigrationResult { Module = "Cari Hesap Bakiye Yeniden Hesaplama", StartTime = DateTime.Now };
            try
            {
                using var context = await _contextFactory.CreateDbContextAsync(ct);
                // Tüm hareketleri çek
                var allTransactions = await context.Set<CYRIVIA.Domain.Entities.Finance.CurrentAccountTransaction>()
                    .Where(t => !t.IsDeleted)
                    .OrderBy(t => t.TransactionDate)
                    .ThenBy(t => t.Id)
                    .ToListAsync(ct);
                // TotalRecords counts every loaded transaction. Rows of another account type, or
                // with a null CustomerId or SupplierId, fall outside both groupings and never add
                // to SuccessCount.
                result.TotalRecords = allTransactions.Count;
                progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = "Cari hareketler gruplanıyor...", TotalRecords = allTransactions.Count });

                // Müşterileri işle
                var customerGroups = allTransactions.Where(t => t.AccountType == CYRIVIA.Domain.Entities.Finance.CurrentAccountType.Customer && t.CustomerId != null).GroupBy(t => t.CustomerId!.Value);
                
                // Each customer's running balance starts from zero and is never carried across
                // accounts. For example, debit 100, then credit 30, then debit 50 gives
                // BalanceAfter values of 100, 70 and 120.
                foreach (var group in customerGroups)
                {
                    decimal balanceAfterRunning = 0;
                    // Rows are sorted by date within the group, and Id breaks ties, so
                    // transactions on the same day accumulate in a repeatable order.
                    foreach (var trx in group.OrderBy(t => t.TransactionDate).ThenBy(t => t.Id))
                    {
                        balanceAfterRunning += (trx.DebitAmount - trx.CreditAmount);
                        trx.BalanceAfter = balanceAfterRunning;
                        // Closed rows get zero. An open row gets debit plus credit minus the
                        // closed part; for example, debit 200 with 50 closed leaves 150 open.
                        trx.OpenAmount = trx.IsClosed ? 0 : (trx.DebitAmount + trx.CreditAmount - trx.ClosedAmount);
                        result.SuccessCount++;
                    }

                    // Snapshot update
                    var customerId = group.Key;
                    // Runs one lookup query per customer. A found snapshot is tracked and updated
                    // in place; otherwise a new one is added below, so each customer ends with one
                    // snapshot row from this pass.
                    var balanceObj = await context.Set<CYRIVIA.Domain.Entities.Finance.CurrentAccountBalance>()
                        .FirstOrDefaultAsync(b => b.AccountType == CYRIVIA.Domain.Entities.Finance.CurrentAccountType.Customer && b.CustomerId == customerId, ct);

                    decimal tDebit = group.Sum(t => t.DebitAmount);
                    decimal tCredit = group.Sum(t => t.CreditAmount);
                    // Picks the transaction with the latest date. The sort is stable and the group
                    // keeps the outer date-then-Id order, so a tie on date goes to the lowest Id.
                    var lastTrx = group.OrderByDescending(t => t.TransactionDate).First();

                    if (balanceObj == null)
                    {
                        // CurrencyId is taken from the latest transaction only when the snapshot
                        // is first created. An existing snapshot keeps the currency it already
                        // has.
                        balanceObj = new CYRIVIA.Domain.Entities.Finance.CurrentAccountBalance
                        {
                            AccountType = CYRIVIA.Domain.Entities.Finance.CurrentAccountType.Customer,
                            CustomerId = customerId,
                            CurrencyId = lastTrx.CurrencyId,
                            CreatedDate = DateTime.UtcNow
                        };
                        context.Set<CYRIVIA.Domain.Entities.Finance.CurrentAccountBalance>().Add(balanceObj);
                    }

                    balanceObj.TotalDebit = tDebit;
                    balanceObj.TotalCredit = tCredit;
                    // Equals the final running BalanceAfter of the group, since both are total
                    // debit minus total credit.
                    balanceObj.Balance = tDebit - tCredit;
                    balanceObj.TransactionCount = group.Count();
                    balanceObj.LastTransactionDate = lastTrx.TransactionDate;
                    // Counts open rows whose due date is already past, each adding debit minus
                    // credit minus the closed part. For example, debit 500 due yesterday with 200
                    // closed adds 300.
                    balanceObj.OverdueAmount = group.Where(t => !t.IsClosed && t.DueDate.HasValue && t.DueDate.Value < DateTime.Now)
                                                    .Sum(t => (t.DebitAmount - t.CreditAmount - t.ClosedAmount));
                    // The part of the balance that is not yet overdue; for example, a balance of
                    // 800 with 300 overdue gives 500.
                    balanceObj.CurrentAmount = balanceObj.Balance - balanceObj.OverdueAmount;
                    
                    if (balanceObj.OverdueAmount > 0)
                    {
                        // Finds the earliest past due date among open rows. The int cast truncates
                        // whole days, so a due date 10.5 days ago gives 10.
                        var ctx = group.Where(t => !t.IsClosed && t.DueDate.HasValue && t.DueDate.Value < DateTime.Now)
                                           .Min(t => t.DueDate);
                        balanceObj.OverdueDays = ctx.HasValue ? (int)(DateTime.Now - ctx.Value).TotalDays : 0;
                    }

                    balanceObj.ModifiedDate = DateTime.UtcNow;
                }

                // Tedarikçileri işle
                var supplierGroups = allTransactions.Where(t => t.AccountType == CYRIVIA.Domain.Entities.Finance.CurrentAccountType.Supplier && t.SupplierId != null).GroupBy(t => t.SupplierId!.Value);
                // Uses the same running-balance and OpenAmount rules as the customer pass. The
                // snapshot differs in three ways: overdue rows use the reversed sign,
                // CurrentAmount takes the absolute balance, and OverdueDays is not computed.
                foreach (var group in supplierGroups)
                {
                    decimal balanceAfterRunning = 0;
                    foreach (var trx in group.OrderBy(t => t.TransactionDate).ThenBy(t => t.Id))
                    {
                        balanceAfterRunning += (trx.DebitAmount - trx.CreditAmount);
                        trx.BalanceAfter = balanceAfterRunning;
                        trx.OpenAmount = trx.IsClosed ? 0 : (trx.DebitAmount + trx.CreditAmount - trx.ClosedAmount);
                        result.SuccessCount++;
                    }

                    var supplierId = group.Key;
                    var balanceObj = await context.Set<CYRIVIA.Domain.Entities.Finance.CurrentAccountBalance>()
                        .FirstOrDefaultAsync(b => b.AccountType == CYRIVIA.Domain.Entities.Finance.CurrentAccountType.Supplier && b.SupplierId == supplierId, ct);

                    decimal tDebit = group.Sum(t => t.DebitAmount);
                    decimal tCredit = group.Sum(t => t.CreditAmount);
                    var lastTrx = group.OrderByDescending(t => t.TransactionDate).First();

                    if (balanceObj == null)
                    {
                        balanceObj = new CYRIVIA.Domain.Entities.Finance.CurrentAccountBalance
                        {
                            AccountType = CYRIVIA.Domain.Entities.Finance.CurrentAccountType.Supplier,
                            SupplierId = supplierId,
                            CurrencyId = lastTrx.CurrencyId,
                            CreatedDate = DateTime.UtcNow
                        };
                        context.Set<CYRIVIA.Domain.Entities.Finance.CurrentAccountBalance>().Add(balanceObj);
                    }

                    balanceObj.TotalDebit = tDebit;
                    balanceObj.TotalCredit = tCredit;
                    balanceObj.Balance = tDebit - tCredit;
                    balanceObj.TransactionCount = group.Count();
                    balanceObj.LastTransactionDate = lastTrx.TransactionDate;
                    // Per row this is credit minus debit minus the closed part; for example,
                    // credit 400 past due with 100 closed adds 300.
                    balanceObj.OverdueAmount = group.Where(t => !t.IsClosed && t.DueDate.HasValue && t.DueDate.Value < DateTime.Now)
                                                    .Sum(t => (t.CreditAmount - t.DebitAmount - t.ClosedAmount));
                    // A credit-heavy balance of −700 with 300 overdue gives 700 − 300 = 400.
                    balanceObj.CurrentAmount = Math.Abs(balanceObj.Balance) - balanceObj.OverdueAmount;
                    balanceObj.ModifiedDate = DateTime.UtcNow;
                }

                // Persists the transaction edits and snapshot inserts and updates from both passes
                // in one call.
                await context.SaveChangesAsync(ct);

                result.IsSuccess = true;
                // The count is reported as an informational message in Warnings, not in Errors.
                result.Warnings.Add($"{result.SuccessCount} cari hareket bakiyesi yeniden hesaplandı.");
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                // On any exception, only the message is kept. EndTime is still set below, so the
                // result always carries a duration.
                result.Errors.Add($"Genel hata: {ex.Message}");
            }
            result.EndTime = DateTime.Now;
            return result;
        }

        /// <summary>
        /// Reads source balances first, then target snapshots and per-account transaction sums, and
        /// compares each source customer and supplier against both. The loops run over source lists
        /// only, so target accounts that are missing from the source are never reported. IsSuccess
        /// starts true and turns false on any mismatch or exception.
        /// </summary>
        public async Task<MigrationBalanceVerificationResult> VerifyMigrationBalancesAsync(ValretorConnectionSettings settings, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
        {
            var result = new MigrationBalanceVerificationResult { IsSuccess = true };
            try
            {
                progress?.Report(new MigrationProgress { Module = "Bütünlük Kontrolü", CurrentOperation = "Kaynak bakiyeler okunuyor...", ProgressPercentage = 10 });
                // Only the first and third items of the returned tuple are used. They are the
                // customer and supplier lists iterated below.
                var (valretorCustomerBakiye, _, valretorSupplierBakiye, _) = await GetValretorCustomerSupplierBalancesAsync(settings, ct);

                using var context = await _contextFactory.CreateDbContextAsync(ct);
                
                progress?.Report(new MigrationProgress { Module = "Bütünlük Kontrolü", CurrentOperation = "Hedef sistem okunuyor (1/2: Bakiyeler)...", ProgressPercentage = 40 });
                // Read-only projection with no tracking, loading just the keys and Balance needed
                // for matching.
                var allBalances = await context.Set<CurrentAccountBalance>().AsNoTracking()
                    .Where(b => b.AccountType == CurrentAccountType.Customer || b.AccountType == CurrentAccountType.Supplier)
                    .Select(b => new { b.AccountType, b.CustomerId, b.SupplierId, b.Balance })
                    .ToListAsync(ct);

                progress?.Report(new MigrationProgress { Module = "Bütünlük Kontrolü", CurrentOperation = "Hedef sistem okunuyor (2/2: Hareketler)...", ProgressPercentage = 70 });
                // The database groups and sums per account, computing debit minus credit. This is
                // the same sign as the Balance written by the recalculation, so after a
                // recalculation both figures should agree.
                var allTrxSum = await context.Set<CurrentAccountTransaction>().AsNoTracking()
                    .Where(t => !t.IsDeleted && (t.AccountType == CurrentAccountType.Customer || t.AccountType == CurrentAccountType.Supplier))
                    .GroupBy(t => new { t.AccountType, t.CustomerId, t.SupplierId })
                    .Select(g => new 
                    { 
                        g.Key.AccountType, 
                        g.Key.CustomerId, 
                        g.Key.SupplierId, 
                        Sum = g.Sum(t => (t.DebitAmount - t.CreditAmount)) 
                    })
                    .ToListAsync(ct);

                progress?.Report(new MigrationProgress { Module = "Bütünlük Kontrolü", CurrentOperation = "Müşteri bakiyeleri karşılaştırılıyor...", ProgressPercentage = 85 });
                
                // Müşteri Bakiye Karşılaştırma
                var localCustomerBalances = allBalances.Where(b => b.AccountType == CurrentAccountType.Customer).ToList();
                // These in-memory lists are searched linearly once for each source account below.
                var localCustomerSumByAccount = allTrxSum.Where(t => t.AccountType == CurrentAccountType.Customer).ToList();
                
                foreach (var valretorC in valretorCustomerBakiye)
                {
                    var localBalance = localCustomerBalances.FirstOrDefault(b => b.CustomerId == valretorC.FromId);
                    var localSum = localCustomerSumByAccount.FirstOrDefault(t => t.CustomerId == valretorC.FromId);

                    // A source account with no target snapshot compares against zero. For example,
                    // a Borc of 250 with nothing on the target gives a difference of −250.
                    decimal balanceDiff = (localBalance?.Balance ?? 0) - valretorC.Borc;
                    decimal sumDiff = (localSum?.Sum ?? 0) - valretorC.Borc;
                    // The tolerance is strict: a difference of 0.009 matches, but 0.01 does not.
                    bool balanceMatched = Math.Abs(balanceDiff) < 0.01m;
                    bool sumMatched = Math.Abs(sumDiff) < 0.01m;
                    // An account counts as matching only when both the stored snapshot and the raw
                    // transaction sum agree with the source.
                    bool isMatch = balanceMatched && sumMatched;

                    if (!isMatch) result.IsSuccess = false;

                    // Every compared source account is added, matched or not, with both
                    // differences so the caller can see which side disagrees.
                    result.Comparisons.Add(new MigrationBalanceComparisonDto
                    {
                        AccountType = "Customer",
                        AccountCode = valretorC.Kodu,
                        AccountName = valretorC.ToUnvan,
                        LegacyBalance = valretorC.Borc,
                        NewBalance = localBalance?.Balance ?? 0,
                        Difference = balanceDiff,
                        NewTransactionSum = localSum?.Sum ?? 0,
                        TransactionDifference = sumDiff,
                        IsMatch = isMatch
                    });
                }

                progress?.Report(new MigrationProgress { Module = "Bütünlük Kontrolü", CurrentOperation = "Tedarikçi bakiyeleri karşılaştırılıyor...", ProgressPercentage = 95 });
                
                // Tedarikçi Bakiye Karşılaştırma
                var localSupplierBalances = allBalances.Where(b => b.AccountType == CurrentAccountType.Supplier).ToList();
                var localSupplierSumByAccount = allTrxSum.Where(t => t.AccountType == CurrentAccountType.Supplier).ToList();

                foreach (var valretorS in valretorSupplierBakiye)
                {
                    var localBalance = localSupplierBalances.FirstOrDefault(b => b.SupplierId == valretorS.FromId);
                    var localSum = localSupplierSumByAccount.FirstOrDefault(t => t.SupplierId == valretorS.FromId);

                    // Suppliers use the same formula and tolerance as customers, matched on
                    // SupplierId instead of CustomerId.
                    decimal balanceDiff = (localBalance?.Balance ?? 0) - valretorS.Borc;
                    decimal sumDiff = (localSum?.Sum ?? 0) - valretorS.Borc;
                    bool balanceMatched = Math.Abs(balanceDiff) < 0.01m;
                    bool sumMatched = Math.Abs(sumDiff) < 0.01m;
                    bool isMatch = balanceMatched && sumMatched;

                    if (!isMatch) result.IsSuccess = false;

                    result.Comparisons.Add(new MigrationBalanceComparisonDto
                    {
                        AccountType = "Supplier",
                        AccountCode = valretorS.Kodu,
                        AccountName = valretorS.ToUnvan,
                        LegacyBalance = valretorS.Borc,
                        NewBalance = localBalance?.Balance ?? 0,
                        Difference = balanceDiff,
                        NewTransactionSum = localSum?.Sum ?? 0,
                        TransactionDifference = sumDiff,
                        IsMatch = isMatch
                    });
                }
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                // Keeps only the message. Comparisons added before the exception stay in the
                // result.
                result.ErrorMessage = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Runs the ten finance sub-migrations one after another in a fixed order, with the
        /// opening-balance ledger entry before the ledger transactions. A step whose result is
        /// unsuccessful does not stop the later steps. An exception thrown by any step ends the
        /// sequence, and the catch records only the general error.
        /// </summary>
        public async Task<MigrationResult> MigrateAllFinanceAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
        {
            var result = new MigrationResult { Module = "Tüm Finans Verileri", StartTime = DateTime.Now };
            var subResults = new List<MigrationResult>();
            try
            {
                progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = "Banka hesapları oluşturuluyor..." });
                var bankRes = await MigrateBankAccountsAsync(settings, options, progress, ct);
                subResults.Add(bankRes);

                progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = "Kasalar göç ediliyor..." });
                var cashRes = await MigrateCashRegistersAsync(settings, options, progress, ct);
                subResults.Add(cashRes);

                progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = "Masraf merkezleri göç ediliyor..." });
                var ccRes = await MigrateCostCentersAsync(settings, options, progress, ct);
                subResults.Add(ccRes);

                progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = "Muhasebe fişleri göç ediliyor..." });
                var jeRes = await MigrateJournalEntriesAsync(settings, options, progress, ct);
                subResults.Add(jeRes);

                progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = "Açılış bakiye fişi oluşturuluyor..." });
                var openBalRes = await MigrateOpeningBalanceLedgerTransactionAsync(settings, options, progress, ct);
                subResults.Add(openBalRes);

                progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = "Defteri Kebir fişleri göç ediliyor..." });
                var ltRes = await MigrateLedgerTransactionsAsync(settings, options, progress, ct);
                subResults.Add(ltRes);

                progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = "Çekler ve senetler göç ediliyor..." });
                var chkRes = await MigrateChecksAsync(settings, options, progress, ct);
                subResults.Add(chkRes);

                progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = "Virmanlar göç ediliyor..." });
                var trfRes = await MigrateTransfersAsync(settings, options, progress, ct);
                subResults.Add(trfRes);

                progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = "Tahsilat/Tediye makbuzları göç ediliyor..." });
                var prRes = await MigratePaymentReceiptsAsync(settings, options, progress, ct);
                subResults.Add(prRes);

                progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = "Giderler göç ediliyor..." });
                var expRes = await MigrateExpensesAsync(settings, options, progress, ct);
                subResults.Add(expRes);

                // The totals are plain sums of the counts from all sub-results.
                result.TotalRecords = subResults.Sum(r => r.TotalRecords);
                result.SuccessCount = subResults.Sum(r => r.SuccessCount);
                result.FailedCount = subResults.Sum(r => r.FailedCount);
                result.SkippedCount = subResults.Sum(r => r.SkippedCount);

                foreach (var subRes in subResults)
                {
                    // A summary line is added only for steps that touched at least one record, so
                    // empty steps leave no line.
                    if (subRes.SuccessCount > 0 || subRes.SkippedCount > 0 || subRes.FailedCount > 0)
                    {
                        result.Warnings.Add($"[Özet] {subRes.Module}: Başarılı={subRes.SuccessCount}, Atlanan={subRes.SkippedCount}, Hata={subRes.FailedCount}");
                    }
                }

                // Forwarded errors and warnings are prefixed with the step's module name. They
                // come after all the summary lines in Warnings.
                foreach (var subRes in subResults)
                {
                    foreach (var err in subRes.Errors) result.Errors.Add($"[{subRes.Module}] {err}");
                    foreach (var warn in subRes.Warnings) result.Warnings.Add($"[{subRes.Module}] {warn}");
                }

                // Overall success requires every step to report success.
                result.IsSuccess = subResults.All(r => r.IsSuccess);
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.Errors.Add($"Genel hata: {ex.Message}");
            }
            result.EndTime = DateTime.Now;
            return result;
        }

        /// <summary>
        /// Returns one page of DB_ERP_HESPLAN rows ordered by PL_HESNO. For example, skip 200 and
        /// take 100 return rows 201 to 300. Unlike the methods above, exceptions reach the caller
        /// instead of being recorded in a result.
        /// </summary>
        public async Task<List<ValretorAccountDto>> GetValretorAccountsAsync(ValretorConnectionSettings settings, int skip = 0, int take = 100, CancellationToken ct = default)
        {
            var items = new List<ValretorAccountDto>();
            try
            {
                using var connection = new SqlConnection(settings.GetConnectionString());
                await connection.OpenAsync(ct);
                // SQL Server needs the ORDER BY for OFFSET/FETCH. Ordering on PL_HESNO keeps pages
                // stable as long as that column is unique.
                string sql = @"
                SELECT PL_HESNO, PL_ADI, PL_AK, PL_BOR, PL_ALA
                FROM DB_ERP_HESPLAN
                ORDER BY PL_HESNO
                OFFSET @Skip ROWS FETCH NEXT @Take ROWS ONLY";
                using var cmd = new SqlCommand(sql, connection);
                // Skip and take are sent as parameters rather than being written into the SQL
                // text.
                cmd.Parameters.AddWithValue("@Skip", skip);
                cmd.Parameters.AddWithValue("@Take", take);
                using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    // Values are read by ordinal, so the indexes must follow the column order in
                    // the SELECT list above.
                    items.Add(new ValretorAccountDto
                    {
                        PL_HESNO = SafeGetString(reader, 0),
                        PL_ADI = SafeGetString(reader, 1),
                        PL_AK = SafeGetString(reader, 2),
                        PL_BOR = SafeGetDecimal(reader, 3),
                        PL_ALA = SafeGetDecimal(reader, 4)
                    });
                }
            }
            catch { throw; }
            return items;
        }

        /// <summary>
        /// Pages DB_ERP_FISSICIL ordered by FSS_MNUM, with the same OFFSET/FETCH paging and error
        /// behavior as the account reader.
        /// </summary>
        public async Task<List<ValretorJournalHeaderDto>> GetValretorJournalEntriesAsync(ValretorConnectionSettings settings, int skip = 0, int take = 100, CancellationToken ct = default)
        {
            var items = new List<ValretorJournalHeaderDto>();
            try
            {
                using var connection = new SqlConnection(settings.GetConnectionString());
                await connection.OpenAsync(ct);
                string sql = @"
                SELECT FSS_MNUM, FSS_TIP, FSS_TAR, FSS_YILI, FSS_FIS_TUR,
                       FSS_BOR, FSS_ALA, FSS_PLASNO, FSS_ACIK
                FROM DB_ERP_FISSICIL
                ORDER BY FSS_MNUM
                OFFSET @Skip ROWS FETCH NEXT @Take ROWS ONLY";
                using var cmd = new SqlCommand(sql, connection);
                cmd.Parameters.AddWithValue("@Skip", skip);
                cmd.Parameters.AddWithValue("@Take", take);
                using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    // Ordinals 0 to 8 follow the SELECT list. FSS_TAR and FSS_YILI are read as
                    // strings, not as dates or numbers.
                    items.Add(new ValretorJournalHeaderDto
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
            catch { throw; }
            return items;
        }
    }
}
