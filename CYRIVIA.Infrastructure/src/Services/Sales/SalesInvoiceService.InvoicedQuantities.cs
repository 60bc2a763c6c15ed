/*
 * Keeps the invoiced quantities on delivery-note and sales-order lines in step with one sales
 * invoice, then rolls them up into header percentages and fully-invoiced flags. It first walks the
 * invoice's linked lines, updates each matching detail row and collects the parent ids. It then
 * reloads each parent with its details and recalculates it. Changes are only tracked on the
 * context here; saving them is left to the caller.
 */
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Sales;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

public partial class SalesInvoiceService : ISalesInvoiceService
{
    /// <summary>
    /// Faturanın irsaliyeye bağlı kalemlerinin miktarını bağlı irsaliye ve sipariş kalemlerinin
    /// faturalanan miktarına işaretle (+1 / -1) ekler; miktar sıfırın altına düşmez. Ardından
    /// etkilenen irsaliye ve siparişlerin faturalanma yüzdesini ve tamamen faturalandı
    /// bayrağını yeniden hesaplar.
    /// </summary>
    private async Task AdjustLinkedInvoicedQuantitiesAsync(int invoiceId, int sign, CancellationToken ct)
    {
        var lines = await _context.Set<SalesInvoiceDetail>()
            .Where(d => d.SalesInvoiceId == invoiceId && d.DeliveryNoteDetailId != null)
            .ToListAsync(ct);
        // An invoice with no delivery-note-linked lines leaves every quantity and header
        // untouched.
        if (lines.Count == 0) return;

        // The sets remove duplicates, so each header is recomputed once even when several invoice
        // lines point at it.
        var deliveryNoteIds = new HashSet<int>();
        var salesOrderIds = new HashSet<int>();

        foreach (var line in lines)
        {
            var deliveryNoteDetail = await _context.Set<DeliveryNoteDetail>()
                .FirstOrDefaultAsync(x => x.Id == line.DeliveryNoteDetailId!.Value, ct);
            // A missing delivery-note detail skips the whole line, including its sales-order
            // detail.
            if (deliveryNoteDetail == null) continue;

            // The clamp stops a reversal going negative: with 3 invoiced, sign -1 and quantity 5,
            // the result is max(0, -2) = 0.
            deliveryNoteDetail.InvoicedQuantity = Math.Max(0m, deliveryNoteDetail.InvoicedQuantity + sign * line.Quantity);
            deliveryNoteIds.Add(deliveryNoteDetail.DeliveryNoteId);

            if (line.SalesOrderDetailId.HasValue)
            {
                var salesOrderDetail = await _context.Set<SalesOrderDetail>()
                    .FirstOrDefaultAsync(x => x.Id == line.SalesOrderDetailId!.Value, ct);
                if (salesOrderDetail != null)
                {
                    salesOrderDetail.InvoicedQuantity = Math.Max(0m, salesOrderDetail.InvoicedQuantity + sign * line.Quantity);
                    salesOrderIds.Add(salesOrderDetail.SalesOrderId);
                }
            }
        }

        foreach (var dnId in deliveryNoteIds)
        {
            // Tracking queries return the detail instances already changed above, so the sums
            // include the new quantities.
            var note = await _context.DeliveryNotes
                .Include(x => x.Details)
                .FirstOrDefaultAsync(x => x.Id == dnId, ct);
            if (note == null) continue;

            var shipped = note.Details.Sum(x => x.QuantityShipped);
            var invoiced = note.Details.Sum(x => x.InvoicedQuantity);
            // With 8 shipped and 3 invoiced, the result is 37.5; zero shipped gives 0 and never
            // counts as fully invoiced.
            note.InvoicedPercentage = shipped > 0m ? Math.Round(invoiced / shipped * 100m, 2) : 0m;
            // The 0.0001 tolerance lets 9.99995 invoiced against 10 count as full despite decimal
            // rounding.
            note.IsFullyInvoiced = shipped > 0m && invoiced >= shipped - 0.0001m;
        }

        foreach (var orderId in salesOrderIds)
        {
            var order = await _context.SalesOrders
                .Include(x => x.Details)
                .FirstOrDefaultAsync(x => x.Id == orderId, ct);
            if (order == null) continue;

            // The same rollup as for delivery notes, measured against ordered rather than shipped
            // quantity.
            var ordered = order.Details.Sum(x => x.OrderedQuantity);
            var invoiced = order.Details.Sum(x => x.InvoicedQuantity);
            order.InvoicedPercentage = ordered > 0m ? Math.Round(invoiced / ordered * 100m, 2) : 0m;
            order.IsFullyInvoiced = ordered > 0m && invoiced >= ordered - 0.0001m;
        }
    }
}
