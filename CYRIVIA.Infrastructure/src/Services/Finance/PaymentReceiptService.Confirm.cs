/*
 * Confirms a draft payment receipt. In one database transaction it writes the receipt's
 * current-account transaction and one check, cash or bank movement per line, then settles the
 * counterparty's open invoices oldest due first. It also adds a cash-flow row and recalculates the
 * account balance, and only after commit does it post the ledger voucher. CloseInvoiceCatAsync
 * offsets each invoice's open item against the receipt's item, and ResolveCurrencyIdAsync supplies
 * the currency. The numbering helpers build month-based document numbers, and
 * GetCustomerOpenSummaryAsync lists a customer's unpaid invoices with totals.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Pdks.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Finance;

/// <summary>
/// Makbuz onayı: cari hareket (CAT), kasa/banka hareketleri, çek/senet portföy kaydı, açık
/// faturaların kapatılması, cari bakiye ve yevmiye fişi. CancelReceiptAsync bunların tersini yapar.
/// </summary>
public partial class PaymentReceiptService : IPaymentReceiptService
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IAccountingPostingService _postingService;
    private readonly ILogger<PaymentReceiptService> _logger;
    /// <summary>
    /// May be null; it is passed to BusinessDayHelper.RollForwardAsync as it is when a POS value
    /// date is needed.
    /// </summary>
    private readonly IDbContextFactory<PdksDbContext>? _pdksFactory;
    private readonly ITcmbExchangeRateService? _exchange;

    public PaymentReceiptService(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IAccountingPostingService postingService,
        ILogger<PaymentReceiptService> logger,
        IDbContextFactory<PdksDbContext>? pdksFactory = null,
        ITcmbExchangeRateService? exchange = null)
    {
        _contextFactory = contextFactory;
        _postingService = postingService;
        _logger = logger;
        _pdksFactory = pdksFactory;
        _exchange = exchange;
    }

    /// <summary>
    /// Confirms a Draft receipt. Everything is written in one transaction; the ledger voucher is
    /// posted afterwards and a posting failure comes back as a warning, the receipt staying confirmed.
    /// </summary>
    public async Task<Result> ConfirmReceiptAsync(int receiptId, int userId, CancellationToken ct = default)
    {
        try
        {
            // Returning before CommitAsync disposes the transaction uncommitted, so nothing
            // written up to that point persists.
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            await using var transaction = await ctx.Database.BeginTransactionAsync(ct);

            var receipt = await ctx.PaymentReceipts.Include(r => r.Lines).FirstOrDefaultAsync(r => r.Id == receiptId, ct);
            if (receipt == null) return Result.Failure("Makbuz bulunamadı!");
            if (receipt.Status != PaymentReceiptStatus.Draft) return Result.Failure("Sadece taslak makbuzlar onaylanabilir.");

            var isReceipt = receipt.ReceiptType == PaymentReceiptType.Collection;
            // If no currency can be found, ResolveCurrencyIdAsync throws; the catch below turns
            // that into a failure and nothing is saved.
            var currencyId = await ResolveCurrencyIdAsync(ctx, receipt.CurrencyId, ct);
            // A missing or non-positive rate counts as 1. Example: an Amount of 1000 at rate 32.5
            // gives a local amount of 32500.00, which the current-account and cash-flow rows use;
            // cash and bank lines round their own amounts the same way.
            var rate = receipt.ExchangeRate > 0 ? receipt.ExchangeRate : 1m;
            var local = Math.Round(receipt.Amount * rate, 2);
            receipt.CurrencyId = currencyId;
            receipt.AmountInLocalCurrency = local;
            // sign makes cash and bank amounts positive for a collection and negative for a
            // payment, so adding them to a balance raises or lowers it.
            var sign = isReceipt ? 1m : -1m;
            // Soft-deleted lines take no part; the rest are handled in line-number order.
            var lines = receipt.Lines.Where(l => !l.IsDeleted).OrderBy(l => l.LineNumber).ToList();
            // New checks get their database ids only at SaveChangesAsync, so each check is paired
            // with its line here and the line's CheckId is filled in after the first save.
            var newChecks = new List<(PaymentReceiptLine Line, Check Check)>();

            // Cari hareket: tahsilat müşteriyi alacaklandırır, tediye tedarikçiyi borçlandırır.
            var cat = new CurrentAccountTransaction
            {
                TransactionNumber = "CAT-" + receipt.ReceiptNumber,
                TransactionDate = receipt.ReceiptDate,
                AccountType = isReceipt ? CurrentAccountType.Customer : CurrentAccountType.Supplier,
                CustomerId = isReceipt ? receipt.CustomerId : null,
                SupplierId = isReceipt ? null : receipt.SupplierId,
                TransactionType = isReceipt ? CurrentTransactionType.Collection : CurrentTransactionType.Payment,
                DebitAmount = isReceipt ? 0m : local,
                CreditAmount = isReceipt ? local : 0m,
                CurrencyId = currencyId,
                ExchangeRate = rate,
                DocumentType = "PAYMENT_RECEIPT",
                DocumentId = receipt.Id,
                DocumentNumber = receipt.ReceiptNumber,
                Description = (isReceipt ? "Tahsilat: " : "Tediye: ") + receipt.ReceiptNumber,
                OpenAmount = local,
                IsActive = true,
                CreatedBy = userId
            };
            // The item starts fully open at the local amount. CloseInvoiceCatAsync lowers
            // OpenAmount as invoices are settled, and any part that is not allocated stays open.
            ctx.CurrentAccountTransactions.Add(cat);

            // Para hareketleri: kasa ve banka satırları anında bakiyeye işlenir; POS satırı valörde
            // (CompletePosReconciliationAsync) bankaya geçer; çek/senet portföye girer.
            foreach (var l in lines)
            {
                // Each line is rounded on its own, so the line totals can differ by a cent or so
                // from the receipt's rounded local amount.
                var amount = Math.Round(l.Amount * rate, 2);
                // The branches are exclusive and checked in order. A check or note line goes to
                // the portfolio whatever account it carries; otherwise a cash register wins over a
                // bank account. A POS line with a bank account gets no movement here, and a line
                // with none of these produces no cash, bank or check record.
                if (l.PaymentMethod is PaymentMethod.Cek or PaymentMethod.Senet)
                {
                    // The check keeps the line's amount in the receipt currency, not the local
                    // amount. Without an instrument number it is named by receipt number, hyphen,
                    // line number.
                    var chk = new Check
                    {
                        CheckNumber = string.IsNullOrWhiteSpace(l.InstrumentNumber) ? $"{receipt.ReceiptNumber}-{l.LineNumber}" : l.InstrumentNumber!,
                        CheckType = l.PaymentMethod == PaymentMethod.Senet ? CheckType.PROMISSORY_NOTE : CheckType.CHECK,
                        Direction = isReceipt ? CheckDirection.RECEIVED : CheckDirection.ISSUED,
                        Amount = l.Amount,
                        CurrencyId = currencyId,
                        DueDate = l.DueDate ?? receipt.ReceiptDate,
                        IssueDate = receipt.ReceiptDate,
                        EntryDate = receipt.ReceiptDate,
                        BankName = l.BankName,
                        BranchName = l.BranchName,
                        PortfolioNumber = l.PortfolioNumber,
                        DrawerName = l.DrawerName,
                        CustomerId = receipt.CustomerId,
                        SupplierId = receipt.SupplierId,
                        Status = CheckStatus.Portfolio,
                        IsActive = true,
                        CreatedBy = userId
                    };
                    ctx.Checks.Add(chk);
                    newChecks.Add((l, chk));
                }
                else if (l.CashRegisterId is int cashId)
                {
                    var cashTx = new CashTransaction
                    {
                        CashRegisterId = cashId,
                        TransactionNumber = $"KT-{receipt.ReceiptNumber}-{l.LineNumber}",
                        TransactionDate = receipt.ReceiptDate,
                        TransactionType = isReceipt ? CashTransactionType.COLLECTION : CashTransactionType.PAYMENT,
                        Amount = sign * amount,
                        Description = cat.Description,
                        DocumentType = "PAYMENT_RECEIPT",
                        DocumentId = receipt.Id,
                        DocumentNumber = receipt.ReceiptNumber,
                        CustomerId = receipt.CustomerId,
                        SupplierId = receipt.SupplierId,
                        IsActive = true
                    };
                    // The register is tracked, so its balance changes in memory and is saved with
                    // the rest. BalanceAfter holds the balance right after this line; if the
                    // register is not found, the movement is still added without it.
                    var register = await ctx.CashRegisters.FindAsync(new object[] { cashId }, ct);
                    if (register != null)
                    {
                        register.CurrentBalance += cashTx.Amount;
                        cashTx.BalanceAfter = register.CurrentBalance;
                    }
                    ctx.CashTransactions.Add(cashTx);
                }
                else if (l.BankAccountId is int bankId && l.PaymentMethod != PaymentMethod.POS)
                {
                    var bankTx = new BankTransaction
                    {
                        BankAccountId = bankId,
                        TransactionNumber = $"BT-{receipt.ReceiptNumber}-{l.LineNumber}",
                        TransactionDate = receipt.ReceiptDate,
                        TransactionType = isReceipt ? BankTransactionType.Deposit : BankTransactionType.Withdrawal,
                        Amount = sign * amount,
                        Description = cat.Description,
                        ReferenceType = "PAYMENT_RECEIPT",
                        ReferenceId = receipt.Id,
                        ReferenceNumber = receipt.ReceiptNumber,
                        CustomerId = receipt.CustomerId,
                        SupplierId = receipt.SupplierId,
                        IsActive = true
                    };
                    // As with cash, the tracked account's CurrentBalance changes in memory.
                    // AvailableBalance is not changed here, and a missing account leaves
                    // BalanceAfter unset.
                    var account = await ctx.BankAccounts.FindAsync(new object[] { bankId }, ct);
                    if (account != null)
                    {
                        account.CurrentBalance += bankTx.Amount;
                        bankTx.BalanceAfter = account.CurrentBalance;
                    }
                    ctx.BankTransactions.Add(bankTx);
                }
            }

            // Açık faturalar en eski vadeden başlayarak kapatılır (iptalde en geç vadeden geri açılır).
            var rem = receipt.Amount;
            // Collections settle only the customer's sales invoices and payments only the
            // supplier's purchase invoices; without the matching party id no invoice is touched.
            if (isReceipt && receipt.CustomerId is int customerId)
            {
                var invoices = await ctx.SalesInvoices
                    .Where(i => i.CustomerId == customerId && i.PaidAmount < i.TotalAmount
                                && i.Status != InvoiceStatus.Draft && i.Status != InvoiceStatus.Cancelled && i.Status != InvoiceStatus.Reversed)
                    .OrderBy(i => i.DueDate).ThenBy(i => i.Id).ToListAsync(ct);
                foreach (var inv in invoices)
                {
                    if (rem <= 0) break;
                    var take = Math.Min(rem, inv.TotalAmount - inv.PaidAmount);
                    inv.PaidAmount += take;
                    rem -= take;
                    // Sales invoices record this in PaymentStatus, while purchase invoices below
                    // change their Status to Paid or PartiallyPaid.
                    inv.PaymentStatus = inv.PaidAmount >= inv.TotalAmount ? PaymentStatus.Paid : PaymentStatus.Partial;
                    // CloseInvoiceCatAsync changes only tracked entities, including the unsaved
                    // receipt item, so everything is written together at the next
                    // SaveChangesAsync.
                    await CloseInvoiceCatAsync(ctx, "SALES_INVOICE", inv.Id, take, cat, ct);
                }
            }
            else if (!isReceipt && receipt.SupplierId is int supplierId)
            {
                var invoices = await ctx.PurchaseInvoices
                    .Where(i => i.SupplierId == supplierId && i.PaidAmount < i.TotalAmount
                                && i.Status != PurchaseInvoiceStatus.Draft && i.Status != PurchaseInvoiceStatus.Cancelled && i.Status != PurchaseInvoiceStatus.Reversed)
                    .OrderBy(i => i.DueDate).ThenBy(i => i.Id).ToListAsync(ct);
                foreach (var inv in invoices)
                {
                    if (rem <= 0) break;
                    var take = Math.Min(rem, inv.TotalAmount - inv.PaidAmount);
                    inv.PaidAmount += take;
                    rem -= take;
                    inv.Status = inv.PaidAmount >= inv.TotalAmount ? PurchaseInvoiceStatus.Paid : PurchaseInvoiceStatus.PartiallyPaid;
                    await CloseInvoiceCatAsync(ctx, "PURCHASE_INVOICE", inv.Id, take, cat, ct);
                }
            }

            // Nakit akışı (Finans Raporları): iptalde ReferenceType "PaymentReceipt" ile geri alınır.
            ctx.CashFlowTransactions.Add(new CashFlowTransaction
            {
                TransactionDate = receipt.ReceiptDate,
                FlowType = isReceipt ? CashFlowType.Inflow : CashFlowType.Outflow,
                Category = isReceipt ? CashFlowCategory.SalesCollection : CashFlowCategory.PurchasePayment,
                Status = CashFlowStatus.Completed,
                Amount = local,
                Description = cat.Description,
                ReferenceType = "PaymentReceipt",
                ReferenceId = receipt.Id
            });

            // POS satırı: planlanan valör, makbuz tarihinden sonraki ilk iş günü (bekleyen POS listesi buna bakar).
            if (lines.Any(l => l.PaymentMethod == PaymentMethod.POS))
                receipt.PlannedValueDate = await BusinessDayHelper.RollForwardAsync(_pdksFactory, receipt.ReceiptDate.Date.AddDays(1), ct);

            receipt.Status = PaymentReceiptStatus.Confirmed;
            receipt.ModifiedBy = userId;
            receipt.ModifiedDate = DateTime.UtcNow;
            // This first save assigns ids to the new current-account transaction and checks. The
            // receipt's and lines' links to them are set right after and written by the second
            // save.
            await ctx.SaveChangesAsync(ct);
            receipt.CurrentAccountTransactionId = cat.Id;
            foreach (var (line, chk) in newChecks) line.CheckId = chk.Id;

            // The recalculation runs after the first save, so the new current-account transaction
            // already exists in the database inside the open transaction.
            if (isReceipt && receipt.CustomerId is int cId)
                await CurrentAccountBalanceUpdater.RecalculateAsync(ctx, CurrentAccountType.Customer, cId, currencyId, ct);
            else if (!isReceipt && receipt.SupplierId is int sId)
                await CurrentAccountBalanceUpdater.RecalculateAsync(ctx, CurrentAccountType.Supplier, sId, currencyId, ct);

            ctx.Denetle("Finans", "Confirm", "PaymentReceipt", receipt.Id,
                $"{(isReceipt ? "Tahsilat" : "Tediye")} makbuzu onaylandı: {receipt.ReceiptNumber} ({local:N2} TL)", receipt.ReceiptNumber);
            await ctx.SaveChangesAsync(ct);
            // The commit comes before posting, so a posting failure cannot undo the confirmation.
            await transaction.CommitAsync(ct);

            var posting = await _postingService.PostPaymentReceiptAsync(receipt.Id, ct, userId);
            if (!posting.Success)
            {
                _logger.LogWarning("Makbuz {Id} muhasebeleştirilemedi: {Err}", receipt.Id, posting.Error);
                return Result.SuccessWithWarning("Makbuz onaylandı ANCAK muhasebe fişi oluşturulamadı: " + posting.Error);
            }
            // Fiş banka satırlarını da kapsar: makbuzun banka hareketleri muhasebeleşmiş sayılır.
            await ctx.BankTransactions.Where(b => b.ReferenceType == "PAYMENT_RECEIPT" && b.ReferenceId == receipt.Id)
                .ExecuteUpdateAsync(s => s.SetProperty(b => b.IsAccounted, true), ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            // An exception raised before the commit leaves the transaction uncommitted, and it is
            // rolled back on disposal. One raised after the commit, from posting or the
            // IsAccounted update, also lands here and reports failure although the receipt stays
            // confirmed. The inner exception's message is used when there is one.
            _logger.LogError(ex, "Makbuz onay hatası ({Id})", receiptId);
            return Result.Failure("Onay sırasında hata: " + (ex.InnerException ?? ex).Message);
        }
    }

    /// <summary>The invoice's open current-account item and the receipt's own item are closed by the amount taken.</summary>
    private static async Task CloseInvoiceCatAsync(CyriviaDbContext ctx, string documentType, int invoiceId, decimal take, CurrentAccountTransaction receiptCat, CancellationToken ct)
    {
        // When several active items exist for the invoice, the newest is taken; without one, only
        // the receipt's item is updated.
        var invCat = await ctx.CurrentAccountTransactions
            .Where(t => t.DocumentType == documentType && t.DocumentId == invoiceId && t.IsActive)
            .OrderByDescending(t => t.Id).FirstOrDefaultAsync(ct);
        if (invCat != null)
        {
            invCat.ClosedAmount += take;
            // The invoice item's full amount is DebitAmount for a sales invoice and CreditAmount
            // for a purchase invoice. Example: a sales item with a debit of 1000, closed by 600
            // and then 400, goes from 400 open to 0 open and is marked closed.
            invCat.OpenAmount = (documentType == "SALES_INVOICE" ? invCat.DebitAmount : invCat.CreditAmount) - invCat.ClosedAmount;
            // Up to half a cent left open counts as closed, which absorbs rounding.
            invCat.IsClosed = invCat.OpenAmount <= 0.005m;
        }
        receiptCat.ClosedAmount += take;
        // Only one of CreditAmount and DebitAmount is nonzero on the receipt's item, so their sum
        // is its full amount.
        receiptCat.OpenAmount = (receiptCat.CreditAmount + receiptCat.DebitAmount) - receiptCat.ClosedAmount;
        receiptCat.IsClosed = receiptCat.OpenAmount <= 0.005m;
    }

    private static async Task<int> ResolveCurrencyIdAsync(CyriviaDbContext ctx, int? currencyId, CancellationToken ct)
    {
        // A positive id already on the receipt is kept; null or zero goes through the fallbacks.
        if (currencyId.HasValue && currencyId.Value > 0) return currencyId.Value;
        // FirstOrDefaultAsync yields 0 when no row matches, so each step checks for a positive id
        // before returning.
        var defaultId = await ctx.Currencies.Where(c => c.IsDefault).Select(c => c.Id).FirstOrDefaultAsync(ct);
        if (defaultId > 0) return defaultId;
        // Either code is taken as the currency when none is flagged as default.
        var tryId = await ctx.Currencies.Where(c => c.CurrencyCode == "TRY" || c.CurrencyCode == "TRL").Select(c => c.Id).FirstOrDefaultAsync(ct);
        if (tryId > 0) return tryId;
        throw new InvalidOperationException(
            "Varsayılan para birimi tanımlı değil (Currencies.IsDefault) ve TRY de bulunamadı. Para Birimleri ekranından bir varsayılan belirleyin.");
    }

    /// <summary>Receipt rate for the currency on the receipt date (see ResolveExchangeRateAsync).</summary>
    private static Task<(decimal rate, string? error)> ResolveReceiptRateAsync(
        CyriviaDbContext ctx, int currencyId, decimal requested, DateTime receiptDate, CancellationToken ct)
        => ResolveExchangeRateAsync(ctx, currencyId, receiptDate, requested, ct);

    /// <summary>VIR- + yyyyMM- + five-digit sequence.</summary>
    private static async Task<string> GenerateTransferNumberAsync(CyriviaDbContext context, CancellationToken ct)
    {
        // The month part comes from the local clock, so the sequence starts again every month.
        var prefix = $"VIR-{DateTime.Now:yyyyMM}-";
        // Sorting the text in descending order finds the highest number because the sequence is
        // zero-padded to five digits. Example: if the last is VIR-yyyyMM-00042, the suffix parses
        // to 42 and the result ends in 00043. No match or an unparsable suffix gives 00001.
        var last = await context.Transfers.AsNoTracking().Where(t => t.TransferNumber.StartsWith(prefix))
            .OrderByDescending(t => t.TransferNumber).Select(t => t.TransferNumber).FirstOrDefaultAsync(ct);
        var next = last != null && int.TryParse(last.Replace(prefix, ""), out var n) ? n + 1 : 1;
        return $"{prefix}{next:D5}";
    }

    /// <summary>TAH-/TED- + yyyyMM- + five-digit sequence per receipt type and month.</summary>
    private static async Task<string> GenerateReceiptNumberAsync(CyriviaDbContext context, PaymentReceiptType type, CancellationToken ct)
    {
        // Collections and payments are numbered separately, each within the current month.
        var full = (type == PaymentReceiptType.Collection ? "TAH-" : "TED-") + DateTime.Now.ToString("yyyyMM") + "-";
        var numbers = await context.PaymentReceipts.Where(r => r.ReceiptType == type && r.ReceiptNumber.StartsWith(full))
            .Select(r => r.ReceiptNumber).ToListAsync(ct);
        // Every number of the month is parsed; a suffix that does not parse counts as 0, and an
        // empty month gives 0, so the first number ends in 00001.
        var maxSeq = numbers.Select(n => int.TryParse(n.Substring(full.Length), out var s) ? s : 0).DefaultIfEmpty(0).Max();
        return $"{full}{maxSeq + 1:D5}";
    }

    public async Task<Result<CustomerOpenSummary>> GetCustomerOpenSummaryAsync(int customerId, CancellationToken ct = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            // The database query drops cancelled, draft and paid invoices. The OpenAmount filter
            // after it runs in memory on the loaded DTOs.
            var invoices = (await ctx.SalesInvoices
                .Where(i => i.CustomerId == customerId && i.Status != InvoiceStatus.Cancelled && i.Status != InvoiceStatus.Draft
                            && i.PaymentStatus != PaymentStatus.Paid)
                .OrderBy(i => i.DueDate).ThenBy(i => i.Id)
                .Select(i => new OpenInvoiceDto
                {
                    InvoiceId = i.Id, InvoiceNumber = i.InvoiceNumber, InvoiceDate = i.InvoiceDate, DueDate = i.DueDate,
                    TotalAmount = i.TotalAmount, PaidAmount = i.PaidAmount, CurrencyId = (int?)i.CurrencyId ?? 0, ExchangeRate = i.ExchangeRate,
                    IsExport = i.EInvoiceScenario == EInvoiceScenario.Exports
                })
                .ToListAsync(ct))
                .Where(i => i.OpenAmount > 0.005m).ToList();
            return Result<CustomerOpenSummary>.Success(new CustomerOpenSummary
            {
                OpenInvoices = invoices,
                TotalOpen = invoices.Sum(i => i.OpenAmount),
                OverdueTotal = invoices.Where(i => i.IsOverdue).Sum(i => i.OpenAmount),
                OldestDueDate = invoices.Where(i => i.DueDate.HasValue).Select(i => i.DueDate).DefaultIfEmpty().Min(),
                MaxOverdueDays = invoices.Count > 0 ? invoices.Max(i => i.OverdueDays) : 0
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Müşteri açık fatura özeti hatası");
            return Result<CustomerOpenSummary>.Failure("Hata: " + ex.Message);
        }
    }
}
