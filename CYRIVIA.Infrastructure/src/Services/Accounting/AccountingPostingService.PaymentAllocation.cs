/*
 * Posts one mahsup voucher for the exchange-rate differences on a payment receipt's allocations,
 * skipping the work if one already exists for the current-account transaction. It loads the
 * receipt's non-deleted allocations with a nonzero FX difference. FxDifferenceResolver picks the
 * account, side and absolute amount for each, and each is paired with an opposite line on the
 * party's current-account leaf. Each posted allocation's FxAccountCode is set on the loaded
 * entity.
 */
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Application.Services.Accounting;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Accounting;

public partial class AccountingPostingService : IAccountingPostingService
{
    public async Task PostPaymentAllocationAsync(
        CyriviaDbContext ctx, int periodId,
        CurrentAccountTransaction cat,
        PaymentReceipt receipt,
        bool isCollection,  // true = tahsilat, false = tediye
        int userId,
        CancellationToken ct)
    {
        var fxModuleStr = isCollection ? "Kur-Farki-Tahsilat" : "Kur-Farki-Tediye";

        // Idempotency
        var already = await ctx.LedgerTransactions.AnyAsync(t =>
            t.SourceModule == fxModuleStr && t.SourceDocumentId == cat.Id, ct);

        // The check matches the module string and cat.Id later passed to BuildVoucherAsync, so a
        // repeat call returns early.
        if (already) return;

        var allocatedDetails = await ctx.PaymentReceiptAllocations
            .Where(a => a.PaymentReceiptId == receipt.Id
                && !a.IsDeleted
                && a.FxDifference != 0m)
            .ToListAsync(ct);

        // With no nonzero differences, no account lookup or voucher happens.
        if (allocatedDetails.Count == 0) return;

        // Cari leaf: tahsilat→120, tediye→320.
        var cariAccountFx = isCollection
            ? await CariLeafAsync(ctx, receipt.CustomerId, "120", ct)
            : await CariLeafAsync(ctx, receipt.SupplierId, "320", ct);
        var fxLines = new List<(string accountCode, decimal Debit, decimal Credit, string Narration)>();

        foreach (var alloc in allocatedDetails)
        {
            // Nonzero amounts the resolver deems insignificant are skipped and keep their
            // FxAccountCode.
            if (!CYRIVIA.Application.Services.Accounting.FxDifferenceResolver.IsSignificant(alloc.FxDifference))
                continue;

            var (fxAccount, fxOnDebit, absAmount) =
                CYRIVIA.Application.Services.Accounting.FxDifferenceResolver.Resolve(
                    isCollection, alloc.IsExportDocument, alloc.IsSameYear, alloc.FxDifference);
            // Only these two codes are converted to a postable account; the allocation still
            // stores the resolver's code.
            var fxAccountCode = fxAccount == "601" || fxAccount == "612"
                ? await ToPostableAsync(ctx, fxAccount, ct)
                : fxAccount;
            var explain = CYRIVIA.Application.Services.Accounting.FxDifferenceResolver.Describe(fxAccount, isCollection, alloc.IsExportDocument, alloc.IsSameYear);
            var docLabel = string.IsNullOrWhiteSpace(alloc.DocumentNumber) ? $"#{alloc.DocumentId}" : alloc.DocumentNumber;
            // Each allocation gives a balanced pair: absAmount 50 with fxOnDebit true debits the
            // FX account 50 and credits the current account 50; otherwise the sides swap.
            if (fxOnDebit)
            {
                fxLines.Add((fxAccountCode, absAmount, 0m, $"{explain} — {docLabel}"));
                fxLines.Add((cariAccountFx, 0m, absAmount, $"Kur farkı karşılığı — {docLabel}"));
            }
            else
            {
                fxLines.Add((cariAccountFx, absAmount, 0m, $"Kur farkı karşılığı — {docLabel}"));
                fxLines.Add((fxAccountCode, 0m, absAmount, $"{explain} — {docLabel}"));
            }
            alloc.FxAccountCode = fxAccount;
        }

        // If every allocation was skipped, nothing is posted, so a later call is not blocked by
        // the idempotency check.
        if (fxLines.Count > 0)
        {
            await BuildVoucherAsync(ctx, periodId, fxModuleStr,
                cat.Id, receipt.ReceiptDate,
                $"Kur Farkı — {receipt.ReceiptNumber}",
                VoucherType.Mahsup,
                fxLines, userId, ct);
        }
    }
}
