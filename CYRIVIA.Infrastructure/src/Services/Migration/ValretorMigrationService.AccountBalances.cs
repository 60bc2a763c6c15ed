/*
 * Recomputes every account's debit, credit and net balance from posted journal lines plus opening
 * amounts, then saves all changes in one batch. Posted journal totals are grouped per account in
 * the database and kept in a dictionary. Posting accounts take their totals directly. Non-posting
 * accounts are then rolled up from their children in memory, deepest level first, so each parent
 * sums balances that are already final.
 */
using System.Data;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Migration
{
    public partial class ValretorMigrationService : IValretorMigrationService
    {
        /// <summary>
        /// Returns a result rather than throwing: any exception is recorded in Errors with
        /// IsSuccess false, and EndTime is set on both paths.
        /// </summary>
        public async Task<MigrationResult> RecalculateAccountBalancesAsync(
            IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
        {
            var result = new MigrationResult { Module = "Hesap Bakiye Yeniden Hesaplama", StartTime = DateTime.Now };

            try
            {
                // A fresh context from the factory is disposed when the method ends, so the
                // tracked account changes belong to this run alone.
                await using var context = await _contextFactory.CreateDbContextAsync(ct);

                // 1. JournalEntryDetail'den her hesap için DB'deki Sum ile toplam borç/alacak hesapla
                // LINQ .Sum() translates to DB SUM, no O(n) memory blowup
                progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = "JournalEntryDetail toplamları hesaplanıyor..." });

                // Only POSTED entries count; draft or other statuses add nothing to the totals.
                var journalTotals = await context.Set<JournalEntryDetail>()
                    .Where(jd => jd.JournalEntry.Status == JournalEntryStatus.POSTED)
                    .GroupBy(jd => jd.AccountId)
                    .Select(g => new
                    {
                        AccountId = g.Key,
                        TotalDebit = g.Sum(x => x.DebitAmount),
                        TotalCredit = g.Sum(x => x.CreditAmount)
                    })
                    .ToListAsync(ct);

                // Keyed by AccountId; accounts with no posted lines are simply absent, which the
                // later branches treat as zero movement.
                var journalTotalsLookup = journalTotals.ToDictionary(b => b.AccountId);

                // 2. Tüm hesapları çek
                var allAccounts = await context.Set<Account>()
                    .ToListAsync(ct);

                result.TotalRecords = allAccounts.Count;

                // 3. Yaprak hesapların bakiyelerini set et
                progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = "Yaprak hesap bakiyeleri güncelleniyor...", TotalRecords = allAccounts.Count });

                foreach (var account in allAccounts.Where(a => a.AllowPosting))
                {
                    if (journalTotalsLookup.TryGetValue(account.Id, out var totals))
                    {
                        account.DebitBalance = totals.TotalDebit + account.OpeningDebit;
                        account.CreditBalance = totals.TotalCredit + account.OpeningCredit;
                    }
                    else
                    {
                        account.DebitBalance = account.OpeningDebit;
                        account.CreditBalance = account.OpeningCredit;
                    }

                    // Net balance is debit minus credit; for example, journal 500/200 plus opening
                    // 100/0 gives 600/200 and a balance of 400.
                    account.Balance = account.DebitBalance - account.CreditBalance;
                    account.ModifiedDate = DateTime.UtcNow;
                    result.SuccessCount++;
                }

                // 4. Üst hesapları alt hesapların MEMORY'dan toplanmasıyla hesapla (DB query yok!)
                progress?.Report(new MigrationProgress { Module = result.Module, CurrentOperation = "Üst hesap bakiyeleri toplanıyor...", TotalRecords = allAccounts.Count, ProcessedRecords = result.SuccessCount });

                // Descending Level relies on children having a higher Level than their parent, so
                // non-posting children are summed before their parents. ToList fixes the order
                // before balances change.
                foreach (var account in allAccounts.Where(a => !a.AllowPosting).OrderByDescending(a => a.Level).ToList())
                {
                    var parent = account;
                    // This scans all accounts for each parent, so the cost grows with the parent
                    // count times the account count.
                    var children = allAccounts.Where(a => a.ParentAccountId == parent.Id).ToList();

                    // A parent's own opening amounts and journal lines are ignored whenever it has
                    // children.
                    if (children.Count > 0)
                    {
                        parent.DebitBalance = children.Sum(c => c.DebitBalance);
                        parent.CreditBalance = children.Sum(c => c.CreditBalance);
                        parent.Balance = parent.DebitBalance - parent.CreditBalance;
                    }
                    else if (journalTotalsLookup.TryGetValue(parent.Id, out var totals))
                    {
                        // A non-posting account with no children falls back to leaf-style
                        // arithmetic from its own journal totals.
                        parent.DebitBalance = totals.TotalDebit + parent.OpeningDebit;
                        parent.CreditBalance = totals.TotalCredit + parent.OpeningCredit;
                        parent.Balance = parent.DebitBalance - parent.CreditBalance;
                    }
                    else
                    {
                        parent.DebitBalance = parent.OpeningDebit;
                        parent.CreditBalance = parent.OpeningCredit;
                        parent.Balance = parent.DebitBalance - parent.CreditBalance;
                    }

                    parent.ModifiedDate = DateTime.UtcNow;
                    // Each account is either posting or not, so without an exception SuccessCount
                    // ends equal to TotalRecords.
                    result.SuccessCount++;
                }

                // All balance changes are written together here; if the save fails, the catch
                // reports the error even though SuccessCount was already incremented.
                await context.SaveChangesAsync(ct);

                result.IsSuccess = true;
                result.Warnings.Add($"{result.SuccessCount} hesap bakiyesi JournalEntryDetail'den yeniden hesaplandı.");
            }
            catch (Exception ex)
            {
                // The counters are kept as they were, so a failed run can still show partial
                // counts.
                result.IsSuccess = false;
                result.Errors.Add($"Genel hata: {ex.Message}");
            }

            // EndTime uses local time to match StartTime, whereas ModifiedDate on the accounts is
            // set in UTC.
            result.EndTime = DateTime.Now;
            return result;
        }
    }
}
