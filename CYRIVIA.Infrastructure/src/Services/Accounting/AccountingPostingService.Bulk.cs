using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Accounting;

/// <summary>
/// Toplu muhasebeleştirme ve fiş yazımının ortak giriş noktaları.
/// </summary>
public partial class AccountingPostingService : IAccountingPostingService
{
    /// <summary>
    /// Adds one balanced voucher for the document to the context (not saved). Returns null when the
    /// document already has a voucher; an unbalanced line set throws InvalidOperationException.
    /// </summary>
    private Task<LedgerTransaction?> BuildVoucherAsync(CyriviaDbContext ctx, int periodId, string sourceModule, int sourceDocId,
        DateTime date, string description, VoucherType type, List<(string accountCode, decimal debit, decimal credit, string? desc)> lines,
        int? userId, CancellationToken ct)
        => PostTransactionAsync(sourceModule, sourceDocId, ctx, lines.Select(l => (l.accountCode, l.debit, l.credit, l.desc ?? "")).ToList(),
            date, periodId, type, description, userId ?? 0, ct);

    /// <summary>Purchase invoice lines as (account id, debit, credit, text).</summary>
    private async Task<List<(int AccountId, decimal Debit, decimal Credit, string Description)>> BuildPurchaseInvoiceLinesAsync(
        CyriviaDbContext ctx, PurchaseInvoice pi, CancellationToken ct)
        => await MuhasebelestirAlisFaturasiAsync(pi, ctx, ct);

    /// <summary>ToPostableAsync with a per-call memo, so a code repeated in one receipt is resolved once.</summary>
    private static async Task<string> PostableAccountCode(string code, Dictionary<string, string> memo, CyriviaDbContext ctx, CancellationToken ct)
    {
        if (memo.TryGetValue(code, out var resolved)) return resolved;
        return memo[code] = await ToPostableAsync(ctx, code, ct);
    }

    /// <summary>
    /// Marks the stock count posted in the database only if it is not posted yet, so two sessions
    /// can never both post it. False means another session got there first.
    /// </summary>
    private static async Task<bool> ClaimStockCountPostAsync(CyriviaDbContext ctx, int stockCountId, CancellationToken ct)
        => await ctx.StockCounts.Where(s => s.Id == stockCountId && !s.IsPosted)
               .ExecuteUpdateAsync(s => s.SetProperty(x => x.IsPosted, true), ct) == 1;

    public Task<AccountingPostingResult> DonemSonuMahsupAsync(int year, int month, bool preview, bool closePeriod, int userId, CancellationToken ct = default)
        => RunAsync(year, month, userId, preview, closePeriod, ct);

    /// <summary>
    /// Posts every document of the month that has no voucher yet: sales and purchase invoices,
    /// confirmed receipts, approved expense vouchers and transfers, each through its own posting
    /// method (each in its own transaction). Preview only counts the pending documents.
    /// </summary>
    public async Task<AccountingPostingResult> MuhasebelestirAsync(int year, int month, bool preview, int userId, CancellationToken ct = default)
    {
        var result = new AccountingPostingResult { Preview = preview };
        try
        {
            var from = new DateTime(year, month, 1);
            var to = from.AddMonths(1);
            List<int> sales, purchases, receipts, expenses, transfers;
            await using (var ctx = await _contextFactory.CreateDbContextAsync(ct))
            {
                var period = await ctx.AccountingPeriods.AsNoTracking().FirstOrDefaultAsync(p => p.Year == year && p.Month == month, ct);
                if (period != null && period.Status != AccountingPeriodStatus.Open)
                {
                    result.Error = $"Dönem {period.Code} kapalı/kilitli — muhasebeleştirilemez.";
                    return result;
                }
                result.PeriodId = period?.Id;
                result.PeriodCode = period?.Code ?? $"{year}-{month:D2}";
                sales = await ctx.SalesInvoices.Where(i => !i.IsAccounted && i.InvoiceDate >= from && i.InvoiceDate < to)
                    .OrderBy(i => i.InvoiceDate).Select(i => i.Id).ToListAsync(ct);
                purchases = await ctx.PurchaseInvoices.Where(i => !i.IsAccounted && i.InvoiceDate >= from && i.InvoiceDate < to)
                    .OrderBy(i => i.InvoiceDate).Select(i => i.Id).ToListAsync(ct);
                receipts = await ctx.PaymentReceipts.Where(r => r.LedgerTransactionId == null && r.Status == PaymentReceiptStatus.Confirmed
                        && r.ReceiptDate >= from && r.ReceiptDate < to)
                    .OrderBy(r => r.ReceiptDate).Select(r => r.Id).ToListAsync(ct);
                expenses = await ctx.ExpenseVouchers.Where(e => !e.IsAccounted && e.VoucherDate >= from && e.VoucherDate < to)
                    .OrderBy(e => e.VoucherDate).Select(e => e.Id).ToListAsync(ct);
                transfers = await ctx.Transfers.Where(t => !t.IsAccounted && t.TransferDate >= from && t.TransferDate < to)
                    .OrderBy(t => t.TransferDate).Select(t => t.Id).ToListAsync(ct);
            }

            if (preview)
            {
                result.Messages.Add($"Bekleyen belge: {sales.Count} satış faturası, {purchases.Count} alış faturası, {receipts.Count} makbuz, "
                    + $"{expenses.Count} gider fişi, {transfers.Count} virman.");
                result.Success = true;
                return result;
            }

            void Add(AccountingPostingResult r, string label)
            {
                if (!r.Success) { result.Messages.Add($"{label}: {r.Error}"); return; }
                result.InvoiceCount += r.InvoiceCount; result.PurchaseCount += r.PurchaseCount;
                result.PaymentCount += r.PaymentCount; result.SupplierPaymentCount += r.SupplierPaymentCount;
                result.TotalDebit += r.TotalDebit; result.TotalCredit += r.TotalCredit;
                result.Messages.AddRange(r.Messages);
            }
            foreach (var id in sales) Add(await PostSalesInvoiceAsync(id, userId, ct), $"Satış faturası #{id}");
            foreach (var id in purchases) Add(await PostPurchaseInvoiceAsync(id, userId, ct), $"Alış faturası #{id}");
            foreach (var id in receipts) Add(await PostPaymentReceiptAsync(id, ct, userId), $"Makbuz #{id}");
            foreach (var id in expenses) Add(await PostExpenseVoucherAsync(id, userId, ct), $"Gider fişi #{id}");
            foreach (var id in transfers)
            {
                var r = await PostTransferAsync(id, userId, ct);
                if (r.Success && r.TotalDebit > 0) result.TransferCount++;
                Add(r, $"Virman #{id}");
            }
            result.Success = true;
            return result;
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
            return result;
        }
    }
}
