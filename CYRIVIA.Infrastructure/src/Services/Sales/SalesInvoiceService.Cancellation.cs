using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.DTOs.MDM;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;

namespace CYRIVIA.Infrastructure.Services.Sales;

public partial class SalesInvoiceService : ISalesInvoiceService
{
    public async Task<Result> CancelInvoiceAsync(int id, string? cancellationReason = null, CancellationToken cancellationToken = default, bool force = false)
    {
        // İptal işlemi atomik: invoice status + ödeme sıfırlama + cari hareketler
        // + cari bakiye + audit log → ya hepsi başarılı, ya hepsi rollback.
        await using var tx = await _context.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            // All checks and changes run inside the open transaction, so a failure return leaves
            // nothing committed.
            var invoice = await _context.SalesInvoices.FindAsync(new object[] { id }, cancellationToken);
            if (invoice == null)
                return Result.Failure($"Fatura bulunamadı. ID: {id}");

            if (invoice.Status == InvoiceStatus.Cancelled)
                return Result.Failure("Fatura zaten iptal edilmiş.");

            // Any positive paid amount counts as paid, even when the status says otherwise.
            if (invoice.Status == InvoiceStatus.Paid || invoice.PaidAmount > 0)
            {
                if (!force)
                    return Result.Failure("Ödemesi bulunan faturalar iptal edilemez. Önce ödemeleri geri alın.");

                // Forced cancellation wipes the payment record on the invoice itself; payment
                // documents are not touched here.
                invoice.PaidAmount = 0;
                invoice.PaymentStatus = PaymentStatus.Unpaid;
            }

            // A non-empty e-invoice UUID blocks local cancellation unless the invoice was imported
            // from Gartevia. Returning here before any save means the payment reset above is never
            // written.
            if (!IsImportedFromGartevia(invoice.EInvoiceUUID, invoice.Notes) && !string.IsNullOrEmpty(invoice.EInvoiceUUID))
                return Result.Failure("GİB'e gönderilmiş e-Fatura yerelden iptal edilemez. GİB iptal/itiraz sürecini kullanın.");

            invoice.Status = InvoiceStatus.Cancelled;

            if (!string.IsNullOrWhiteSpace(cancellationReason))
            {
                // The reason is appended, so earlier notes are kept.
                invoice.Notes = $"{invoice.Notes}\n[İptal Sebebi: {cancellationReason}]";
            }

            // --- YAN ETKİLER: cari hareketler + kredi + irsaliye + audit + cari bakiye ---
            // Hepsi aynı transaction içinde. Bir adımda patlarsa tüm iptal geri alınır.

            var activeTransactions = await _context.Set<CurrentAccountTransaction>()
                .Where(t => t.DocumentType == "SALES_INVOICE" && t.DocumentId == invoice.Id && t.IsActive)
                .ToListAsync(cancellationToken);
            // Credit and delivery-note effects are reversed only when active ledger entries
            // existed, so an invoice that never posted is not reversed twice.
            if (activeTransactions.Count > 0)
            {
                foreach (var t in activeTransactions)
                    t.IsActive = false;

                // Müşteri kredi kullanım bakiyesini fatura tutarı kadar geri aç (floor 0 ile).
                var customer = await _context.Set<BusinessPartner>()
                    .FirstOrDefaultAsync(bp => bp.Id == invoice.CustomerId, cancellationToken);
                if (customer != null)
                {
                    // Clamped at zero so restoring credit never makes usage negative, e.g. used
                    // 300, invoice 500 gives 0 rather than -200.
                    customer.CreditUsed = Math.Max(0, customer.CreditUsed - invoice.TotalAmount);
                }

                // İrsaliyelerin faturalanma etkisi bu iptalle geri alınır.
                await AdjustLinkedInvoicedQuantitiesAsync(invoice.Id, -1, cancellationToken);
            }

            // Denetim izi (iptal audit)
            _context.Denetle("Satis", "Cancel", "SalesInvoice", invoice.Id,
                $"Fatura iptal edildi: {invoice.InvoiceNumber} ({Math.Round(invoice.TotalAmount * (invoice.ExchangeRate > 0 ? invoice.ExchangeRate : 1m), 2):N2} TL)"
                + (string.IsNullOrWhiteSpace(cancellationReason) ? "" : $" — Sebep: {cancellationReason}"),
                invoice.InvoiceNumber, "INFO");

            // The first save persists the deactivated entries, so the recalculation that follows
            // reads them as inactive.
            await _context.SaveChangesAsync(cancellationToken);

            // Cari (satış — borçlu): pasife alınan hareketlerden sonra bakiye yeniden hesaplanır.
            await CYRIVIA.Infrastructure.Services.Finance.CurrentAccountBalanceUpdater.RecalculateAsync(
                _context,
                CurrentAccountType.Customer,
                invoice.CustomerId,
                invoice.CurrencyId,
                cancellationToken);

            // The second save persists the recalculated balance inside the same transaction.
            await _context.SaveChangesAsync(cancellationToken);

            await tx.CommitAsync(cancellationToken);

            // Muhasebe fişi ters kaydı — commit sonrası, hata iptali engellemez.
            if (invoice.IsAccounted && _postingService != null)
            {
                try
                {
                    // This runs after commit, so any exception here is swallowed and the
                    // cancellation stays in place; a failed reversal leaves the voucher as it was.
                    await _postingService.ReverseVoucherAsync("Satış-Fatura", invoice.Id, 0, cancellationToken);
                }
                catch { /* muhasebe motoru opsiyonel — fiş yoksa iptal engellenmez */ }
            }

            return Result.Success();
        }
        catch (Exception ex)
        {
            // Rolls back every change in the transaction, including the invoice status, so a
            // failed step leaves nothing half-cancelled.
            await tx.RollbackAsync(cancellationToken);
            return Result.Failure($"Fatura iptal edilirken hata oluştu: {ex.Message}");
        }
    }
}
