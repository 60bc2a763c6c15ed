/*
 * Lists, reads, posts and cancels sales invoices for the current tenant's branch. The two reads
 * project invoices into DTOs: a searchable paged list and a detail view with lines. Posting
 * recomputes line tax, header totals and the exchange rate, takes each line's quantity from one
 * inventory lot, and moves a Draft invoice to Posted. Cancelling gives quantities back to a lot
 * and moves a Posted invoice to Cancelled. Each change runs in one transaction opened on the ops
 * context, so lot changes and the state change are committed or rolled back together.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

public partial class SalesInvoiceService : ISalesInvoiceService
{
    // ──────────────────── Read ────────────────────

    public async Task<PagedResult<SalesInvoiceDto>> GetPagedAsync(
        PaginationParams p, CancellationToken ct = default)
    {
        // The list covers only the current branch and financial year, newest document date first,
        // and is read without tracking.
        var query = ops.SalesInvoices.AsNoTracking()
            .Where(x => x.BranchId == tenant.BranchId && x.FinancialYearId == tenant.FinancialYearId)
            .Include(x => x.BusinessPartner)
            .OrderByDescending(x => x.DocumentDate)
            .AsQueryable();

        // A blank or whitespace search skips the filter; otherwise a row matches when either the
        // invoice number or the partner name contains the text.
        if (!string.IsNullOrWhiteSpace(p.Search))
            query = query.Where(x => x.InvoiceNumber.Contains(p.Search)
                                  || x.BusinessPartner.PartnerName.Contains(p.Search));

        // The count runs on the filtered query before paging, so TotalCount covers every match and
        // not just this page.
        var total = await query.CountAsync(ct);
        // Page numbers start at 1: PageNumber 3 with PageSize 20 skips 40 rows and takes the next
        // 20. The projection is part of the query, so only the mapped columns are read.
        var items = await query
            .Skip((p.PageNumber - 1) * p.PageSize)
            .Take(p.PageSize)
            .Select(x => new SalesInvoiceDto
            {
                SalesInvoiceId = x.SalesInvoiceId,
                InvoiceNumber = x.InvoiceNumber,
                DocumentDate = x.DocumentDate,
                BusinessPartnerName = x.BusinessPartner.PartnerName,
                CurrencyCode = x.CurrencyCode,
                ExchangeRate = x.ExchangeRate,
                TotalAmount = x.TotalAmount,
                TaxAmount = x.TaxAmount,
                BillingDocumentCategory = x.BillingDocumentCategory,
                CancellationFlag = x.CancellationFlag,
                ReferenceDeliveryId = x.ReferenceDeliveryId
            })
            .ToListAsync(ct);

        return new PagedResult<SalesInvoiceDto>
        {
            Items = items,
            TotalCount = total,
            Page = p.PageNumber,
            PageSize = p.PageSize
        };
    }

    public async Task<Result<SalesInvoiceDetailDto>> GetByIdAsync(
        int id, CancellationToken ct = default)
    {
        // The detail lookup filters by branch but not by financial year.
        var x = await ops.SalesInvoices.AsNoTracking()
            .Include(i => i.BusinessPartner)
            .Include(i => i.Items).ThenInclude(d => d.Item)
            .FirstOrDefaultAsync(i => i.SalesInvoiceId == id && i.BranchId == tenant.BranchId, ct);

        // An unknown id and an invoice from another branch give the same failure.
        if (x is null)
            return Result<SalesInvoiceDetailDto>.Failure("Sales invoice not found.");

        var dto = new SalesInvoiceDetailDto
        {
            SalesInvoiceId = x.SalesInvoiceId,
            InvoiceNumber = x.InvoiceNumber,
            InvoiceType = x.InvoiceType,
            DocumentDate = x.DocumentDate,
            PostingDate = x.PostingDate,
            BusinessPartnerName = x.BusinessPartner.PartnerName,
            CurrencyCode = x.CurrencyCode,
            ExchangeRate = x.ExchangeRate,
            SubTotal = x.SubTotal,
            TaxAmount = x.TaxAmount,
            Discount = x.Discount,
            TotalAmount = x.TotalAmount,
            DpAmount = x.DpAmount,
            Status = x.Status,
            IsCompleted = x.IsCompleted,
            CreditMemoFlag = x.CreditMemoFlag,
            CancellationFlag = x.CancellationFlag,
            Items = x.Items.Select(d => new SalesInvoiceItemDto
            {
                SalesInvoiceDetId = d.SalesInvoiceDetId,
                ItemName = d.Item.ItemName,
                LineNo = d.LineNo,
                Quantity = d.Quantity,
                UnitPrice = d.UnitPrice,
                DiscountPercent1 = d.DiscountPercent1,
                TaxAmount = d.TaxAmount,
                LineTotal = d.LineTotal,
                ReferenceDeliveryDetId = d.ReferenceDeliveryDetId
            }).ToList()
        };

        return Result<SalesInvoiceDetailDto>.Success(dto);
    }

    // ──────────────────── Mutations ────────────────────

    /// <summary>
    /// Posts a sales invoice and fires accounting.
    /// </summary>
    public async Task<Result> PostAsync(
        int invoiceId, CancellationToken cancellationToken = default)
    {
        // The invoice is tracked, so changes to its lines and header are written by the
        // SaveChangesAsync call below; the lines must be loaded for ComputeFinancialsAsync.
        var invoice = await ops.SalesInvoices
            .Include(x => x.Items)
            .Include(x => x.BusinessPartner)
            .FirstOrDefaultAsync(x => x.SalesInvoiceId == invoiceId && x.BranchId == tenant.BranchId, cancellationToken);

        if (invoice is null)
            return Result.Failure("Sales invoice not found.");
        // Only Draft invoices pass, so posting the same invoice twice fails before any lot is
        // touched.
        if (invoice.DocumentState != DocumentState.Draft)
            return Result.Failure(
                "Only draft invoices can be posted.");

        await using var tx = await ops.BeginTransactionAsync(cancellationToken);
        try
        {
            // Tax and totals are recomputed on the tracked entities inside the transaction; if
            // this throws, for example because no exchange rate is found, the catch rolls back.
            await ComputeFinancialsAsync(invoice.Items, invoice.Discount, cancellationToken);

            // ── COGS layer consumption ──
            decimal totalCogs = 0m;
            var itemLotPairs = new List<(
                CYRIVIA.Domain.Entities.Sales.SalesInvoiceDetail Detail,
                CYRIVIA.Domain.Entities.Warehouse.InventoryLot Lot)>();

            // For each line, the lot comes from the referenced delivery detail if there is one.
            // Otherwise the oldest lot of the item with stock left is used, limited to the line's
            // warehouse when one is set.
            foreach (var line in invoice.Items)
            {
                CYRIVIA.Domain.Entities.Warehouse.InventoryLot? lot = null;
                if (line.ReferenceDeliveryDetId.HasValue)
                {
                    var deliveryDet = await ops.SalesDeliveryDetails
                        .AsNoTracking()
                        .FirstOrDefaultAsync(
                            d => d.SalesDeliveryDetId == line.ReferenceDeliveryDetId.Value, cancellationToken);

                    // This matches only when the delivery detail exists and has a lot id.
                    if (deliveryDet?.InventoryLotId is long refLotId)
                    {
                        // The referenced lot is used even if it is fully consumed; the draw then
                        // comes out as zero.
                        lot = await ops.InventoryLots
                            .Where(l => l.LotId == refLotId)
                            .FirstOrDefaultAsync(cancellationToken);
                    }
                }

                if (lot is null)
                {
                    lot = await ops.InventoryLots
                        .Where(l =>
                            l.ItemId == line.ItemId
                            && l.ConsumedQty < l.ReceivedQty
                            && (!line.WarehouseId.HasValue || l.WarehouseId == line.WarehouseId.Value))
                        .OrderBy(l => l.ReceivedAt)
                        .FirstOrDefaultAsync(cancellationToken);
                }

                if (lot is not null)
                {
                    // Example: received 100, consumed 90, line quantity 25 gives available 10 and
                    // draw 10. The cost adds 10 × UnitCost and ConsumedQty becomes 100. The other
                    // 15 are not taken from any other lot.
                    var available = lot.ReceivedQty - lot.ConsumedQty;
                    var draw = Math.Min(line.Quantity, available);
                    // The draw is skipped when the lot has nothing left or the line quantity is
                    // zero or less.
                    if (draw > 0)
                    {
                        totalCogs += draw * lot.UnitCost;
                        lot.ConsumedQty += draw;
                    }
                }

                // Each line is paired, in line order, with the lot chosen for it.
                itemLotPairs.Add((line, lot!));
            }

            // Tenant and company ids are set on the header when it is posted, together with the
            // new state and the UTC posting date.
            invoice.DocumentState = DocumentState.Posted;
            invoice.Status = TransactionStatus.Posted;
            invoice.PostingDate = DateTime.UtcNow;
            invoice.TenantId = tenant.TenantId;
            invoice.CompanyId = tenant.CompanyId;

            // One save writes the lot consumption, the recomputed totals and the state change, and
            // the commit then makes them durable together.
            await ops.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);

            return Result.Success();
        }
        catch (Exception ex)
        {
            // The exception text goes back in the failure's list of messages.
            await tx.RollbackAsync(cancellationToken);
            return Result.Failure(
                "Posting failed – transaction rolled back.", new() { ex.Message });
        }
    }

    /// <summary>
    /// Cancels a posted sales invoice and reverses every accounting tie-out.
    /// </summary>
    public async Task<Result> CancelAsync(
        int salesInvoiceId, CancellationToken ct = default)
    {
        // Lines are loaded because each one gives its quantity back to a lot.
        var invoice = await ops.SalesInvoices
            .Include(x => x.Items)
            .FirstOrDefaultAsync(x => x.SalesInvoiceId == salesInvoiceId && x.BranchId == tenant.BranchId, ct);

        if (invoice is null)
            return Result.Failure("Sales invoice not found.");
        // Only Posted invoices can be cancelled, so a second cancel fails before any lot changes.
        if (invoice.DocumentState != DocumentState.Posted)
            return Result.Failure("Only posted invoices can be cancelled.");

        await using var tx = await ops.BeginTransactionAsync(ct);
        try
        {
            // ── Reverse inventory lot consumption (return goods to stock) ──
            foreach (var line in invoice.Items)
            {
                // The lot id is found through the referenced delivery detail, the same way
                // PostAsync does it.
                long? lotId = null;
                if (line.ReferenceDeliveryDetId.HasValue)
                {
                    var deliveryDet = await ops.SalesDeliveryDetails
                        .AsNoTracking()
                        .FirstOrDefaultAsync(
                            d => d.SalesDeliveryDetId == line.ReferenceDeliveryDetId.Value, ct);
                    lotId = deliveryDet?.InventoryLotId;
                }

                if (lotId is long resolvedLotId)
                {
                    var lot = await ops.InventoryLots
                        .FirstOrDefaultAsync(l => l.LotId == resolvedLotId, ct);
                    // The amount returned is capped at what the lot has consumed: consumed 8 and
                    // line quantity 10 leave ConsumedQty at 0.
                    if (lot is not null && lot.ConsumedQty > 0)
                    {
                        lot.ConsumedQty -= Math.Min(line.Quantity, lot.ConsumedQty);
                    }
                }
                else
                {
                    // Without a delivery lot, the newest lot of the item that has some consumption
                    // is chosen, with no warehouse filter.
                    var lot = await ops.InventoryLots
                        .Where(l => l.ItemId == line.ItemId && l.ConsumedQty > 0)
                        .OrderByDescending(l => l.ReceivedAt)
                        .FirstOrDefaultAsync(ct);

                    if (lot is not null)
                    {
                        var qtyToReturn = Math.Min(line.Quantity, lot.ConsumedQty);
                        lot.ConsumedQty -= qtyToReturn;
                    }
                }
            }

            // The flag and both state fields are set together, so the Posted check above rejects
            // any later cancel.
            invoice.DocumentState = DocumentState.Cancelled;
            invoice.Status = TransactionStatus.Cancelled;
            invoice.CancellationFlag = true;

            await ops.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return Result.Success();
        }
        catch
        {
            // The exception is not passed on; the caller gets only the fixed message.
            await tx.RollbackAsync(ct);
            return Result.Failure("Cancellation failed – transaction rolled back.");
        }
    }

    // ───────────────────── Private helpers ─────────────────────

    private async Task<decimal> ResolveExchangeRateAsync(
        string? destCurrency,
        decimal existingRate,
        DateTime? documentDate,
        CancellationToken ct)
    {
        // If no currency is given, the stored rate is kept.
        if (string.IsNullOrEmpty(destCurrency)) return existingRate;

        var localCurrency = await ops.Companies
            .AsNoTracking()
            .Where(c => c.CompanyId == tenant.CompanyId)
            .Select(c => c.CurrencyCode)
            .FirstOrDefaultAsync(ct);

        // The company's currency is compared case-insensitively; a match means the local currency,
        // so the rate is 1.
        if (string.Equals(destCurrency, localCurrency, StringComparison.OrdinalIgnoreCase))
            return 1m;

        // The lookup uses the document date, or UTC now if there is none. A missing rate throws,
        // which makes the surrounding post roll back.
        var lookupDate = documentDate ?? DateTime.UtcNow;
        return await exchangeRates.GetRateAsync(
            tenant.TenantId, destCurrency, lookupDate, ct)
               ?? throw new InvalidOperationException(
                      $"No exchange rate defined for '{destCurrency}' on or before {lookupDate:yyyy-MM-dd}.");
    }

    private async Task ComputeFinancialsAsync(
        IEnumerable<CYRIVIA.Domain.Entities.Sales.SalesInvoiceDetail> lines,
        decimal headerDiscount,
        CancellationToken ct)
    {
        // lineSum is gross quantity × price; the discounts and tax are added up separately so the
        // header can be built from them.
        decimal lineSum = 0m, totalTax = 0m, totalLineDisc = 0m;

        foreach (var d in lines)
        {
            // The two discount percents are added, not compounded: quantity 10, price 50 and
            // discounts 10% and 5% give 500 × 15 / 100 = 75.
            var disc = d.Quantity * d.UnitPrice
                       * ((d.DiscountPercent1 ?? 0m) + (d.DiscountPercent2 ?? 0m)) / 100m;

            string? buyCode = null;
            decimal? buyRate = null;
            if (d.TaxCodeId.HasValue)
            {
                // An unknown tax code id leaves both code and rate null, and they are passed on to
                // the tax rules that way.
                var tax = await ops.TaxCodes
                    .Where(x => x.TaxCodeId == d.TaxCodeId.Value)
                    .Select(x => new { x.TaxCode, x.TaxRate })
                    .FirstOrDefaultAsync(ct);
                buyCode = tax?.TaxCode;
                buyRate = tax?.TaxRate;
            }

            // Tax is worked out on the amount after discount, 500 − 75 = 425 in the example, and
            // the result is stored on the line.
            d.TaxAmount = await taxRules.ComputeLineTaxAsync(
                tenant.TenantId, tenant.CompanyId,
                buyCode, buyRate,
                (d.Quantity * d.UnitPrice) - disc,
                ct);
            // In the example, LineTotal is 425 plus that line's tax.
            d.LineTotal = (d.Quantity * d.UnitPrice) - disc + d.TaxAmount;

            lineSum += d.Quantity * d.UnitPrice;
            totalTax += d.TaxAmount;
            totalLineDisc += disc;
        }

        // The header is reached through the first line's navigation; with no lines, the header
        // totals and rate stay as they were.
        var invoice = lines.FirstOrDefault()?.SalesInvoice;

        if (invoice is CYRIVIA.Domain.Entities.Sales.SalesInvoice inv)
        {
            inv.ExchangeRate = await ResolveExchangeRateAsync(
                inv.CurrencyCode, inv.ExchangeRate, inv.DocumentDate, ct);
        }

        if (invoice is not null)
        {
            // Example: lineSum 500, line discount 75, tax 42.5 and header discount 20 give
            // SubTotal 425, TaxAmount 42.5, Discount 95 and NetTotal 447.5.
            invoice.SubTotal = lineSum - totalLineDisc;   // net of item-level disc only
            invoice.TaxAmount = totalTax;
            invoice.Discount = totalLineDisc + headerDiscount;
            invoice.NetTotal = lineSum - totalLineDisc + totalTax - headerDiscount;
        }
    }

    /// <summary>
    /// Returns the credit account from the partner's ArAccountId and the debit account found by the
    /// AR code. It returns null when the partner is not found or has no AR account.
    /// </summary>
    private async Task<(int creditCoaId, int debitCoaId)?> ResolveArCreditNoteCoaAsync(
        long customerId, int fiscalYearId, CancellationToken ct)
    {
        var customer = await ops.BusinessPartners
            .AsNoTracking()
            .Where(b => b.BusinessPartnerId == customerId)
            .Select(b => new { b.ArAccountId })
            .FirstOrDefaultAsync(ct);

        if (customer?.ArAccountId is not int creditCoaId)
            return null;

        var debitCoa = await account.FindByCodeAsync(
            tenant.TenantId, tenant.CompanyId, fiscalYearId, tenant.BranchId,
            AccountingCodes.Ar, ct);

        // If no account with the AR code exists for this tenant, company, year and branch, this
        // throws instead of returning a partial pair.
        var debitCoaId = debitCoa?.CoaId
            ?? throw new InvalidOperationException(
                $"Cannot post Credit Note: the '{AccountingCodes.Ar}' (Accounts Receivable) COA account " +
                "could not be found. Please configure your chart of accounts before creating Credit Notes.");

        return (creditCoaId, debitCoaId);
    }
}
