/*
 * Recomputes a party's stored current-account totals from its active transactions and sums overdue
 * open amounts. RecalculateAsync filters transactions by account type and by customer or supplier
 * id, aggregates them in one grouped query, then finds or adds the matching balance row and
 * overwrites its totals. It never saves, so the caller must call SaveChanges to persist.
 * PortfoyVadesiGecmisAsync sums over whatever transaction query the caller passes.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Infrastructure.Services.Finance;

public static class CurrentAccountBalanceUpdater
{
    public static async Task RecalculateAsync(CyriviaDbContext ctx, CurrentAccountType type, int partyId, int currencyId = 1, CancellationToken ct = default)
    {
        // A non-positive id returns without reading or changing the context.
        if (partyId <= 0) return;

        // ✅ expression-tree uyumlu Where()
        var q = ctx.CurrentAccountTransactions
            .Where(t => t.IsActive && (int)t.AccountType == (int)type);

        // Customer filters by CustomerId; every other type filters by SupplierId.
        q = type == CurrentAccountType.Customer
            ? q.Where(t => t.CustomerId == partyId)
            : q.Where(t => t.SupplierId == partyId);

        // ✅ Complex expression (nested generic method calls)
        var agg = await q
            .GroupBy(t => 1)
            .Select(g => new
            {
                TotalDebit  = g.Sum(t => t.DebitAmount),
                TotalCredit = g.Sum(t => t.CreditAmount),
                Count       = g.Count(),
                LastDate    = g.Max(t => t.TransactionDate)
            })
            .FirstOrDefaultAsync(ct);

        // The lookup ignores currencyId, which is only applied when a new row is created.
        var bal = await ctx.Set<CurrentAccountBalance>()
            .FirstOrDefaultAsync(b =>
                    (int)b.AccountType == (int)type &&
                    (type == CurrentAccountType.Customer ? b.CustomerId == partyId : b.SupplierId == partyId),
                ct);

        if (bal == null)
        {
            bal = new CurrentAccountBalance
            {
                AccountType = type,
                CurrencyId = currencyId
            };
            if (type == CurrentAccountType.Customer) bal.CustomerId = partyId;
            else bal.SupplierId = partyId;

            ctx.Set<CurrentAccountBalance>().Add(bal);
        }

        // With no matching transactions agg is null, so totals and count reset to zero while
        // LastTransactionDate keeps its old value.
        bal.TotalDebit  = agg?.TotalDebit  ?? 0m;
        bal.TotalCredit = agg?.TotalCredit ?? 0m;
        // Example: debit 500 and credit 200 give a balance of 300.
        bal.Balance     = bal.TotalDebit - bal.TotalCredit;
        bal.TransactionCount = agg?.Count ?? 0;
        if (agg != null) bal.LastTransactionDate = agg.LastDate;
    }

    /// <summary>
    /// Vadesi geçmiş açık tutar: kapanmamış, vadesi <paramref name="asOf"/> tarihinden önceki
    /// hareketlerin cari yönündeki kalanı (müşteride borç − alacak − kapanan, tedarikçide tersi).
    /// </summary>
    public static Task<decimal> PortfoyVadesiGecmisAsync(IQueryable<CurrentAccountTransaction> q, CurrentAccountType type, DateTime asOf, CancellationToken ct = default)
    {
        // Strict less-than means a row due exactly on asOf is not overdue.
        q = q.Where(t => !t.IsClosed && t.DueDate.HasValue && t.DueDate.Value < asOf);
        // Example: a customer row with debit 1000, credit 0 and closed 400 contributes 600.
        return type == CurrentAccountType.Customer
            ? q.SumAsync(t => t.DebitAmount - t.CreditAmount - t.ClosedAmount, ct)
            : q.SumAsync(t => t.CreditAmount - t.DebitAmount - t.ClosedAmount, ct);
    }
}
