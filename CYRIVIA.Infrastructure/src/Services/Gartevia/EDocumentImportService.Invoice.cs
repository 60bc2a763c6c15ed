/*
 * Imports an incoming e-invoice as a purchase invoice and provides helpers for undoing
 * sales-return imports. The import runs in two phases. First, one context and one transaction
 * reject a UUID that is already imported, build a draft purchase invoice from the matched lines,
 * and save it. The same transaction then creates or reuses the EInvoice record, links it to the
 * new invoice, writes an audit entry and commits. Only after that commit does the approval flow
 * run, on its own contexts. The undo helpers reverse return stock and customer ledger entries, and
 * detach return receipts from an invoice.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Accounting;
using CYRIVIA.Infrastructure.Services.Finance;
using CYRIVIA.Infrastructure.Services.Purchasing;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

/// <summary>
/// Gelen e-Faturanın alış faturası olarak içe alınması ve satış iadesi / geri alma adımlarının yardımcıları.
/// </summary>
public partial class EDocumentImportService
{
    /// <summary>
    /// Gelen e-Faturayı alış faturası olarak kaydeder (e-fatura no tedarikçi fatura no olur, UUID
    /// faturada tutulur) ve alış faturası onayından geçirir: tedarikçi carisi, sipariş / mal kabul
    /// eşleştirmesi, fiyat geçmişi, bakiye ve muhasebe fişi. Geri alma <see cref="UndoImportAsync"/>.
    /// </summary>
    public async Task<Result<int>> ImportPurchaseInvoiceFromEDocumentAsync(
        string invoiceNumber, DateTime invoiceDate, int supplierId, int currencyId,
        string uuid, decimal totalAmount, decimal taxAmount, List<ProductMatchResult> matchedLines,
        string? cariAccountCode = null, int userId = 0)
    {
        try
        {
            // Declared outside the context block because the approval step after it needs the
            // committed id once the context is disposed.
            int invoiceId;
            await using (var context = await _dbContextFactory.CreateDbContextAsync())
            {
                // Returns before any write when IsImportTargetAliveAsync reports this UUID as
                // already imported.
                if (await IsImportTargetAliveAsync(context, uuid))
                    return Result<int>.Failure("Bu e-Fatura daha once aktarilmis!");
                // Source lines without a matched product are dropped silently, so the invoice and
                // its totals cover only matched lines.
                var lines = matchedLines.Where(l => l.MatchedProductId.HasValue).ToList();
                if (lines.Count == 0)
                    return Result<int>.Failure("Eşleşmiş satır yok!");

                // Header totals come from the matched lines' own amounts, not from the totalAmount
                // parameter.
                var subtotal = lines.Sum(l => l.SourceLine.LineTotal);
                var tax = lines.Sum(l => l.SourceLine.TaxAmount);
                // Fallback used only when the matched lines carry no amounts but the document has
                // a positive total. Example: line sums 0 + 0, totalAmount 1180, taxAmount 180
                // gives subtotal 1000 and tax 180. Any nonzero line sum keeps the line-based
                // totals.
                if (subtotal + tax == 0 && totalAmount > 0) { subtotal = totalAmount - taxAmount; tax = taxAmount; }
                var productIds = lines.Select(l => l.MatchedProductId!.Value).Distinct().ToList();
                // Base units are used for lines without MatchedUnitId. A matched product missing
                // from Products makes the dictionary lookup in the detail loop throw, which the
                // outer catch turns into a failure.
                var baseUnits = await context.Products.Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.BaseUnitId);

                // Both SaveChanges calls run inside this transaction, so the invoice and its
                // EInvoice link commit together. Leaving the block without commit disposes the
                // transaction uncommitted.
                await using var tx = await context.Database.BeginTransactionAsync();
                // Internal number is "AF" plus the invoice date as yyyyMMdd plus the current clock
                // as HHmmss. The supplier's own number is kept in SupplierInvoiceNumber. The
                // invoice starts as Draft and NotMatched, with due date equal to invoice date and
                // exchange rate 1.
                var pi = new PurchaseInvoice
                {
                    InvoiceNumber = $"AF{invoiceDate:yyyyMMdd}{DateTime.Now:HHmmss}",
                    SupplierInvoiceNumber = invoiceNumber,
                    InvoiceDate = invoiceDate,
                    DueDate = invoiceDate,
                    SupplierId = supplierId,
                    CurrencyId = currencyId,
                    ExchangeRate = 1,
                    SubTotal = subtotal,
                    TaxAmount = tax,
                    TotalAmount = subtotal + tax,
                    Status = PurchaseInvoiceStatus.Draft,
                    MatchingStatus = InvoiceMatchingStatus.NotMatched,
                    CariAccountCode = cariAccountCode,
                    EInvoiceUUID = uuid,
                    Notes = $"Gelen e-Fatura içeri-alma {invoiceNumber}",
                    IsActive = true
                };
                // Detail line numbers start at 1 and follow the order of the matched lines.
                var lineNumber = 1;
                // Each detail takes quantity, prices, discount, tax and total from the source
                // line. Unit falls back to the product's base unit. DebitAccountOverride becomes
                // the line account code.
                foreach (var m in lines)
                    pi.Details.Add(new PurchaseInvoiceDetail
                    {
                        LineNumber = lineNumber++,
                        ProductId = m.MatchedProductId,
                        Description = m.SourceLine.ProductName,
                        Quantity = m.SourceLine.Quantity,
                        UnitId = m.MatchedUnitId ?? baseUnits[m.MatchedProductId!.Value],
                        UnitPrice = m.SourceLine.UnitPrice,
                        DiscountAmount = m.SourceLine.DiscountAmount,
                        TaxId = m.MatchedTaxId,
                        TaxAmount = m.SourceLine.TaxAmount,
                        LineTotal = m.SourceLine.LineTotal,
                        AccountCode = m.DebitAccountOverride,
                        IsActive = true
                    });
                context.PurchaseInvoices.Add(pi);
                // The first save assigns pi.Id, which the EInvoice link and the audit entry below
                // need.
                await context.SaveChangesAsync();

                // An existing EInvoice row for the UUID is reused. Otherwise one is created as an
                // approved incoming purchase, with the supplier's tax number and name, or empty
                // strings when the supplier is not found.
                var einv = await context.EInvoices.FirstOrDefaultAsync(e => e.UUID == uuid);
                if (einv == null)
                {
                    var bp = await context.BusinessPartners.AsNoTracking().FirstOrDefaultAsync(b => b.Id == supplierId);
                    context.EInvoices.Add(einv = new EInvoice
                    {
                        UUID = uuid, InvoiceNumber = invoiceNumber, Type = EInvoiceType.Purchase,
                        Status = Domain.Entities.Integration.EInvoiceStatus.Approved, Direction = EInvoiceDirection.Incoming,
                        BusinessPartnerId = supplierId, PartnerVKN = bp?.TaxNumber ?? "", PartnerName = bp?.CompanyName ?? "",
                        InvoiceDate = invoiceDate, SubTotal = pi.SubTotal, TaxTotal = pi.TaxAmount, GrandTotal = pi.TotalAmount,
                    });
                }
                // The record points only at the purchase invoice, so any sales invoice link is
                // cleared.
                einv.PurchaseInvoiceId = pi.Id;
                einv.InvoiceId = null;
                einv.ImportedDate = DateTime.Now;
                // Audit entry records invoice number, partner name and total formatted with N2.
                context.Denetle("eBelge", "Import", "PurchaseInvoices", pi.Id,
                    $"Gelen e-Fatura içeri alındı: {invoiceNumber} — {einv.PartnerName} — {pi.TotalAmount:N2}", invoiceNumber);
                await context.SaveChangesAsync();
                await tx.CommitAsync();
                invoiceId = pi.Id;
            }

            // Approval runs after commit, using the factory and posting service. If it fails, the
            // draft invoice stays saved and the approval's error message is returned.
            var onay = await PurchaseInvoiceApprovalFlow.ApproveAsync(_dbContextFactory, invoiceId, userId, _postingService);
            return onay.Basarili ? Result<int>.Success(invoiceId) : Result<int>.Failure(onay.Hata ?? "Fatura onaylanamadı.");
        }
        catch (Exception ex)
        {
            // GetBaseException surfaces the innermost message, such as a database error wrapped
            // inside an update exception.
            return Result<int>.Failure("Alış faturası aktarım hatası: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>İrsaliye numaralarını virgülle birleştirir; alan uzunluğunu aşan numaralar eklenmez.</summary>
    private static string? BuildDispatchNumberCsv(List<string> numbers, int maxLength)
    {
        // Stops at the first number that would exceed maxLength, so later numbers are skipped even
        // if short. Example with maxLength 10 and "A1234", "B5678", "C9": "A1234,B5678" is 11
        // characters, so the result is "A1234". If nothing fits, the result is null.
        var csv = "";
        foreach (var n in numbers)
        {
            var next = csv.Length == 0 ? n : csv + "," + n;
            if (next.Length > maxLength) break;
            csv = next;
        }
        return csv.Length == 0 ? null : csv;
    }

    private static Task<string> GenerateReturnLotNumberAsync(CyriviaDbContext context, int warehouseId, int productId, string invoiceNumber, int lineNumber)
        => Sales.SalesInvoiceService.GenerateReturnLotNumberAsync(context, warehouseId, productId, invoiceNumber, lineNumber);

    /// <summary>
    /// A null partner code is passed to ResolveCariSub as an empty string.
    /// </summary>
    private static string ResolveCariSubAccount(string? partnerCode, string controlCode)
        => AccountingPostingService.ResolveCariSub(partnerCode ?? "", controlCode);

    /// <summary>
    /// İade belgesinin stok girişini (karantina lotları ve hareketleri) ve müşteri carisine yazılan
    /// alacağı geri alır; lotlardan çıkış yapılmışsa geri almaz.
    /// </summary>
    private static async Task<Result> UndoReturnStockAndCariAsync(CyriviaDbContext db, int documentId, string sourceType, int customerId, int? currencyId)
    {
        // Lots created by this document are found by source type plus document id.
        var lots = await db.Set<InventoryLot>().Where(l => l.SourceType == sourceType && l.SourceReferenceId == documentId).ToListAsync();
        // Any lot whose available plus quarantine quantity is below its original quantity has had
        // stock taken out. Example: Quantity 10, available 0, quarantine 7 gives 7 < 10, so
        // nothing is removed.
        if (lots.Any(l => l.AvailableQuantity + l.QuarantineQuantity < l.Quantity))
            return Result.Failure("Bu iadenin stoğundan çıkış yapılmış; geri çekilemez (önce ilgili stok hareketlerini geri alın).");
        // Movements, lots and ledger entries are only queued here; the single SaveChanges below
        // deletes them together.
        db.Set<InventoryTransaction>().RemoveRange(await db.Set<InventoryTransaction>()
            .Where(t => t.ReferenceType == sourceType && t.ReferenceId == documentId).ToListAsync());
        db.Set<InventoryLot>().RemoveRange(lots);
        // Ledger entries are matched by the fixed document type "SALES_RETURN", whatever
        // sourceType is passed.
        db.Set<CurrentAccountTransaction>().RemoveRange(await db.Set<CurrentAccountTransaction>()
            .Where(t => t.DocumentType == "SALES_RETURN" && t.DocumentId == documentId).ToListAsync());
        await db.SaveChangesAsync();
        // Balance is recalculated after the deletions are saved; a null currency falls back to id
        // 1.
        await CurrentAccountBalanceUpdater.RecalculateAsync(db, CurrentAccountType.Customer, customerId, currencyId ?? 1);
        return Result.Success();
    }

    /// <summary>
    /// İade mal kabulleri iade faturasına yalnız faturadaki ReturnReceiptIds listesiyle bağlıdır;
    /// liste boşaltılınca kabuller yeniden eşleştirme adayı olur.
    /// </summary>
    private static Task UnlinkReturnReceiptsAsync(CyriviaDbContext db, SalesInvoice invoice)
    {
        // Only the in-memory entity changes; the caller must save the context for the unlink to
        // persist.
        invoice.ReturnReceiptIds = null;
        return Task.CompletedTask;
    }
}
