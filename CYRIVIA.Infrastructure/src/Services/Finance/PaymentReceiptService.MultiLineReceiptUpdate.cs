/*
 * Rewrites a multi-method payment receipt in place and then confirms it again. The method first
 * refuses edits when any check on the receipt has left the portfolio, and cancels the receipt if
 * it is confirmed. A second context then deletes the check, ledger, allocation and
 * exchange-difference records tied to the old version. It overwrites the header, rebuilds the
 * lines and saves everything in one call. ConfirmReceiptAsync then posts the new version, so the
 * receipt is only left in Draft when that last step fails.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;

namespace CYRIVIA.Infrastructure.Services.Finance;

/// <summary>
/// Tahsilat Makbuzu Servisi.
/// </summary>
public partial class PaymentReceiptService : IPaymentReceiptService
{
    // Çok-yöntemli (çok satırlı) makbuzu günceller: onaylıysa önce iptal eder, eski
    // hareketleri temizler, satırları yeniden yazar ve makbuzu yeniden onaylar.
    public async Task<Result> UpdateMultiLineReceiptAsync(int id, MultiLineReceiptRequest req, int userId, CancellationToken ct = default)
    {
        try
        {
            // A null line list counts as empty, and lines with zero or negative amounts are
            // dropped; amounts 100, 0 and -5 leave one line of 100.
            var lines = (req.Lines ?? new List<MultiLineReceiptLineDto>()).Where(l => l.Amount > 0).ToList();
            if (lines.Count == 0) return Result.Failure("En az bir tahsilat satırı girilmelidir.");

            await using var db = await _contextFactory.CreateDbContextAsync(ct);

            // Alınmış (onaylı / bordroya atanmış) çek varken makbuz fişi güncellenmesin —
            // bu, çeki tahsilat fişiyle bankaya akıtır → iki kez sayım (double-entry bozulması).
            // Önce çek işlemini geri alınız.
            var chkIds = await db.PaymentReceiptLines.Where(l => l.PaymentReceiptId == id && l.CheckId != null).Select(l => l.CheckId.Value).ToListAsync(ct);
            if (chkIds.Count > 0 && await db.Checks.AnyAsync(c => chkIds.Contains(c.Id) && c.Status != CheckStatus.Portfolio, ct))
                return Result.Failure("Bu makbuzdaki çek(ler) işlem görmüş (tahsilata gönderilmiş/tahsil edilmiş). Düzenlemeden önce çek işlemini geri alın.");

            // The cast to a nullable status lets a missing receipt come back as null instead of
            // the enum's default value, which would look like a real status.
            var stPeek = await db.PaymentReceipts.Where(r => r.Id == id).Select(r => (PaymentReceiptStatus?)r.Status).FirstOrDefaultAsync(ct);
            if (stPeek == null) return Result.Failure("Makbuz bulunamadı.");

            // Only confirmed receipts are cancelled first; a receipt in any other status goes
            // straight to the rewrite below.
            if (stPeek == PaymentReceiptStatus.Confirmed)
            {
                var cancelled = await CancelReceiptAsync(id, userId, ct);
                if (!cancelled.IsSuccess) return Result.Failure("Eski hareketler geri alınamadı: " + cancelled.ErrorMessage);
                // A warning means the cancel succeeded but the accounting side was not reversed,
                // so the method stops here with the receipt still cancelled.
                if (!string.IsNullOrWhiteSpace(cancelled.Warning))
                    return Result.Failure("Muhasebe tarafı geri alınamadı: " + cancelled.Warning + " Makbuz İPTAL EDİLDİ ancak düzenleme UYGULANMADI ve yevmiye fişi yerinde duruyor. Dönemi açıp fişi kontrol edin; ardından yeni bir makbuz düzenleyin.");
            }

            // A fresh context loads the receipt and its lines after the cancel step has run, so
            // this context does not hold entities read before the cancel.
            await using var dbr = await _contextFactory.CreateDbContextAsync(ct);
            var receipt = await dbr.PaymentReceipts.Include(r => r.Lines).FirstOrDefaultAsync(r => r.Id == id, ct);
            if (receipt == null) return Result.Failure("Makbuz bulunamadı.");

            // Makbuz satırlarına bağlı eski çek kayıtları (ciro, geçmiş, çek) temizlenir
            var checkIds = receipt.Lines.Where(l => l.CheckId.HasValue).Select(l => l.CheckId.Value).Distinct().ToList();
            if (checkIds.Count > 0)
            {
                var cirolar = await dbr.CheckEndorsements.Where(e => checkIds.Contains(e.CheckId)).ToListAsync(ct);
                dbr.CheckEndorsements.RemoveRange(cirolar);
                var gecmis = await dbr.CheckHistories.Where(h => checkIds.Contains(h.CheckId)).ToListAsync(ct);
                dbr.CheckHistories.RemoveRange(gecmis);
                var cekler = await dbr.Checks.Where(c => checkIds.Contains(c.Id)).ToListAsync(ct);
                dbr.Checks.RemoveRange(cekler);
            }

            // Cari transaction ve yevmiye kaydı temizliği
            var catId = receipt.CurrentAccountTransactionId;
            if (catId != null)
            {
                // Ledger transactions are matched by the old current-account transaction id across
                // all collection, payment and exchange-difference source tags and their
                // cancellations. Their lines are removed explicitly before the headers.
                var fis = await dbr.LedgerTransactions.Include(t => t.Lines).Where(t => t.SourceModule == "Finans-Tahsilat" || t.SourceModule == "Finans-Tahsilat-İptal" || t.SourceModule == "Finans-Tediye" || t.SourceModule == "Finans-Tediye-İptal" || t.SourceModule == "Kur-Farki-Tahsilat" || t.SourceModule == "Kur-Farki-Tahsilat-İptal" || t.SourceModule == "Kur-Farki-Tediye" || t.SourceModule == "Kur-Farki-Tediye-İptal").Where(t => t.SourceDocumentId == catId.Value).ToListAsync(ct);
                foreach (var t in fis) dbr.LedgerTransactionLines.RemoveRange(t.Lines);
                dbr.LedgerTransactions.RemoveRange(fis);
            }
            // The ledger link is cleared even when there was no current-account transaction to
            // follow.
            receipt.LedgerTransactionId = null;

            var eskiTah = await dbr.PaymentReceiptAllocations.Where(a => a.PaymentReceiptId == receipt.Id).ToListAsync(ct);
            dbr.PaymentReceiptAllocations.RemoveRange(eskiTah);
            // Exchange-difference current-account entries are found through the receipt id rather
            // than through a link on the receipt.
            var durum = await dbr.CurrentAccountTransactions.Where(t => t.DocumentType == "FX_DIFF" && t.DocumentId == receipt.Id).ToListAsync(ct);
            dbr.CurrentAccountTransactions.RemoveRange(durum);

            var toplam = lines.Sum(l => l.Amount);
            receipt.ReceiptDate = req.ReceiptDate;
            // For collections the customer is always overwritten, even with null; for other types
            // the supplier only changes when the request supplies one.
            if (receipt.ReceiptType == PaymentReceiptType.Collection) receipt.CustomerId = req.CustomerId; else receipt.SupplierId = req.SupplierId ?? receipt.SupplierId;
            if (req.CurrencyId != null) receipt.CurrencyId = req.CurrencyId;

            // A receipt without a currency is passed to the rate lookup as id 0.
            var parite = await ResolveReceiptRateAsync(dbr, receipt.CurrencyId ?? 0, req.ExchangeRate, req.ReceiptDate, ct);
            if (parite.error != null) return Result.Failure(parite.error);
            var rate = parite.rate;

            receipt.Amount = toplam;
            receipt.CommissionAmount = lines.Sum(l => l.CommissionAmount);
            receipt.ExchangeRate = rate;
            // The local amount is rounded to two places, for example 1500 at a rate of 32.4567
            // gives 48685.05.
            receipt.AmountInLocalCurrency = Math.Round(toplam * rate, 2);
            // The receipt-level method is taken from the first kept line.
            receipt.PaymentMethod = lines[0].PaymentMethod;
            receipt.Description = req.Description;
            receipt.Notes = req.Notes;
            // Resetting the status to Draft and clearing the posting links leaves the receipt
            // unposted, so ConfirmReceiptAsync can post it as new.
            receipt.Status = PaymentReceiptStatus.Draft;
            receipt.CurrentAccountTransactionId = null;
            receipt.BankTransactionId = null;
            receipt.CashTransactionId = null;
            receipt.ModifiedBy = userId; receipt.ModifiedDate = DateTime.UtcNow;

            // Old lines are deleted and the collection is cleared. New lines are numbered from 1
            // in the order of the filtered request.
            dbr.PaymentReceiptLines.RemoveRange(receipt.Lines);
            receipt.Lines.Clear();
            int no = 1;
            foreach (var l in lines)
            {
                // Blank endorsers are dropped and the rest trimmed and joined with newlines. A
                // null or empty list stores null, while a list of only blanks stores an empty
                // string.
                receipt.Lines.Add(new PaymentReceiptLine { LineNumber = no++, PaymentMethod = l.PaymentMethod, Amount = l.Amount, CommissionAmount = l.CommissionAmount, CashRegisterId = l.CashRegisterId, BankAccountId = l.BankAccountId, GlAccountCode = l.GlAccountCode, ReferenceNo = l.ReferenceNo, InstallmentCount = l.InstallmentCount, InstrumentNumber = l.InstrumentNumber, BankName = l.BankName, BranchName = l.BranchName, PortfolioNumber = l.PortfolioNumber, Phone = l.Phone, DrawerName = l.DrawerName, DueDate = l.DueDate, Endorsers = l.Endorsers != null && l.Endorsers.Count > 0 ? string.Join("\n", l.Endorsers.Where(e => !string.IsNullOrWhiteSpace(e)).Select(e => e.Trim())) : null, Description = l.Description, CreatedBy = userId, CreatedDate = DateTime.UtcNow });
            }
            // The audit entry is queued on the same context, so it is saved with the data changes.
            dbr.Denetle("Finans", "Update", "PaymentReceipt", receipt.Id, $"{(receipt.ReceiptType == PaymentReceiptType.Collection ? "Tahsilat" : "Tediye")} makbuzu güncellendi: {receipt.ReceiptNumber} ({receipt.AmountInLocalCurrency:N2} TL)", receipt.ReceiptNumber, "INFO");
            // All deletions, header changes and new lines are committed together.
            await dbr.SaveChangesAsync(ct);

            // Confirmation runs after the save; if it fails, the rewritten receipt stays saved in
            // Draft.
            var conf = await ConfirmReceiptAsync(id, userId, ct);
            return conf.IsSuccess ? Result.Success() : Result.Failure(conf.ErrorMessage ?? "Güncellendi ancak onaylanamadı.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Çok-yöntemli tahsilat makbuzu güncelleme hatası ({Id})", id);
            // The message is taken from up to two levels of inner exception, which usually carry
            // the database error.
            return Result.Failure("Güncellenemedi: " + ((ex.InnerException?.InnerException) ?? (Exception?)ex.InnerException ?? ex).Message);
        }
    }
}
