/*
 * Posts one balanced ledger voucher for a source document, keyed by source module and document id
 * so that a repeat call for a pair already stored returns null and adds nothing. Account codes are
 * resolved to ids with one batched query, and any code not found is created through
 * EnsureAccountAsync. The lines are then numbered from 1 and checked for balance before the
 * voucher is built. The voucher is only attached to the caller's context, so saving is left to
 * whoever owns ctx.
 */
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
namespace CYRIVIA.Infrastructure.Services.Accounting
{
    public partial class AccountingPostingService : IAccountingPostingService
    {
        // ══════════════════════════════════════════════════════════
        // PROTECTED POSTING — Tek giriş noktası
        // ══════════════════════════════════════════════════════════
        public async Task<LedgerTransaction?> PostTransactionAsync(
            string sourceModule, int sourceDocId, CyriviaDbContext ctx,
            List<(string accountCode, decimal debit, decimal credit, string desc)> lines,
            DateTime date, int periodId, VoucherType type, string desc,
            int userId, CancellationToken ct = default)
        {
            // Idempotency — aynı modül+docId ikinci kez etki etmez
            if (await ctx.LedgerTransactions.AnyAsync(t =>
                t.SourceModule == sourceModule && t.SourceDocumentId == sourceDocId, ct))
                return null;

            // Toplu ensure accounts
            var voucherCodes = lines.Select(l => l.accountCode).Distinct().ToList();
            // Only the distinct codes are queried, so a code used on several lines costs one
            // lookup.
            var accounts = await ctx.LedgerAccounts
                .Where(a => voucherCodes.Contains(a.AccountCode))
                .Select(a => new { a.AccountCode, a.Id })
                .ToListAsync(ct);
            // The ContainsKey guard keeps the first id returned if the query yields the same code
            // twice.
            var guidCache = new Dictionary<string, int>();
            foreach (var acc in accounts)
                if (!guidCache.ContainsKey(acc.AccountCode))
                    guidCache[acc.AccountCode] = acc.Id;

            var txLines = new List<LedgerTransactionLine>();
            int lineNum = 1;
            foreach (var (code, debit, credit, lineDesc) in lines)
            {
                // A missing code is ensured once and then cached, so later lines with the same
                // code reuse its id.
                if (!guidCache.TryGetValue(code, out var accId))
                {
                    accId = await EnsureAccountAsync(ctx, code, ct);
                    guidCache[code] = accId;
                }
                txLines.Add(new LedgerTransactionLine
                {
                    LineNumber = lineNum++,
                    AccountId = accId,
                    DebitAmount = debit,
                    CreditAmount = credit,
                    Description = lineDesc,
                    CreatedDate = DateTime.UtcNow
                });
            }

            // Balance check
            var totalDebit = txLines.Sum(x => x.DebitAmount);
            var totalCredit = txLines.Sum(x => x.CreditAmount);
            // Rounding to cents absorbs sub-cent noise: debit 100.004 against credit 100.00 rounds
            // to 0 and passes, while 100.01 against 100.00 throws. An empty lines list sums to 0
            // and passes.
            if (Math.Round(totalDebit - totalCredit, 2) != 0)
                throw new InvalidOperationException($"Dengesiz fiş: B {totalDebit:N2} ≠ A {totalCredit:N2}");

            var txn = new LedgerTransaction
            {
                VoucherNumber = await NextVoucherNoAsync(ctx, date.Year, date.Month, ct),
                PeriodId = periodId,
                TransactionDate = date,
                VoucherType = type,
                Status = VoucherStatus.Posted,
                Description = desc,
                SourceModule = sourceModule,
                SourceDocumentId = sourceDocId,
                TotalDebit = totalDebit,
                TotalCredit = totalCredit,
                PostedDate = DateTime.UtcNow,
                PostedBy = userId,
                CreatedDate = DateTime.UtcNow
            };
            foreach (var tl in txLines) txn.Lines.Add(tl);

            ctx.LedgerTransactions.Add(txn);
            // The voucher is only tracked here, so it reaches the database when the caller saves
            // the context.
            return txn;
        }
    }
}
