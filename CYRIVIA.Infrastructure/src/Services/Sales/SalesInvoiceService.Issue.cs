/*
 * Moves a draft sales invoice to Approved and records its side effects through one DbContext: a
 * customer current-account entry with a credit-usage change and, for a return invoice without
 * linked receipts, new inventory lots with stock transactions. A currency gate runs first and
 * stops issuing before any entity is changed. Changes are saved in stages: return lots are saved
 * early so their generated Ids can be copied onto invoice lines, then the remaining changes are
 * saved, the customer balance is recalculated and saved again. Accounting posting runs last with
 * its exceptions ignored; any other exception becomes a failure Result.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Finance;
using CYRIVIA.Shared.Extensions;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using InvTx = CYRIVIA.Domain.Entities.Warehouse.InventoryTransaction;

namespace CYRIVIA.Infrastructure.Services.Sales
{
    public partial class SalesInvoiceService : ISalesInvoiceService
    {
        /// <summary>
        /// Missing or non-draft invoices fail before anything changes. A second call on the same
        /// invoice fails at the Draft check, and the document-existence checks below also keep
        /// ledger and stock rows from being written twice for one invoice Id.
        /// </summary>
        public async Task<Result> IssueInvoiceAsync(int invoiceId, CancellationToken cancellationToken = default)
        {
            try
            {
                // FindAsync returns a tracked entity, so the status change and the line edits
                // further down are persisted by the later SaveChangesAsync calls without an
                // explicit Update.
                var invoice = await _context.SalesInvoices.FindAsync(new object[] { invoiceId }, cancellationToken);
                if (invoice == null)
                    return Result.Failure($"Fatura bulunamadı. ID: {invoiceId}");

                // Only Draft may be issued; Approved or any other status fails here.
                if (invoice.Status != InvoiceStatus.Draft)
                    return Result.Failure("Sadece taslak faturalar kesilebilir.");

                // Döviz ↔ TL uyum kapısı: dövizli faturada güncel kür yoksa, TL projeksiyonu kürsüz
                // (≈1) hesaplanıp raporlanıyordu — kesin (gerçek) akıştaki "Kur Getir"i kesmeden ÖNCE
                // zorunlu kılınır. İş kapısı: UI dışı çağrı da aynı zorunluluktan geçer.
                var defaultCurr = await _context.Set<Currency>()
                    .Where(c => c.IsDefault).Select(c => (int?)c.Id).FirstOrDefaultAsync(cancellationToken)
                    ?? await _context.Set<Currency>()
                    .Where(c => c.CurrencyCode == "TRY").Select(c => (int?)c.Id).FirstOrDefaultAsync(cancellationToken);
                // Blocks issuing when the invoice currency differs from the default currency and
                // the rate is still exactly 1, or zero or less. Invoices with CurrencyId 0, or runs
                // where no default or TRY currency exists, skip this check.
                if (invoice.CurrencyId != 0 && defaultCurr is int dc
                    && invoice.CurrencyId != dc && (invoice.ExchangeRate <= 0 || invoice.ExchangeRate == 1))
                    return Result.Failure("Dövizli faturada güncel kur zorunludur — faturayı düzenleyip 'Kur Getir' ile kuru ekleyin.");

                // The status only reaches the database with the first SaveChangesAsync that runs,
                // which for a return with new lots is the save inside the lot block.
                invoice.Status = InvoiceStatus.Approved;

                // Cari bakiye — kaynak CurrentAccountTransaction tablosu (aynı belge için bir kez yazılır).
                var isReturn = invoice.InvoiceTypeCode == "IADE";
                // Type code "IADE" marks a return; this document type keys both the duplicate
                // check and the new ledger row, so a sale and a return with the same invoice Id
                // are tracked separately.
                var cariDocType = isReturn ? "SALES_RETURN" : "SALES_INVOICE";
                // The ledger entry and credit update are skipped when a row with this document
                // type and invoice Id already exists, so each document is booked at most once.
                var existingCari = await _context.Set<CurrentAccountTransaction>()
                    .AnyAsync(t => t.DocumentType == cariDocType && t.DocumentId == invoice.Id, cancellationToken);
                if (!existingCari)
                {
                    // The running balance comes from the customer's highest-Id transaction, or 0
                    // when none exists; e.g. previous 1,000.00 plus a 250.00 sale gives
                    // BalanceAfter 1,250.00, while a 250.00 return gives 750.00.
                    var lastCariCh = await _context.Set<CurrentAccountTransaction>()
                        .Where(t => t.AccountType == CurrentAccountType.Customer && t.CustomerId == invoice.CustomerId)
                        .OrderByDescending(t => t.Id).Select(t => (decimal?)t.BalanceAfter).FirstOrDefaultAsync(cancellationToken) ?? 0m;
                    // A rate of zero or less falls back to 1 so the rate never zeroes or negates
                    // the amount; e.g. payable 100 at rate 32.5 gives 3,250.00.
                    var cxRate = invoice.ExchangeRate > 0 ? invoice.ExchangeRate : 1m;
                    // Tevkifatlı/stopajlı fatura: cari kayıt belgenin ödenecek net tutarı üzerinden
                    var cxPayable = SpecialInvoiceTypes.PayableAmount(invoice.InvoiceTypeCode, invoice.TotalAmount, invoice.TaxAmount, invoice.WithholdingTaxRate);
                    // Rounded to 2 decimals once; the same value feeds debit or credit,
                    // BalanceAfter, OpenAmount and the credit-usage change so they all agree
                    // exactly.
                    var lcCh = Math.Round(cxPayable * cxRate, 2);
                    // A sale debits the customer and a return credits it; OpenAmount starts at the
                    // full local amount with IsClosed false.
                    _context.Set<CurrentAccountTransaction>().Add(new CurrentAccountTransaction
                    {
                        TransactionNumber = invoice.InvoiceNumber,
                        TransactionDate = invoice.InvoiceDate,
                        DueDate = invoice.DueDate,
                        AccountType = CurrentAccountType.Customer,
                        CustomerId = invoice.CustomerId,
                        TransactionType = isReturn ? CurrentTransactionType.SALES_RETURN : CurrentTransactionType.SALES_INVOICE,
                        DebitAmount = isReturn ? 0m : lcCh,
                        CreditAmount = isReturn ? lcCh : 0m,
                        BalanceAfter = isReturn ? lastCariCh - lcCh : lastCariCh + lcCh,
                        CurrencyId = invoice.CurrencyId,
                        ExchangeRate = cxRate,
                        AmountInLocalCurrency = lcCh,
                        DocumentType = cariDocType,
                        DocumentId = invoice.Id,
                        DocumentNumber = invoice.InvoiceNumber,
                        Description = isReturn ? "Satış İade Faturası " + invoice.InvoiceNumber : "Satış Faturası " + invoice.InvoiceNumber,
                        OpenAmount = lcCh,
                        IsClosed = false,
                        PaymentTermId = invoice.PaymentTermId
                    });

                    // Satış kullanılan krediyi artırır, iade geri açar
                    var lcPartner = await _context.Set<BusinessPartner>().FirstOrDefaultAsync(bp => bp.Id == invoice.CustomerId, cancellationToken);
                    // A missing partner skips the credit update. A return lowers CreditUsed but
                    // clamps at 0, e.g. 100 used minus a 150 return gives 0, not -50.
                    if (lcPartner != null)
                        lcPartner.CreditUsed = isReturn
                            ? Math.Max(0m, lcPartner.CreditUsed - lcCh)
                            : lcPartner.CreditUsed + lcCh;
                }

                // Satış iadesi faturası: irsaliyesiz iadede OTOMATİK depo girişi + stok hareketi.
                // Maliyet: o ürünün aynı depoda en son UnitCost'lu/pozitif partisi; o da yoksa Product.StandardCost.
                if (isReturn && string.IsNullOrWhiteSpace(invoice.ReturnReceiptIds))
                {
                    // Keyed by reference type and invoice Id so a return invoice creates its stock
                    // entry only once.
                    var existingInv = await _context.Set<InvTx>()
                        .AnyAsync(t => t.ReferenceType == "SalesInvoiceReturn" && t.ReferenceId == invoice.Id, cancellationToken);
                    if (!existingInv)
                    {
                        // Picks the active, non-deleted main warehouse first, otherwise the active
                        // one with the lowest Id; 0 means none exists and the stock entry is
                        // skipped while the invoice still issues.
                        var returnWarehouseId = await _context.Set<Domain.Entities.MDM.Warehouse>()
                            .Where(w => w.IsActive && !w.IsDeleted)
                            .OrderByDescending(w => w.IsMainWarehouse)
                            .ThenBy(w => w.Id)
                            .Select(w => w.Id).FirstOrDefaultAsync(cancellationToken);
                        if (returnWarehouseId != 0)
                        {
                            // Lines without a positive ProductId get no lot and no stock
                            // transaction.
                            var returnDetails = await _context.Set<SalesInvoiceDetail>()
                                .Where(x => x.SalesInvoiceId == invoice.Id && x.ProductId > 0).ToListAsync(cancellationToken);
                            // One local timestamp is shared by every lot and transaction of this
                            // return.
                            var invNow = DateTime.Now;
                            // Pairs each line with its new lot so the lot Id, known only after
                            // saving, can be written back to the line.
                            var createdReturnLots = new List<(SalesInvoiceDetail det, InventoryLot lot)>();
                            foreach (var det in returnDetails)
                            {
                                var pidLocal = det.ProductId;
                                // Cost fallback order: the latest lot of this product in that
                                // warehouse with a positive cost, then the latest lot there
                                // regardless of cost, then the product's StandardCost; the result
                                // may still be null or zero and is stored as is.
                                var unitCost = await _context.Set<InventoryLot>()
                                    .Where(l => l.ProductId == pidLocal && l.WarehouseId == returnWarehouseId && l.UnitCost != null && l.UnitCost > 0)
                                    .OrderByDescending(l => l.Id).Select(l => l.UnitCost).FirstOrDefaultAsync(cancellationToken);
                                if ((unitCost == null || unitCost <= 0))
                                    unitCost = await _context.Set<InventoryLot>()
                                        .Where(l => l.ProductId == pidLocal && l.WarehouseId == returnWarehouseId)
                                        .OrderByDescending(l => l.Id).Select(l => l.UnitCost).FirstOrDefaultAsync(cancellationToken);
                                // The nullable cast makes a missing product yield null rather than
                                // 0.
                                if ((unitCost == null || unitCost <= 0))
                                    unitCost = await _context.Set<Product>()
                                        .Where(p => p.Id == pidLocal).Select(p => (decimal?)p.StandardCost).FirstOrDefaultAsync(cancellationToken);

                                // The whole returned quantity goes into quarantine with
                                // AvailableQuantity 0, so the lot adds nothing to available stock
                                // when created; the lot number is built from warehouse, product,
                                // invoice number and line number.
                                var lotIst = new InventoryLot
                                {
                                    WarehouseId = returnWarehouseId,
                                    ProductId = det.ProductId,
                                    LotNumber = await GenerateReturnLotNumberAsync(returnWarehouseId, det.ProductId,
                                        invoice.InvoiceNumber, det.LineNumber, cancellationToken),
                                    Quantity = det.Quantity,
                                    AvailableQuantity = 0m,
                                    ReservedQuantity = 0m,
                                    QuarantineQuantity = det.Quantity,
                                    UnitId = det.UnitId,
                                    QualityStatus = QualityStatus.Approved,
                                    UnitCost = unitCost,
                                    SourceType = "SalesInvoiceReturn",
                                    SourceReferenceId = invoice.Id,
                                    ReceivedDate = invNow
                                };
                                _context.Set<InventoryLot>().Add(lotIst);
                                createdReturnLots.Add((det, lotIst));
                                // Mirrors the lot with the same lot number and quantity; TotalCost
                                // is quantity times unit cost, e.g. 4 × 12.50 = 50.00, and stays
                                // null when no cost was found.
                                _context.Set<InvTx>().Add(new InventoryTransaction
                                {
                                    TransactionDate = invNow,
                                    TransactionType = InventoryTransactionType.Return,
                                    WarehouseId = returnWarehouseId,
                                    ProductId = det.ProductId,
                                    LotNumber = lotIst.LotNumber,
                                    Quantity = det.Quantity,
                                    UnitId = det.UnitId,
                                    ReferenceType = "SalesInvoiceReturn",
                                    ReferenceId = invoice.Id,
                                    TransactedBy = 0,
                                    UnitCost = unitCost,
                                    TotalCost = unitCost.HasValue ? det.Quantity * unitCost.Value : null,
                                    IsAccounted = false
                                });
                            }
                            // Oluşan parti kimliği ve numarası detaya işlenir
                            if (createdReturnLots.Count > 0)
                            {
                                // This save assigns database Ids to the new lots, which the loop
                                // below needs, and also persists the status, ledger and partner
                                // changes queued so far.
                                await _context.SaveChangesAsync(cancellationToken);
                                foreach (var (detail, parti) in createdReturnLots)
                                {
                                    // These line updates are persisted by the later
                                    // SaveChangesAsync.
                                    detail.InventoryLotId = parti.Id;
                                    detail.LotNumber = parti.LotNumber;
                                }
                            }
                        }
                    }
                }

                // Teslimat takibi: varsa irsaliyeler faturalandı olarak işaretlenir
                if (!isReturn)
                    await AdjustLinkedInvoicedQuantitiesAsync(invoice.Id, 1, cancellationToken);

                // The audit text shows TotalAmount in local currency with the same zero-or-less
                // rate fallback, e.g. 100 at rate 32.5 reads 3,250.00 TL; it uses TotalAmount, not
                // the payable amount booked to the ledger.
                _context.Denetle("Satis", "Issue", "SalesInvoice", invoice.Id,
                    (isReturn ? "İade faturası kesildi: " : "Fatura kesildi: ") + $"{invoice.InvoiceNumber} ({Math.Round(invoice.TotalAmount * (invoice.ExchangeRate > 0 ? invoice.ExchangeRate : 1m), 2):N2} TL)", invoice.InvoiceNumber, "INFO");
                // Commits the new ledger row and other pending changes before the balance
                // recalculation runs.
                await _context.SaveChangesAsync(cancellationToken);
                // Recalculation is scoped to this customer and the invoice currency; the next save
                // persists whatever it changed in the context.
                await CurrentAccountBalanceUpdater.RecalculateAsync(_context, CurrentAccountType.Customer, invoice.CustomerId, invoice.CurrencyId, cancellationToken);
                await _context.SaveChangesAsync(cancellationToken);

                // Muhasebe fişi — hata faturayı bozmaz
                if (_postingService != null) { try { await _postingService.PostSalesInvoiceAsync(invoice.Id, 0, cancellationToken); } catch { } }

                // Success is returned even when posting was skipped because no posting service
                // exists or when posting threw.
                return Result.Success();
            }
            catch (Exception ex)
            {
                // Any exception, cancellation included, ends here; changes already committed by
                // earlier SaveChangesAsync calls stay saved, since this method opens no
                // transaction.
                return Result.Failure($"Fatura kesilirken hata oluştu: {ex.Message}");
            }
        }
    }
}
