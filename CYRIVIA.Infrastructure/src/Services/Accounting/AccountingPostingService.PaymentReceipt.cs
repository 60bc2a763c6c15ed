/*
 * Posts a confirmed payment receipt to the ledger as one database transaction, reporting the
 * outcome in the returned result. The method finds the receipt's active current-account
 * transaction, then checks whether a ledger voucher already exists for that source module and
 * transaction id. If one exists, the call only marks the transaction accounted, links the voucher
 * to the receipt and runs the exchange-difference allocation. Otherwise it ensures the accounting
 * period, builds and saves the main voucher, links it, runs the allocation, writes an audit entry
 * and commits.
 */
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Accounting;

/// <summary>
/// Onaylanmış ödeme makbuzunu muhasebeleştirir. Ana fiş, makbuzun fiş bağlantısı ve
/// kur farkı fişi tek bir veritabanı işleminde yazılır.
/// </summary>
public partial class AccountingPostingService : IAccountingPostingService
{
    /// <summary>
    /// Commits nothing on any early return or exception, so the uncommitted transaction is rolled
    /// back when it is disposed; userId falls back to 0 for the allocation step.
    /// </summary>
    public async Task<AccountingPostingResult> PostPaymentReceiptAsync(int receiptId, CancellationToken ct = default, int? userId = null)
    {
        var result = new AccountingPostingResult { Preview = false };

        // Hiçbir exception dışarı kaçmıyor; hata sonuç nesnesinde döner.
        try
        {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        await using var dbTrans = await ctx.Database.BeginTransactionAsync(ct);

        var receipt = await ctx.PaymentReceipts.FirstOrDefaultAsync(r => r.Id == receiptId, ct);
        if (receipt == null) { result.Error = "Makbuz bulunamadı."; return result; }
        // A receipt that is not confirmed is treated as a successful no-op, with nothing posted.
        if (receipt.Status != PaymentReceiptStatus.Confirmed) { result.Success = true; return result; }

        var isCollection = receipt.ReceiptType == PaymentReceiptType.Collection;
        var catType = isCollection ? CurrentTransactionType.Collection : CurrentTransactionType.Payment;
        // Takes the newest active movement of the matching collection or payment type, so a
        // receipt confirmed more than once resolves to its latest movement.
        var cat = await ctx.CurrentAccountTransactions
            .Where(t => t.DocumentType == "PAYMENT_RECEIPT" && t.DocumentId == receiptId
                     && t.TransactionType == catType && t.IsActive)
            .OrderByDescending(t => t.Id)
            .FirstOrDefaultAsync(ct);
        if (cat == null) { result.Error = "Makbuzun cari hareketi (CAT) bulunamadı — önce onaylanmalı."; return result; }

        // Together with the movement's Id, this module name is the key used to detect an
        // already-posted voucher.
        var sourceModule = isCollection ? "Finans-Tahsilat" : "Finans-Tediye";

        // İdempotent tekrar: ana fiş zaten yazılmışsa yalnızca bağlantı ve kur farkı tamamlanır.
        var existingVoucherId = await ctx.LedgerTransactions
            .Where(t => t.SourceModule == sourceModule && t.SourceDocumentId == cat.Id)
            .Select(t => (int?)t.Id)
            .FirstOrDefaultAsync(ct);

        if (existingVoucherId.HasValue)
        {
            cat.IsAccounted = true;

            // Links the receipt to the existing voucher only when it is not linked yet, so an
            // existing link is never overwritten.
            if (receipt.LedgerTransactionId == null)
                receipt.LedgerTransactionId = existingVoucherId;

            int existingPeriodId = 0;
            string? fxError = null;
            // A period failure here does not abort the repair, because the main voucher already
            // exists; the message is kept for the warning below.
            try { existingPeriodId = await EnsurePeriodAsync(ctx, receipt.ReceiptDate.Year, receipt.ReceiptDate.Month, ct); }
            catch (InvalidOperationException ex) { fxError = ex.Message; }

            if (existingPeriodId > 0)
            {
                await PostPaymentAllocationAsync(ctx, existingPeriodId, cat, receipt, isCollection, userId ?? 0, ct);
            }
            else if (await ctx.PaymentReceiptAllocations.AnyAsync(
                         a => a.PaymentReceiptId == receipt.Id && !a.IsDeleted && a.FxDifference != 0m, ct))
            {
                result.Messages.Add($"Makbuz {receipt.ReceiptNumber}: kur farkı fişi OLUŞTURULAMADI — {fxError}");
            }

            await ctx.SaveChangesAsync(ct);
            await dbTrans.CommitAsync(ct);

            result.Success = true;
            return result;
        }

        int periodId;
        // On a fresh posting, a period failure stops the call before anything is written.
        try { periodId = await EnsurePeriodAsync(ctx, receipt.ReceiptDate.Year, receipt.ReceiptDate.Month, ct); }
        catch (InvalidOperationException ex) { result.Error = ex.Message; return result; }

        var (lines, voucherTitle) = await BuildReceiptEntryRowsAsync(ctx, receipt, ct);

        LedgerTransaction? voucher;
        try
        {
            voucher = await BuildVoucherAsync(
                ctx, periodId, sourceModule, cat.Id, receipt.ReceiptDate, voucherTitle,
                VoucherType.Payment, lines, userId, ct);
        }
        catch (InvalidOperationException ex)
        {
            result.Error = ex.Message;
            return result;
        }

        cat.IsAccounted = true;
        // The first save persists the voucher and the accounted flag inside the still-open
        // transaction, before the receipt is linked to the voucher.
        await ctx.SaveChangesAsync(ct);

        if (voucher != null && receipt.LedgerTransactionId != voucher.Id)
            receipt.LedgerTransactionId = voucher.Id;

        // Makbuzun KENDİ kur farkı — ana fişle aynı atomik işlemde.
        await PostPaymentAllocationAsync(ctx, periodId, cat, receipt, isCollection, userId ?? 0, ct);

        if (voucher != null)
        {
            // The audit entry is written only when a voucher was produced and records its number
            // and total debit.
            ctx.Denetle("Muhasebe", "Post", sourceModule, cat.Id,
                $"{(isCollection ? "Tahsilat" : "Tediye")} makbuzu muhasebeleştirildi: {receipt.ReceiptNumber} → fiş {voucher.VoucherNumber} ({voucher.TotalDebit:N2} TL)",
                voucher.VoucherNumber, "INFO");
        }

        await ctx.SaveChangesAsync(ct);
        await dbTrans.CommitAsync(ct);

        result.Success = true;
        // Exactly one counter is set, chosen by the receipt type.
        if (isCollection) result.PaymentCount = 1;
            else result.SupplierPaymentCount = 1;
        if (voucher != null)
        {
            result.TotalDebit = voucher.TotalDebit;
            result.TotalCredit = voucher.TotalCredit;
        }
        result.PeriodId = periodId;
        return result;
        }
        catch (Exception ex)
        {
            // Any unexpected error is returned as text; because the transaction was not committed,
            // the changes are rolled back.
            result.Error = ex.Message;
            return result;
        }
    }
}
