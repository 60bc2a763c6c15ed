/*
 * Posts accounting vouchers for three kinds of documents: approved expense vouchers, the POS lines
 * of a payment receipt moved to a bank at value date, and transfers between bank accounts and cash
 * registers. Each public method opens its own context and transaction, then checks for an existing
 * LedgerTransaction under a fixed SourceModule string and the document id. It then resolves the
 * period from the document date and builds a list of debit and credit tuples for
 * BuildVoucherAsync. Finally it writes an audit entry through Denetle, saves and commits. Failures
 * come back in AccountingPostingResult.Error rather than as exceptions, and the two private
 * helpers turn bank and cash ids into GL account codes with fixed fallbacks.
 */
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Accounting;

public partial class AccountingPostingService : IAccountingPostingService
{
    public async Task<AccountingPostingResult> PostExpenseVoucherAsync(int expenseVoucherId, int userId, CancellationToken ct = default)
    {
        var result = new AccountingPostingResult { Preview = false };
        try
        {
            // The context and transaction belong to this call; any return before CommitAsync
            // disposes the transaction uncommitted, so nothing from that call is kept.
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            await using var tx = await ctx.Database.BeginTransactionAsync(ct);

            var ev = await ctx.ExpenseVouchers
                .Include(e => e.Lines).ThenInclude(l => l.Tax)
                .FirstOrDefaultAsync(e => e.Id == expenseVoucherId, ct);
            if (ev == null) { result.Error = "Gider fişi bulunamadı."; return result; }
            // A voucher that is not in Onaylandi status, or is already flagged as accounted,
            // counts as success with nothing posted, so repeated or bulk calls do not report
            // errors.
            if (ev.Status != ExpenseVoucherStatus.Onaylandi || ev.IsAccounted) { result.Success = true; return result; }

            // GUARD — aynı fiş için zaten bir LedgerTransaction varsa yeniden oluşturma (yinelenen muhasebeleştirme yok)
            if (await ctx.LedgerTransactions.AnyAsync(
                    t => t.SourceModule == "Gider-Fişi" && t.SourceDocumentId == ev.Id, ct))
            {
                // A ledger transaction already exists under this source key, so only the
                // IsAccounted flag is set and committed instead of posting a second voucher.
                ev.IsAccounted = true;
                await ctx.SaveChangesAsync(ct);
                await tx.CommitAsync(ct);
                result.Success = true;
                return result;
            }

            int periodId;
            // The period comes from the voucher date's year and month; an
            // InvalidOperationException from EnsurePeriodAsync becomes the result error instead of
            // reaching the outer catch.
            try { periodId = await EnsurePeriodAsync(ctx, ev.VoucherDate.Year, ev.VoucherDate.Month, ct); }
            catch (InvalidOperationException ex) { result.Error = ex.Message; return result; }

            // Each tuple is account code, debit, credit and description. Expense lines with a zero
            // Amount or a blank ExpenseAccountCode are skipped, while a negative Amount still goes
            // in as a debit.
            var lines = new List<(string AccountCode, decimal DebitAmount, decimal CreditAmount, string Description)>();

            // Borç: her gider satırı → kendi Amount'u ExpenseAccountCode'a
            foreach (var l in ev.Lines.Where(l => l.Amount != 0 && !string.IsNullOrWhiteSpace(l.ExpenseAccountCode)))
                lines.Add((await ToPostableAsync(ctx, l.ExpenseAccountCode!.Trim(), ct), l.Amount, 0m, l.ExpenseAccountName ?? "Gider"));

            // Borç: KDV → MDM Tax.PurchaseTaxAccountCode ile GROUP BY (fallback 191)
            var taxGroups = ev.Lines
                .Where(l => l.TaxAmount != 0)
                .GroupBy(l => string.IsNullOrWhiteSpace(l.Tax?.PurchaseTaxAccountCode) ? "191" : l.Tax!.PurchaseTaxAccountCode!)
                .Select(g => new { Code = g.Key, Tax = g.Sum(x => x.TaxAmount) })
                .Where(x => x.Tax > 0m)
                .ToList();
            // Tax is summed per purchase tax account code, with "191" used when the line has no
            // Tax or a blank code; for example, tax of 18 and 2 on the same code gives one debit
            // of 20, and groups summing to zero or less are dropped.
            foreach (var tg in taxGroups)
                lines.Add((await ToPostableAsync(ctx, tg.Code, ct), tg.Tax, 0m, "İndirilecek KDV (" + tg.Code + ")"));

            // Alacak: ödeme tipine göre tek hesap (KASA/BANKA/CARİ)
            string paymentAccountCode;
            // There is one credit line whose account depends on the payment type: Nakit uses
            // "100", Banka uses "102", and every other type goes through CariLeafAsync with the
            // supplier id and "320".
            switch (ev.PaymentType)
            {
                case ExpensePaymentType.Nakit: paymentAccountCode = await ToPostableAsync(ctx, "100", ct); break;
                case ExpensePaymentType.Banka: paymentAccountCode = await ToPostableAsync(ctx, "102", ct); break;
                default: paymentAccountCode = await CariLeafAsync(ctx, ev.SupplierId, "320", ct); break;
            }
            // The credit is the header GrandTotal, not recomputed from the lines, so any gap
            // between it and the summed line amounts plus grouped tax reaches BuildVoucherAsync as
            // is.
            lines.Add((paymentAccountCode, 0m, ev.GrandTotal, LineName(paymentAccountCode)));

            LedgerTransaction? voucher;
            // A null voucher is accepted. The expense voucher is still flagged as accounted, no
            // audit entry is written and the result totals are left unset.
            try { voucher = await BuildVoucherAsync(ctx, periodId, "Gider-Fişi", ev.Id, ev.VoucherDate, "Gider Fişi " + ev.VoucherNumber, VoucherType.Diger, lines, userId, ct); }
            catch (InvalidOperationException ex) { result.Error = ex.Message; return result; }

            ev.IsAccounted = true;
            if (voucher != null)
                ctx.Denetle("Muhasebe", "Post", "Gider-Fişi", ev.Id,
                    $"Gider fişi muhasebeleştirildi: {ev.VoucherNumber} → fiş {voucher.VoucherNumber} ({voucher.TotalDebit:N2} TL)", voucher.VoucherNumber);
            // The flag, the voucher and the audit entry are saved in one call before the commit,
            // so they are kept or lost together.
            await ctx.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            result.Success = true;
            result.PurchaseCount = 1;
            if (voucher != null) { result.TotalDebit = voucher.TotalDebit; result.TotalCredit = voucher.TotalCredit; }
            result.PeriodId = periodId;
            return result;
        }
        catch (Exception ex)
        {
            // Returns the outer exception's message, whereas the other two methods report the
            // inner exception's message when there is one.
            result.Error = ex.Message;
            return result;
        }
    }

    public async Task<AccountingPostingResult> PostPosSettlementAsync(int receiptId, string targetBankCode, int userId, CancellationToken ct = default)
    {
        var result = new AccountingPostingResult { Preview = false };
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            await using var tx = await ctx.Database.BeginTransactionAsync(ct);

            var receipt = await ctx.PaymentReceipts.Include(r => r.Lines)
                .FirstOrDefaultAsync(r => r.Id == receiptId, ct);
            if (receipt == null) { result.Error = "Makbuz bulunamadı."; return result; }

            // Only POS lines with a positive Amount take part; a receipt without any returns
            // success with nothing posted.
            var posLines = receipt.Lines.Where(l => l.PaymentMethod == PaymentMethod.POS && l.Amount > 0).ToList();
            if (posLines.Count == 0) { result.Success = true; return result; }

            // No flag is set on the receipt here, so the existing ledger transaction under this
            // key is the only marker that the settlement was posted.
            if (await ctx.LedgerTransactions.AnyAsync(
                    t => t.SourceModule == "POS-Valor-Transfer" && t.SourceDocumentId == receiptId, ct))
            {
                result.Success = true;
                return result;
            }

            // The planned value date, or the receipt date when it is missing, sets both the period
            // and the voucher date.
            var valDate = receipt.PlannedValueDate ?? receipt.ReceiptDate;
            int periodId;
            try { periodId = await EnsurePeriodAsync(ctx, valDate.Year, valDate.Month, ct); }
            catch (InvalidOperationException ex) { result.Error = ex.Message; return result; }

            // A blank targetBankCode falls back to "102".
            var target = await ToPostableAsync(ctx, string.IsNullOrWhiteSpace(targetBankCode) ? "102" : targetBankCode, ct);
            var lines = new List<(string AccountCode, decimal DebitAmount, decimal CreditAmount, string Description)>();
            decimal totalNet = 0m;
            foreach (var pl in posLines)
            {
                // Each POS line is credited to its trimmed GlAccountCode, or to "108" when that
                // code is blank.
                var src = await ToPostableAsync(ctx, string.IsNullOrWhiteSpace(pl.GlAccountCode) ? "108" : pl.GlAccountCode.Trim(), ct);
                // Net is the amount minus commission; for example, 1000 with 25 commission credits
                // 975 and adds 975 to totalNet. The commission itself gets no line here.
                var net = pl.Amount - pl.CommissionAmount;
                lines.Add((src, 0m, net, "POS slip valör transferi"));
                totalNet += net;
            }
            // A single debit of totalNet equals the sum of the credits above, so the lines balance
            // by construction.
            lines.Add((target, totalNet, 0m, "POS valör → banka (net)"));

            LedgerTransaction? voucher;
            try { voucher = await BuildVoucherAsync(ctx, periodId, "POS-Valor-Transfer", receiptId, valDate, "POS Valör Transferi " + receipt.ReceiptNumber, VoucherType.Diger, lines, userId, ct); }
            catch (InvalidOperationException ex) { result.Error = ex.Message; return result; }
            if (voucher != null)
                ctx.Denetle("Muhasebe", "Post", "POS-Valor-Transfer", receiptId,
                    $"POS valör transferi muhasebeleştirildi: {receipt.ReceiptNumber} → fiş {voucher.VoucherNumber} ({totalNet:N2} TL)", voucher.VoucherNumber);
            await ctx.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            result.Success = true;
            // Unlike the expense posting, PeriodId is only filled when a voucher was built.
            if (voucher != null) { result.TotalDebit = voucher.TotalDebit; result.TotalCredit = voucher.TotalCredit; result.PeriodId = periodId; }
            return result;
        }
        catch (Exception ex) { result.Error = (ex.InnerException ?? ex).Message; return result; }
    }

    public async Task<AccountingPostingResult> PostTransferAsync(int transferId, int userId, CancellationToken ct = default)
    {
        var result = new AccountingPostingResult { Preview = false };
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            await using var tx = await ctx.Database.BeginTransactionAsync(ct);

            var transfer = await ctx.Transfers.FirstOrDefaultAsync(t => t.Id == transferId, ct);
            if (transfer == null) { result.Error = "Virman bulunamadı."; return result; }
            // A zero or negative amount returns success without posting or setting the flag.
            if (transfer.Amount <= 0m) { result.Success = true; return result; }

            if (await ctx.LedgerTransactions.AnyAsync(
                    t => t.SourceModule == "Finans-Virman" && t.SourceDocumentId == transferId, ct))
            { transfer.IsAccounted = true; await ctx.SaveChangesAsync(ct); await tx.CommitAsync(ct); result.Success = true; return result; }

            var date = transfer.TransferDate;
            int periodId;
            try { periodId = await EnsurePeriodAsync(ctx, date.Year, date.Month, ct); }
            catch (InvalidOperationException ex) { result.Error = ex.Message; return result; }

            // Any account type other than Bank is resolved as a cash register, for the source and
            // the target alike.
            string srcCode = transfer.SourceAccountType == TransferAccountType.Bank
                ? await ResolveBankTransferCodeAsync(ctx, transfer.SourceBankAccountId, ct)
                : await ResolveCashTransferCodeAsync(ctx, transfer.SourceCashRegisterId, ct);
            string tgtCode = transfer.TargetAccountType == TransferAccountType.Bank
                ? await ResolveBankTransferCodeAsync(ctx, transfer.TargetBankAccountId, ct)
                : await ResolveCashTransferCodeAsync(ctx, transfer.TargetCashRegisterId, ct);

            // The target is debited and the source credited with the same amount, so the two lines
            // always balance.
            var lines = new List<(string AccountCode, decimal DebitAmount, decimal CreditAmount, string Description)>
            {
                (tgtCode, transfer.Amount, 0m, "Virman girişi — " + tgtCode),
                (srcCode, 0m, transfer.Amount, "Virman çıkışı — " + srcCode),
            };
            LedgerTransaction? voucher;
            try { voucher = await BuildVoucherAsync(ctx, periodId, "Finans-Virman", transferId, date, "Virman " + transfer.TransferNumber, VoucherType.Diger, lines, userId, ct); }
            catch (InvalidOperationException ex) { result.Error = ex.Message; return result; }
            transfer.IsAccounted = true;
            if (voucher != null)
                ctx.Denetle("Muhasebe", "Post", "Finans-Virman", transferId,
                    $"Virman muhasebeleştirildi: {transfer.TransferNumber} → fiş {voucher.VoucherNumber} ({transfer.Amount:N2} TL)", voucher.VoucherNumber);
            await ctx.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            result.Success = true;
            if (voucher != null) { result.TotalDebit = voucher.TotalDebit; result.TotalCredit = voucher.TotalCredit; result.PeriodId = periodId; }
            return result;
        }
        catch (Exception ex) { result.Error = (ex.InnerException ?? ex).Message; return result; }
    }

    /// <summary>
    /// A code counts as a GL code when its first non-blank character is a digit; for example
    /// "102.01" passes and "BNK-1" does not.
    /// </summary>
    private static bool LooksLikeGlCode(string? c) => !string.IsNullOrWhiteSpace(c) && char.IsDigit(c.Trim()[0]);

    private static async Task<string> ResolveBankTransferCodeAsync(CyriviaDbContext ctx, int? bankId, CancellationToken ct)
    {
        if (!bankId.HasValue) return "102";
        var b = await ctx.BankAccounts.Include(x => x.GeneralLedgerAccount).AsNoTracking().FirstOrDefaultAsync(x => x.Id == bankId.Value, ct);
        if (b == null) return "102";
        var c = b.GeneralLedgerAccount?.AccountCode;
        // The order of preference is the linked GL account code, then the bank's own Code if it
        // starts with a digit, then "108" for a POS-type account or "102" for any other type.
        if (!LooksLikeGlCode(c)) c = LooksLikeGlCode(b.Code) ? b.Code : (b.AccountType == BankAccountType.POS ? "108" : "102");
        return await ToPostableAsync(ctx, c!, ct);
    }

    private static async Task<string> ResolveCashTransferCodeAsync(CyriviaDbContext ctx, int? cashId, CancellationToken ct)
    {
        // A missing id, a register that is not found, or an account code not starting with a digit
        // each fall back to "100".
        if (!cashId.HasValue) return "100";
        var k = await ctx.CashRegisters.Include(x => x.Account).AsNoTracking().FirstOrDefaultAsync(x => x.Id == cashId.Value, ct);
        var c = k?.Account?.Code;
        if (!LooksLikeGlCode(c)) c = "100";
        return await ToPostableAsync(ctx, c!, ct);
    }
}
