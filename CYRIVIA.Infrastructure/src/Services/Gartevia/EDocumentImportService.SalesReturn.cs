/*
 * Imports an incoming return e-invoice as a sales invoice and books its stock, customer balance
 * and e-invoice record. Unmatched lines are dropped first. Return receipts linked through explicit
 * ids, despatch numbers or original invoice numbers are gathered next, and if any exist the
 * invoice creates no stock. Totals, the warehouse and product costs are resolved before a
 * transaction. Inside it the invoice, its details, any quarantine lots with inventory
 * transactions, a customer credit entry and the EInvoice row are written. After commit an
 * accounting posting is attempted whose failure does not affect the result.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

public partial class EDocumentImportService : IEDocumentImportService
{
    /// <summary>
    /// Returns the new SalesInvoice Id on success, or a failure message on a duplicate UUID, no
    /// matched lines, no active warehouse or any exception.
    /// </summary>
    public async Task<Result<int>> ImportSalesReturnFromEDocumentAsync(
        string invoiceNumber, DateTime invoiceDate, int customerId, int currencyId,
        string uuid, decimal totalAmount, decimal taxAmount, List<ProductMatchResult> matchedLines,
        List<string>? despatchNumbers = null, List<string>? originalInvoiceNumbers = null,
        List<int>? linkedReturnReceiptIds = null)
    {
        // Every exception below becomes a failure result; if it happens after the transaction
        // starts, the uncommitted transaction is disposed and its writes are rolled back.
        try
        {
            // A fresh context from the factory is used for the whole import and disposed when the
            // method returns.
            using var context = await _dbContextFactory.CreateDbContextAsync();

            // Aynı UUID ile daha önce içe alınmış ve hâlâ geçerli bir kayıt varsa reddet.
            if (await IsImportTargetAliveAsync(context, uuid))
                return Result<int>.Failure("Bu e-Fatura daha once aktarilmis!");

            // Only lines with a matched product are kept, and they alone drive details and
            // line-sum totals. For example, three source lines with one unmatched give two
            // details.
            var lines = matchedLines.Where(l => l.MatchedProductId.HasValue).ToList();
            if (lines.Count == 0)
                return Result<int>.Failure("Eşleşmiş satır yok!");

            // İade faturasının irsaliye / orijinal fatura referansları:
            // (a) İrsaliye numaraları → eşleşen İade Mal Kabulü kayıtları
            //     (ReturnReceiptIds + DespatchNumber/Date).
            // (b) Orijinal fatura numaraları → o faturaya bağlı İade Mal Kabulü kayıtları.
            // Bağlı kayıt varsa stok oradan girmiştir; bu fatura stok üretmez.
            var linkedReturnReceiptIdList = (linkedReturnReceiptIds ?? new List<int>()).Where(i => i > 0).Distinct().ToList();
            // Despatch numbers are trimmed, blanks are dropped and case-insensitive duplicates are
            // removed, so " A1 " and "a1" leave just "A1".
            var despatchNumberList = (despatchNumbers ?? Enumerable.Empty<string>())
                .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Holds the first non-null DespatchDate met among the related receipts, in whatever
            // order the queries return rows.
            DateTime? despatchDate = null;
            if (despatchNumberList.Count > 0)
            {
                var numbersLocal = despatchNumberList;
                // Finds non-deleted, non-cancelled return receipts whose stored DespatchNumber is
                // in the list, taking only the Id and date.
                var irsRows = await context.Set<ReturnReceipt>().AsNoTracking()
                    .Where(r => !r.IsDeleted && r.Status != "CANCELLED"
                             && r.DespatchNumber != null && numbersLocal.Contains(r.DespatchNumber))
                    .Select(r => new { r.Id, r.DespatchDate })
                    .ToListAsync();
                foreach (var r in irsRows)
                {
                    // Merges the receipt ids into the caller-supplied ids without creating
                    // duplicates.
                    if (!linkedReturnReceiptIdList.Contains(r.Id))
                        linkedReturnReceiptIdList.Add(r.Id);
                    if (despatchDate == null && r.DespatchDate != null)
                        despatchDate = r.DespatchDate;
                }
            }
            var originalInvoiceNumberList = (originalInvoiceNumbers ?? Enumerable.Empty<string>())
                .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (originalInvoiceNumberList.Count > 0)
            {
                var origLocal = originalInvoiceNumberList;
                // Original invoice numbers are resolved to non-deleted SalesInvoice ids, which are
                // then used to find return receipts through OriginalSalesInvoiceId.
                var origIds = await context.Set<SalesInvoice>().AsNoTracking()
                    .Where(i => !i.IsDeleted && origLocal.Contains(i.InvoiceNumber))
                    .Select(i => i.Id)
                    .ToListAsync();
                if (origIds.Count > 0)
                {
                    var origIdLocal = origIds;
                    // Only non-deleted, non-cancelled receipts pointing at one of those invoices
                    // are added.
                    var linkedRets = await context.Set<ReturnReceipt>().AsNoTracking()
                        .Where(r => !r.IsDeleted && r.Status != "CANCELLED"
                                 && r.OriginalSalesInvoiceId != null && origIdLocal.Contains(r.OriginalSalesInvoiceId!.Value))
                        .Select(r => r.Id)
                        .ToListAsync();
                    foreach (var id in linkedRets)
                    {
                        if (!linkedReturnReceiptIdList.Contains(id))
                            linkedReturnReceiptIdList.Add(id);
                    }
                }
            }
            // Back-fills despatch data from the linked receipts when no despatch numbers were
            // given or none of the matched receipts had a date. This query does not filter out
            // deleted or cancelled receipts, so caller-supplied ids are read as given.
            if (linkedReturnReceiptIdList.Count > 0 && (despatchNumberList.Count == 0 || despatchDate == null))
            {
                var idsLocal = linkedReturnReceiptIdList;
                var irsRows = await context.Set<ReturnReceipt>().AsNoTracking()
                    .Where(r => idsLocal.Contains(r.Id))
                    .Select(r => new { r.DespatchNumber, r.DespatchDate })
                    .ToListAsync();
                foreach (var r in irsRows)
                {
                    // Adds each receipt's trimmed despatch number unless it is already present,
                    // compared case-insensitively.
                    if (!string.IsNullOrWhiteSpace(r.DespatchNumber) && !despatchNumberList.Contains(r.DespatchNumber.Trim(), StringComparer.OrdinalIgnoreCase))
                        despatchNumberList.Add(r.DespatchNumber.Trim());
                    if (despatchDate == null && r.DespatchDate != null)
                        despatchDate = r.DespatchDate;
                }
            }
            // Any linked return receipt means stock already came in through that receipt, so this
            // invoice will create no lots.
            bool hasReturnRef = linkedReturnReceiptIdList.Count > 0;
            // The limit of 50 matches the DispatchNumber length noted on the invoice below.
            string? dispatchNumberCsv = BuildDispatchNumberCsv(despatchNumberList, 50);

            // Subtotal and tax computed BEFORE tx
            var subtotalSum = lines.Sum(l => l.SourceLine.LineTotal);
            // Totals come from the matched lines, not from the header amounts passed in.
            var taxSum = lines.Sum(l => l.SourceLine.TaxAmount);
            var total = subtotalSum + taxSum;
            // The header amounts are used only when the line sums are zero and the header total is
            // positive. For example, a line total of 0 with totalAmount 118 and taxAmount 18 gives
            // subtotal 100, tax 18 and total 118.
            if (total == 0 && totalAmount > 0) { subtotalSum = totalAmount - taxAmount; taxSum = taxAmount; total = totalAmount; }

            // Picks an active, non-deleted warehouse, preferring the main one and then the lowest
            // Id. An int of 0 from FirstOrDefault means none was found.
            int warehouseId = await context.Set<Domain.Entities.MDM.Warehouse>()
                .Where(w => w.IsActive && !w.IsDeleted)
                .OrderByDescending(w => w.IsMainWarehouse)
                .ThenBy(w => w.Id)
                .Select(w => w.Id)
                .FirstOrDefaultAsync();
            // This check runs before the transaction, so no rows are written when no warehouse
            // exists.
            if (warehouseId == 0)
                return Result<int>.Failure("Aktif depo bulunamadı (satış iadesi stok girişi için gerekli).");

            // Standard costs are loaded once for the final cost fallback in the stock loop.
            var productIds = lines.Select(l => l.MatchedProductId!.Value).Distinct().ToList();
            var products = await context.Set<Product>()
                .Where(p => productIds.Contains(p.Id))
                .AsNoTracking()
                .Select(p => new { p.Id, p.StandardCost })
                .ToListAsync();
            var productCosts = products.ToDictionary(p => p.Id, p => p.StandardCost);

            // Everything up to CommitAsync is atomic; an exception before the commit rolls it
            // back.
            await using var tx = await context.Database.BeginTransactionAsync();

            // A single timestamp is shared by the lots, inventory transactions and the EInvoice
            // ImportedDate.
            var now = DateTime.Now;

            // Fatura adresi: müşterinin aktif adreslerinden fatura adresi olarak işaretli olan öncelikli.
            var billingAddressId = await context.Set<Address>()
                .Where(a => a.EntityType == "BusinessPartner" && a.EntityId == customerId
                         && a.IsActive)
                .OrderByDescending(a => a.IsBillingAddress)
                .Select(a => (int?)a.Id)
                .FirstOrDefaultAsync();

            // The invoice starts as Draft and Unpaid, with DueDate equal to InvoiceDate.
            // OriginalInvoiceNumber falls back to this invoice's own number, and ReturnReceiptIds
            // and the note record whether stock came from linked receipts.
            var inv = new SalesInvoice
            {
                InvoiceNumber = invoiceNumber,
                InvoiceDate = invoiceDate,
                DueDate = invoiceDate,
                CustomerId = customerId,
                BillingAddressId = billingAddressId,
                CurrencyId = currencyId,
                InvoiceTypeCode = "IADE",
                OriginalInvoiceNumber = originalInvoiceNumberList.FirstOrDefault() ?? invoiceNumber,
                Subtotal = subtotalSum, TaxAmount = taxSum, TotalAmount = total,
                Status = InvoiceStatus.Draft,
                PaymentStatus = PaymentStatus.Unpaid, IsAccounted = false,
                EInvoiceUUID = uuid, EInvoiceStatus = "Approved",
                // SalesInvoice.DispatchNumber max 50 karakter.
                DispatchNumber = dispatchNumberCsv,
                DispatchDate = despatchDate,
                ReturnReceiptIds = hasReturnRef ? string.Join(",", linkedReturnReceiptIdList) : null,
                Notes = hasReturnRef
                    ? $"Gelen e-Fatura içeri-alma (İADE) {invoiceNumber} — stok İade Mal Kabulü'nden girdi (bu fatura stok üretmedi)"
                    : $"Gelen e-Fatura içeri-alma (İADE) {invoiceNumber}",
            };
            context.Set<SalesInvoice>().Add(inv);
            // Saved at once so inv.Id exists for the details, lots, inventory transactions and
            // current-account entry that reference it.
            await context.SaveChangesAsync();

            // Line numbers start at 1 and follow the order of the matched lines; they also feed
            // the lot number generator.
            int lineCounter = 1;
            // Tax lookup
            foreach (var src in lines)
            {
                var srcLine = src.SourceLine;
                // The tax is resolved per line in three steps: an active tax with the exact rate,
                // then the active default, then any active tax. It stays 0 if no active tax
                // exists.
                int taxId = await context.Set<Tax>()
                    .Where(t => t.IsActive && t.Rate == srcLine.TaxPercent)
                    .Select(t => t.Id).FirstOrDefaultAsync();
                if (taxId == 0)
                    taxId = await context.Set<Tax>()
                        .Where(t => t.IsActive && t.IsDefault)
                        .Select(t => t.Id).FirstOrDefaultAsync();
                if (taxId == 0)
                    taxId = await context.Set<Tax>()
                        .Where(t => t.IsActive)
                        .Select(t => t.Id).FirstOrDefaultAsync();

                // The value is non-null because unmatched lines were filtered out earlier.
                var productId = src.MatchedProductId!.Value;

                // UnitId falls back to 1 when no unit was matched.
                var detail = new SalesInvoiceDetail
                {
                    SalesInvoiceId = inv.Id,
                    LineNumber = lineCounter++,
                    ProductId = productId,
                    Quantity = srcLine.Quantity,
                    UnitId = src.MatchedUnitId ?? 1,
                    UnitPrice = srcLine.UnitPrice,
                    TaxId = taxId,
                    TaxRate = srcLine.TaxPercent,
                    TaxAmount = srcLine.TaxAmount,
                    LineTotal = srcLine.LineTotal,
                    // Lot bilgisi stok bacağında doldurulur.
                    InventoryLotId = null,
                    LotNumber = null,
                };
                context.Set<SalesInvoiceDetail>().Add(detail);
            }
            // Writes all details in one save.
            await context.SaveChangesAsync();

            // Reloads the details as tracked entities so the lot ids set below are persisted by
            // the final save.
            var invDetails = await context.Set<SalesInvoiceDetail>()
                .Where(x => x.SalesInvoiceId == inv.Id).ToListAsync();

            // With linked receipts the loop runs over an empty list, so no lots or inventory
            // transactions are created.
            var stockDetails = hasReturnRef ? new List<SalesInvoiceDetail>() : invDetails;

            foreach (var detail in stockDetails)
            {
                var productId = detail.ProductId;
                // Cost comes from the newest lot (highest Id) of this product in this warehouse
                // that has a positive unit cost.
                decimal? unitCost = await context.Set<InventoryLot>()
                    .Where(l => l.ProductId == productId && l.WarehouseId == warehouseId
                        && l.UnitCost != null && l.UnitCost > 0)
                    .OrderByDescending(l => l.Id)
                    .Select(l => l.UnitCost)
                    .FirstOrDefaultAsync();

                // Fallback: the latest lot of the product in this warehouse
                if (unitCost == null || unitCost <= 0)
                {
                    // Falls back to the newest lot's cost whatever its value, which may itself be
                    // null or zero.
                    unitCost = await context.Set<InventoryLot>()
                        .Where(l => l.ProductId == productId && l.WarehouseId == warehouseId)
                        .OrderByDescending(l => l.Id)
                        .Select(l => l.UnitCost)
                        .FirstOrDefaultAsync();
                }

                // Fallback: product standard cost
                if (unitCost == null || unitCost <= 0)
                {
                    // The last fallback is the product's standard cost; a product missing from the
                    // dictionary yields the default value.
                    unitCost = productCosts.GetValueOrDefault(productId);
                }

                // The returned quantity goes entirely into quarantine with Pending quality, so
                // AvailableQuantity stays 0 until the lot is released.
                var lot = new InventoryLot
                {
                    WarehouseId = warehouseId,
                    ProductId = productId,
                    LotNumber = await GenerateReturnLotNumberAsync(context, warehouseId, productId, inv.InvoiceNumber, detail.LineNumber),
                    Quantity = detail.Quantity,
                    AvailableQuantity = 0,
                    ReservedQuantity = 0,
                    QuarantineQuantity = detail.Quantity,
                    UnitId = detail.UnitId,
                    QualityStatus = QualityStatus.Pending,
                    UnitCost = unitCost,
                    SourceType = "SalesInvoiceReturn",
                    SourceReferenceId = inv.Id,
                    ReceivedDate = now,
                };
                context.Set<InventoryLot>().Add(lot);
                // Saved per lot so lot.Id exists before it is copied onto the detail.
                await context.SaveChangesAsync();
                detail.InventoryLotId = lot.Id;
                detail.LotNumber = lot.LotNumber;

                // TotalCost is quantity times unit cost, so 5 units at 12.40 give 62.00; it is
                // null when no cost was found.
                context.Set<InventoryTransaction>().Add(new InventoryTransaction
                {
                    TransactionDate = now,
                    TransactionType = InventoryTransactionType.Return,
                    WarehouseId = warehouseId,
                    ProductId = productId,
                    LotNumber = lot.LotNumber,
                    Quantity = detail.Quantity,
                    UnitId = detail.UnitId,
                    ReferenceType = "SalesInvoiceReturn",
                    ReferenceId = inv.Id,
                    TransactedBy = 0,
                    UnitCost = unitCost,
                    TotalCost = unitCost.HasValue ? detail.Quantity * unitCost.Value : null,
                    IsAccounted = false
                });
            }

            // Looks for an existing SALES_RETURN entry for this document so the credit is not
            // booked twice.
            var alreadyBooked = await context.Set<CurrentAccountTransaction>()
                .AnyAsync(t => t.DocumentType == "SALES_RETURN" && t.DocumentId == inv.Id);

            // Zero or negative totals create no current-account entry.
            if (!alreadyBooked && inv.TotalAmount > 0)
            {
                // The customer's running balance is the BalanceAfter of the entry with the highest
                // Id, or 0 when none exists.
                var customerBookedBalance = await context.Set<CurrentAccountTransaction>()
                    .Where(t => t.AccountType == CurrentAccountType.Customer
                        && t.CustomerId == inv.CustomerId)
                    .OrderByDescending(t => t.Id)
                    .Select(t => (decimal?)t.BalanceAfter)
                    .FirstOrDefaultAsync();

                var balanceBefore = customerBookedBalance ?? 0m;
                // The credit lowers the balance: a balance of 1,000 and a total of 118 give
                // BalanceAfter 882. ExchangeRate is 1 and the local amount equals the total
                // whatever the currency.
                context.Set<CurrentAccountTransaction>().Add(new CurrentAccountTransaction
                {
                    TransactionNumber = inv.InvoiceNumber,
                    TransactionDate = inv.InvoiceDate,
                    AccountType = CurrentAccountType.Customer,
                    CustomerId = inv.CustomerId,
                    TransactionType = CurrentTransactionType.SALES_RETURN,
                    DebitAmount = 0,
                    CreditAmount = inv.TotalAmount,
                    BalanceAfter = balanceBefore - inv.TotalAmount,
                    CurrencyId = inv.CurrencyId,
                    ExchangeRate = 1m,
                    AmountInLocalCurrency = inv.TotalAmount,
                    DocumentType = "SALES_RETURN",
                    DocumentId = inv.Id,
                    DocumentNumber = inv.InvoiceNumber,
                    Description = "Satış İade Faturası " + inv.InvoiceNumber,
                    OpenAmount = inv.TotalAmount,
                    IsClosed = false
                });
            }

            // Update the EInvoice record, or create it if missing
            var einv = await context.EInvoices.FirstOrDefaultAsync(e => e.UUID == uuid);
            // When no EInvoice row exists for the UUID, one is created as an incoming, approved
            // return, taking partner tax number and name from the business partner or empty
            // strings.
            if (einv == null)
            {
                var bp = await context.BusinessPartners.AsNoTracking()
                    .FirstOrDefaultAsync(bp => bp.Id == customerId);
                einv = new EInvoice
                {
                    UUID = uuid,
                    InvoiceNumber = invoiceNumber,
                    Type = EInvoiceType.Return,
                    Status = Domain.Entities.Integration.EInvoiceStatus.Approved,
                    Direction = EInvoiceDirection.Incoming,
                    BusinessPartnerId = customerId,
                    PartnerVKN = bp?.TaxNumber ?? "",
                    PartnerName = bp?.CompanyName ?? "",
                    InvoiceDate = invoiceDate,
                    SubTotal = subtotalSum, TaxTotal = taxSum, GrandTotal = total,
                };
                context.EInvoices.Add(einv);
            }
            // These assignments apply to both new and existing rows, linking the record to this
            // sales invoice and clearing any purchase invoice link.
            einv.Type = EInvoiceType.Return;
            einv.InvoiceId = inv.Id;
            einv.PurchaseInvoiceId = null;
            einv.ImportedDate = now;
            // Denetle receives the module, action, table, invoice id, a message with the partner
            // name and formatted total, and the invoice number.
            context.Denetle("eBelge", "Import", "SalesInvoices", inv.Id,
                $"Gelen e-Fatura (satış iade) içeri alındı: {invoiceNumber} — {einv.PartnerName} — {total:N2}", invoiceNumber);

            // The final save writes the lot links on the details, the inventory transactions, the
            // current-account entry and the EInvoice before the commit.
            await context.SaveChangesAsync();
            await tx.CommitAsync();

            // Muhasebe fişi üret; hata olursa içe alma yine başarılı sayılır.
            try
            {
                // Runs only after the commit and only when a posting service is present, so a
                // posting failure cannot undo the import.
                if (_postingService != null)
                    await _postingService.PostSalesInvoiceAsync(inv.Id);
            }
            catch { }

            // The new SalesInvoice Id is returned.
            return Result<int>.Success(inv.Id);
        }
        catch (Exception ex)
        {
            // GetBaseException reports the innermost exception, such as the database error wrapped
            // by a failed save.
            return Result<int>.Failure("Satış iadesi aktarim hatasi: " + ex.GetBaseException().Message);
        }
    }
}
