/*
 * Cancels a confirmed payment receipt by undoing, inside one database transaction on a context it
 * creates itself, what confirmation recorded. Linked checks and the current-account, bank, cash
 * and cash-flow rows are deactivated, bank and cash balances are reduced, invoice paid amounts are
 * rolled back and the party balance is recalculated. Invoice rollback follows the receipt's
 * allocations when there are any. A receipt without allocations whose current-account row closed
 * something is treated as an advance and unwound against the party's paid invoices, latest due
 * date first. Ledger and exchange-difference voucher reversals run only after the commit, so their
 * failures become warnings and the cancellation stays in place.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Accounting;
using CYRIVIA.Infrastructure.Services.SystemAdmin;

namespace CYRIVIA.Infrastructure.Services.Finance;

/// <summary>
/// Makbuz yönetimi servisi
/// </summary>
public partial class PaymentReceiptService : IPaymentReceiptService
{
    /// <summary>
    /// Makbuz iptal (PAYMENT_RECEIPT) — onay sırasında yapılan kayıt
    /// hareketlerini ters çevirir:
    ///  - Çek: makbuz satırlarındaki çekler portföyde bekliyorsa pasifleştirilir,
    ///    portföyden çıkmışsa iptal reddedilir.
    ///  - Diğer hareketler: CAT/BankTransaction/CashTransaction/CashFlowTransaction pasif yapılır,
    ///    kasa/banka CurrentBalance düzeltilir, dağıtım tutarları
    ///    SalesInvoice/PurchaseInvoice.PaidAmount'tan düşülür.
    ///  - Cari bakiye yeniden hesaplanır; yevmiye ve kur farkı fişleri storno edilir.
    /// CyriviaDbContext kendi IDbContextFactory'sinden, TEK transaction ile çalışır;
    /// muhasebe storno hataları uyarı olarak döner.
    /// </summary>
    public async Task<Result> CancelReceiptAsync(int receiptId, int userId, CancellationToken ct = default)
    {
        // Any exception before the commit leaves the transaction uncommitted, so disposing it
        // rolls the work back, and the catch below turns the error into a failed Result.
        try
        {
            // The context and transaction are disposed when the method returns, so each early
            // return below discards everything done so far.
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            await using var transaction = await ctx.Database.BeginTransactionAsync(ct);

            // The receipt is loaded through the same context so that its final status change is
            // saved with the rest.
            var receipt = await ctx.PaymentReceipts.FirstOrDefaultAsync(r => r.Id == receiptId, ct);
            if (receipt == null)
                return Result.Failure("Makbuz bulunamadı!");
            // An already cancelled receipt is refused here, so repeated calls cannot reverse
            // balances twice.
            if (receipt.Status != PaymentReceiptStatus.Confirmed)
                return Result.Failure("Sadece onaylanmış makbuzlar iptal edilebilir!");

            // 1) Çek hareketleri — tahsilat onayında portföye alınan çekleri
            //    pasifleştir (drift guard).
            var lineCheckIds = await ctx.PaymentReceiptLines
                .Where(l => l.PaymentReceiptId == receipt.Id && !l.IsDeleted && l.CheckId != null)
                .Select(l => l.CheckId!.Value)
                .ToListAsync(ct);
            // Only active checks are considered; inactive ones are ignored by both the status test
            // and the deactivation.
            if (lineCheckIds.Count > 0)
            {
                // Drift guard: onaydan sonra çek yeniden kullanılmışsa (tahsile
                // verildi, ödendi, ciro vs.) geri ALMA — portföy kayıtları
                // zaten dışarı çıkmış olurdu, sessiz bozulma yaratır.
                var reusedChecks = await ctx.Checks
                    .Where(c => lineCheckIds.Contains(c.Id) && c.IsActive)
                    .ToListAsync(ct);
                var driftedChecks = reusedChecks
                    .Where(c => c.Status != CheckStatus.Portfolio)
                    .ToList();
                // A single check that has left the portfolio blocks the whole cancellation, and
                // every offending check number is listed; nothing has been saved at this point.
                if (driftedChecks.Count > 0)
                {
                    return Result.Failure(
                        "Bu makbuzdaki çek/senet portföyde beklemiyor (tahsile verilmiş, ödenmiş veya ciro edilmiş): " +
                        string.Join(", ", driftedChecks.Select(c => c.CheckNumber)) +
                        ". Önce çek işlemini geri alın, sonra makbuzu iptal edin.");
                }
                // Every listed check is in Portfolio here, so each one is deactivated and stamped
                // with the cancelling user and the UTC time.
                foreach (var ch in reusedChecks)
                {
                    ch.IsActive = false;
                    ch.ModifiedBy = userId;
                    ch.ModifiedDate = DateTime.UtcNow;
                }
            }

            // catId is the receipt's own link to its current-account row, which may be a row that
            // the document-type query does not return.
            var catId = receipt.CurrentAccountTransactionId;
            // isReceipt chooses the customer side or the supplier side for the advance rollback,
            // the balance recalculation, the voucher source names and the audit text.
            var isReceipt = receipt.ReceiptType == PaymentReceiptType.Receipt;
            // This stays 0 unless a main current-account row is found, and it drives the advance
            // rollback in step 7.
            var advanceClosedAmount = 0m;

            // 2) Makbuzun cari hareketleri — onay yarışı kalıntısı çift kayıtlar dahil tümü pasifleştirilir.
            var receiptCats = await ctx.CurrentAccountTransactions
                .Where(t => t.DocumentType == "PAYMENT_RECEIPT" && t.DocumentId == receipt.Id && t.IsActive)
                .ToListAsync(ct);
            // If the linked row is active but not tagged with this receipt's document type and id,
            // it is fetched by id and added so that it is deactivated too.
            if (catId.HasValue && receiptCats.All(c => c.Id != catId.Value))
            {
                var linkedCat = await ctx.CurrentAccountTransactions
                    .FirstOrDefaultAsync(c => c.Id == catId.Value && c.IsActive, ct);
                if (linkedCat != null)
                    receiptCats.Add(linkedCat);
            }
            // The main row is the one the receipt links to, and when that is absent the newest row
            // by Id is used; its ClosedAmount shows how much of this receipt closed invoices.
            var mainCat = receiptCats.FirstOrDefault(c => c.Id == catId)
                ?? receiptCats.OrderByDescending(c => c.Id).FirstOrDefault();
            if (mainCat != null)
                advanceClosedAmount = mainCat.ClosedAmount;
            if (receiptCats.Count > 1)
            {
                _logger.LogWarning("Makbuz {Id} iptalinde {Count} aktif CAT bulundu (onay yarışı kalıntısı) — tümü pasifleştiriliyor: {CatIds}",
                    receipt.Id, receiptCats.Count, string.Join(",", receiptCats.Select(c => c.Id)));
            }
            // Every collected row is deactivated, duplicates included, so no active
            // current-account row remains for the receipt.
            foreach (var rc in receiptCats) rc.IsActive = false;

            // 3) Banka hareketleri — hesap bakiyesi düzeltilir, hareket pasifleştirilir.
            var bankTxs = await ctx.BankTransactions
                .Where(b => (b.ReferenceType == "PAYMENT_RECEIPT" || b.ReferenceType == "PaymentReceipt") &&
                            b.ReferenceId == receipt.Id && b.IsActive)
                .ToListAsync(ct);
            // As with current-account rows, the receipt's linked bank transaction is added when
            // the reference query, which accepts both spellings of the reference type, missed it.
            if (receipt.BankTransactionId.HasValue && bankTxs.All(b => b.Id != receipt.BankTransactionId.Value))
            {
                var linkedBt = await ctx.BankTransactions
                    .FirstOrDefaultAsync(b => b.Id == receipt.BankTransactionId.Value && b.IsActive, ct);
                if (linkedBt != null)
                    bankTxs.Add(linkedBt);
            }
            var revBankIds = bankTxs
                .Select(b => b.BankAccountId)
                .Distinct().ToList();
            // An empty id list skips the query and uses an empty dictionary.
            var banks = revBankIds.Count == 0
                ? new Dictionary<int, BankAccount>()
                : await ctx.BankAccounts.Where(b => revBankIds.Contains(b.Id))
                    .ToDictionaryAsync(b => b.Id, ct);
            // Each transaction's Amount is subtracted from its account's CurrentBalance; for
            // example, a balance of 1,000 and an Amount of 250 leave 750. If the account is not
            // found, the transaction is still deactivated with no balance change. Transactions on
            // the same account update one tracked instance, so their amounts accumulate.
            foreach (var bt in bankTxs)
            {
                if (banks.TryGetValue(bt.BankAccountId, out var ba))
                    ba.CurrentBalance -= bt.Amount;
                bt.IsActive = false;
            }

            // 4) Kasa hareketleri — kasa bakiyesi düzeltilir, hareket pasifleştirilir.
            var cashTxs = await ctx.CashTransactions
                .Where(c => c.DocumentType == "PAYMENT_RECEIPT" && c.DocumentId == receipt.Id && c.IsActive)
                .ToListAsync(ct);
            if (receipt.CashTransactionId.HasValue && cashTxs.All(c => c.Id != receipt.CashTransactionId.Value))
            {
                var linkedCt = await ctx.CashTransactions
                    .FirstOrDefaultAsync(c => c.Id == receipt.CashTransactionId.Value && c.IsActive, ct);
                if (linkedCt != null)
                    cashTxs.Add(linkedCt);
            }
            var revCashIds = cashTxs
                .Select(c => c.CashRegisterId)
                .Distinct().ToList();
            var cashes = revCashIds.Count == 0
                ? new Dictionary<int, CashRegister>()
                : await ctx.CashRegisters.Where(c => revCashIds.Contains(c.Id))
                    .ToDictionaryAsync(c => c.Id, ct);
            // Works like the bank step: Amount is subtracted from the register's CurrentBalance
            // and the row is deactivated. The loop variable is ct_ because ct already holds the
            // cancellation token.
            foreach (var ct_ in cashTxs)
            {
                if (cashes.TryGetValue(ct_.CashRegisterId, out var ca))
                    ca.CurrentBalance -= ct_.Amount;
                ct_.IsActive = false;
            }

            // 5) Nakit akış kayıtları iptal edilir.
            foreach (var sip in await ctx.CashFlowTransactions
                .Where(c => c.ReferenceType == "PaymentReceipt" && c.ReferenceId == receipt.Id && c.IsActive)
                .ToListAsync(ct))
            {
                // Cash-flow rows are both deactivated and given the Cancelled status.
                sip.IsActive = false;
                sip.Status = CashFlowStatus.Cancelled;
            }

            // 6) Dağıtım tutarları fatura ödemelerinden düşülür.
            var allocations = await ctx.PaymentReceiptAllocations
                .Where(a => a.PaymentReceiptId == receipt.Id && !a.IsDeleted)
                .ToListAsync(ct);
            // Ids are made distinct per document type. Allocations of any other type touch no
            // invoice but are still soft-deleted in the loop below.
            var cancelSalesIds = allocations
                .Where(a => a.DocumentType == "SALES_INVOICE")
                .Select(a => a.DocumentId).Distinct().ToList();
            var cancelPurchIds = allocations
                .Where(a => a.DocumentType == "PURCHASE_INVOICE")
                .Select(a => a.DocumentId).Distinct().ToList();
            var cancelSales = cancelSalesIds.Count == 0
                ? new Dictionary<int, SalesInvoice>()
                : await ctx.SalesInvoices
                    .Where(i => cancelSalesIds.Contains(i.Id))
                    .ToDictionaryAsync(i => i.Id, ct);
            var cancelPurch = cancelPurchIds.Count == 0
                ? new Dictionary<int, PurchaseInvoice>()
                : await ctx.PurchaseInvoices
                    .Where(i => cancelPurchIds.Contains(i.Id))
                    .ToDictionaryAsync(i => i.Id, ct);
            // Faturaların cari hareketleri — kapanan tutar dağıtım kadar geri açılır.
            var revCat = allocations.Count == 0 ? new Dictionary<(string Type, int DocId), CurrentAccountTransaction>()
                : (await ctx.CurrentAccountTransactions
                    .Where(t => t.IsActive && t.DocumentId != null &&
                                ((t.DocumentType == "SALES_INVOICE" && cancelSalesIds.Contains(t.DocumentId!.Value)) ||
                                 (t.DocumentType == "PURCHASE_INVOICE" && cancelPurchIds.Contains(t.DocumentId!.Value))))
                    .ToListAsync(ct))
                    .GroupBy(t => (t.DocumentType, DocId: t.DocumentId!.Value))
                    .ToDictionary(g => g.Key, g => g.OrderByDescending(t => t.Id).First());
            // revCat keeps only the newest active current-account row for each (document type,
            // invoice id), so only that row is reopened. Two allocations to the same invoice both
            // reduce that same row.
            foreach (var pl in allocations)
            {
                if (pl.DocumentType == "SALES_INVOICE")
                {
                    if (cancelSales.TryGetValue(pl.DocumentId, out var inv))
                    {
                        // PaidAmount drops by the allocation's ForeignAmount, floored at 0. For
                        // example, PaidAmount 500, ForeignAmount 300 and TotalAmount 1,000 give
                        // 200 and Partial, and a Closed invoice then returns to Approved.
                        inv.PaidAmount = Math.Max(0, inv.PaidAmount - pl.ForeignAmount);
                        inv.PaymentStatus = inv.PaidAmount <= 0 ? PaymentStatus.Unpaid
                            : inv.PaidAmount >= inv.TotalAmount ? PaymentStatus.Paid : PaymentStatus.Partial;
                        // Status changes only when the invoice was Closed; any other status is
                        // left unchanged.
                        if (inv.PaymentStatus != PaymentStatus.Paid && inv.Status == InvoiceStatus.Closed)
                            inv.Status = InvoiceStatus.Approved;  // makbuzla kapanan fatura geri açılır
                    }
                }
                else if (pl.DocumentType == "PURCHASE_INVOICE")
                {
                    if (cancelPurch.TryGetValue(pl.DocumentId, out var inv))
                    {
                        // Purchase invoices have no separate payment status here, so Status itself
                        // is recomputed: 0 or less gives Approved, reaching TotalAmount gives
                        // Paid, and anything between gives PartiallyPaid.
                        inv.PaidAmount = Math.Max(0, inv.PaidAmount - pl.ForeignAmount);
                        inv.Status = inv.PaidAmount <= 0 ? PurchaseInvoiceStatus.Approved
                            : inv.PaidAmount >= inv.TotalAmount ? PurchaseInvoiceStatus.Paid : PurchaseInvoiceStatus.PartiallyPaid;
                    }
                }

                if (revCat.TryGetValue((pl.DocumentType, pl.DocumentId), out var cat))
                {
                    // The row is reduced by AmountAtInvoiceRate rather than ForeignAmount, and
                    // OpenAmount is rebuilt from DebitAmount for sales or CreditAmount for
                    // purchases. For example, Debit 1,000, Closed 1,000 and AmountAtInvoiceRate
                    // 400 give Closed 600, Open 400 and IsClosed false; the 0.005 tolerance
                    // absorbs rounding remainders.
                    cat.ClosedAmount = Math.Max(0, cat.ClosedAmount - pl.AmountAtInvoiceRate);
                    cat.OpenAmount = (pl.DocumentType == "SALES_INVOICE" ? cat.DebitAmount : cat.CreditAmount) - cat.ClosedAmount;
                    cat.IsClosed = cat.OpenAmount <= 0.005m;
                }
                // Each allocation is soft-deleted whether or not its invoice or row was found.
                pl.IsDeleted = true;
            }

            // 7) Dağıtımsız (avans) makbuz: avansla kapatılan fatura ödemeleri geri alınır.
            var isPlainAdvance = allocations.Count == 0 && advanceClosedAmount > 0.005m;

            // Makbuz CAT'ının kapanan tutarı kura bölünür, makbuz tutarıyla sınırlanır.
            var balAmountTl = receipt.ExchangeRate > 0 && receipt.ExchangeRate != 1m
                ? decimal.Round(advanceClosedAmount / receipt.ExchangeRate, 2, MidpointRounding.AwayFromZero)
                : advanceClosedAmount;
            // The main row's ClosedAmount is divided by ExchangeRate, rounded to 2 decimals with
            // halves away from zero, when the rate is positive and not 1; otherwise it is taken as
            // is. The result is then capped at receipt.Amount. For example, 3,400 at rate 34 gives
            // 100.00, and an Amount of 80 caps that at 80.
            balAmountTl = Math.Min(receipt.Amount, balAmountTl);

            // The advance path needs no allocations, a main row that closed more than 0.005, and a
            // party id that matches the receipt type.
            if (isPlainAdvance && isReceipt && receipt.CustomerId.HasValue)
            {
                var rem = balAmountTl;
                // Candidates are the customer's invoices with something paid, excluding Cancelled
                // and Reversed ones, ordered by latest due date first and then by higher Id.
                var openInvs = await ctx.SalesInvoices
                    .Where(i => i.CustomerId == receipt.CustomerId.Value && i.PaidAmount > 0
                                && i.Status != InvoiceStatus.Cancelled && i.Status != InvoiceStatus.Reversed)
                    .OrderByDescending(i => i.DueDate).ThenByDescending(i => i.Id)  // en geç vadeli önce
                    .ToListAsync(ct);
                foreach (var inv in openInvs)
                {
                    // The remaining amount is taken from each invoice in turn until it is used up.
                    // For example, rem 150 over invoices paid 100 and 80 takes 100 and then 50,
                    // leaving the second invoice at 30. If rem exceeds the total paid, part of it
                    // is simply left over.
                    if (rem <= 0) break;
                    var take = Math.Min(rem, inv.PaidAmount);
                    inv.PaidAmount -= take;
                    rem -= take;
                    inv.PaymentStatus = inv.PaidAmount <= 0 ? PaymentStatus.Unpaid
                        : inv.PaidAmount >= inv.TotalAmount ? PaymentStatus.Paid : PaymentStatus.Partial;
                    if (inv.PaymentStatus != PaymentStatus.Paid && inv.Status == InvoiceStatus.Closed)
                        inv.Status = InvoiceStatus.Approved;
                    // The invoice's newest active sales row is reduced by the same take, with
                    // OpenAmount rebuilt from DebitAmount and IsClosed using the 0.005 tolerance.
                    var cat = await ctx.CurrentAccountTransactions
                        .Where(t => t.DocumentType == "SALES_INVOICE" && t.DocumentId == inv.Id && t.IsActive)
                        .OrderByDescending(t => t.Id)
                        .FirstOrDefaultAsync(ct);
                    if (cat != null)
                    {
                        cat.ClosedAmount = Math.Max(0, cat.ClosedAmount - take);
                        cat.OpenAmount = cat.DebitAmount - cat.ClosedAmount;
                        cat.IsClosed = cat.OpenAmount <= 0.005m;
                    }
                }
            }
            else if (isPlainAdvance && !isReceipt && receipt.SupplierId.HasValue)
            {
                var rem = balAmountTl;
                // Mirrors the customer path for the supplier, with the same filter and ordering
                // applied to purchase invoices.
                var openPurInvs = await ctx.PurchaseInvoices
                    .Where(i => i.SupplierId == receipt.SupplierId.Value && i.PaidAmount > 0
                                && i.Status != PurchaseInvoiceStatus.Cancelled && i.Status != PurchaseInvoiceStatus.Reversed)
                    .OrderByDescending(i => i.DueDate).ThenByDescending(i => i.Id)
                    .ToListAsync(ct);
                foreach (var inv in openPurInvs)
                {
                    if (rem <= 0) break;
                    var take = Math.Min(rem, inv.PaidAmount);
                    inv.PaidAmount -= take;
                    rem -= take;
                    // Status is recomputed the same way as in the allocation branch.
                    inv.Status = inv.PaidAmount <= 0 ? PurchaseInvoiceStatus.Approved
                        : inv.PaidAmount >= inv.TotalAmount ? PurchaseInvoiceStatus.Paid : PurchaseInvoiceStatus.PartiallyPaid;
                    var cat = await ctx.CurrentAccountTransactions
                        .Where(t => t.DocumentType == "PURCHASE_INVOICE" && t.DocumentId == inv.Id && t.IsActive)
                        .OrderByDescending(t => t.Id)
                        .FirstOrDefaultAsync(ct);
                    if (cat != null)
                    {
                        cat.ClosedAmount = Math.Max(0, cat.ClosedAmount - take);
                        // Supplier rows rebuild OpenAmount from CreditAmount, matching the
                        // purchase branch of the allocation loop.
                        cat.OpenAmount = cat.CreditAmount - cat.ClosedAmount;
                        cat.IsClosed = cat.OpenAmount <= 0.005m;
                    }
                }
            }

            // 8) Kur farkı CAT'ları (FX_DIFF) pasifleştirilir
            var feCats = await ctx.CurrentAccountTransactions
                .Where(t => t.DocumentType == "FX_DIFF" && t.DocumentId == receipt.Id && t.IsActive)
                .ToListAsync(ct);
            // Exchange-difference rows carry the receipt id as DocumentId and are deactivated
            // along with the rest.
            foreach (var fe in feCats) fe.IsActive = false;
            // Saving inside the still-open transaction writes every change so far, so queries made
            // through ctx afterwards, such as the balance recalculation, read the deactivated rows
            // and updated amounts.
            await ctx.SaveChangesAsync(ct);

            // 9) Cari bakiye yeniden hesaplanır
            if (isReceipt && receipt.CustomerId is int customerId)
            {
                // The balance is recalculated for the receipt's currency as resolved by
                // ResolveCurrencyIdAsync; a receipt without the matching party id skips this step.
                await CurrentAccountBalanceUpdater.RecalculateAsync(ctx, CurrentAccountType.Customer, customerId, await ResolveCurrencyIdAsync(ctx, receipt.CurrencyId, ct), default);
            }
            else if (!isReceipt && receipt.SupplierId is int supplierId)
            {
                await CurrentAccountBalanceUpdater.RecalculateAsync(ctx, CurrentAccountType.Supplier, supplierId, await ResolveCurrencyIdAsync(ctx, receipt.CurrencyId, ct), default);
            }

            // 10) İptal + denetim izi + commit
            receipt.Status = PaymentReceiptStatus.Cancelled;
            // Status, user and UTC time are set after the recalculation and are written by the
            // second SaveChangesAsync.
            receipt.ModifiedBy = userId;
            receipt.ModifiedDate = DateTime.UtcNow;

            // The audit call runs before the final save and commit, so it uses the same context
            // and transaction as the cancellation.
            ctx.Denetle("Finans", "Cancel", "PaymentReceipt", receipt.Id,
                $"{(isReceipt ? "Tahsilat" : "Tediye")} makbuzu iptal edildi: {receipt.ReceiptNumber} ({receipt.AmountInLocalCurrency:N2} TL)", receipt.ReceiptNumber);
            await ctx.SaveChangesAsync(ct);
            // Once this commit succeeds, the cancellation stands, and nothing below rolls it back.
            await transaction.CommitAsync(ct);

            // 11) Yevmiye storno — pasifleştirilen tüm makbuz CAT'ları için;
            //     hatalar uyarı olarak toplanır.
            var warnings = new List<string>();
            // Reversal targets every deactivated receipt row plus the linked id, even when that
            // row was not active, so a duplicate row left by a confirmation race gets its own
            // reversal.
            var catIds = receiptCats
                .Select(c => c.Id)
                .ToList();
            if (catId.HasValue && !catIds.Contains(catId.Value))
                catIds.Add(catId.Value);
            // Each id gets two attempts: the ledger voucher under the collection or payment source
            // name, then the exchange-difference voucher. Each attempt is wrapped separately, so a
            // failure never skips the other attempt or the next id.
            foreach (var postCatId in catIds)
            {
                var sourceTypeForReverse = isReceipt ? "Finans-Tahsilat" : "Finans-Tediye";
                try
                {
                    var reverseResult = await _postingService.ReverseVoucherAsync(sourceTypeForReverse, postCatId, userId, ct);
                    // A failed Result and a thrown exception are both logged and added to warnings
                    // with the same prefix.
                    if (!reverseResult.Success)
                    {
                        _logger.LogWarning("Makbuz GL storno başarısız (makbuz {Id}, CAT {CatId}): {Err}", receiptId, postCatId, reverseResult.Error);
                        warnings.Add("Muhasebe fişi geri alınamadı: " + reverseResult.Error);
                    }
                }
                catch (Exception stEx)
                {
                    _logger.LogError(stEx, "Makbuz GL storno hatası (makbuz {Id}, CAT {CatId})", receiptId, postCatId);
                    warnings.Add("Muhasebe fişi geri alınamadı: " + stEx.Message);
                }

                // Kur farkı fişi de aynı CAT üzerinden geri alınır.
                try
                {
                    var feStorno = await _postingService.ReverseVoucherAsync(isReceipt ? "Kur-Farki-Tahsilat" : "Kur-Farki-Tediye", postCatId, userId, ct);
                    if (!feStorno.Success) { _logger.LogWarning("Kur farkı fişi storno başarısız (makbuz {Id}, CAT {CatId}): {Err}", receiptId, postCatId, feStorno.Error); warnings.Add("Kur farkı fişi geri alınamadı: " + feStorno.Error); }
                }
                catch (Exception feEx) { _logger.LogError(feEx, "Kur farkı storno hatası (makbuz {Id}, CAT {CatId})", receiptId, postCatId); warnings.Add("Kur farkı fişi geri alınamadı: " + feEx.Message); }
            }

            // Any warning turns the result into a success with a warning that lists every message
            // joined by " · ".
            if (warnings.Count > 0)
            {
                return Result.SuccessWithWarning("Makbuz iptal edildi ANCAK muhasebe tarafı geri alınamadı (dönem kapalı olabilir): " +
                    string.Join(" · ", warnings) + ". Cari ve kasa/banka geri alındı; yevmiye fişini kontrol edin.");
            }

            return Result.Success();
        }
        catch (Exception ex)
        {
            // Logs the exception and returns its message inside a failed Result.
            _logger.LogError(ex, "Makbuz iptal hatası");
            return Result.Failure($"İptal işlemi sırasında hata: {ex.Message}");
        }
    }
}
