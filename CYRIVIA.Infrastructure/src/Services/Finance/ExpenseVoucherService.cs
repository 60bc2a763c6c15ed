/*
 * Manages expense vouchers as they move from Draft to Confirmed to Cancelled. Each public method
 * opens its own context from the factory and turns any exception into a failed Result. Create and
 * update filter the incoming lines, rebuild lines and totals through BuildLines, and save the
 * voucher as a draft. Confirm, inside a database transaction, records one finance movement chosen
 * by payment type, stores that movement's id on the voucher, and only after commit asks the
 * posting service for the ledger entry. Cancel, and editing a confirmed voucher, undo those
 * movements through ReverseMovementsAsync using the stored ids.
 */
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Finance;

/// <summary>
/// Gider fişi işlemleri.
/// Akış: Taslak → (Onay) → finans hareketi + BORC/ALACAK muhasebe postlama → (İptal) → ters kayıtlar + storno yevmiyesi.
/// </summary>
public class ExpenseVoucherService : IExpenseVoucherService
{
    /// <summary>
    /// Each operation creates and disposes its own context from this factory, so no tracked state
    /// is shared between calls.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Called only after the finance transaction has committed, so a posting failure is logged but
    /// never rolls back the voucher or changes the returned Result.
    /// </summary>
    private readonly IAccountingPostingService _postingService;
    private readonly ILogger<ExpenseVoucherService> _logger;

    public ExpenseVoucherService(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IAccountingPostingService postingService,
        ILogger<ExpenseVoucherService> logger)
    {
        _contextFactory = contextFactory;
        _postingService = postingService;
        _logger = logger;
    }

    public async Task<Result<int>> CreateExpenseVoucherAsync(CreateExpenseVoucherDto dto, int userId, CancellationToken ct = default)
    {
        try
        {
            // A null list counts as empty, and lines with a blank account code or an amount of
            // zero or less are dropped without error. For example, amounts 100, 0 and -5 leave
            // only the first line.
            var validLines = (dto.Lines ?? new List<CreateExpenseVoucherLineDto>())
                .Where(l => !string.IsNullOrWhiteSpace(l.ExpenseAccountCode) && l.Amount > 0)
                .ToList();
            if (validLines.Count == 0)
                return Result<int>.Failure("En az bir gider satırı (hesap + tutar) girilmelidir.");

            // The context is opened only after validation, so a request without usable lines
            // returns before touching the database.
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // Only the id that matches the payment type is kept and the others are stored as null,
            // so a Cash voucher never carries a bank or supplier id. An exchange rate of zero or
            // below is stored as 1.
            var voucher = new ExpenseVoucher
            {
                VoucherNumber = await GenerateVoucherNumberAsync(context, ct),
                VoucherDate = dto.VoucherDate,
                Description = dto.Description,
                ReferenceNo = dto.ReferenceNo,
                PaymentType = dto.PaymentType,
                CashRegisterId = dto.PaymentType == ExpensePaymentType.Cash ? dto.CashRegisterId : null,
                BankAccountId = dto.PaymentType == ExpensePaymentType.Bank ? dto.BankAccountId : null,
                SupplierId = dto.PaymentType == ExpensePaymentType.CurrentAccount ? dto.SupplierId : null,
                CurrencyId = dto.CurrencyId,
                ExchangeRate = dto.ExchangeRate <= 0 ? 1m : dto.ExchangeRate,
                Status = ExpenseVoucherStatus.Draft,
                Notes = dto.Notes,
                CreatedBy = userId,
                CreatedDate = DateTime.UtcNow
            };
            // BuildLines must run before the Denetle call, because the message uses GrandTotal,
            // which BuildLines sets.
            BuildLines(voucher, validLines);

            context.ExpenseVouchers.Add(voucher);
            context.Denetle("Finans", "Create", "ExpenseVoucher", null,
                $"Gider fişi oluşturuldu: {voucher.VoucherNumber} ({voucher.GrandTotal * voucher.ExchangeRate:N2} TL)",
                voucher.VoucherNumber);
            // The database assigns the voucher Id during this save, so the value returned below is
            // read afterwards.
            await context.SaveChangesAsync(ct);

            return Result<int>.Success(voucher.Id);
        }
        catch (Exception ex)
        {
            // Cancellation and database errors are caught here as well and come back as a Failure
            // that contains the exception message.
            _logger.LogError(ex, "Gider fişi oluşturma hatası");
            return Result<int>.Failure("Gider fişi oluşturulamadı: " + ex.Message);
        }
    }

    public async Task<Result> UpdateExpenseVoucherAsync(int id, CreateExpenseVoucherDto dto, int userId, CancellationToken ct = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // Lines are loaded so the existing rows can be deleted before they are rebuilt further
            // down.
            var voucher = await context.ExpenseVouchers.Include(v => v.Lines).FirstOrDefaultAsync(v => v.Id == id, ct);
            if (voucher == null) return Result.Failure("Gider fişi bulunamadı.");
            // Draft and Confirmed vouchers can be edited; a Cancelled one cannot.
            if (voucher.Status == ExpenseVoucherStatus.Cancelled)
                return Result.Failure("İptal edilmiş gider fişi düzenlenemez.");

            var validLines = (dto.Lines ?? new List<CreateExpenseVoucherLineDto>())
                .Where(l => !string.IsNullOrWhiteSpace(l.ExpenseAccountCode) && l.Amount > 0)
                .ToList();
            // The not-found and cancelled checks run before line validation, so those errors take
            // precedence.
            if (validLines.Count == 0)
                return Result.Failure("En az bir gider satırı girilmelidir.");

            // Onaylı fiş düzenlenirse önce finans + muhasebe etkileri geri alınır, fiş Taslak'a döner
            if (voucher.Status == ExpenseVoucherStatus.Confirmed)
            {
                // For a current-account movement, ReverseMovementsAsync saves at once to
                // recalculate the supplier balance, so that part is written before the rest of
                // this update.
                await ReverseMovementsAsync(context, voucher, ct);

                // Both the original posting and any storno entry for this voucher id are loaded,
                // with their lines, so that neither remains after the voucher goes back to Draft.
                var oldEntries = await context.LedgerTransactions
                    .Include(t => t.Lines)
                    .Where(t => (t.SourceModule == "Gider-Fişi" || t.SourceModule == "Gider-Fişi-İptal")
                                && t.SourceDocumentId == id)
                    .ToListAsync(ct);
                // The lines of each ledger entry are removed explicitly, together with their
                // headers, in the same save.
                foreach (var old in oldEntries)
                    context.LedgerTransactionLines.RemoveRange(old.Lines);
                context.LedgerTransactions.RemoveRange(oldEntries);

                // The voucher goes back to Draft, so it must be confirmed again to re-create its
                // finance movement and request a new posting.
                voucher.IsAccounted = false;
                voucher.Status = ExpenseVoucherStatus.Draft;
            }

            voucher.VoucherDate = dto.VoucherDate;
            voucher.Description = dto.Description;
            voucher.ReferenceNo = dto.ReferenceNo;
            voucher.PaymentType = dto.PaymentType;
            // This follows the same payment-type rule as creation, so switching the payment type
            // also clears the ids of the other types.
            voucher.CashRegisterId = dto.PaymentType == ExpensePaymentType.Cash ? dto.CashRegisterId : null;
            voucher.BankAccountId = dto.PaymentType == ExpensePaymentType.Bank ? dto.BankAccountId : null;
            voucher.SupplierId = dto.PaymentType == ExpensePaymentType.CurrentAccount ? dto.SupplierId : null;
            voucher.CurrencyId = dto.CurrencyId;
            voucher.ExchangeRate = dto.ExchangeRate <= 0 ? 1m : dto.ExchangeRate;
            voucher.Notes = dto.Notes;
            voucher.ModifiedBy = userId;
            voucher.ModifiedDate = DateTime.UtcNow;

            // Old lines are deleted and the collection is cleared first, so line numbers restart
            // at 1 and the totals come only from the new lines.
            context.ExpenseVoucherLines.RemoveRange(voucher.Lines);
            voucher.Lines.Clear();
            BuildLines(voucher, validLines);

            context.Denetle("Finans", "Update", "ExpenseVoucher", voucher.Id,
                $"Gider fişi güncellendi: {voucher.VoucherNumber} ({voucher.GrandTotal * voucher.ExchangeRate:N2} TL)",
                voucher.VoucherNumber);
            // One save writes the header changes, the line replacement, the ledger deletions and
            // the reversals not yet saved.
            await context.SaveChangesAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Gider fişi güncelleme hatası");
            return Result.Failure("Gider fişi güncellenemedi: " + ex.Message);
        }
    }

    public async Task<Result> ConfirmExpenseVoucherAsync(int id, int userId, CancellationToken ct = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // The transaction covers the movement, the saves in between and the status change. An
            // early return without commit disposes it and rolls back anything written so far.
            await using var tx = await context.Database.BeginTransactionAsync(ct);

            var voucher = await context.ExpenseVouchers.Include(v => v.Lines).FirstOrDefaultAsync(v => v.Id == id, ct);
            if (voucher == null) return Result.Failure("Gider fişi bulunamadı.");
            // Only a Draft can be confirmed, so a voucher that is already confirmed cannot create
            // a second movement.
            if (voucher.Status != ExpenseVoucherStatus.Draft)
                return Result.Failure("Yalnızca taslak gider fişi onaylanabilir.");
            if (voucher.GrandTotal <= 0)
                return Result.Failure("Gider fişi tutarı sıfırdan büyük olmalı.");

            // Ödeme şekline göre finans hareketi
            if (voucher.PaymentType == ExpensePaymentType.CurrentAccount && voucher.SupplierId.HasValue)
            {
                // Tedarikçinin cari bakiyesi + borç
                var prevBalance = (await context.CurrentAccountTransactions
                    .Where(t => t.AccountType == CurrentAccountType.Supplier && t.SupplierId == voucher.SupplierId && t.IsActive)
                    .OrderByDescending(t => t.Id)
                    .Select(t => (decimal?)t.BalanceAfter)
                    .FirstOrDefaultAsync(ct)) ?? 0m;

                // The previous balance is the BalanceAfter of the supplier's newest active
                // transaction (highest Id), or 0 if there is none. The voucher total is added as a
                // credit; for example, 500 + 118 gives a BalanceAfter of 618, and the full total
                // is left open.
                var cat = new CurrentAccountTransaction
                {
                    TransactionNumber = "CAT-" + voucher.VoucherNumber,
                    TransactionDate = voucher.VoucherDate,
                    AccountType = CurrentAccountType.Supplier,
                    SupplierId = voucher.SupplierId,
                    TransactionType = CurrentTransactionType.Invoice, // Tedarikçi faturası/borç
                    CreditAmount = voucher.GrandTotal,
                    DebitAmount = 0,
                    BalanceAfter = prevBalance + voucher.GrandTotal,
                    CurrencyId = voucher.CurrencyId ?? 1,
                    ExchangeRate = voucher.ExchangeRate,
                    DocumentType = "EXPENSE_VOUCHER",
                    DocumentId = voucher.Id,
                    DocumentNumber = voucher.VoucherNumber,
                    Description = "Gider fişi: " + voucher.VoucherNumber,
                    OpenAmount = voucher.GrandTotal,
                    IsActive = true
                };
                context.CurrentAccountTransactions.Add(cat);
                // This save assigns cat.Id so the voucher can link to the transaction that
                // ReverseMovementsAsync later deactivates.
                await context.SaveChangesAsync(ct);
                voucher.CurrentAccountTransactionId = cat.Id;

                // Runs after the insert so the new credit is part of the recalculation. A null
                // currency is treated as 1 here, the same as in the transaction's CurrencyId.
                await CurrentAccountBalanceUpdater.RecalculateAsync(context, CurrentAccountType.Supplier, voucher.SupplierId.Value, voucher.CurrencyId ?? 1);
            }
            else if (voucher.PaymentType == ExpensePaymentType.Cash && voucher.CashRegisterId.HasValue)
            {
                // The amount is stored as a negative number because the cash leaves the register.
                var cashTx = new CashTransaction
                {
                    CashRegisterId = voucher.CashRegisterId.Value,
                    TransactionNumber = "KT-" + voucher.VoucherNumber,
                    TransactionDate = voucher.VoucherDate,
                    TransactionType = CashTransactionType.DirectOutflow, // Doğrudan çıkış
                    Amount = -voucher.GrandTotal,
                    Description = "Gider fişi: " + voucher.VoucherNumber,
                    DocumentType = "EXPENSE_VOUCHER",
                    DocumentId = voucher.Id,
                    DocumentNumber = voucher.VoucherNumber,
                    SupplierId = voucher.SupplierId,
                    IsActive = true
                };
                // Adding the negative amount lowers the register balance; for example, 1,000 with
                // a total of 118 becomes 882, which is copied into BalanceAfter. If the register
                // is not found, the balance is left unchanged and BalanceAfter is not set.
                var register = await context.CashRegisters.FindAsync(new object[] { voucher.CashRegisterId.Value }, ct);
                if (register != null)
                {
                    register.CurrentBalance += cashTx.Amount;
                    cashTx.BalanceAfter = register.CurrentBalance;
                }
                context.CashTransactions.Add(cashTx);
                // The save assigns the Id that is stored on the voucher for later reversal.
                await context.SaveChangesAsync(ct);
                voucher.CashTransactionId = cashTx.Id;
            }
            else if (voucher.PaymentType == ExpensePaymentType.Bank && voucher.BankAccountId.HasValue)
            {
                // Stored as a negative amount, in the same way as the cash branch.
                var bankTx = new BankTransaction
                {
                    BankAccountId = voucher.BankAccountId.Value,
                    TransactionNumber = "BT-" + voucher.VoucherNumber,
                    TransactionDate = voucher.VoucherDate,
                    TransactionType = BankTransactionType.Withdrawal, // Çıkış
                    Amount = -voucher.GrandTotal,
                    Description = "Gider fişi: " + voucher.VoucherNumber,
                    ReferenceType = "EXPENSE_VOUCHER",
                    ReferenceId = voucher.Id,
                    ReferenceNumber = voucher.VoucherNumber,
                    SupplierId = voucher.SupplierId,
                    IsActive = true
                };
                // The account balance is adjusted exactly as the cash register is, and
                // BalanceAfter is set only when the account exists.
                var account = await context.BankAccounts.FindAsync(new object[] { voucher.BankAccountId.Value }, ct);
                if (account != null)
                {
                    account.CurrentBalance += bankTx.Amount;
                    bankTx.BalanceAfter = account.CurrentBalance;
                }
                context.BankTransactions.Add(bankTx);
                await context.SaveChangesAsync(ct);
                voucher.BankTransactionId = bankTx.Id;
            }

            // If the payment type's id is missing, for example Cash with no register, none of the
            // branches above runs and the voucher is still confirmed, with no finance movement.
            voucher.Status = ExpenseVoucherStatus.Confirmed;
            voucher.ModifiedBy = userId;
            voucher.ModifiedDate = DateTime.UtcNow;
            context.Denetle("Finans", "Confirm", "ExpenseVoucher", voucher.Id,
                $"Gider fişi onaylandı: {voucher.VoucherNumber} ({voucher.GrandTotal * voucher.ExchangeRate:N2} TL)",
                voucher.VoucherNumber);
            await context.SaveChangesAsync(ct);
            // The commit comes before posting, so the posting service reads the confirmed voucher
            // from the database in a separate step.
            await tx.CommitAsync(ct);

            // ── Muhasebe: Gider-Hesaplarından BORÇ, ödeme hesabından ALACAK yevmiye satırı ──
            try
            {
                // A failed posting only produces a warning, and only when it carries an error
                // text; the method still returns Success.
                var posting = await _postingService.PostExpenseVoucherAsync(id, userId, ct);
                if (!posting.Success && !string.IsNullOrEmpty(posting.Error))
                    _logger.LogWarning("Gider fişi GL postlama uyarısı ({Id}): {Err}", id, posting.Error);
            }
            catch (Exception glEx)
            {
                // Exceptions from posting are logged and swallowed, so the confirmation stays in
                // place.
                _logger.LogError(glEx, "Gider fişi GL postlama hatası ({Id})", id);
            }

            return Result.Success();
        }
        catch (Exception ex)
        {
            // Any failure before the commit leaves the transaction uncommitted, and it is rolled
            // back when disposed.
            _logger.LogError(ex, "Gider fişi onay hatası");
            return Result.Failure("Gider fişi onaylanamadı: " + ex.Message);
        }
    }

    public async Task<Result> CancelExpenseVoucherAsync(int id, int userId, CancellationToken ct = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            await using var tx = await context.Database.BeginTransactionAsync(ct);

            // Lines are not loaded because cancelling uses only the header and its stored movement
            // ids.
            var voucher = await context.ExpenseVouchers.FirstOrDefaultAsync(v => v.Id == id, ct);
            if (voucher == null) return Result.Failure("Gider fişi bulunamadı.");
            // Only a Confirmed voucher has movements to reverse; Draft and Cancelled vouchers are
            // rejected.
            if (voucher.Status != ExpenseVoucherStatus.Confirmed)
                return Result.Failure("Yalnızca onaylı gider fişi iptal edilebilir.");

            // Finans hareketlerini ters çevir
            await ReverseMovementsAsync(context, voucher, ct);

            // Cancelled is final: update rejects it and confirm requires Draft.
            voucher.Status = ExpenseVoucherStatus.Cancelled;
            voucher.ModifiedBy = userId;
            voucher.ModifiedDate = DateTime.UtcNow;
            context.Denetle("Finans", "Cancel", "ExpenseVoucher", voucher.Id,
                $"Gider fişi iptal edildi: {voucher.VoucherNumber} ({voucher.GrandTotal * voucher.ExchangeRate:N2} TL)",
                voucher.VoucherNumber);
            await context.SaveChangesAsync(ct);
            // The reversal and the status change are committed together before the storno is
            // requested.
            await tx.CommitAsync(ct);

            // ── Muhasebe: storno yevmiye kaydı ──
            try
            {
                // The source module passed here is the same one update searches for, so a storno
                // created here is also found there.
                await _postingService.ReverseVoucherAsync("Gider-Fişi", id, userId, ct);
            }
            catch (Exception glEx)
            {
                // A storno failure is logged and the cancellation still returns Success.
                _logger.LogError(glEx, "Gider fişi GL storno hatası ({Id})", id);
            }

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Gider fişi iptal hatası");
            return Result.Failure("Gider fişi iptal edilemedi: " + ex.Message);
        }
    }

    /// <summary>Onay durumunda oluşturulan finans hareketlerini ters çevirir (iptal / güncelleme).</summary>
    private static async Task ReverseMovementsAsync(CyriviaDbContext context, ExpenseVoucher voucher, CancellationToken ct)
    {
        // Each of the three movement ids is checked on its own. Each is set to null after
        // handling, so a second call does nothing.
        if (voucher.CurrentAccountTransactionId.HasValue)
        {
            var cat = await context.CurrentAccountTransactions.FindAsync(new object[] { voucher.CurrentAccountTransactionId.Value }, ct);
            // The transaction is deactivated rather than deleted; it stays in the database with
            // IsActive false.
            if (cat != null) cat.IsActive = false;
            // Bakiyeyi ÖNCE fişi pasifleştir, sonra toplamdan yeniden hesapla (silinen borç otomatik düşer)
            await context.SaveChangesAsync(ct);
            // The deactivation is saved first so the recalculation no longer includes the
            // cancelled credit.
            if (voucher.SupplierId.HasValue)
                await CurrentAccountBalanceUpdater.RecalculateAsync(context, CurrentAccountType.Supplier, voucher.SupplierId.Value, voucher.CurrencyId ?? 1);
            voucher.CurrentAccountTransactionId = null;
        }

        // No save happens in this branch or the bank branch; the caller's SaveChangesAsync writes
        // these changes.
        if (voucher.CashTransactionId.HasValue)
        {
            var cashTx = await context.CashTransactions.FindAsync(new object[] { voucher.CashTransactionId.Value }, ct);
            if (cashTx != null)
            {
                var register = await context.CashRegisters.FindAsync(new object[] { cashTx.CashRegisterId }, ct);
                // Subtracting the stored negative amount restores the balance; for example, 882
                // minus -118 gives 1,000.
                if (register != null) register.CurrentBalance -= cashTx.Amount;
                cashTx.IsActive = false;
            }
            // The id is cleared even when the cash transaction is not found.
            voucher.CashTransactionId = null;
        }

        if (voucher.BankTransactionId.HasValue)
        {
            var bankTx = await context.BankTransactions.FindAsync(new object[] { voucher.BankTransactionId.Value }, ct);
            if (bankTx != null)
            {
                var account = await context.BankAccounts.FindAsync(new object[] { bankTx.BankAccountId }, ct);
                // Undoes the withdrawal in the same way as the cash branch.
                if (account != null) account.CurrentBalance -= bankTx.Amount;
                bankTx.IsActive = false;
            }
            voucher.BankTransactionId = null;
        }
    }

    private static void BuildLines(ExpenseVoucher voucher, List<CreateExpenseVoucherLineDto> lines)
    {
        // Line numbers start at 1 in list order, and the totals are rebuilt from scratch on every
        // call.
        var lineNumber = 1;
        var subtotal = 0m;
        var taxTotal = 0m;
        foreach (var l in lines)
        {
            // Tax is rounded per line to 2 decimals with Math.Round's default to-even rule. For
            // example, 100 at 18 gives 18.00 and a line total of 118, while 12.5 at 1 gives 0.125,
            // which rounds to 0.12.
            var taxAmount = Math.Round(l.Amount * l.TaxRate / 100, 2);
            voucher.Lines.Add(new ExpenseVoucherLine
            {
                LineNumber = lineNumber++,
                ExpenseAccountCode = l.ExpenseAccountCode.Trim(),
                ExpenseAccountName = l.ExpenseAccountName,
                Description = l.Description,
                Amount = l.Amount,
                TaxId = l.TaxId,
                TaxRate = l.TaxRate,
                TaxAmount = taxAmount,
                LineTotal = l.Amount + taxAmount,
                CostCenterId = l.CostCenterId,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            });
            subtotal += l.Amount;
            taxTotal += taxAmount;
        }
        // The header totals are sums of the rounded line taxes, so GrandTotal always equals the
        // sum of the LineTotal values.
        voucher.Subtotal = subtotal;
        voucher.TaxTotal = taxTotal;
        voucher.GrandTotal = subtotal + taxTotal;
    }

    private static async Task<string> GenerateVoucherNumberAsync(CyriviaDbContext context, CancellationToken ct)
    {
        // Uses the server's local time for the year-month part, while the other timestamps in this
        // class use UTC.
        var datePart = DateTime.Now.ToString("yyyyMM");
        var prefix = "GDF-" + datePart + "-";
        // Counts the existing numbers under this month's prefix and pads the next one to five
        // digits; for example, with 41 existing numbers the result ends in -00042.
        var count = await context.ExpenseVouchers.CountAsync(v => v.VoucherNumber.StartsWith(prefix), ct);
        return $"{prefix}{(count + 1):D5}";
    }
}
