/*
 * Fills the invoice being created from one of two sources: the selected delivery notes or a single
 * selected sales order. The delivery-note path fetches each note, loads each sales order it
 * references once, and uses those orders for prices, discounts and tax rates. The first order that
 * loads also sets the currency, exchange rate and payment term. The sales-order path copies the
 * header from the order and builds lines only for quantities not yet invoiced. Both paths build
 * each line the same way: they initialise the filtered products, apply package options, set the
 * quantity with the pack size, recalculate, and add the line to InvoiceLines.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.MDM;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Views.Sales;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using CYRIVIA.Domain.Entities;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateSalesInvoiceViewModel : PageViewModel, INavigationGuard
{
    /// <summary>
    /// Delivery notes that fail to load are skipped. Customer fields are overwritten by each note
    /// that loads, so the last one decides them.
    /// </summary>
    public async Task LoadFromDeliveryNotesAsync()
    {
        // One counter is shared by all notes, so lines are numbered 1..n without restarting for
        // each note.
        int invoiceLineNumber = 1;

        // Clears values from any earlier load so they cannot carry over into this invoice.
        _sourceSalesOrderId = null;
        _sourceCustomerBranchId = null;
        // Set only when a loaded order's payment term matches an entry in PaymentTerms. The final
        // call passes a term id only in that case.
        bool hasSourcePaymentTerm = false;
        var allCustomerBranchIds = new List<int?>();
        // Keyed by sales order detail id, not order id. It is later matched against each delivery
        // detail's SalesOrderDetailId.
        var sourceOrdersById = new Dictionary<int, SalesOrderDetailDto>();
        // An order id is recorded only after it loads, so an order that failed for one note is
        // tried again for a later note.
        var loadedOrderIds = new HashSet<int>();
        // Ensures that only the first successfully loaded order sets the currency, exchange rate
        // and payment term.
        bool currencyApplied = false;

        foreach (var deliveryNote in SelectedDeliveryNotes)
        {
            var dnResult = await _deliveryNoteService.GetDeliveryNoteByIdAsync(deliveryNote.Id);
            if (!dnResult.IsSuccess || dnResult.Data == null) continue;

            var dn = dnResult.Data;

            SelectedCustomerName = dn.CustomerName;
            SelectedCustomerId = dn.CustomerId;
            allCustomerBranchIds.Add(dn.CustomerBranchId);

            // Dispatch date and number come from the first note that has them, unlike the customer
            // fields.
            if (DispatchDate == null)
                DispatchDate = dn.DeliveryDate;

            if (DispatchNumber == null)
                DispatchNumber = dn.DeliveryNoteNumber;

            // Keeps the first non-null order id. A note without one leaves the field open for
            // later notes.
            if (_sourceSalesOrderId == null)
                _sourceSalesOrderId = dn.SalesOrderId;

            var orderIds = new List<int>();
            if (dn.SalesOrderId.HasValue)
                orderIds.Add(dn.SalesOrderId.Value);

            // Entries are separated by commas, and entries that are not integers are dropped: "12,
            // x, 15" yields 12 and 15.
            if (!string.IsNullOrWhiteSpace(dn.SalesOrderIds))
            {
                orderIds.AddRange(dn.SalesOrderIds
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(item => int.TryParse(item, out var parsedId) ? parsedId : (int?)null)
                    .Where(id => id.HasValue)
                    .Select(id => id!.Value));
            }

            // Distinct handles an id that appears both in SalesOrderId and in the list.
            foreach (var orderId in orderIds.Distinct())
            {
                if (loadedOrderIds.Contains(orderId))
                    continue;

                var orderResult = await _salesOrderService.GetOrderByIdAsync(orderId);
                if (!orderResult.IsSuccess || orderResult.Data == null)
                    continue;

                loadedOrderIds.Add(orderId);
                var order = orderResult.Data;

                // Details with an id of zero or less are ignored. TryAdd keeps the first detail
                // seen for each id.
                foreach (var detail in order.Details.Where(d => d.Id > 0))
                    sourceOrdersById.TryAdd(detail.Id, detail);

                if (!currencyApplied)
                {
                    currencyApplied = true;
                    if (order.CurrencyId > 0)
                        SelectedCurrency = Currencies.FirstOrDefault(c => c.Id == order.CurrencyId) ?? SelectedCurrency;

                    // IsForeignCurrency is read after SelectedCurrency has been changed, so this
                    // check depends on the currency set just above.
                    if (order.ExchangeRate > 0 && IsForeignCurrency)
                        ExchangeRate = order.ExchangeRate;

                    if (order.PaymentTermId.HasValue)
                    {
                        var orderPaymentTerm = PaymentTerms.FirstOrDefault(pt => pt.Id == order.PaymentTermId.Value);
                        if (orderPaymentTerm != null)
                        {
                            SelectedPaymentTerm = orderPaymentTerm;
                            hasSourcePaymentTerm = true;
                        }
                    }
                }
            }

            // Package definitions must be loaded before ApplyPackageOptionsToInvoiceLine runs for
            // these products.
            await EnsurePackageDefinitionsLoadedAsync(dn.Details.Select(d => d.ProductId));

            foreach (var detail in dn.Details)
            {
                // Details with nothing left to invoice produce no line.
                if (detail.OpenToInvoice <= 0) continue;

                var product     = Products.FirstOrDefault(p => p.Id == detail.ProductId);
                var tax         = Taxes.FirstOrDefault(t => t.IsDefault) ?? Taxes.FirstOrDefault();
                // Pack size uses the delivery detail's UnitsPerCase if it is positive, otherwise
                // the product's PackQuantity, otherwise 1. For example, UnitsPerCase 0 with a
                // product pack of 12 gives 12.
                var packQuantity = detail.UnitsPerCase is > 0
                    ? detail.UnitsPerCase
                    : product?.PackQuantity;
                int packQuantityValue = packQuantity ?? 1;

                SalesOrderDetailDto? sourceOrderDetail = null;
                if (detail.SalesOrderDetailId.HasValue)
                    sourceOrdersById.TryGetValue(detail.SalesOrderDetailId.Value, out sourceOrderDetail);

                // Fiyat SO'dan; o da yoksa ürün kataloğundan
                decimal unitPrice = sourceOrderDetail?.UnitPrice
                    ?? product?.ListPrice ?? 0;
                decimal discountPct = sourceOrderDetail?.DiscountPercentage ?? 0;
                // Uses the order detail's rate if it is positive, otherwise the default tax's
                // rate, otherwise 20. The same rate and fallback tax are passed to
                // VergiIdOranaGore to pick TaxId.
                decimal sourceTaxRate = sourceOrderDetail is { TaxRate: > 0 }
                    ? sourceOrderDetail.TaxRate
                    : tax?.Rate ?? 20;

                var line = new InvoiceLineItem
                {
                    LineNumber         = invoiceLineNumber++,
                    DeliveryNoteDetailId = detail.Id,
                    SalesOrderDetailId = detail.SalesOrderDetailId,
                    ProductId          = detail.ProductId,
                    ProductCode        = detail.ProductCode,
                    ProductName        = detail.ProductName,
                    UnitId             = detail.UnitId,
                    UnitCode           = detail.UnitCode,
                    UnitPrice          = unitPrice,
                    DiscountPercent    = discountPct,
                    TaxId              = VergiIdOranaGore(sourceTaxRate, tax),
                    TaxRate            = sourceTaxRate,
                    InventoryLotId     = detail.InventoryLotId,
                    LotNumber          = detail.LotNumber,
                    ExpiryDate         = detail.ExpiryDate,
                    AvailableProducts  = Products,
                    AvailableUnits     = Units,
                    AvailableTaxes     = Taxes
                };
                line.InitializeFilteredProducts();
                ApplyPackageOptionsToInvoiceLine(line, detail.PackageDefinitionId, true);
                line.SetQuantityWithKoliAdet(detail.OpenToInvoice, packQuantityValue);
                // Recalculate runs after the price, package and quantity are set, so the line
                // totals reflect them.
                line.Recalculate();
                InvoiceLines.Add(line);
            }
        }

        // With several notes, the number becomes a comma-joined list of every selected note's
        // number, including notes that failed to load.
        if (SelectedDeliveryNotes.Count > 1)
            DispatchNumber = string.Join(", ", SelectedDeliveryNotes.Select(d => d.DeliveryNoteNumber));

        // A branch is kept only if every loaded note has the same one, with null counted as a
        // value. [3,3] gives 3, and [3,null] gives null. An empty list gives a count of 0, so the
        // index is never read.
        _sourceCustomerBranchId = allCustomerBranchIds.Distinct().Count() == 1
            ? allCustomerBranchIds[0]
            : null;

        // The payment term id is passed only when it came from a source order; otherwise null is
        // passed.
        await ApplySourceCustomerAndTermAsync(
            SelectedCustomerId,
            hasSourcePaymentTerm ? SelectedPaymentTerm?.Id : null);
    }

    /// <summary>
    /// Returns without changes if no order is selected or the order fails to load.
    /// </summary>
    public async Task LoadFromSalesOrderAsync()
    {
        if (SelectedOrder == null) return;

        var orderResult = await _salesOrderService.GetOrderByIdAsync(SelectedOrder.Id);
        if (!orderResult.IsSuccess || orderResult.Data == null) return;

        var order = orderResult.Data;

        SelectedCustomerName = order.CustomerName;
        SelectedCustomerId = order.CustomerId;
        _sourceCustomerBranchId = order.CustomerBranchId;
        // Here the customer and payment term are applied before the currency, whereas the
        // delivery-note path sets the currency first.
        await ApplySourceCustomerAndTermAsync(order.CustomerId, order.PaymentTermId);
        if (order.CurrencyId > 0)
            SelectedCurrency = Currencies.FirstOrDefault(c => c.Id == order.CurrencyId) ?? SelectedCurrency;

        if (order.ExchangeRate > 0 && IsForeignCurrency)
            ExchangeRate = order.ExchangeRate;

        await EnsurePackageDefinitionsLoadedAsync(order.Details.Select(d => d.ProductId));

        int invoiceLineNum = 1;
        // Besides IsFullyInvoiced, each detail must also have a positive remainder: ordered 10 and
        // invoiced 4 gives a line for 6.
        foreach (var detail in order.Details.Where(d => !d.IsFullyInvoiced))
        {
            var remainingQty = detail.OrderedQuantity - detail.InvoicedQuantity;
            if (remainingQty <= 0) continue;

            var defaultTax  = Taxes.FirstOrDefault(t => t.IsDefault) ?? Taxes.FirstOrDefault();
            var selProduct  = Products.FirstOrDefault(p => p.Id == detail.ProductId);
            // Uses the same pack-size fallback as the delivery-note path: UnitsPerCase, then
            // PackQuantity, then 1.
            var packQuantity = detail.UnitsPerCase is > 0
                ? detail.UnitsPerCase
                : selProduct?.PackQuantity;
            int packQuantityValue = packQuantity ?? 1;

            var line = new InvoiceLineItem
            {
                LineNumber      = invoiceLineNum++,
                SalesOrderDetailId = detail.Id,
                ProductId       = detail.ProductId,
                ProductCode     = detail.ProductCode,
                ProductName     = detail.ProductName,
                UnitId          = detail.UnitId,
                UnitCode        = detail.UnitCode,
                UnitPrice       = detail.UnitPrice,
                DiscountPercent = detail.DiscountPercentage,
                TaxId           = VergiIdOranaGore(detail.TaxRate > 0 ? detail.TaxRate : defaultTax?.Rate ?? 20, defaultTax),
                TaxRate         = detail.TaxRate > 0 ? detail.TaxRate : (defaultTax?.Rate ?? 20),
                AvailableProducts = Products,
                AvailableUnits    = Units,
                AvailableTaxes    = Taxes
            };
            line.InitializeFilteredProducts();
            ApplyPackageOptionsToInvoiceLine(line, detail.PackageDefinitionId, true);
            line.SetQuantityWithKoliAdet(remainingQty, packQuantityValue);
            line.Recalculate();
            InvoiceLines.Add(line);
        }
    }
}
