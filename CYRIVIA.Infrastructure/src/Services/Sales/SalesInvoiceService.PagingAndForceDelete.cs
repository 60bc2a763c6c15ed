/*
 * Lists sales invoices one page at a time and permanently deletes a single invoice. GetPagedAsync
 * narrows the invoice query by each filter value that is set and counts the matches. It then
 * projects one page, newest first, into DTOs that carry their detail lines. ForceDeleteAsync works
 * inside one database transaction: it loads the invoice and runs three refusal checks. It then
 * reverses delivery and customer credit effects and removes ledger entries, current-account
 * entries, detail lines and the invoice. Finally it writes an audit record, saves, recalculates
 * the customer balance and commits; any exception becomes a failed Result rather than being
 * thrown.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

public partial class SalesInvoiceService : ISalesInvoiceService
{
    /// <summary>
    /// Each filter is applied only when it has a value, so an empty filter returns every invoice,
    /// paged.
    /// </summary>
    public async Task<PagedResult<SalesInvoiceDto>> GetPagedAsync(InvoiceFilterDto filter, CancellationToken cancellationToken = default)
    {
        var query = _context.SalesInvoices
            .Include(i => i.CustomerFirm)
            .Include(i => i.Currency)
            .Include(i => i.Details)
            .Include(i => i.Sector)
            .Include(i => i.FulfillmentStatus)
            .AsQueryable();

        // Both date bounds are inclusive, so invoices dated exactly on StartDate or EndDate are
        // kept.
        if (filter.StartDate.HasValue)
            query = query.Where(i => i.InvoiceDate >= filter.StartDate.Value);

        if (filter.EndDate.HasValue)
            query = query.Where(i => i.InvoiceDate <= filter.EndDate.Value);

        if (filter.CustomerId.HasValue)
            query = query.Where(i => i.CustomerId == filter.CustomerId.Value);

        if (filter.Status.HasValue)
            query = query.Where(i => i.Status == filter.Status.Value);

        if (filter.PaymentStatus.HasValue)
            query = query.Where(i => i.PaymentStatus == filter.PaymentStatus.Value);

        // This is a substring match, so "12" matches any invoice number that contains those two
        // digits anywhere.
        if (!string.IsNullOrWhiteSpace(filter.InvoiceNumber))
            query = query.Where(i => i.InvoiceNumber.Contains(filter.InvoiceNumber));

        var effectiveSectorId = filter.SectorId;

        if (effectiveSectorId.HasValue)
        {
            // The sector id is copied to a local before the lambda uses it, and no sector
            // restriction applies when it is null.
            query = query.Where(i => i.SectorId == effectiveSectorId.Value);
        }

        // The count runs on the filtered query before Skip/Take, so totalItems is the number of
        // all matching invoices, not the size of this page.
        var totalItems = await query.CountAsync(cancellationToken);

        // With PageNumber 3 and PageSize 20, the query skips 40 invoices and returns at most 20,
        // ordered newest InvoiceDate first.
        var items = await query
            .OrderByDescending(i => i.InvoiceDate)
            .Skip((filter.PageNumber - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .Select(i => new SalesInvoiceDto
            {
                Id = i.Id,
                InvoiceNumber = i.InvoiceNumber,
                InvoiceDate = i.InvoiceDate,
                Type = i.Type.ToString(),
                CustomerFirmId = i.CustomerId,
                CustomerFirmName = i.CustomerFirm != null ? i.CustomerFirm.Name : "Bilinmiyor",
                CurrencyCode = i.Currency != null ? i.Currency.Code : "TL",
                TotalAmount = i.TotalAmount,
                PaidAmount = i.PaidAmount,
                RemainingAmount = CYRIVIA.Shared.Helpers.FormulaHelper.RoundCurrency(i.TotalAmount - i.PaidAmount),
                Status = i.Status.ToString(),
                StatusCode = (int)i.Status,
                PaymentStatus = i.PaymentStatus.ToString(),
                PaymentStatusCode = (int)i.PaymentStatus,
                EInvoiceUUID = i.EInvoiceUUID,
                EInvoiceStatus = i.EInvoiceStatus.ToString(),
                SectorName = i.Sector != null ? i.Sector.Name : null,
                FulfillmentStatusName = i.FulfillmentStatus != null ? i.FulfillmentStatus.Name : null,
                Details = i.Details.Select(l => new SalesInvoiceDetailDto
                {
                    Id = l.Id,
                    ProductId = l.ProductId,
                    ProductName = l.Product != null ? l.Product.Name : "Bilinmiyor",
                    ProductCode = l.Product != null ? l.Product.Code : "-",
                    AdditionalTax = l.AdditionalTax,
                    Quantity = l.Quantity,
                    Price = l.Price,
                    TaxRate = l.TaxRate,
                    TaxAmount = l.TaxAmount,
                    DiscountRate = l.DiscountRate,
                    DiscountAmount = l.DiscountAmount,
                    NetTotal = l.NetTotal,
                    TotalWithVat = l.TotalWithVat
                }).ToList()
            })
            .ToListAsync(cancellationToken);

        // The page items are returned together with the full count and the requested paging
        // values.
        return PagedResult<SalesInvoiceDto>.Create(items, totalItems, filter.PageNumber, filter.PageSize);
    }

    /// <summary>
    /// Bir faturayı KALICI olarak siler (geri dönüşsüz).
    /// - GİB'e gönderilmiş faturalar kalıcı silinemez (mali belge zincirini bozar)
    /// - Ödemesi/tahsilatı bulunan faturalar yalnızca force ile silinir (ödeme sıfırlanır)
    /// - Bağlı iade kaydı varsa silinemez
    /// - Faturanın cari borcu/defter kaydı geri alınır
    /// </summary>
    public async Task<Result> ForceDeleteAsync(int id, bool force, CancellationToken cancellationToken = default)
    {
        // Both SaveChangesAsync calls below share this transaction, so the deletions and the
        // balance recalculation are committed together or not at all.
        using var transaction = await _context.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            var invoice = await _context.SalesInvoices
                .Include(i => i.Details)
                .FirstOrDefaultAsync(i => i.Id == id, cancellationToken);

            // A missing id is reported as a failed Result, not as an exception.
            if (invoice == null)
                return Result.Failure($"Fatura bulunamadı. ID: {id}");

            // ── GATE 1: GİB'e gönderilmiş e-Fatura kalıcı silinemez ──
            // UUID var + Gartevia'tan aktarılmamışsa → gönderilmiş e-Fatura → Gate 1.
            if (!IsImportedFromGartevia(invoice.EInvoiceUUID, invoice.Notes) && !string.IsNullOrEmpty(invoice.EInvoiceUUID))
            {
                // An invoice counts as sent when it has a UUID and IsImportedFromGartevia returns
                // false for it; with no UUID this check is passed.
                return Result.Failure("GİB'e gönderilmiş e-Fatura kalıcı silinemez.");
            }

            // ── GATE 2: Ödemesi/tahsilatı bulunan fatura silinemez ──
            if (invoice.PaidAmount > 0)
            {
                // Without force, any invoice with a positive paid amount is refused here.
                if (!force)
                    return Result.Failure("Ödemesi bulunan fatura silinemez. Önce tahsilatı/ödemeyi iptal edin.");
                
                // With force, the payment fields are only changed on the tracked entity; an early
                // return after this point saves nothing because the transaction is never
                // committed.
                invoice.PaidAmount = 0;
                invoice.PaymentStatus = PaymentStatus.Unpaid;
            }

            // ── GATE 3: Faturaya bağlı iade kaydı varsa silinemez ──
            var returnExists = await _context.SalesReturns
                .AnyAsync(r => r.SalesInvoiceId == id, cancellationToken);
            
            // A linked return blocks deletion even when force is set, because this check runs
            // after the payment check and ignores force.
            if (returnExists)
                return Result.Failure("Bu faturaya bağlı iade kaydı olduğundan silinemez. Önce iadeyi kaldırın.");

            // ── Cari borcu geri al + İrsaliyeden Faturaya geri sevk sayacı (InvoicedQuantity) ──
            var customerId = invoice.CustomerId;
            // The customer and currency ids are kept in locals so the balance can be recalculated
            // after the invoice entity has been removed.
            var currencyId = invoice.CurrencyId;

            // Delivery counters and customer credit are reversed only for invoices that are
            // neither Cancelled nor Draft.
            if (invoice.Status != InvoiceStatus.Cancelled && invoice.Status != InvoiceStatus.Draft)
            {
                // A delta of -1 is passed together with the invoice id to
                // ApplyDeliveryInvoicedAsync.
                await ApplyDeliveryInvoicedAsync(invoice.Id, delta: -1, cancellationToken);

                var customer = await _context.Set<CYRIVIA.Domain.Entities.MDM.BusinessPartner>()
                    .FirstOrDefaultAsync(bp => bp.Id == invoice.CustomerId, cancellationToken);
                // CreditUsed is floored at zero: with CreditUsed 500 and TotalAmount 800 it
                // becomes 0, not -300.
                if (customer != null)
                    customer.CreditUsed = Math.Max(0, customer.CreditUsed - invoice.TotalAmount);
            }

            // ── Muhasebe kaydını sil ──
            // LedgerTransaction'ları SourceModule='Satış-Fatura' ve SourceDocumentId=invoiceId ile bul ve sil
            var ledgerTransactions = await _context.Set<CYRIVIA.Domain.Entities.Accounting.LedgerTransaction>()
                .Include(t => t.Lines)
                .Where(t => (t.SourceModule == "Satış-Fatura" || t.SourceModule == "Satış-Fatura-İptal") 
                        && t.SourceDocumentId == id)
                .ToListAsync(cancellationToken);

            // The lines of each matched ledger transaction are marked for removal along with their
            // headers.
            foreach (var tx in ledgerTransactions)
            {
                _context.Set<CYRIVIA.Domain.Entities.Accounting.LedgerTransactionLine>().RemoveRange(tx.Lines);
            }

            // RemoveRange is called only when at least one ledger transaction matched.
            if (ledgerTransactions.Count > 0)
            {
                _context.Set<CYRIVIA.Domain.Entities.Accounting.LedgerTransaction>().RemoveRange(ledgerTransactions);
            }

            // ── Cari hesap hareketini sil ──
            var currentAccountTxs = await _context.Set<CYRIVIA.Domain.Entities.Finance.CurrentAccountTransaction>()
                .Where(t => t.DocumentType == "SALES_INVOICE" && t.DocumentId == id)
                .ToListAsync(cancellationToken);

            // Only current-account rows tagged with document type SALES_INVOICE and this invoice
            // id are removed.
            if (currentAccountTxs.Count > 0)
            {
                _context.Set<CYRIVIA.Domain.Entities.Finance.CurrentAccountTransaction>().RemoveRange(currentAccountTxs);
            }


            // ── Satır detaylarını sil ──
            if (invoice.Details.Count > 0)
            {
                // Detail lines were loaded with the invoice, so they can be removed without
                // another query.
                _context.SalesInvoiceDetails.RemoveRange(invoice.Details);
            }

            // ── FATURAYI SİL ──
            _context.SalesInvoices.Remove(invoice);

            // ── Audit Trail ──
            _context.Denetle(
                "Satis", "HardDelete", "SalesInvoice", invoice.Id,
                $"Fatura kalıcı silindi: {invoice.InvoiceNumber} ({Math.Round(invoice.TotalAmount * (invoice.ExchangeRate > 0 ? invoice.ExchangeRate : 1), 2):N2} TL)",
                reference: invoice.InvoiceNumber, severity: "CRITICAL");

            // The audit text converts TotalAmount with ExchangeRate, or with 1 when the rate is
            // not positive: 100 at a rate of 32.5 is logged as 3,250.00. This save writes all the
            // removals before the recalculation, which receives the same context.
            await _context.SaveChangesAsync(cancellationToken);

            // ── Bakiye yeniden hesaplama ──
            await CYRIVIA.Infrastructure.Services.Finance.CurrentAccountBalanceUpdater.RecalculateAsync(
                _context, Domain.Entities.Finance.CurrentAccountType.Customer, customerId, currencyId, cancellationToken);

            // A second save stores whatever the recalculation changed, still inside the same
            // transaction.
            await _context.SaveChangesAsync(cancellationToken);
            // Nothing becomes permanent until this commit, so every failure path before it leaves
            // the data unchanged.
            await transaction.CommitAsync(cancellationToken);
            return Result.Success();
        }
        catch (Exception ex)
        {
            // Any exception, including a cancellation, leads here: the transaction is rolled back
            // and the message is returned in the Result.
            await transaction.RollbackAsync(cancellationToken);
            return Result.Failure($"Fatura silinirken hata oluştu: {ex.Message}");
        }
    }
}
