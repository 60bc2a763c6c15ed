/*
 * Manages payment and collection receipts through their life cycle: creating single-invoice and
 * multi-line drafts, updating drafts, confirming, cancelling, and moving POS collections that
 * await reconciliation into a bank account. Each public method that touches the database opens its
 * own context from the factory. The create methods therefore save the draft first and then call
 * ConfirmReceiptAsync, which reloads it by Id. Confirmation changes the receipt, any linked sales
 * invoice and the bank or cash balance, and sends a ledger entry through the posting service. It
 * then saves, and for collections, when the second factory is present, pairs commission rows with
 * bank records in the second database. Cancellation reverses the balance, invoice and ledger
 * effects of a confirmed receipt, while read-only helpers report a customer's open invoices,
 * ledger balances per account code and the receipts flagged for POS reconciliation.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Enums.Finance;
using CYRIVIA.Infrastructure.Pdks.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;

namespace CYRIVIA.Infrastructure.Services.Finance;

/// <summary>
/// Holds no tracked state between calls: each public method that reads or writes data creates and
/// disposes its own CyriviaDbContext. An entity loaded in one call is never shared with another,
/// and a nested call such as ConfirmReceiptAsync from the create methods sees only what the outer
/// call has already saved.
/// </summary>
public class PaymentReceiptService : IPaymentReceiptService
{
    /// <summary>
    /// Creates a fresh context per operation; the methods dispose it with await using when they
    /// return.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Receives the ledger entries built in ConfirmReceiptAsync and ReconcilePosReceiptAsync and
    /// the reversal requested by CancelReceiptAsync.
    /// </summary>
    private readonly CYRIVIA.Application.Interfaces.Accounting.IAccountingPostingService _postingService;
    private readonly ILogger<PaymentReceiptService> _logger;
    /// <summary>
    /// Optional. When it is null, ConfirmReceiptAsync skips all POS commission matching and the
    /// commission-receipt bank movement, and confirmation still succeeds.
    /// </summary>
    private readonly IDbContextFactory<PdksDbContext>? _pdksFactory;

    public PaymentReceiptService(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        CYRIVIA.Application.Interfaces.Accounting.IAccountingPostingService postingService,
        ILogger<PaymentReceiptService> logger,
        IDbContextFactory<PdksDbContext>? pdksFactory = null)
    {
        _contextFactory = contextFactory;
        _postingService = postingService;
        _logger = logger;
        _pdksFactory = pdksFactory;
    }

    /// <summary>
    /// Steps run in a fixed order: validate status, fill the local amount and currency, flag POS
    /// bank-transfer collections, update the linked invoice and the bank or cash balance in memory,
    /// and post the ledger entry. It then saves everything in one SaveChangesAsync and only after
    /// that runs the matching against the second database. A failure before the save leaves this
    /// context's changes unsaved, while a failure in the matching step is only traced and the
    /// method still returns success.
    /// </summary>
    public async Task<Result> ConfirmReceiptAsync(int receiptId, int userId, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var receipt = await ctx.PaymentReceipts.FirstOrDefaultAsync(r => r.Id == receiptId, ct);
        if (receipt == null) return Result.Failure("Makbuz bulunamadı.");
        // Confirmed and Cancelled receipts are both rejected, so confirming twice cannot add the
        // amount to a balance or an invoice a second time.
        if (receipt.Status != PaymentReceiptStatus.Draft)
            return Result.Failure("Sadece taslak makbuzlar onaylanabilir.");

        receipt.Status = PaymentReceiptStatus.Confirmed;
        // Only a missing value is derived, and it is not rounded; a value already set by the
        // create methods is kept. Example: Amount 100 with ExchangeRate 32.5 gives 3250; with no
        // rate the factor is 1, so 100.
        if (!receipt.AmountInLocalCurrency.HasValue)
            receipt.AmountInLocalCurrency = receipt.Amount * (receipt.ExchangeRate ?? 1);

        // Default para birimi (tahsilat/ödeme/transfer) — null ise varsayılan (TRY) ata
        var defaultCurId = await ResolveCurrencyIdAsync(ctx, receipt.CurrencyId, ct);
        // A positive CurrencyId passes through unchanged; otherwise the default or TRY currency is
        // written back. ResolveCurrencyIdAsync throws when neither exists, and that call sits
        // outside any try block here, so the exception reaches the caller.
        receipt.CurrencyId = defaultCurId;

        // POS Sanal POS: Banka Havalesi/EFT ile gelen elden işaretli tahsilat
        if (receipt.ReceiptType == CYRIVIA.Domain.Entities.Finance.PaymentReceiptType.Receipt
            && receipt.PaymentMethod == "BANK_TRANSFER"
            && receipt.PosReceivedInCash)
        {
            // Marks the collection as awaiting reconciliation; GetPendingPosReceiptsAsync lists
            // exactly this status and ReconcilePosReceiptAsync requires it. Payments and other
            // payment methods keep whatever PosReceiptStatus they already had.
            receipt.PosReceiptStatus = CYRIVIA.Domain.Enums.Finance.PosReceiptStatus.PendingReconciliation;
        }

        // Fatura ödemesi ise faturanın ödenen tutarını güncelle
        if (receipt.DocumentType == "SALES_INVOICE" && receipt.DocumentId.HasValue)
        {
            // The invoice is credited with receipt.Amount in the receipt's own currency, not with
            // the local amount. A missing invoice is skipped without an error.
            var invoice = await ctx.SalesInvoices.FirstOrDefaultAsync(i => i.Id == receipt.DocumentId.Value, ct);
            if (invoice != null)
            {
                invoice.PaidAmount += receipt.Amount;
                // Example: TotalAmount 1000 and PaidAmount 400 plus a receipt of 600 gives 1000,
                // which meets the total, so Paid; with a receipt of 100 it is 500, so Partial. If
                // PaidAmount stays at or below zero, the status is left unchanged.
                if (invoice.PaidAmount >= invoice.TotalAmount)
                    invoice.PaymentStatus = CYRIVIA.Domain.Enums.Sales.PaymentStatus.Paid;
                else if (invoice.PaidAmount > 0)
                    invoice.PaymentStatus = CYRIVIA.Domain.Enums.Sales.PaymentStatus.Partial;
            }
        }

        // Banka/kasa bakiyesini güncelle
        if (receipt.BankAccountId.HasValue)
        {
            // The bank takes precedence: when both BankAccountId and CashRegisterId are set, only
            // the bank balance moves here.
            var bank = await ctx.BankAccounts.FirstOrDefaultAsync(b => b.Id == receipt.BankAccountId.Value, ct);
            if (bank != null)
            {
                // Computed again from Amount and rate rather than read from AmountInLocalCurrency,
                // so a stored or rounded local amount does not affect the balance. A Receipt adds
                // it and a Payment subtracts it; CancelReceiptAsync applies the same formula with
                // the opposite sign.
                var localAmount = receipt.Amount * (receipt.ExchangeRate ?? 1);
                bank.CurrentBalance += receipt.ReceiptType == PaymentReceiptType.Receipt
                    ? localAmount
                    : -localAmount;
                // AvailableBalance is overwritten with the new CurrentBalance instead of being
                // adjusted by the same amount.
                bank.AvailableBalance = bank.CurrentBalance;
            }
        }
        else if (receipt.CashRegisterId.HasValue)
        {
            var cash = await ctx.CashRegisters.FirstOrDefaultAsync(c => c.Id == receipt.CashRegisterId.Value, ct);
            if (cash != null)
            {
                // Same sign rule as the bank branch; only CurrentBalance is changed for a cash
                // register.
                var localAmount = receipt.Amount * (receipt.ExchangeRate ?? 1);
                cash.CurrentBalance += receipt.ReceiptType == PaymentReceiptType.Receipt
                    ? localAmount
                    : -localAmount;
            }
        }

        // Muhasebe fişi oluştur
        try
        {
            // Serves as the document number and inside the entry description; the PR- fallback
            // applies only when ReceiptNumber is null.
            var docNumber = receipt.ReceiptNumber ?? $"PR-{receipt.Id}";
            // The ledger uses the stored local amount, which can differ slightly from the Amount
            // times rate figure used for balances above. For example, CreateReceiptForInvoiceAsync
            // rounds it to two decimals while the balance update does not round.
            var amountLocal = receipt.AmountInLocalCurrency ?? receipt.Amount;

            // Hesap bilgilerini yükle
            string? customerAccountCode = null;
            string? customerName = null;
            // Each lookup reads the row from this context. When the Id is set but the row is
            // missing, a fixed fallback code and name are used, so a set CustomerId always yields
            // a non-null customer code.
            if (receipt.CustomerId.HasValue)
            {
                var customer = await ctx.Customers.FirstOrDefaultAsync(c => c.Id == receipt.CustomerId.Value, ct);
                customerAccountCode = customer?.AccountCode ?? "120";
                customerName = customer?.FullName ?? "Cari Hesap";
            }

            string? bankAccountCode = null;
            string? bankAccountName = null;
            if (receipt.BankAccountId.HasValue)
            {
                var bank = await ctx.BankAccounts.FirstOrDefaultAsync(b => b.Id == receipt.BankAccountId.Value, ct);
                bankAccountCode = bank?.AccountCode ?? "102";
                bankAccountName = bank?.BankName ?? "Banka";
            }

            string? cashAccountCode = null;
            string? cashAccountName = null;
            if (receipt.CashRegisterId.HasValue)
            {
                var cash = await ctx.CashRegisters.FirstOrDefaultAsync(c => c.Id == receipt.CashRegisterId.Value, ct);
                cashAccountCode = cash?.AccountCode ?? "100";
                cashAccountName = cash?.Name ?? "Kasa";
            }

            // Collections debit bank or cash and credit the customer by the same local amount;
            // payments swap the two sides. When both bank and cash are set, only the bank line is
            // added, matching the balance update above.
            if (receipt.ReceiptType == PaymentReceiptType.Receipt)
            {
                // AIR document, TDHP per mahsup: 102/100 BORC / 120 ALACAK / 862 BORC / 642 ALACAK
                var lines = new List<CYRIVIA.Application.Common.AccountingLineRequest>();
                if (receipt.BankAccountId.HasValue)
                    lines.Add(new CYRIVIA.Application.Common.AccountingLineRequest(
                        bankAccountCode ?? "102", bankAccountName ?? "Banka", amountLocal, 0, "Tahsilat — banka"));
                else if (receipt.CashRegisterId.HasValue)
                    lines.Add(new CYRIVIA.Application.Common.AccountingLineRequest(
                        cashAccountCode ?? "100", cashAccountName ?? "Kasa", amountLocal, 0, "Tahsilat — kasa"));
                var custCode = customerAccountCode ?? "120";
                lines.Add(new CYRIVIA.Application.Common.AccountingLineRequest(
                    custCode, customerName ?? "Cari Hesap", 0, amountLocal, "Cari azaltma"));
                // The commission pair debits and credits the same CommissionAmount, so it keeps
                // the entry balanced; it is not converted with the exchange rate.
                if (receipt.CommissionAmount > 0)
                {
                    lines.Add(new CYRIVIA.Application.Common.AccountingLineRequest("862", "Gecikme Faizi (POS Komisyonu)", receipt.CommissionAmount, 0, "Vade farkı gideri"));
                    lines.Add(new CYRIVIA.Application.Common.AccountingLineRequest("642", "Faiz Gelirleri", 0, receipt.CommissionAmount, "Vade farkı geliri"));
                }
                // Awaited inside the try, so an exception from the posting service reaches the
                // catch below before SaveChangesAsync runs.
                await _postingService.CreateEntryAsync(
                    CYRIVIA.Application.Interfaces.Accounting.AccountingEntryType.Air,
                    receipt.ReceiptDate,
                    $"Tahsilat makbuzu - {docNumber}",
                    CYRIVIA.Application.Interfaces.Accounting.AccountingReferenceTypes.PaymentReceipt,
                    receipt.Id,
                    "PAYMENT_RECEIPT",
                    docNumber,
                    lines,
                    userId,
                    currencyId: receipt.CurrencyId,
                    exchangeRate: receipt.ExchangeRate);
            }
            else // Payment
            {
                // Per MAHSUP mevzuata uygun: 320 BORC / 102 ALACAK (örnek — ödeme dokümantasyonu için kullanıcı düzenleyebilir).
                var lines = new List<CYRIVIA.Application.Common.AccountingLineRequest>();
                // customerAccountCode is non-null whenever CustomerId is set, because it falls
                // back to 120. The 320 fallback therefore applies only to payments without a
                // customer.
                var supCode = customerAccountCode ?? "320";
                lines.Add(new CYRIVIA.Application.Common.AccountingLineRequest(
                    supCode, customerName ?? "Cari Hesap", amountLocal, 0, "Ödeme — tedarikçi'ye borç kapatma"));
                if (receipt.BankAccountId.HasValue)
                    lines.Add(new CYRIVIA.Application.Common.AccountingLineRequest(
                        bankAccountCode ?? "102", bankAccountName ?? "Banka", 0, amountLocal, "Ödeme — banka"));
                else if (receipt.CashRegisterId.HasValue)
                    lines.Add(new CYRIVIA.Application.Common.AccountingLineRequest(
                        cashAccountCode ?? "100", cashAccountName ?? "Kasa", 0, amountLocal, "Ödeme — kasa"));
                // Payments are posted with entry type Atb and collections with Air. Both use the
                // PaymentReceipt reference type and the receipt Id, the same pair
                // CancelReceiptAsync passes to ReverseVoucherAsync.
                await _postingService.CreateEntryAsync(
                    CYRIVIA.Application.Interfaces.Accounting.AccountingEntryType.Atb,
                    receipt.ReceiptDate,
                    $"Ödeme makbuzu - {docNumber}",
                    CYRIVIA.Application.Interfaces.Accounting.AccountingReferenceTypes.PaymentReceipt,
                    receipt.Id,
                    "PAYMENT_RECEIPT",
                    docNumber,
                    lines,
                    userId,
                    currencyId: receipt.CurrencyId,
                    exchangeRate: receipt.ExchangeRate);
            }
        }
        catch (Exception ex)
        {
            // Returning here skips SaveChangesAsync, so the status, invoice and balance changes
            // made above stay unsaved and the receipt remains Draft in the database.
            System.Diagnostics.Debug.WriteLine($"Makbuz muhasebe hatasi: {ex.Message}");
            return Result.Failure($"Makbuz muhasebe hatasi: {ex.Message}");
        }

        // Called before the save, so anything it adds to the context is written in the same
        // SaveChangesAsync as the receipt.
        ctx.Denetle("Finans", "Onayla", "PaymentReceipt", receipt.Id,
            $"Tahsilat onaylandı: {receipt.ReceiptNumber} ({receipt.AmountInLocalCurrency:N2} TL)",
            receipt.ReceiptNumber, "INFO");

        // Commits the receipt, invoice and balance changes together. Everything after this point
        // runs on already confirmed data, which is why later failures do not change the returned
        // result.
        await ctx.SaveChangesAsync(ct);

        // POS eşleme kaydı oluştur (PDKS DB'de)
        if (receipt.ReceiptType == CYRIVIA.Domain.Entities.Finance.PaymentReceiptType.Receipt && _pdksFactory != null)
        {
            // Errors anywhere in the matching, including creating the second context, are caught
            // by the outer catch and written to debug output only.
            try
            {
                // A separate context for the second database. Its saves are independent of saves
                // to ctx, so one can succeed while the other fails.
                await using var pdksCtx = await _pdksFactory.CreateDbContextAsync(ct);

                // POS/EFT komisyon makbuzu — banka komisyon kaydı + muhasebe fark kaydı
                if (receipt.ReceiptNumber?.StartsWith("POS-KOM-") == true || receipt.ReceiptNumber?.StartsWith("EFT-KOM-") == true)
                {
                    // Has its own try block, so a failure in the commission movement or its entry
                    // does not stop the matching below.
                    try
                    {
                        // Amount, NetAmount and AmountInLocalCurrency all take receipt.Amount
                        // unconverted, and the movement is recorded as a cleared debit.
                        var bankMove = new CYRIVIA.Domain.Entities.Finance.BankMovement
                        {
                            BankAccountId = receipt.BankAccountId ?? 0,
                            CurrencyId = receipt.CurrencyId,
                            ExchangeRate = receipt.ExchangeRate,
                            MovementType = CYRIVIA.Domain.Enums.Finance.BankMovementType.Fee,
                            MovementDate = receipt.ReceiptDate,
                            Amount = receipt.Amount,
                            CommissionAmount = 0,
                            NetAmount = receipt.Amount,
                            AmountInLocalCurrency = receipt.Amount,
                            Direction = CYRIVIA.Domain.Enums.Finance.BankMovementDirection.Debit,
                            Description = receipt.Notes ?? $"Banka komisyonu - {receipt.ReceiptNumber}",
                            DocumentType = "BANK_COMMISSION",
                            Status = CYRIVIA.Domain.Enums.Finance.BankMovementStatus.Cleared,
                            CreatedDate = DateTime.UtcNow
                        };
                        ctx.BankMovements.Add(bankMove);
                        // Saved at once, so the movement persists even if the ledger posting below
                        // then throws.
                        await ctx.SaveChangesAsync(ct);

                        // GL: 862 BORÇ, 102 ALACAK
                        var lines = new List<CYRIVIA.Application.Common.AccountingLineRequest>
                        {
                            new("862", "Gecikme Faizi (POS Komisyonu)", receipt.Amount, 0, "Komisyon gider"),
                            new("102", "Banka", 0, receipt.Amount, "Komisyon kesintisi")
                        };
                        // Posted as a second entry under the same PaymentReceipt reference and Id
                        // as the confirmation entry above, using the fixed codes 862 and 102
                        // rather than the receipt's bank account code.
                        await _postingService.CreateEntryAsync(
                            CYRIVIA.Application.Interfaces.Accounting.AccountingEntryType.Atb,
                            receipt.ReceiptDate,
                            $"Komisyon - {receipt.ReceiptNumber}",
                            CYRIVIA.Application.Interfaces.Accounting.AccountingReferenceTypes.PaymentReceipt,
                            receipt.Id,
                            "PAYMENT_RECEIPT",
                            receipt.ReceiptNumber ?? "",
                            lines,
                            userId,
                            currencyId: receipt.CurrencyId,
                            exchangeRate: receipt.ExchangeRate);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"Banka komisyon kaydı oluşturulamadı: {ex.Message}");
                    }
                }

                // Komisyon ilişkilerini bul (bu tahsilatın güven içinde)
                var commissions = await pdksCtx.PosReceiptCommissions
                    .Where(c => c.ReceiptId == receipt.Id)
                    .OrderBy(c => c.ExpectedDate)
                    .ToListAsync(ct);

                
  // Tahsilatın kalemlerini çek
                var lineItems = await ctx.PaymentReceiptLineItems
                    .Where(li => li.ReceiptId == receipt.Id)
                    .OrderBy(li => li.CommissionExpectedDate)
                    .ToListAsync(ct);

                // Eğer kalemlerde komisyon tarihi varsa onlara göre, yoksa uygun banka hesabındaki boş satırlara göre eşleştir
                // Eğer kalemlerde komisyon tarihi varsa, kalem bazlı (MixedPos) eşleme yap
                if (lineItems.Any(li => li.CommissionExpectedDate != null))
                {
                    // Eğer her kalemin bankAccountId'si yoksa, tahsilatın genel BankAccountId'sini kullan
                    // Ayrıca commissions re-query'den önce kalemlerin BankAccountId'ini düzelt
                    int updatedCount = 0;
                    // Before matching, lines without a bank account inherit the receipt's account,
                    // and the change is saved at once. The FIFO path below compares commissions
                    // with li.BankAccountId ?? 0, so without this fill such lines would look for
                    // account 0. The grouped branch further down does not do this fill.
                    foreach (var li in lineItems)
                    {
                        if ((li.BankAccountId == null || li.BankAccountId == 0) && receipt.BankAccountId != null)
                        {
                            li.BankAccountId = receipt.BankAccountId;
                            updatedCount++;
                            System.Diagnostics.Debug.WriteLine($"[DEBUG] LineItem {li.Id}: BankAccountId null->{receipt.BankAccountId}");
                        }
                        // Debug.WriteLine is compiled only in builds that define DEBUG, so these
                        // traces have no effect in release builds.
                        System.Diagnostics.Debug.WriteLine($"[DEBUG] LineItem id={li.Id} walletId={li.WalletMovementId} bankId={li.BankAccountId} txnRate={li.CommissionRate} txnAmt={li.CommissionAmount} txnDate={li.CommissionExpectedDate}");
                    }
                    System.Diagnostics.Debug.WriteLine($"[DEBUG] lineItems updated: {updatedCount}");
                    // Saves the inherited bank accounts before any matching starts.
                    await ctx.SaveChangesAsync(ct);

                    // Belirli bir tahsilattaki (MixedPOS kaydı) LineItem kaynakları için Finance LineItem ID'leri
                    var financeLineItemIdsSet = lineItems.Select(li => li.Id).ToHashSet();

                    // Comission re-query - kaydettikten sonra veya önceki kayıtlardan alınan
                    var commCandidates = await pdksCtx.PosReceiptCommissions
                        .Where(c => c.ReceiptId == receipt.Id)
                        .OrderBy(c => c.ExpectedDate)
                        .ToListAsync(ct);

                    // Same filter and order as commissions. Both lists come from the tracking
                    // pdksCtx, so a row in both is the same instance, and a change made through
                    // one list is seen through the other.
                    System.Diagnostics.Debug.WriteLine($"[DEBUG] Comm candidates for rcpt {receipt.Id}: {commCandidates.Count}");
                    // financeLineItemIdsSet feeds only this diagnostic output; it marks commission
                    // rows whose FinanceLineItemId is not one of this receipt's line items.
                    foreach (var ci in commCandidates)
                    {
                        var financeLiMiniLog = ci.FinanceLineItemId == null
                            ? "null"
                            : (financeLineItemIdsSet.Contains(ci.FinanceLineItemId.Value)
                                ? ci.FinanceLineItemId.Value.ToString()
                                : $"{ci.FinanceLineItemId.Value} (belirli rcpt kapsamında değil)");
                        System.Diagnostics.Debug.WriteLine($"[DEBUG] Comm {ci.Id}: walletMovementId={ci.WalletMovementId}, bankAccountId={ci.BankAccountId}, expectedDate={ci.ExpectedDate:yyyy-MM-dd}, amount={ci.CommissionAmount}, rate={ci.CommissionRate}%, financeLineItemId={financeLiMiniLog}");
                    }

                    // Each line with an expected commission date is matched either through the
                    // commission row that references it, when FinanceLineItemId is set, or through
                    // the FIFO selection in the else branch.
                    foreach (var li in lineItems)
                    {
                        // Lines without an expected date are skipped, even though at least one
                        // line in the receipt has one.
                        if (li.CommissionExpectedDate == null) continue;
                        decimal targetAmount;

                        if (li.FinanceLineItemId != null)
                        {
                            // Finance LineItemId'ye göre PDKS komisyonunu bul
                            var relatedComm = commCandidates.FirstOrDefault(c => c.FinanceLineItemId == li.Id);
                            // The lookup compares the commission's FinanceLineItemId with this
                            // line's Id; when no such commission exists, the line is left
                            // unmatched.
                            if (relatedComm == null)
                            {
                                System.Diagnostics.Debug.WriteLine($"[DEBUG] No PDKS Comm found for FinanceLineItemId {li.Id} in rcpt {receipt.Id}");
                                continue;
                            }

                            // targetAmount only steers the tie-break ordering of bank records
                            // below. A negative stored commission is compared as its absolute
                            // value, so -12.50 becomes 12.50.
                            targetAmount = relatedComm.CommissionAmount;
                            System.Diagnostics.Debug.WriteLine($"[DEBUG] MixedPos Finance LineItemId {li.Id} matched with PDKS CommissionId {relatedComm.Id} (Amount: {targetAmount})");

                            // BorcDate ile BorcCb'nin ajustmanları (orta veri, eğer varsa)
                            if (targetAmount < 0)
                            {
                                targetAmount = Math.Abs(targetAmount);
                            }

                            // The first attempt looks for an unmatched card record on the line's
                            // account (else the receipt's, else 0) with the same gross amount and
                            // exactly the expected date. Among several, the closest rate wins,
                            // then the closest commission amount. For a line rate of 1.8, a record
                            // at 1.75 ranks before one at 2.1.
                            var cbMix = await pdksCtx.BankCbRecords
                                .Where(c => c.BankAccountId == (li.BankAccountId ?? receipt.BankAccountId ?? 0)
                                    && c.Amount == li.Amount
                                    && !c.IsMatched
                                    && c.IsCreditCard == true
                                    && c.Date == li.CommissionExpectedDate.Value.Date)
                                .OrderBy(c => Math.Abs(c.CommissionRate - (li.CommissionRate ?? 0)))
                                .ThenBy(c => Math.Abs(c.CommissionAmount - targetAmount))
                                .FirstOrDefaultAsync(ct);
                            
                            if (cbMix == null)
                            {
                                // The fallback drops the date filter and also accepts records
                                // whose IsCreditCard is not false, ranked the same way.
                                var allMixCb = await pdksCtx.BankCbRecords
                                    .Where(c => c.BankAccountId == (li.BankAccountId ?? receipt.BankAccountId ?? 0)
                                        && c.Amount == li.Amount
                                        && !c.IsMatched
                                        && c.IsCreditCard != false)
                                    .OrderBy(c => Math.Abs(c.CommissionRate - (li.CommissionRate ?? 0)))
                                    .ThenBy(c => Math.Abs(c.CommissionAmount - targetAmount))
                                    .FirstOrDefaultAsync(ct);
                                
                                // Only the single top-ranked record is checked against a window of
                                // seven days either side of the expected date; a lower-ranked
                                // record is not tried even if its date fits. An expected date on
                                // the 10th accepts records dated the 3rd through the 17th.
                                if (allMixCb != null
                                    && allMixCb.Date >= li.CommissionExpectedDate.Value.AddDays(-7)
                                    && allMixCb.Date <= li.CommissionExpectedDate.Value.AddDays(7))
                                    cbMix = allMixCb;
                            }
                            
                            if (cbMix != null)
                            {
                                // Both sides are flagged in memory and saved by the
                                // pdksCtx.SaveChangesAsync after the loop. The receipt number
                                // written to the bank record is what the reconciliation query
                                // after the loop searches for.
                                relatedComm.BankCbRecordId = cbMix.Id;
                                relatedComm.BankCbPostDate = cbMix.Date;
                                relatedComm.IsMatched = true;
                                cbMix.IsMatched = true;
                                relatedComm.Status = "FullMatch";
                                cbMix.PosReceiptReference = receipt.ReceiptNumber;

                                // 3-Yönlü Eşleme: SalesInvoice
                                relatedComm.PosReference = receipt.ReceiptNumber ?? $"F-{receipt.Id}";
                                // Links the sales invoice named on the line. The ??= assignments
                                // fill bank debt and commission only when they are still null, so
                                // values set earlier are kept.
                                var si_cb = await ctx.SalesInvoices
                                    .FirstOrDefaultAsync(i => i.Id == li.ReceivedInvoiceId, ct);
                                if (si_cb != null)
                                {
                                    si_cb.PosTransactionReferenceNo = relatedComm.PosReference;
                                    si_cb.PosReconciliationDate = DateTime.UtcNow;
                                    si_cb.BankDebtAmount ??= cbMix.Amount;
                                    si_cb.CommissionAmount ??= cbMix.CommissionAmount;
                                }

                                // Banka Ekstresi otonom Denetim Eşleşmesi (UPDATE)
                                var bankToUpdateMix = await ctx.BankMovements
                                    .Where(m => m.BankAccountId == (li.BankAccountId ?? receipt.BankAccountId ?? 0)
                                        && m.DocumentType == "BANK_TRANSFER"
                                        && m.Amount == li.Amount)
                                    .OrderBy(m => Math.Abs((m.MovementDate - cbMix.Date).TotalDays))
                                    .FirstOrDefaultAsync(ct);
                                
                                // The chosen movement is the BANK_TRANSFER on the same account
                                // with exactly the line amount whose date is nearest the bank
                                // record's date, however far apart. Its description loses the
                                // unmatched suffixes and gains a matched one, e.g. "X - Eşleşmedi"
                                // becomes "X - Eşleşti (FullMatch)". These changes are saved on
                                // ctx after the loop.
                                if (bankToUpdateMix != null)
                                {
                                    bankToUpdateMix.CommissionAmount = relatedComm.CommissionAmount;
                                    bankToUpdateMix.CommissionRate = relatedComm.CommissionRate;
                                    bankToUpdateMix.Status = CYRIVIA.Domain.Enums.Finance.BankMovementStatus.Reconciled;
                                    bankToUpdateMix.CommissionInvoiceId = relatedComm.SalesInvoiceId;
                                    bankToUpdateMix.Description = $"{bankToUpdateMix.Description?.Replace(" - Eşleşmeyen", "").Replace(" - Eşleşmedi", "")} - Eşleşti ({relatedComm.Status})";
                                }
                                
                                System.Diagnostics.Debug.WriteLine($"[DEBUG] MixedPos cbMatch: CbId={cbMix.Id}, Amt={cbMix.Amount}, CommAmt={cbMix.CommissionAmount} vs TargetAmt={relatedComm.CommissionAmount}");
                            }
                        }
                        else
                        {
                            // Finance'den gelen eski satırlarda (henüz FinanceLineItemId şablonuna otomatik eşlenmemiş) banka hesabına bakarak eski FIFO mantığı
                            var paycomms = commissions.ToList();
                            // paycomms is a new list for each line but holds the same tracked
                            // commission objects, so a commission given a BankCbRecordId for an
                            // earlier line is excluded here. The first pass needs bank account,
                            // rate and commission amount to match exactly; the earliest
                            // ExpectedDate wins.
                            var paycomm = paycomms
                                .Where(c => c.BankCbRecordId == null
                                    && c.BankAccountId == (li.BankAccountId ?? 0)
                                    && c.CommissionRate == (li.CommissionRate ?? 0)
                                    && c.CommissionAmount == (li.CommissionAmount ?? 0))
                                .OrderBy(c => c.ExpectedDate)
                                .FirstOrDefault();

                            // If nothing matches exactly, the earliest commission still without a
                            // bank record is used, whatever its account, rate or amount.
                            if (paycomm == null)
                            {
                                // Banka hesabı eşleşmiyorsa boş olanı bul
                                paycomm = paycomms
                                    .Where(c => c.BankCbRecordId == null)
                                    .OrderBy(c => c.ExpectedDate)
                                    .FirstOrDefault();
                            }

                            // The line's own CommissionPaymentDate, when present, is the date
                            // searched for; otherwise the commission's ExpectedDate is used.
                            if (paycomm != null)
                            {
                                // BorcDate ile Cb kaydını bul
                                var paymentDt = li.CommissionPaymentDate ?? paycomm.ExpectedDate;
                                // Searches on the commission's bank account rather than the
                                // line's. It uses the same exact-date search and seven-day
                                // fallback as the branch above, with the line's stored commission
                                // amount as the second tie-break.
                                var cb2 = await pdksCtx.BankCbRecords
                                    .Where(c => c.BankAccountId == paycomm.BankAccountId
                                        && c.Amount == li.Amount
                                        && !c.IsMatched
                                        && c.IsCreditCard == true
                                        && c.Date == paymentDt.Date)
                                    .OrderBy(c => Math.Abs(c.CommissionRate - (li.CommissionRate ?? 0)))
                                    .ThenBy(c => Math.Abs(c.CommissionAmount - (li.CommissionAmount ?? 0)))
                                    .FirstOrDefaultAsync(ct);
                                if (cb2 == null)
                                {
                                    // Fallback: herhangi bir kayıt ama tarih ±7 gün
                                    var allCb = await pdksCtx.BankCbRecords
                                        .Where(c => c.BankAccountId == paycomm.BankAccountId
                                            && c.Amount == li.Amount
                                            && !c.IsMatched
                                            && c.IsCreditCard != false)
                                        .OrderBy(c => Math.Abs(c.CommissionRate - (li.CommissionRate ?? 0)))
                                        .ThenBy(c => Math.Abs(c.CommissionAmount - (li.CommissionAmount ?? 0)))
                                        .FirstOrDefaultAsync(ct);
                                    if (allCb != null
                                        && allCb.Date >= paymentDt.AddDays(-7)
                                        && allCb.Date <= paymentDt.AddDays(7))
                                        cb2 = allCb;
                                }
                                // Same flagging as in the branch above, except that no invoice or
                                // bank movement is touched here; movements are updated only by the
                                // reconciliation loop after the save.
                                if (cb2 != null)
                                {
                                    paycomm.BankCbRecordId = cb2.Id;
                                    paycomm.BankCbPostDate = cb2.Date;
                                    paycomm.IsMatched = true;
                                    cb2.IsMatched = true;
                                    paycomm.Status = "FullMatch";
                                    cb2.PosReceiptReference = receipt.ReceiptNumber;
                                }
                            }
                        }
                    }
                    // Saves all commission and bank-record flags at once. The query that follows
                    // reads from the database, so it must run after this save to see records
                    // matched in this call.
                    await pdksCtx.SaveChangesAsync(ct);

                    // Banka Mutabakatı - Commissions ile Cb eşleşenleri Reconciled yaparken "Notes" ekle
                    var matchedCbs = await pdksCtx.BankCbRecords
                        .Where(c => c.PosReceiptReference == receipt.ReceiptNumber)
                        .ToListAsync(ct);
                    // Every bank record carrying this receipt number is processed, including any
                    // matched by an earlier confirmation with the same number. Each one writes its
                    // commission values to its nearest BANK_TRANSFER movement, which can overwrite
                    // values written by the mixed path above.
                    foreach (var cb in matchedCbs)
                    {
                        var bankTransferForCb = await ctx.BankMovements
                            .Where(m => m.BankAccountId == cb.BankAccountId
                                && m.DocumentType == "BANK_TRANSFER"
                                && m.Amount == cb.Amount)
                            .OrderBy(m => Math.Abs((m.MovementDate.Date - cb.Date.Date).TotalDays))
                            .FirstOrDefaultAsync(ct);
                        if (bankTransferForCb != null)
                        {
                            bankTransferForCb.CommissionAmount = cb.CommissionAmount;
                            bankTransferForCb.CommissionRate = cb.CommissionRate;
                            bankTransferForCb.Status = CYRIVIA.Domain.Enums.Finance.BankMovementStatus.Reconciled;
                            bankTransferForCb.Description = $"{bankTransferForCb.Description?.Replace(" - Eşleşmeyen", "").Replace(" - Eşleşmedi", "")} - Eşleşti ({cb.Status})";
                        }
                    }

                    // Saves the bank movement updates made by both loops on the main context.
                    await ctx.SaveChangesAsync(ct);
                }
                else
                {
                    // Kalem bazlı komisyon tarihi yoksa BankAccounts'a göre
                    var groupedByBank = commissions.GroupBy(c => c.BankAccountId);
                    // Without expected dates on the lines, commissions are grouped by bank account
                    // and each group is matched only against the lines on that account.
                    foreach (var grp in groupedByBank)
                    {
                        var bankId = grp.Key;
                        var paycomms = grp.OrderBy(c => c.ExpectedDate).ToList();

                        // A line without its own account joins only the group whose key equals the
                        // receipt's account. Lines on accounts that have no commission group are
                        // never matched in this branch.
                        var bankLineItems = lineItems
                            .Where(li => (li.BankAccountId == null && receipt.BankAccountId == bankId) || li.BankAccountId == bankId)
                            .ToList();

                        foreach (var li in bankLineItems)
                        {
                            // As in the FIFO path above, this first match excludes commissions
                            // that already have a bank record, so a commission matched for an
                            // earlier line item is not chosen again.
                            var paycomm = paycomms
                                .Where(c => c.BankCbRecordId == null
                                    && c.CommissionRate == (li.CommissionRate ?? 0)
                                    && c.CommissionAmount == (li.CommissionAmount ?? 0))
                                .OrderBy(c => c.ExpectedDate)
                                .FirstOrDefault();

                            if (paycomm == null)
                            {
                                paycomm = paycomms
                                    .Where(c => c.BankCbRecordId == null)
                                    .OrderBy(c => c.ExpectedDate)
                                    .FirstOrDefault();
                            }

                            if (paycomm != null)
                            {
                                // Same date choice and the same two-step bank record search as the
                                // FIFO path in the first branch.
                                var paymentDt = li.CommissionPaymentDate ?? paycomm.ExpectedDate;
                                var cb2 = await pdksCtx.BankCbRecords
                                    .Where(c => c.BankAccountId == paycomm.BankAccountId
                                        && c.Amount == li.Amount
                                        && !c.IsMatched
                                        && c.IsCreditCard == true
                                        && c.Date == paymentDt.Date)
                                    .OrderBy(c => Math.Abs(c.CommissionRate - (li.CommissionRate ?? 0)))
                                    .ThenBy(c => Math.Abs(c.CommissionAmount - (li.CommissionAmount ?? 0)))
                                    .FirstOrDefaultAsync(ct);
                                if (cb2 == null)
                                {
                                    var allCb = await pdksCtx.BankCbRecords
                                        .Where(c => c.BankAccountId == paycomm.BankAccountId
                                            && c.Amount == li.Amount
                                            && !c.IsMatched
                                            && c.IsCreditCard != false)
                                        .OrderBy(c => Math.Abs(c.CommissionRate - (li.CommissionRate ?? 0)))
                                        .ThenBy(c => Math.Abs(c.CommissionAmount - (li.CommissionAmount ?? 0)))
                                        .FirstOrDefaultAsync(ct);
                                    if (allCb != null
                                        && allCb.Date >= paymentDt.AddDays(-7)
                                        && allCb.Date <= paymentDt.AddDays(7))
                                        cb2 = allCb;
                                }
                                if (cb2 != null)
                                {
                                    paycomm.BankCbRecordId = cb2.Id;
                                    paycomm.BankCbPostDate = cb2.Date;
                                    paycomm.IsMatched = true;
                                    cb2.IsMatched = true;
                                    paycomm.Status = "FullMatch";
                                    cb2.PosReceiptReference = receipt.ReceiptNumber;
                                }
                            }
                        }
                    }
                    // Same save-then-reconcile sequence as the first branch, for the same reason.
                    await pdksCtx.SaveChangesAsync(ct);

                    // Banka Mutabakatı - Commissions ile Cb eşleşenleri Reconciled yaparken "Notes" ekle
                    var matchedCbs2 = await pdksCtx.BankCbRecords
                        .Where(c => c.PosReceiptReference == receipt.ReceiptNumber)
                        .ToListAsync(ct);
                    foreach (var cb in matchedCbs2)
                    {
                        var bankTransferForCb = await ctx.BankMovements
                            .Where(m => m.BankAccountId == cb.BankAccountId
                                && m.DocumentType == "BANK_TRANSFER"
                                && m.Amount == cb.Amount)
                            .OrderBy(m => Math.Abs((m.MovementDate.Date - cb.Date.Date).TotalDays))
                            .FirstOrDefaultAsync(ct);
                        if (bankTransferForCb != null)
                        {
                            bankTransferForCb.CommissionAmount = cb.CommissionAmount;
                            bankTransferForCb.CommissionRate = cb.CommissionRate;
                            bankTransferForCb.Status = CYRIVIA.Domain.Enums.Finance.BankMovementStatus.Reconciled;
                            bankTransferForCb.Description = $"{bankTransferForCb.Description?.Replace(" - Eşleşmeyen", "").Replace(" - Eşleşmedi", "")} - Eşleşti ({cb.Status})";
                        }
                    }

                    await ctx.SaveChangesAsync(ct);
                }
            }
            catch (Exception ex)
            {
                // The confirmation is already saved, so this failure is only traced and the method
                // goes on to report success.
                System.Diagnostics.Debug.WriteLine($"PDKS sync failed for receipt {receipt.Id}: {ex.Message}");
            }
        }

        return Result.Success();
    }

    /// <summary>
    /// Returns a positive id as given, otherwise the default currency, otherwise the first TRY or
    /// TRL row. FirstOrDefaultAsync on an int projection yields 0 when no row matches, which is why
    /// each step tests for a value above 0. Example: input null, no default flagged and TRY at Id 1
    /// returns 1.
    /// </summary>
    private static async Task<int> ResolveCurrencyIdAsync(CyriviaDbContext ctx, int? currencyId, CancellationToken ct)
    {
        if (currencyId.HasValue && currencyId.Value > 0) return currencyId.Value;

        // Sistemde varsayılan para birimi (IsDefault) öncelikli
        var defaultId = await ctx.Currencies
            .Where(c => c.IsDefault).Select(c => c.Id).FirstOrDefaultAsync(ct);
        if (defaultId > 0) return defaultId;

        // Fallback: TRY
        var tryId = await ctx.Currencies
            .Where(c => c.CurrencyCode == "TRY" || c.CurrencyCode == "TRL")
            .Select(c => c.Id).FirstOrDefaultAsync(ct);
        if (tryId > 0) return tryId;

        // Thrown rather than returned. CreateMultiLineReceiptAsync and UpdateMultiLineReceiptAsync
        // catch it as a general error, while a direct call to ConfirmReceiptAsync lets it reach
        // its caller.
        throw new InvalidOperationException(
            "Varsayılan para birimi tanımlı değil (Currencies.IsDefault) ve TRY de bulunamadı. " +
            "Para Birimleri ekranından bir varsayılan belirleyin.");
    }

    /// <summary>
    /// Any status except Cancelled can be cancelled, including Draft. Balances, the invoice payment
    /// and the ledger entry are reversed only for receipts that were Confirmed.
    /// </summary>
    public async Task<Result> CancelReceiptAsync(int receiptId, int userId, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var receipt = await ctx.PaymentReceipts.FirstOrDefaultAsync(r => r.Id == receiptId, ct);
        if (receipt == null) return Result.Failure("Makbuz bulunamadı.");
        // Cancelled is the only status rejected, so a Draft can be cancelled without any reversal.
        if (receipt.Status == PaymentReceiptStatus.Cancelled)
            return Result.Failure("Makbuz zaten iptal edilmiş.");

        // Captured before the status is overwritten; it decides whether the confirmation effects
        // are undone.
        var wasConfirmed = receipt.Status == PaymentReceiptStatus.Confirmed;
        receipt.Status = PaymentReceiptStatus.Cancelled;

        // Eğer onaylanmışsa bakiyeleri geri al
        if (wasConfirmed)
        {
            // Banka/kasa bakiyesi
            if (receipt.BankAccountId.HasValue)
            {
                var bank = await ctx.BankAccounts.FirstOrDefaultAsync(b => b.Id == receipt.BankAccountId.Value, ct);
                if (bank != null)
                {
                    var localAmount = receipt.Amount * (receipt.ExchangeRate ?? 1);
                    // Subtracts what confirmation added, using the current Amount and rate: a
                    // collection of 100 at rate 32.5 takes 3250 off the balance, and a payment of
                    // the same size puts 3250 back. AvailableBalance is again overwritten with the
                    // new CurrentBalance.
                    bank.CurrentBalance -= receipt.ReceiptType == PaymentReceiptType.Receipt
                        ? localAmount : -localAmount;
                    bank.AvailableBalance = bank.CurrentBalance;
                }
            }
            else if (receipt.CashRegisterId.HasValue)
            {
                var cash = await ctx.CashRegisters.FirstOrDefaultAsync(c => c.Id == receipt.CashRegisterId.Value, ct);
                if (cash != null)
                {
                    var localAmount = receipt.Amount * (receipt.ExchangeRate ?? 1);
                    cash.CurrentBalance -= receipt.ReceiptType == PaymentReceiptType.Receipt
                        ? localAmount : -localAmount;
                }
            }

            // Fatura ödemesi ise onayda eklenen tutarı faturadan geri düş
            if (receipt.DocumentType == "SALES_INVOICE" && receipt.DocumentId.HasValue)
            {
                var invoice = await ctx.SalesInvoices.FirstOrDefaultAsync(i => i.Id == receipt.DocumentId.Value, ct);
                if (invoice != null)
                {
                    // Removes the receipt's Amount and recomputes the whole status, including
                    // Unpaid, which confirmation never sets. Example: with 1000 paid of 1000,
                    // cancelling 600 leaves 400, so Partial; cancelling all 1000 leaves 0, so
                    // Unpaid.
                    invoice.PaidAmount -= receipt.Amount;
                    invoice.PaymentStatus = invoice.PaidAmount <= 0 ? CYRIVIA.Domain.Enums.Sales.PaymentStatus.Unpaid
                        : invoice.PaidAmount >= invoice.TotalAmount ? CYRIVIA.Domain.Enums.Sales.PaymentStatus.Paid
                        : CYRIVIA.Domain.Enums.Sales.PaymentStatus.Partial;
                }
            }

            // Onayda yazılan muhasebe fişi ters kayıtla (storno) geri alınır
            var storno = await _postingService.ReverseVoucherAsync(
                CYRIVIA.Application.Interfaces.Accounting.AccountingReferenceTypes.PaymentReceipt, receipt.Id, userId, ct);
            // A failed reversal returns before SaveChangesAsync, so the receipt stays Confirmed
            // and the balance and invoice changes above are discarded with the context.
            if (!storno.Success)
                return Result.Failure($"Makbuz muhasebe hatasi: {storno.Error}");
        }

        ctx.Denetle("Finans", "Iptal", "PaymentReceipt", receipt.Id,
            $"Tahsilat iptal edildi: {receipt.ReceiptNumber} ({receipt.AmountInLocalCurrency:N2} TL)",
            receipt.ReceiptNumber, "WARN");

        // Only the balance, invoice and ledger effects are undone. POS status, commission matches
        // and bank movements written by confirmation or reconciliation are left as they are.
        await ctx.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// Builds a Draft collection tied to one sales invoice and can confirm it at once. The receipt
    /// is saved before confirming because ConfirmReceiptAsync opens its own context and loads it by
    /// Id. If confirmation then fails, the saved draft remains and the caller gets a failure
    /// without the new Id.
    /// </summary>
    public async Task<Result<int>> CreateReceiptForInvoiceAsync(CreateReceiptForInvoiceRequest req, int userId, CancellationToken ct = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

            var invoice = await ctx.SalesInvoices.FirstOrDefaultAsync(i => i.Id == req.InvoiceId, ct);
            if (invoice == null) return Result<int>.Failure("Fatura bulunamadı.");
            // Checked after the invoice lookup, so a missing invoice is reported first even when
            // the amount is also invalid.
            if (req.Amount <= 0) return Result<int>.Failure("Tahsilat tutarı sıfırdan büyük olmalı.");

            // Without a currency in the request, the receipt takes the invoice's currency, and the
            // rate is resolved for that currency on the receipt date.
            var recCurrencyId = req.CurrencyId ?? invoice.CurrencyId;
            var (fxRate, fxError) = await ResolveReceiptRateAsync(ctx, recCurrencyId, req.ExchangeRate, req.ReceiptDate, ct);
            if (fxError != null) return Result<int>.Failure(fxError);

            // The local amount is rounded to two decimals here; 123.456 at rate 1 becomes 123.46.
            // Confirmation keeps this value for the ledger but recomputes Amount times rate for
            // balances.
            var receipt = new PaymentReceipt
            {
                ReceiptNumber        = await GenerateReceiptNumberAsync(ctx, PaymentReceiptType.Receipt, ct),
                ReceiptDate          = req.ReceiptDate,
                ReceiptType          = PaymentReceiptType.Receipt,
                CustomerId           = req.CustomerId,
                PaymentMethod        = req.PaymentMethod,
                Amount               = req.Amount,
                CommissionAmount     = req.CommissionAmount,
                CurrencyId           = recCurrencyId,
                ExchangeRate         = fxRate,
                AmountInLocalCurrency = Math.Round(req.Amount * fxRate, 2),
                BankAccountId        = req.BankAccountId,
                CashRegisterId       = req.CashRegisterId,
                DocumentType         = "SALES_INVOICE",
                DocumentId           = req.InvoiceId,
                DocumentNumber       = invoice.InvoiceNumber,
                Notes                = req.Notes,
                Status               = PaymentReceiptStatus.Draft,
                CreatedBy            = userId,
                CreatedDate          = DateTime.UtcNow
            };

            ctx.PaymentReceipts.Add(receipt);
            // Passes null as the entity id, since the new receipt has no Id until SaveChangesAsync
            // runs.
            ctx.Denetle("Finans", "Create", "PaymentReceipt",
                null,
                $"Tahsilat makbuzu oluşturuldu: {receipt.ReceiptNumber} (fatura {invoice.InvoiceNumber}, {receipt.AmountInLocalCurrency:N2} TL)",
                receipt.ReceiptNumber, "INFO");
            await ctx.SaveChangesAsync(ct);

            if (req.AutoConfirm)
            {
                var confirm = await ConfirmReceiptAsync(receipt.Id, userId, ct);
                if (!confirm.IsSuccess) return Result<int>.Failure(confirm.ErrorMessage ?? "Makbuz oluşturuldu ancak onaylanamadı.");
            }

            return Result<int>.Success(receipt.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Faturadan tahsilat makbuzu oluşturma hatası");
            // Uses the second-level inner exception's message when present, else the first-level
            // inner exception's, else the exception's own.
            return Result<int>.Failure("Hata: " + (ex.InnerException?.InnerException ?? ex.InnerException ?? ex).Message);
        }
    }

    /// <summary>Makbuz kuru: TRY ise 1 (verilmemişse). Yabancı para için TCMB EVDS kuru;
    /// TCMB'ye ulaşılamıyorsa verilen kur (TCMB hata mesajıyla) kullanılır, verilmemişse hata.</summary>
    private async Task<(decimal Rate, string? Error)> ResolveReceiptRateAsync(
        CyriviaDbContext context, int currencyId, decimal requested, DateTime receiptDate, CancellationToken ct)
    {
        // Reads the currency code. A currency id with no row is treated as TRY, so it gets rate 1
        // or the requested rate.
        var codeArr = await context.Currencies.Where(c => c.Id == currencyId)
            .Select(c => c.CurrencyCode).Take(1).ToArrayAsync(ct);
        var cur = codeArr.Length > 0 ? codeArr[0] : "TRY";

        // For the local currency, a positive requested rate is kept as given, otherwise 1; there
        // is no external lookup and no error.
        if (cur == "TRY" || cur == "TRL")
            return (requested > 0 ? requested : 1, null);

        // For foreign currencies the EVDS rate wins whenever it is positive, even if the request
        // carried a different rate.
        var (evdsRate, _, tcmbError) = await Alici.Helpers.TcmbRateService.GetEvdsExchangeRateAsync(cur, receiptDate, context);
        if (evdsRate.HasValue && evdsRate.Value > 0)
            return (evdsRate.Value, null);
        // When the lookup fails but a rate was supplied, that rate comes back together with
        // tcmbError. Callers in this class fail on any non-null error, so the supplied rate is
        // used only when tcmbError is null.
        if (requested > 0)
            return (requested, tcmbError);
        // Rate 0 is returned only together with a non-null error, so callers that stop on an error
        // never store a zero rate.
        return (0, tcmbError ?? $"TCMB'den {cur} kuru alınamadı. Lütfen kuru manuel girin.");
    }

    // ---- Çok hatlı makbuz ----
    public async Task<Result<int>> CreateMultiLineReceiptAsync(MultiLineReceiptRequest req, int userId, CancellationToken ct = default)
    {
        // Builds a Draft receipt of either type from several lines. It sums the lines into the
        // header and copies the first line's payment method and source document onto it.
        try
        {
            if (req.Lines == null || req.Lines.Count == 0)
                return Result<int>.Failure("En az bir makbuz satırı olmalı.");
            // A payment without a customer passes only if some line has CommissionGenerated set
            // and a positive CommissionAmount; collections are not checked here.
            if (req.ReceiptType == "Payment" && req.CustomerId == null && req.Lines.All(l => !l.CommissionGenerated || l.CommissionAmount <= 0))
                return Result<int>.Failure("Cari/tedarikçi seçilmeli ve POS komisyonu için komisyon tutarı belirtilmelidir.");
            
            // Ödeme gider makbuzları = GL kaydı (muhasebe etkisi yok, sadece cari borç artışı)

            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            // Any ReceiptType other than the exact string Payment, including null, produces a
            // collection.
            var type = req.ReceiptType == "Payment" ? PaymentReceiptType.Payment : PaymentReceiptType.Receipt;

            // The currency lookup throws when no default or TRY currency exists; the outer catch
            // turns that into a failure result.
            var recCurrencyId = req.CurrencyId ?? await ResolveCurrencyIdAsync(ctx, null, ct);
            var (fxRate, fxError) = await ResolveReceiptRateAsync(ctx, recCurrencyId, req.ExchangeRate, req.ReceiptDate, ct);
            if (fxError != null) return Result<int>.Failure(fxError);

            // Toplam tutar = tüm satırların toplamı
            decimal total = 0;
            // Example: lines of 250 and 750 give a total of 1000, and at rate 32.5 the local total
            // is 32500.
            foreach (var l in req.Lines) total += l.Amount;
            
            decimal totalInLocalCurrency = total * fxRate;

            decimal commAmt = 0;
            // Commission is gathered only for payments: the sum of generated line commissions, or,
            // when that is zero or less, the selected bank's PosCommissionAmount. Collections keep
            // CommissionAmount 0 on the header even if their lines carry commission.
            if (req.ReceiptType == "Payment")
            {
                foreach (var l in req.Lines)
                {
                    if (l.CommissionGenerated) commAmt += l.CommissionAmount;
                }
                if (commAmt <= 0)
                {
                    if (req.BankAccountId.HasValue)
                    {
                        var ba = await ctx.BankAccounts.AsNoTracking().FirstOrDefaultAsync(b => b.Id == req.BankAccountId.Value, ct);
                        commAmt = ba?.PosCommissionAmount ?? 0;
                    }
                }
            }

            // Fields that can differ per line, such as method and source document, are taken from
            // Lines[0] for the header. A payment's null local amount is filled later by
            // ConfirmReceiptAsync as Amount times rate.
            var receipt = new PaymentReceipt
            {
                ReceiptNumber        = await GenerateReceiptNumberAsync(ctx, type, ct),
                ReceiptDate          = req.ReceiptDate,
                ReceiptType          = type,
                CustomerId           = req.CustomerId,
                PaymentMethod        = req.Lines[0].PaymentMethod,
                Amount               = total,
                CurrencyId           = recCurrencyId,
                ExchangeRate         = fxRate,
                // INTENTIONALLY: gider makbuzu muhasebe hareketi YARATMAZ (GL band
                // recon doğru kalsın). Beyan tutarları canlı USD fiyat güncellemesini
                // bozduğu için sadece kullanıcı manuel değiştirirse set edilir.
                AmountInLocalCurrency = type == PaymentReceiptType.Payment ? null : Math.Round(totalInLocalCurrency, 2),
                BankAccountId        = req.BankAccountId,
                CashRegisterId       = req.CashRegisterId,
                Notes                = req.Notes,
                CommissionAmount     = commAmt,
                DocumentType         = req.Lines[0].SourceDocumentType,
                DocumentId           = req.Lines[0].SourceDocumentId,
                DocumentNumber       = req.Lines[0].SourceDocumentNumber,
                Status               = PaymentReceiptStatus.Draft,
                CreatedBy            = userId,
                CreatedDate          = DateTime.UtcNow
            };

            // Each request line becomes one line item with the header's currency and rate. Its
            // local amount is not rounded, so line totals can differ from the rounded header by
            // fractions. A null bank account number falls back to the trimmed cheque number.
            foreach (var l in req.Lines)
            {
                receipt.LineItems.Add(new PaymentReceiptLineItem
                {
                    PaymentMethod        = l.PaymentMethod,
                    Amount               = l.Amount,
                    
                    
                    
                    CurrencyId               = recCurrencyId,
                    ExchangeRate             = fxRate,
                    
                    AmountInLocalCurrency    = l.Amount * fxRate,
                    BankAccountId            = l.BankAccountId,
                    CreditCardId             = l.CreditCardId,
                    BankAccountNo            = l.BankAccountNo?.Trim() ?? l.ChequeNo?.Trim(),
                    
                    CommissionGenerated      = l.CommissionGenerated,
                    CommissionRate           = l.CommissionRate,
                    CommissionAmount         = l.CommissionAmount,
                    CommissionType           = l.CommissionType,
                    CommissionDescription    = l.CommissionDescription,
                    CommissionDueDate        = l.CommissionDueDate,
                    CommissionExpectedDate   = l.CommissionExpectedDate,
                    
                    InstallmentAccrualDate   = l.InstallmentAccrualDate,
                    InstallmentRatio         = l.InstallmentRatio,
                    InstallmentPayableAmount = l.InstallmentPayableAmount,
                    SaleDate                 = l.SaleDate,
                    SpanDays                 = l.SpanDays,
                    BaseAmount               = l.BaseAmount,

                    InstallmentCount         = l.InstallmentCount,

                    ReceivedFromCustomerId   = l.ReceivedFromCustomerId,
                    ReceivedInvoiceId        = l.ReceivedInvoiceId,
                    ReceivedFromCustomerName = l.ReceivedFromCustomerName,
                    ReceivedFromCustomerTax  = l.ReceivedFromCustomerTax,
                    IsIncomeDocument         = l.IsIncomeDocument,
                    PaidPeriod               = l.PaidPeriod,
                    BordroType               = l.BordroType
                });
            }

            // Line items are added through the LineItems navigation, so they are inserted with the
            // receipt in the same SaveChangesAsync.
            ctx.PaymentReceipts.Add(receipt);
            ctx.Denetle("Finans", "Create", "PaymentReceipt",
                null,
                $"Tahsilat makbuzu oluşturuldu: {receipt.ReceiptNumber} ({req.Lines.Count} satır, toplam {receipt.Amount:N2} TL)",
                receipt.ReceiptNumber, "INFO");
            await ctx.SaveChangesAsync(ct);

            // As in CreateReceiptForInvoiceAsync, confirmation runs in its own context after the
            // save, and a failed confirmation leaves the draft stored.
            if (req.AutoConfirm)
            {
                var confirm = await ConfirmReceiptAsync(receipt.Id, userId, ct);
                if (!confirm.IsSuccess) return Result<int>.Failure(confirm.ErrorMessage ?? "Makbuz oluşturuldu ancak onaylanamadı.");
            }

            return Result<int>.Success(receipt.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Çok hatlı makbuz oluşturma hatası");
            return Result<int>.Failure("Makbuz oluşturma hatası: " + ex.Message);
        }
    }

    /// <summary>
    /// Replaces every editable header field and all line items of a Draft receipt. ReceiptNumber,
    /// ReceiptType and the creation fields stay as they were.
    /// </summary>
    public async Task<Result> UpdateMultiLineReceiptAsync(int id, MultiLineReceiptRequest req, int userId, CancellationToken ct = default)
    {
        try
        {
            if (req.Lines == null || req.Lines.Count == 0)
                return Result.Failure("En az bir makbuz satırı olmalı.");

            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            // LineItems are loaded with the receipt so the old lines can be deleted below.
            var receipt = await ctx.PaymentReceipts
                .Include(r => r.LineItems)
                .FirstOrDefaultAsync(r => r.Id == id, ct);
                
            if (receipt == null) return Result.Failure("Makbuz bulunamadı.");
            if (receipt.Status != PaymentReceiptStatus.Draft)
                return Result.Failure("Sadece taslak (Draft) makbuzlar güncellenebilir.");

            var recCurrencyId = req.CurrencyId ?? await ResolveCurrencyIdAsync(ctx, null, ct);
            var (fxRate, fxError) = await ResolveReceiptRateAsync(ctx, recCurrencyId, req.ExchangeRate, req.ReceiptDate, ct);
            if (fxError != null) return Result.Failure(fxError);

            decimal total = 0;
            decimal commAmt = 0;
            // Unlike creation, commission is summed for both receipt types and there is no
            // fallback to the bank's PosCommissionAmount. A payment draft whose lines carry no
            // generated commission is saved with CommissionAmount 0.
            foreach (var l in req.Lines)
            {
                total += l.Amount;
                if (l.CommissionGenerated) commAmt += l.CommissionAmount;
            }

            receipt.ReceiptDate = req.ReceiptDate;
            receipt.CustomerId = req.CustomerId;
            receipt.PaymentMethod = req.Lines[0].PaymentMethod;
            receipt.Amount = total;
            receipt.CommissionAmount = commAmt;
            receipt.CurrencyId = recCurrencyId;
            // The rate is resolved again for the new date and currency, so editing the date of a
            // foreign-currency draft can change its rate. The collection's local amount set next
            // is not rounded, unlike in creation.
            receipt.ExchangeRate = fxRate;
            // INTENTIONALLY: gider: muhasebe kaydı yok; sadece manuel değiştirilirse set
            receipt.AmountInLocalCurrency = receipt.ReceiptType == PaymentReceiptType.Payment ? (decimal?)null : (total * fxRate);
            receipt.BankAccountId = req.BankAccountId;
            receipt.CashRegisterId = req.CashRegisterId;
            receipt.Notes = req.Notes;
            receipt.DocumentType = req.Lines[0].SourceDocumentType;
            receipt.DocumentId = req.Lines[0].SourceDocumentId;
            receipt.DocumentNumber = req.Lines[0].SourceDocumentNumber;
            receipt.UpdatedBy = userId;
            receipt.UpdatedDate = DateTime.UtcNow;

            // Eski satırları sil
            ctx.PaymentReceiptLineItems.RemoveRange(receipt.LineItems);

            // Yeni satırları ekle
            receipt.LineItems.Clear();
            // The old line items were marked for deletion and the collection cleared before this
            // loop. The navigation then holds only the new lines, and one save deletes the old
            // ones and inserts the new ones.
            foreach (var l in req.Lines)
            {
                receipt.LineItems.Add(new PaymentReceiptLineItem
                {
                    PaymentMethod        = l.PaymentMethod,
                    Amount               = l.Amount,
                    
                    
                    
                    CurrencyId               = recCurrencyId,
                    ExchangeRate             = fxRate,
                    
                    AmountInLocalCurrency    = l.Amount * fxRate,
                    BankAccountId            = l.BankAccountId,
                    CreditCardId             = l.CreditCardId,
                    BankAccountNo            = l.BankAccountNo?.Trim() ?? l.ChequeNo?.Trim(),
                    
                    CommissionGenerated      = l.CommissionGenerated,
                    CommissionRate           = l.CommissionRate,
                    CommissionAmount         = l.CommissionAmount,
                    CommissionType           = l.CommissionType,
                    CommissionDescription    = l.CommissionDescription,
                    CommissionDueDate        = l.CommissionDueDate,
                    CommissionExpectedDate   = l.CommissionExpectedDate,
                    
                    InstallmentAccrualDate   = l.InstallmentAccrualDate,
                    InstallmentRatio         = l.InstallmentRatio,
                    InstallmentPayableAmount = l.InstallmentPayableAmount,
                    SaleDate                 = l.SaleDate,
                    SpanDays                 = l.SpanDays,
                    BaseAmount               = l.BaseAmount,

                    InstallmentCount         = l.InstallmentCount,

                    ReceivedFromCustomerId   = l.ReceivedFromCustomerId,
                    ReceivedInvoiceId        = l.ReceivedInvoiceId,
                    ReceivedFromCustomerName = l.ReceivedFromCustomerName,
                    ReceivedFromCustomerTax  = l.ReceivedFromCustomerTax,
                    IsIncomeDocument         = l.IsIncomeDocument,
                    PaidPeriod               = l.PaidPeriod,
                    BordroType               = l.BordroType
                });
            }

            ctx.Denetle("Finans", "Update", "PaymentReceipt",
                null,
                $"Tahsilat makbuzu güncellendi: {receipt.ReceiptNumber} ({req.Lines.Count} satır, toplam {receipt.Amount:N2} TL)",
                receipt.ReceiptNumber, "INFO");
            await ctx.SaveChangesAsync(ct);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Çok hatlı makbuz güncelleme hatası");
            return Result.Failure("Makbuz güncelleme hatası: " + ex.Message);
        }
    }

    // ---- Müşteri açık fatura özeti ----
    public async Task<Result<CustomerOpenSummary>> GetCustomerOpenSummaryAsync(int customerId, CancellationToken ct = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

            // Open invoices for one customer, excluding Draft and Cancelled ones and those already
            // marked Paid, sorted by due date and then Id so the oldest debt comes first.
            var invoices = await ctx.SalesInvoices
                .Where(i => i.CustomerId == customerId
                    && i.Status != CYRIVIA.Domain.Enums.Sales.InvoiceStatus.Cancelled
                    && i.Status != CYRIVIA.Domain.Enums.Sales.InvoiceStatus.Draft
                    && i.PaymentStatus != CYRIVIA.Domain.Enums.Sales.PaymentStatus.Paid)
                .OrderBy(i => i.DueDate)
                .ThenBy(i => i.Id)
                .Select(i => new OpenInvoiceDto
                {
                    InvoiceId = i.Id,
                    InvoiceNumber = i.InvoiceNumber,
                    InvoiceDate = i.InvoiceDate,
                    DueDate = i.DueDate,
                    TotalAmount = i.TotalAmount,
                    PaidAmount = i.PaidAmount,
                    CurrencyId = i.CurrencyId,
                    ExchangeRate = i.ExchangeRate,
                    IsExport = i.EInvoiceScenario == CYRIVIA.Domain.Enums.Sales.EInvoiceScenarioType.Export
                })
                .ToListAsync(ct);

            // Applied after ToListAsync, so it runs in memory on the DTO's OpenAmount. The 0.005
            // threshold drops invoices whose open amount is under half a cent, such as 0.004,
            // which would show as 0.00.
            invoices = invoices.Where(i => i.OpenAmount > 0.005m).ToList();

            // Totals are built from the filtered list. DefaultIfEmpty on the nullable due dates
            // makes Min return null when no invoice has one, and the Count check keeps Max off an
            // empty list, where it would throw.
            var summary = new CustomerOpenSummary
            {
                OpenInvoices = invoices,
                TotalOpen = invoices.Sum(i => i.OpenAmount),
                OverdueTotal = invoices.Where(i => i.IsOverdue).Sum(i => i.OpenAmount),
                OldestDueDate = invoices.Where(i => i.DueDate.HasValue).Select(i => i.DueDate).DefaultIfEmpty().Min(),
                MaxOverdueDays = invoices.Count > 0 ? invoices.Max(i => i.OverdueDays) : 0
            };

            return Result<CustomerOpenSummary>.Success(summary);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Müşteri açık fatura özeti hatası");
            return Result<CustomerOpenSummary>.Failure("Hata: " + ex.Message);
        }
    }

    public async Task<Result<Dictionary<string, decimal>>> GetGlBalancesAsync(IEnumerable<string> codes, CancellationToken ct = default)
    {
        // Blank codes are dropped and the rest trimmed and de-duplicated. A null or empty input
        // returns an empty dictionary without touching the database.
        var codeList = codes?.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).Distinct().ToList() ?? new();
        var dict = new Dictionary<string, decimal>();
        if (codeList.Count == 0) return Result<Dictionary<string, decimal>>.Success(dict);

        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

            // Tek sorgu: tüm hesapların debit/credit toplamı
            var rows = await ctx.AccountingEntryLines
                .Where(l => codeList.Contains(l.AccountCode))
                .GroupBy(l => l.AccountCode)
                .Select(g => new
                {
                    Code = g.Key,
                    Debit = g.Sum(x => (decimal?)x.DebitAmount) ?? 0m,
                    Credit = g.Sum(x => (decimal?)x.CreditAmount) ?? 0m
                })
                .ToListAsync(ct);

            // Codes are matched exactly, so lines posted to a longer code that only starts with a
            // requested code are not counted under it. The nullable sums let a group whose amounts
            // are all null total 0.
            foreach (var r in rows)
            {
                // Codes starting with 10, 11, 12, 13, 15 or 25 are reported as debit minus credit,
                // and every other code as credit minus debit. Example: 120 with debit 500 and
                // credit 200 gives 300, while 320 with the same sums gives -300.
                var isAssetType = r.Code.StartsWith("10") || r.Code.StartsWith("11") || r.Code.StartsWith("12")
                               || r.Code.StartsWith("13") || r.Code.StartsWith("15") || r.Code.StartsWith("25");
                var bakiye = isAssetType ? r.Debit - r.Credit : r.Credit - r.Debit;
                dict[r.Code] = bakiye;
            }

            // Olmayan kodlar için 0
            foreach (var c in codeList) if (!dict.ContainsKey(c)) dict[c] = 0m;

            // Every requested code appears in the result, with 0 for codes that have no entry
            // lines.
            return Result<Dictionary<string, decimal>>.Success(dict);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GL bakiye toplu sorgu hatası");
            return Result<Dictionary<string, decimal>>.Failure("Hata: " + ex.Message);
        }
    }

    // ---- POS mutabakat ----
    public async Task<Result<List<PendingPosReceiptDto>>> GetPendingPosReceiptsAsync(CancellationToken ct = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            // Lists receipts flagged PendingReconciliation by ConfirmReceiptAsync, newest first.
            // Each shows the local amount when stored and the raw amount otherwise.
            var list = await ctx.PaymentReceipts
                .Where(r => r.PosReceiptStatus == PosReceiptStatus.PendingReconciliation)
                .OrderByDescending(r => r.ReceiptDate)
                .Select(r => new PendingPosReceiptDto
                {
                    ReceiptId = r.Id,
                    ReceiptNumber = r.ReceiptNumber,
                    ReceiptDate = r.ReceiptDate,
                    CustomerId = r.CustomerId,
                    BankAccountId = r.BankAccountId,
                    Amount = r.AmountInLocalCurrency ?? r.Amount,
                    CommissionAmount = r.CommissionAmount,
                    Description = r.Notes
                })
                .ToListAsync(ct);

            // UI surfaces interpolate Customer.FullName — attach it so they don't render blank.
            var customerIds = list.Where(d => d.CustomerId.HasValue).Select(d => d.CustomerId!.Value).Distinct().ToList();
            // Names come from one extra query for all distinct customer ids; a receipt whose
            // customer row is missing keeps CustomerFullName unset.
            if (customerIds.Count > 0)
            {
                var names = await ctx.Customers
                    .Where(c => customerIds.Contains(c.Id))
                    .Select(c => new { c.Id, c.FullName })
                    .ToDictionaryAsync(c => c.Id, c => c.FullName, ct);
                foreach (var d in list)
                    if (d.CustomerId.HasValue && names.TryGetValue(d.CustomerId.Value, out var fname))
                        d.CustomerFullName = fname;
            }

            return Result<List<PendingPosReceiptDto>>.Success(list);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Mutabakat bekleyen POS tahsilatlarını listelerken hata");
            return Result<List<PendingPosReceiptDto>>.Failure("Hata: " + ex.Message);
        }
    }

    /// <summary>
    /// Moves a pending POS collection into a bank account, then marks it Reconciled. When the
    /// source bank differs from the target, it records a transfer with its ledger entry; when there
    /// is no source bank, it moves the amount from the cash register to the bank; when both
    /// accounts are the same, it does neither. It then adds the collection and commission movements
    /// once per receipt and saves them with the status change.
    /// </summary>
    public async Task<Result> ReconcilePosReceiptAsync(int receiptId, int? targetBankAccountId, string? notes, int userId, CancellationToken ct = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            var receipt = await ctx.PaymentReceipts.FirstOrDefaultAsync(r => r.Id == receiptId, ct);
            if (receipt == null) return Result.Failure("Tahsilat bulunamadı.");
            if (receipt.ReceiptType != PaymentReceiptType.Receipt)
                return Result.Failure("Sadece tahsilat makbuzları mutabakat ile banka hesabına aktarılabilir.");
            // Only collections still PendingReconciliation qualify, so a receipt can be reconciled
            // once; payments are refused.
            if (receipt.PosReceiptStatus != PosReceiptStatus.PendingReconciliation)
                return Result.Failure("Bu tahsilat zaten mutabakat işlemine aktarılmış veya beklemiyor.");

            var sourceBankAccountId = receipt.BankAccountId;
            // The target defaults to the receipt's own bank account, so with no target chosen and
            // a bank on the receipt, no transfer is made.
            var bankAccountId = targetBankAccountId ?? sourceBankAccountId;

            // A target id of 0 or less is refused, as is a missing one.
            if (!bankAccountId.HasValue || bankAccountId.Value <= 0)
                return Result.Failure("Aktarım yapılacak hedef banka hesabı seçilmelidir.");

            // Banka Virmanı (Transfer) Muhasebe ve Bakiyeleri
            if (sourceBankAccountId.HasValue && sourceBankAccountId.Value != bankAccountId.Value)
            {
                // The local amount feeds the ledger, while the transfer itself is gross, Amount
                // plus commission. Example: Amount 1000 and commission 25 at rate 1 give a
                // transfer of 1025.
                var amount = receipt.AmountInLocalCurrency ?? receipt.Amount;
                // Eğer komisyon net girilmişse komisyon, brüt girilmişse 0 kabul edilir.
                var comm = receipt.CommissionAmount;
                
                // Transfer menşe: receipt.Amount = amount - commission (Transferden düşülen komisyondan sonra ele geçen NET)
                // Transfer hedef: receipt.Amount (Banka hesabına Transfer edilen BRÜT)

                var trf = new CYRIVIA.Domain.Entities.Finance.Transfer
                {
                    TransferNumber = await GenerateTransferNumberAsync(ctx, ct),
                    TransferDate = receipt.ReceiptDate,
                    TransferType = CYRIVIA.Domain.Enums.Finance.TransferType.InternalTransfer,
                    SourceType = CYRIVIA.Domain.Enums.Finance.AccountType.BankAccount,
                    SourceId = sourceBankAccountId.Value,
                    TargetType = CYRIVIA.Domain.Enums.Finance.AccountType.BankAccount,
                    TargetId = bankAccountId.Value,
                    Amount = receipt.Amount + comm, // Gönderilen BRÜT
                    ExchangeRate = receipt.ExchangeRate ?? 1,
                    AmountInLocalCurrency = amount + comm,
                    CurrencyId = receipt.CurrencyId,
                    CommissionAmount = comm,
                    AccountingDocumentType = CYRIVIA.Application.Interfaces.Accounting.AccountingReferenceTypes.Transfer,
                    Notes = $"Mutabakat aktarımı: {receipt.ReceiptNumber}. Banka komisyonu: {comm} TL",
                    Status = CYRIVIA.Domain.Enums.Finance.TransferStatus.Completed,
                    CreatedBy = userId,
                    CreatedDate = DateTime.UtcNow
                };
                ctx.Transfers.Add(trf);
                // Saved first so that trf.Id exists for the ledger entry reference below.
                await ctx.SaveChangesAsync(ct);

                // Menşe Banka Hesabı (Karttaki POS Bankası)
                var sBank = await ctx.BankAccounts.FirstOrDefaultAsync(b => b.Id == sourceBankAccountId.Value, ct);
                if (sBank != null)
                {
                    // This branch changes only the source bank's balance, by the converted gross
                    // amount: (1000 + 25) × 32.5 = 33312.5.
                    sBank.CurrentBalance -= (receipt.Amount + comm) * (receipt.ExchangeRate ?? 1);
                    sBank.AvailableBalance = sBank.CurrentBalance;
                }

                // Muhasebe fişi oluştur
                var docNumber = receipt.ReceiptNumber ?? $"PR-{receipt.Id}";
                var lines = new List<CYRIVIA.Application.Common.AccountingLineRequest>();
                // Debit 102 with the net local amount and 780 with the commission, and credit the
                // source bank with their sum, so the entry balances. For example, 1000 plus 25 equals a credit
                // of 1025. This posting is not wrapped in a try block, so a failure ends the whole
                // call with a failure result, after the transfer was already saved.
                lines.Add(new CYRIVIA.Application.Common.AccountingLineRequest("102", "Banka Hesaplari", amount, 0, "Transfer tahsilata"));
                if (comm > 0)
                    lines.Add(new CYRIVIA.Application.Common.AccountingLineRequest("780", "Finansal Kiralama Giderleri", comm, 0, "Banka komisyonu"));
                lines.Add(new CYRIVIA.Application.Common.AccountingLineRequest(sBank?.AccountCode ?? "102", sBank?.BankName ?? "Banka Hesaplari", 0, amount + comm, "Virman — tahsilat"));

                await _postingService.CreateEntryAsync(
                    CYRIVIA.Application.Interfaces.Accounting.AccountingEntryType.Air,
                    receipt.ReceiptDate,
                    $"Transfer - {trf.TransferNumber}",
                    CYRIVIA.Application.Interfaces.Accounting.AccountingReferenceTypes.Transfer,
                    trf.Id,
                    "TRANSFER",
                    trf.TransferNumber,
                    lines,
                    userId,
                    currencyId: receipt.CurrencyId,
                    exchangeRate: receipt.ExchangeRate);
            }
            else if (!sourceBankAccountId.HasValue && bankAccountId.Value > 0)
            {
                // Kasadan bankaya aktarma (Örn: POS'tan çekilen fişin tamamı/komisyonsuz hedef bankaya aktarılır)
                var receiptToUpdate = await ctx.PaymentReceipts.Include(r => r.LineItems).FirstOrDefaultAsync(r => r.Id == receiptId, ct);
                // The same context already tracks this receipt, so the returned object is the same
                // instance as receipt, now with line items loaded, and the changes below reach
                // receipt too.
                if (receiptToUpdate != null)
                {
                    receiptToUpdate.BankAccountId = bankAccountId.Value;
                    // The cash register loses Amount times rate and the bank gains the same
                    // figure; 500 at rate 1 moves 500. The line items are pointed at the bank as
                    // well.
                    if (receiptToUpdate.CashRegisterId.HasValue)
                    {
                        var cash = await ctx.CashRegisters.FirstOrDefaultAsync(c => c.Id == receiptToUpdate.CashRegisterId.Value, ct);
                        if (cash != null)
                            cash.CurrentBalance -= receiptToUpdate.Amount * (receiptToUpdate.ExchangeRate ?? 1);
                    }
                    // Cleared after it was read for the cash balance, so the receipt ends up
                    // referencing only the bank.
                    receiptToUpdate.CashRegisterId = null;
                    foreach (var li in receiptToUpdate.LineItems)
                    {
                        li.BankAccountId = bankAccountId.Value;
                    }
                    var bank = await ctx.BankAccounts.FirstOrDefaultAsync(b => b.Id == bankAccountId.Value, ct);
                    if (bank != null)
                    {
                        var localAmount = receiptToUpdate.Amount * (receiptToUpdate.ExchangeRate ?? 1);
                        bank.CurrentBalance += localAmount;
                        bank.AvailableBalance = bank.CurrentBalance;
                    }
                }
            }

            // Post the bank movement so the reconciled POS funds land in the target
            // bank account (no ghost money). Skip if already posted (idempotent).
            if (!await ctx.BankMovements.AsNoTracking().AnyAsync(m =>
                    m.DocumentType == "CUSTOMER_COLLECTION" && m.DocumentId == receiptId, ct))
            {
                // Uses the stored local amount when present, otherwise the raw Amount, for all
                // three amount fields, with no commission deducted.
                var collectionAmount = receipt.AmountInLocalCurrency ?? receipt.Amount;
                var bankMove = new CYRIVIA.Domain.Entities.Finance.BankMovement
                {
                    BankAccountId = bankAccountId.Value,
                    CurrencyId = receipt.CurrencyId,
                    ExchangeRate = receipt.ExchangeRate,
                    MovementType = CYRIVIA.Domain.Enums.Finance.BankMovementType.CustomerCollection,
                    MovementDate = receipt.ReceiptDate,
                    Amount = collectionAmount,
                    CommissionAmount = 0,
                    NetAmount = collectionAmount,
                    AmountInLocalCurrency = collectionAmount,
                    Direction = CYRIVIA.Domain.Enums.Finance.BankMovementDirection.Credit,
                    Description = $"POS Tahsilat - {receipt.ReceiptNumber}",
                    DocumentType = "CUSTOMER_COLLECTION",
                    DocumentId = receipt.Id,
                    Status = CYRIVIA.Domain.Enums.Finance.BankMovementStatus.Cleared,
                    CreatedBy = userId,
                    CreatedDate = DateTime.UtcNow
                };
                ctx.BankMovements.Add(bankMove);
            }

            // Post the commission as a bank-fee movement on the target bank account
            // so it sits in a distinct bucket and amortizes over time
            // (307 ↔ 653/654/660 reclass for KKEG, direct 780 for DifferedEntry).
            decimal resolvedCommission = receipt.CommissionAmount;
            // Commission is resolved in order: the receipt's CommissionAmount, then the sum of its
            // line items' commissions, then the target bank's PosCommissionAmount. Example: a
            // header of 0 with lines of 4 and 6 gives 10, and the bank setting is not consulted.
            if (resolvedCommission <= 0)
            {
                var lineCommSum = await ctx.PaymentReceiptLineItems
                    .AsNoTracking()
                    .Where(li => li.ReceiptId == receiptId)
                    .SumAsync(li => (decimal?)li.CommissionAmount, ct);
                if (lineCommSum.HasValue && lineCommSum.Value > 0)
                    resolvedCommission = lineCommSum.Value;
            }
            if (resolvedCommission <= 0)
            {
                var targetBank = await ctx.BankAccounts
                    .AsNoTracking()
                    .FirstOrDefaultAsync(b => b.Id == bankAccountId.Value, ct);
                if (targetBank?.PosCommissionAmount > 0)
                    resolvedCommission = targetBank.PosCommissionAmount!.Value;
            }
            // Skipped when no positive commission was found or when a POS_COMMISSION movement for
            // this receipt is already stored.
            if (resolvedCommission > 0 &&
                !await ctx.BankMovements.AsNoTracking().AnyAsync(m =>
                    m.DocumentType == "POS_COMMISSION" && m.DocumentId == receiptId, ct))
            {
                // A positive rate converts the fee, so 10 at 32.5 becomes 325; a null or
                // non-positive rate leaves it unconverted.
                var feeAmountInLocal = receipt.ExchangeRate is > 0
                    ? resolvedCommission * receipt.ExchangeRate.Value
                    : resolvedCommission;
                var feeMove = new CYRIVIA.Domain.Entities.Finance.BankMovement
                {
                    BankAccountId = bankAccountId.Value,
                    CurrencyId = receipt.CurrencyId,
                    ExchangeRate = receipt.ExchangeRate,
                    MovementType = CYRIVIA.Domain.Enums.Finance.BankMovementType.Fee,
                    MovementDate = receipt.ReceiptDate,
                    Amount = resolvedCommission,
                    CommissionAmount = 0,
                    NetAmount = resolvedCommission,
                    AmountInLocalCurrency = feeAmountInLocal,
                    Direction = CYRIVIA.Domain.Enums.Finance.BankMovementDirection.Debit,
                    Description = $"POS Komisyonu - {receipt.ReceiptNumber}",
                    DocumentType = "POS_COMMISSION",
                    DocumentId = receiptId,
                    Status = CYRIVIA.Domain.Enums.Finance.BankMovementStatus.Cleared,
                    CreatedBy = userId,
                    CreatedDate = DateTime.UtcNow,
                };
                ctx.BankMovements.Add(feeMove);
            }

            // Notes are appended after a " | " separator, so "A" plus "B" gives "A | B"; with no
            // earlier notes the result starts with " | ".
            receipt.PosReceiptStatus = PosReceiptStatus.Reconciled;
            if (!string.IsNullOrWhiteSpace(notes))
                receipt.Notes = (receipt.Notes ?? "") + " | " + notes;

            // Writes the status, notes, balances and movements together. In the transfer branch,
            // the transfer was already stored by the earlier save.
            await ctx.SaveChangesAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Mutabakat - tahsilatı banka hesabına aktarırken hata");
            return Result.Failure("Hata: " + ex.Message);
        }
    }

    private static async Task<string> GenerateTransferNumberAsync(CyriviaDbContext context, CancellationToken ct)
    {
        // Numbers restart each month, using local time. The latest number is found by string
        // ordering, which matches numeric order while the five-digit padding holds: after
        // VIR-yyyyMM-00007 comes 00008.
        var prefix = $"VIR-{DateTime.Now:yyyyMM}-";
        var last = await context.Transfers.AsNoTracking()
            .Where(t => t.TransferNumber.StartsWith(prefix))
            .OrderByDescending(t => t.TransferNumber)
            .Select(t => t.TransferNumber)
            .FirstOrDefaultAsync(ct);
        var next = 1;
        // A number whose suffix does not parse as an integer restarts the sequence at 1.
        if (last != null && int.TryParse(last.Replace(prefix, ""), out var n)) next = n + 1;
        return $"{prefix}{next:D5}";
    }

    private static async Task<string> GenerateReceiptNumberAsync(CyriviaDbContext context, PaymentReceiptType type, CancellationToken ct)
    {
        // Collections and payments keep separate sequences, TAH- and TED-, each restarting every
        // month by local time.
        var prefix = type == PaymentReceiptType.Receipt ? "TAH-" : "TED-";
        var month = DateTime.Now.ToString("yyyyMM");
        var full = prefix + month + "-";

        var recentReceipts = await context.PaymentReceipts
            .Where(r => r.ReceiptType == type && r.ReceiptNumber.StartsWith(full))
            .Select(r => r.ReceiptNumber)
            .ToListAsync(ct);

        int maxSeq = 0;
        // All numbers of the month are read and the largest numeric suffix wins, so gaps and
        // string order do not matter, and suffixes that do not parse are ignored. Example: 00007
        // and 00041 give 41, so the next number ends in 00042.
        foreach (var rn in recentReceipts)
        {
            if (rn.Length > full.Length)
            {
                var seqStr = rn.Substring(full.Length);
                if (int.TryParse(seqStr, out var seq) && seq > maxSeq)
                    maxSeq = seq;
            }
        }
        
        var next = maxSeq + 1;
        return $"{full}{next:D5}";
    }
}
