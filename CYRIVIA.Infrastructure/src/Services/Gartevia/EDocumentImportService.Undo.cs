/*
 * Reverses an imported e-invoice, identified by its UUID, inside one database transaction. The
 * main path finds the non-deleted purchase invoice carrying the UUID. It cancels that invoice's
 * ledger transactions if it was accounted, and refuses to continue if the invoice is paid or its
 * stock was used. It then clears the e-invoice import marks, deletes the current-account
 * transactions, reverts standard costs from price history, and deletes the invoice, its lines, its
 * inventory transactions and its lots. Finally it saves, recalculates the account balance, saves
 * again and commits. When no purchase invoice exists, an incoming e-invoice record's InvoiceId is
 * tried as a return sales invoice, then as a sales return; if neither exists, only the import
 * marks are cleared.
 */
using System.Linq.Expressions;
using System.Xml.Linq;
using ClosedXML.Excel;
using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.MDM;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

public partial class EDocumentImportService : IEDocumentImportService
{
    /// <summary>Import edilmiş e-faturayı simetrik olarak geri al (yanlış içeri aktarma kurtarma).
    /// Alış faturasının muhasebe fişleri iptal edilir; muhasebeleştirilmiş iade belgeleri geri alınamaz.
    /// </summary>
    public async Task<Result> UndoImportAsync(string uuid)
    {
        // A blank or whitespace UUID fails before any context or transaction is opened.
        if (string.IsNullOrWhiteSpace(uuid)) return Result.Failure("UUID boş.");
        using var db = await _dbContextFactory.CreateDbContextAsync();
        // Every failure return inside the try exits without CommitAsync, so disposing the
        // uncommitted transaction leaves nothing written.
        await using var tx = await db.Database.BeginTransactionAsync();
        try
        {
            // 1) Alış faturası (e-fatura içeri aktarma artık alış faturasına geliyor)
            var pi = await db.Set<Domain.Entities.Purchasing.PurchaseInvoice>()
                .Include(p => p.Details).FirstOrDefaultAsync(p => p.EInvoiceUUID == uuid && !p.IsDeleted);
            // Null means no non-deleted purchase invoice has this UUID, so the older
            // outgoing-document forms are checked instead.
            if (pi == null)
            {
                // Eski akıştan kalan yönlü satış faturası/iade izi olabilir — onu da geri al.
                var oldEinv = await db.EInvoices.FirstOrDefaultAsync(e => e.UUID == uuid);
                // Only Incoming records whose InvoiceId has a value go further; the same id is
                // tried first as a SalesInvoice and then as a SalesReturn.
                if (oldEinv?.Direction == Domain.Entities.Integration.EInvoiceDirection.Incoming && oldEinv.InvoiceId is int salesDocId)
                {
                    var salesInv = await db.Set<Domain.Entities.Sales.SalesInvoice>()
                        .Include(x => x.Details)
                        .FirstOrDefaultAsync(x => x.Id == salesDocId && x.InvoiceTypeCode == "IADE" && !x.IsDeleted);
                    if (salesInv != null)
                    {
                        if (salesInv.IsAccounted)
                            return Result.Failure("Muhasebeleştirilmiş iade faturası geri çekilemez. Önce muhasebe fişini geri alın.");
                        if (salesInv.PaidAmount > 0)
                            return Result.Failure("Ödemesi bulunan iade faturası geri çekilemez.");

                        // Stock and current-account reversal is delegated, and its failure is
                        // returned before any deletion is staged.
                        var r = await UndoReturnStockAndCariAsync(db, salesInv.Id, "SalesInvoiceReturn", salesInv.CustomerId, salesInv.CurrencyId);
                        if (!r.IsSuccess) return r;

                        // Receipts are unlinked before the details and the header are marked for
                        // removal.
                        await UnlinkReturnReceiptsAsync(db, salesInv);
                        if (salesInv.Details != null && salesInv.Details.Count > 0)
                            db.Set<Domain.Entities.Sales.SalesInvoiceDetail>().RemoveRange(salesInv.Details);
                        db.Set<Domain.Entities.Sales.SalesInvoice>().Remove(salesInv);
                        // Clearing both ImportedDate and InvoiceId makes the record look never
                        // imported, so it can be imported again.
                        oldEinv.ImportedDate = null;
                        oldEinv.InvoiceId = null;
                        db.Denetle("eBelge", "Undo", "SalesInvoices", salesInv.Id,
                            $"e-Fatura içeri alma geri çekildi (iade faturası silindi): {salesInv.InvoiceNumber} — {salesInv.TotalAmount:N2}", salesInv.InvoiceNumber, "WARN");
                        await db.SaveChangesAsync();
                        await tx.CommitAsync();
                        return Result.Success();
                    }
                    // Eski akış iade belgesi olarak açtıysa onu da geri al.
                    var salesReturn = await db.Set<Domain.Entities.Sales.SalesReturn>()
                        .Include(x => x.Details)
                        .FirstOrDefaultAsync(x => x.Id == salesDocId && !x.IsDeleted);
                    // Unlike the invoice branch, a sales return is checked only for IsAccounted,
                    // not for a paid amount.
                    if (salesReturn != null)
                    {
                        if (salesReturn.IsAccounted)
                            return Result.Failure("Muhasebeleştirilmiş iade geri çekilemez. Önce muhasebe fişini geri alın.");

                        var r = await UndoReturnStockAndCariAsync(db, salesReturn.Id, "SalesReturn", salesReturn.CustomerId, salesReturn.CurrencyId);
                        if (!r.IsSuccess) return r;

                        if (salesReturn.Details != null && salesReturn.Details.Count > 0)
                            db.Set<Domain.Entities.Sales.SalesReturnDetail>().RemoveRange(salesReturn.Details);
                        db.Set<Domain.Entities.Sales.SalesReturn>().Remove(salesReturn);
                        oldEinv.ImportedDate = null;
                        oldEinv.InvoiceId = null;
                        db.Denetle("eBelge", "Undo", "SalesReturns", salesReturn.Id,
                            $"e-Fatura içeri alma geri çekildi (iade belgesi silindi): {salesReturn.ReturnNumber} — {salesReturn.TotalAmount:N2}", salesReturn.ReturnNumber, "WARN");
                        await db.SaveChangesAsync();
                        await tx.CommitAsync();
                        return Result.Success();
                    }
                }
                // Hedef belge de yok — e-fatura kaydındaki içeri-alma izini temizle ki
                // operatör istenirse yeniden aktarabilsin.
                if (oldEinv != null)
                {
                    oldEinv.ImportedDate = null;
                    oldEinv.PurchaseInvoiceId = null;
                    oldEinv.InvoiceId = null;
                    db.Denetle("eBelge", "Undo", "EInvoices", oldEinv.Id,
                        "e-Fatura içeri-alma izi temizlendi (hedef belge zaten yok): " + oldEinv.InvoiceNumber, oldEinv.InvoiceNumber, "WARN");
                    await db.SaveChangesAsync();
                }
                await tx.CommitAsync();
                return Result.Success();
            }
            // Non-cancelled ledger transactions from source module "Alış-Fatura" for this invoice
            // are marked Cancelled with local time; the change is only written by the
            // SaveChangesAsync further down.
            if (pi.IsAccounted)
            {
                var txs = await db.LedgerTransactions
                    .Where(t => t.SourceModule == "Alış-Fatura" && t.SourceDocumentId == (int?)pi.Id && t.Status != Domain.Entities.Accounting.VoucherStatus.Cancelled)
                    .ToListAsync();
                foreach (var vt in txs)
                {
                    vt.Status = Domain.Entities.Accounting.VoucherStatus.Cancelled;
                    vt.CancelledDate = DateTime.Now;
                }
                pi.IsAccounted = false;
            }
            // Any positive PaidAmount blocks the undo.
            if (pi.PaidAmount > 0) return Result.Failure("Ödemesi bulunan fatura geri çekilemez. Önce ödemeleri geri alın.");

            // Supplier, currency and id are captured before the invoice is removed, because
            // RecalculateAsync and the later queries need them.
            var supplierId = pi.SupplierId;
            var currencyId = pi.CurrencyId;
            var piId = pi.Id;
            // A trimmed code such as "120.05" selects Customer; "320.05", empty or null selects
            // Supplier.
            var cariTur = !string.IsNullOrWhiteSpace(pi.CariAccountCode) && pi.CariAccountCode.Trim().StartsWith("120")
                ? Domain.Entities.Finance.CurrentAccountType.Customer : Domain.Entities.Finance.CurrentAccountType.Supplier;

            // 2) Stok girişleri — bu faturadan oluşan lotlar (sevkiyatlı/tüketilmişse geri alınamaz)
            var lots = await db.Set<Domain.Entities.Warehouse.InventoryLot>()
                .Where(l => l.SourceType == "PURCHASE_INVOICE" && l.SourceReferenceId == (int?)piId).ToListAsync();
            // Any partly drawn lot blocks the undo. For example, Quantity 10 with
            // AvailableQuantity 8 fails, while 10 and 10 passes.
            if (lots.Any(l => l.AvailableQuantity < l.Quantity))
                return Result.Failure("Bu faturanın stoğundan sevkiyat/tüketim yapılmış; geri çekilemez (önce ilgili stok hareketlerini geri alın).");

            var einv = await db.EInvoices.FirstOrDefaultAsync(e => e.UUID == uuid);
            // Only ImportedDate and PurchaseInvoiceId are cleared here; InvoiceId is left as it
            // is.
            if (einv != null) { einv.ImportedDate = null; einv.PurchaseInvoiceId = null; }

            // 3) Cari hareket
            var cari = await db.Set<Domain.Entities.Finance.CurrentAccountTransaction>()
                .Where(t => (t.DocumentType == "EINVOICE_PURCHASE" || t.DocumentType == "PurchaseInvoice") && t.DocumentId == (int?)piId).ToListAsync();
            if (cari.Count > 0) db.Set<Domain.Entities.Finance.CurrentAccountTransaction>().RemoveRange(cari);

            // 4) Satınalma fiyat tarihçesi — bu faturadan doğan kayıtlar:
            //    ürün için daha sonra oluşmuş bir kayıt yoksa standart maliyet eski fiyata çevrilir.
            var undoInvNo = pi.InvoiceNumber;
            // History rows are matched by invoice number, not by invoice id.
            var undoHist = await db.ProductPurchasePriceHistories
                .Where(h => h.InvoiceNumber == undoInvNo).ToListAsync();
            if (undoHist.Count > 0)
            {
                var undoPidler = undoHist.Select(h => h.ProductId).Distinct().ToList();
                var undoHistIds = undoHist.Select(h => h.Id).ToList();
                // Other history rows for the same products are loaded untracked, with only
                // ProductId and CreatedDate, to test whether newer prices exist.
                var laterIds = await db.ProductPurchasePriceHistories.AsNoTracking()
                    .Where(h => undoPidler.Contains(h.ProductId) && !undoHistIds.Contains(h.Id))
                    .Select(h => new { h.ProductId, h.CreatedDate })
                    .ToListAsync();
                var productsToRevert = await db.Set<Domain.Entities.MDM.Product>()
                    .Where(p => undoPidler.Contains(p.Id)).ToListAsync();
                // Rows are visited newest first, so when one product has several rows from this
                // invoice with no later outside row, the oldest row's OldPrice is assigned last
                // and wins. For example, rows with OldPrice 5 and 7 leave StandardCost at 5.
                foreach (var h in undoHist.OrderByDescending(x => x.CreatedDate).ThenByDescending(x => x.Id))
                {
                    // Rows without an OldPrice cannot restore anything and are skipped.
                    if (h.OldPrice == null) continue;
                    // A row at 10:00 with an outside row for the same product at 11:00 counts as
                    // later, so StandardCost is kept.
                    bool laterExists = laterIds.Any(x => x.ProductId == h.ProductId && x.CreatedDate > h.CreatedDate);
                    if (!laterExists)
                    {
                        var pr = productsToRevert.FirstOrDefault(p => p.Id == h.ProductId);
                        if (pr != null) pr.StandardCost = h.OldPrice;
                    }
                }
                // All matched history rows are removed, whether or not a cost was reverted.
                db.ProductPurchasePriceHistories.RemoveRange(undoHist);
            }

            // 5) Fatura satırları + alış fatura başlığını sil
            if (pi.Details != null && pi.Details.Count > 0)
                db.Set<Domain.Entities.Purchasing.PurchaseInvoiceDetail>().RemoveRange(pi.Details);
            db.Set<Domain.Entities.Purchasing.PurchaseInvoice>().Remove(pi);

            // 6) Stok hareketleri + lotlar
            if (lots.Count > 0)
            {
                // Inventory transactions are looked up and removed only when lots exist for this
                // invoice.
                var invs = await db.Set<Domain.Entities.Warehouse.InventoryTransaction>()
                    .Where(t => t.ReferenceType == "PurchaseInvoice" && t.ReferenceId == (int?)piId).ToListAsync();
                if (invs.Count > 0) db.Set<Domain.Entities.Warehouse.InventoryTransaction>().RemoveRange(invs);
                db.Set<Domain.Entities.Warehouse.InventoryLot>().RemoveRange(lots);
            }

            db.Denetle("eBelge", "Undo", "PurchaseInvoices", piId,
                $"e-Fatura içeri alma geri çekildi (alış faturası silindi): {undoInvNo} — {pi.TotalAmount:N2}", pi.SupplierInvoiceNumber ?? undoInvNo, "WARN");
            // The first save writes all removals and flags before RecalculateAsync runs against
            // the same context; the second save persists what the recalculation staged.
            await db.SaveChangesAsync();
            await Finance.CurrentAccountBalanceUpdater.RecalculateAsync(db, cariTur, supplierId, currencyId);
            await db.SaveChangesAsync();
            await tx.CommitAsync();
            return Result.Success();
        }
        catch (Exception ex)
        {
            // The exception is not rethrown; its message is returned in the failure Result after
            // rollback.
            await tx.RollbackAsync();
            return Result.Failure("Geri çekme hatası: " + ex.Message);
        }
    }
}
