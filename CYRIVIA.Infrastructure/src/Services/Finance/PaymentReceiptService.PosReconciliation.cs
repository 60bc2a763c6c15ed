/*
 * Completes POS reconciliation for one approved receipt and returns a Result rather than throwing.
 * It checks the receipt and its POS lines, then picks a target bank account, either the one passed
 * in or the settlement target stored on the POS bank account that matches the first POS line. It
 * maps that target to a postable ledger code and asks the posting service to post the settlement.
 * Then, inside one database transaction, it records the net bank movement, updates the target
 * balance, creates a tracking transfer if none exists yet, and marks the receipt reconciled. The
 * posting call runs before that transaction opens.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Services.SystemAdmin;

namespace CYRIVIA.Infrastructure.Services.Finance;

public partial class PaymentReceiptService : IPaymentReceiptService
{
    public async Task<Result> CompletePosReconciliationAsync(
        int receiptId,
        int? targetBankAccountId,
        int userId,
        string? notes,
        CancellationToken ct = default)
    {
        try
        {
            // One context serves the whole call and is disposed when the method returns, along
            // with the entities it tracks.
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // This local helper is used twice: once to resolve a missing target and once to find
            // the source bank for the transfer. It loads only bank accounts whose code starts with
            // "108", projects their columns, and builds the PosBankRef records in memory.
            async Task<List<PosBankRef>> LoadPosBanksAsync() =>
                (await context.BankAccounts
                    .AsNoTracking()
                    .Where(b => b.Code.StartsWith("108"))
                    .Select(b => new { b.Id, b.Code, b.Name, b.GeneralLedgerAccountId, b.SettlementTargetBankAccountId })
                    .ToListAsync(ct))
                .Select(b => new PosBankRef(b.Id, b.Code, b.Name, b.GeneralLedgerAccountId, b.SettlementTargetBankAccountId))
                .ToList();

            // The lines are loaded with the receipt because the net amount and the bank lookup
            // both come from its POS lines.
            var receipt = await context.PaymentReceipts
                .Include(r => r.Lines)
                .FirstOrDefaultAsync(r => r.Id == receiptId, ct);

            if (receipt == null)
                return Result.Failure("Makbuz bulunamadı.");

            if (receipt.Status != PaymentReceiptStatus.Approved)
                return Result.Failure("Yalnızca onaylı makbuz kontrol edilebilir.");

            // Together with the Approved check, this makes the method run once per receipt: a
            // second call fails here instead of adding another bank movement.
            if (receipt.IsReconciled)
                return Result.Failure("Bu makbuz zaten kontrol edilmiş (hesaba geçmiş).");

            // Lines with a zero or negative amount are dropped, so they add nothing to the net
            // amount and cannot decide the bank.
            var posLines = receipt.Lines
                .Where(l => l.PaymentMethod == PaymentMethod.Pos && l.Amount > 0)
                .ToList();

            if (posLines.Count == 0)
                return Result.Failure("Bu makbuzda POS satırı yok.");

            // Hedef banka verilmediyse POS (108) hesabının kartındaki hedef bankadan çözülür
            var targetId = targetBankAccountId;
            if (!targetId.HasValue)
            {
                var posGlAccounts = await context.Set<GeneralLedgerAccount>()
                    .AsNoTracking()
                    .Where(a => a.AccountCode.StartsWith("108"))
                    .Select(a => new { a.Id, a.AccountCode, a.AccountName })
                    .ToListAsync(ct);
                // Only the first POS line drives this lookup. Its ledger code must exactly match a
                // "108" account to supply the id and name hints, and otherwise both hints are
                // null.
                var posGlAccount = posGlAccounts.FirstOrDefault(a => a.AccountCode == posLines[0].GlAccountCode);

                var posBanks = await LoadPosBanksAsync();
                targetId = PosBankResolver.ResolvePosBank(
                    posBanks,
                    posLines[0].GlAccountCode,
                    b => b.Code,
                    b => b.GeneralLedgerAccountId,
                    b => b.Name,
                    posGlAccount?.Id,
                    posGlAccount?.AccountName)?.SettlementTargetBankAccountId;
            }

            if (!targetId.HasValue)
                return Result.Failure("Hedef banka (102) seçilmedi. Satırdan hedef bankayı seçin veya POS hesabı kartında 'Hedef Banka (102)' tanımlayın.");

            var target = await context.BankAccounts
                .AsNoTracking()
                .Where(b => b.Id == targetId)
                .Select(b => new { b.Code, b.Name, b.GeneralLedgerAccountId })
                .FirstOrDefaultAsync(ct);

            if (target == null)
                return Result.Failure("Seçilen hedef banka hesabı bulunamadı.");

            // This check also covers an explicitly passed target, so a caller cannot settle into
            // an account with a code that is not a target code.
            if (!PosBankResolver.IsTargetCode(target.Code))
                return Result.Failure($"Hedef banka 102 hesabı olmalı (seçilen: {target.Code} · {target.Name}).");

            var ledgerAccounts = await context.Set<GeneralLedgerAccount>()
                .AsNoTracking()
                .Where(a => a.IsPostable && a.AccountCode.StartsWith("102"))
                .Select(a => new { a.AccountCode, a.AccountName })
                .ToListAsync(ct);

            // The target is matched by code against postable "102" accounts first. Name matching
            // is used only when the code match returns null.
            var targetLedgerCode = PosBankResolver.ToLedgerCode(target.Code, ledgerAccounts.Select(p => p.AccountCode))
                ?? PosBankResolver.ToLedgerCodeByName(target.Name, ledgerAccounts.Select(p => (p.AccountCode, p.AccountName)));

            if (string.IsNullOrEmpty(targetLedgerCode))
                return Result.Failure($"'{target.Code} · {target.Name}' için hesap planında postable 102 hesabı bulunamadı. Hesap Planı'ndan kontrol edin.");

            var postingResult = await _postingService.PostPosSettlementAsync(receiptId, targetLedgerCode, userId, ct);
            // A failed posting that carries no error text does not stop the method. The bank
            // transaction is then written with IsAccounted false.
            if (!postingResult.Success && !string.IsNullOrEmpty(postingResult.Error))
                return Result.Failure("Geçiş postlanamadı: " + postingResult.Error);

            // Banka hareketi: komisyon düşülmüş net tutar hedef bankaya girer
            var netAmount = posLines.Sum(l => l.Amount - l.CommissionAmount);

            var bankTransaction = new BankTransaction
            {
                BankAccountId = targetId.Value,
                TransactionNumber = $"POS-{receipt.ReceiptNumber}-{receipt.Id}",
                TransactionDate = receipt.PlannedValueDate ?? receipt.ReceiptDate,
                ValueDate = receipt.PlannedValueDate,
                TransactionType = BankTransactionType.PosSettlement,
                Amount = netAmount,
                Description = "POS valör tahsilat " + receipt.ReceiptNumber,
                ReferenceType = "PaymentReceipt",
                ReferenceId = receipt.Id,
                ReferenceNumber = receipt.ReceiptNumber,
                CustomerId = receipt.CustomerId,
                // Fiş yukarıda kesildi: hareket muhasebeleşmiş sayılır (makbuz onayındaki gibi).
                IsAccounted = postingResult.Success,
                IsActive = true
            };

            await using var dbTransaction = await context.Database.BeginTransactionAsync(ct);

            // FindAsync returns a tracked entity, so the balance change is saved with the rest. If
            // the account is not found, the balance is left alone and BalanceAfter keeps its
            // default.
            var targetAccount = await context.BankAccounts.FindAsync(new object[] { targetId.Value }, ct);
            if (targetAccount != null)
            {
                targetAccount.CurrentBalance += netAmount;
                bankTransaction.BalanceAfter = targetAccount.CurrentBalance;
            }

            context.BankTransactions.Add(bankTransaction);

            // POS (108) hesabından hedef bankaya izleme virmanı — yalnız bir kez
            if (!receipt.SettlementTransferId.HasValue)
            {
                var posBanks = await LoadPosBanksAsync();
                // Unlike the earlier lookup, this call passes no ledger id or name hints. It
                // relies only on the first line's code and the loaded bank fields.
                var posBank = PosBankResolver.ResolvePosBank(
                    posBanks,
                    posLines[0].GlAccountCode,
                    b => b.Code,
                    b => b.GeneralLedgerAccountId,
                    b => b.Name,
                    null,
                    null);

                if (posBank != null)
                {
                    // The transfer date starts from the planned value date, or today when there is
                    // none, and is rolled forward by BusinessDayHelper.
                    var transferDate = await BusinessDayHelper.RollForwardAsync(
                        _pdksFactory,
                        (receipt.PlannedValueDate ?? DateTime.Today).Date,
                        ct);

                    // This transfer records the movement from the POS bank to the target for
                    // tracking. It is created already Completed and accounted, and its amount
                    // equals the bank transaction's net amount.
                    var transfer = new Transfer
                    {
                        TransferNumber = await GenerateTransferNumberAsync(context, ct),
                        TransferDate = transferDate,
                        TransferType = TransferType.Virman,
                        SourceAccountType = TransferAccountType.Bank,
                        SourceBankAccountId = posBank.Id,
                        TargetAccountType = TransferAccountType.Bank,
                        TargetBankAccountId = targetId.Value,
                        Amount = netAmount,
                        CurrencyId = await ResolveCurrencyIdAsync(context, receipt.CurrencyId, ct),
                        ExchangeRate = 1m,
                        Status = TransferStatus.Completed,
                        IsAccounted = true,
                        Description = $"POS valör geçişi {receipt.ReceiptNumber} ({posBank.Code} → hedef banka). GL fişi 'POS-Valor-Transfer' kaynağında; bu virman izleme kaydıdır.",
                        CreatedBy = userId,
                        IsActive = true
                    };

                    context.Transfers.Add(transfer);
                    // Saved early so the generated transfer Id exists for the receipt link; this
                    // also writes the bank transaction and balance change, which only become
                    // permanent when the database transaction commits after the final save.
                    await context.SaveChangesAsync(ct);

                    receipt.SettlementTransferId = transfer.Id;
                }
                else
                {
                    // If no source bank resolves, no transfer is created, but reconciliation still
                    // completes with only this warning logged.
                    _logger.LogWarning(
                        "POS valör virmanı atlandı: {Receipt} için 108 slip banka hesabı çözülemedi (GlAccountCode={Code})",
                        receipt.ReceiptNumber, posLines[0].GlAccountCode);
                }
            }

            receipt.IsReconciled = true;
            receipt.ReconciledBy = userId;
            receipt.ReconciledAt = DateTime.UtcNow;
            receipt.ReconciliationNotes = notes;
            receipt.SettlementBankAccountId = targetId;

            context.Denetle(
                "Finans",
                "Complete",
                nameof(PaymentReceipt),
                receipt.Id,
                $"POS mutabakatı tamamlandı: {receipt.ReceiptNumber} (net {netAmount:N2} TL → {target.Code} · {target.Name})",
                receipt.ReceiptNumber,
                "INFO");

            // This save writes the receipt changes plus anything not already saved by the earlier
            // transfer save. Commit follows it, so if an exception occurs first, the transaction
            // is disposed uncommitted and nothing from this context persists.
            await context.SaveChangesAsync(ct);
            await dbTransaction.CommitAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            // The message is taken from up to two levels of inner exception, so the innermost
            // database error, if any, reaches the caller.
            var inner = ex.InnerException?.InnerException ?? ex.InnerException ?? ex;
            return Result.Failure("Kontrol edilemedi: " + inner.Message);
        }
    }
}
