/*
 * Builds the linked-orders view for one goods receipt. It reads the receipt's lines together with
 * their order-detail and purchase-order data, then groups them by purchase order into
 * LinkedOrderGroup objects, each holding per-detail LinkedOrderLine rows. If the header's purchase
 * order has no receipt lines pointing at it, that order is loaded separately and shown first as a
 * header-only group. Lines without an order detail are gathered into one trailing unlinked group.
 * The finished list replaces LinkedOrders and sets HasLinkedOrders.
 */
using System.Collections.ObjectModel;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.Purchasing;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

public partial class GoodsReceiptDetailViewModel : PageViewModel
{
    private async Task LoadLinkedOrdersAsync()
    {
        // ReceiptId and PurchaseOrderId are copied once, so every query and the header comparison
        // below use the same values even if the properties change during the awaits.
        var receiptId = ReceiptId;
        var headerOrderId = PurchaseOrderId;
        // A fresh context is created for this load and disposed when the method returns; all
        // queries are no-tracking reads.
        await using var context = await _contextFactory.CreateDbContextAsync();

        // Each optional navigation is null-checked inside the projection, so a line without an
        // order detail gets null order fields and ends up in the unlinked group.
        var rows = await context.GoodsReceiptDetails.AsNoTracking()
            .Where(d => d.ReceiptId == receiptId)
            .OrderBy(d => d.LineNumber)
            .Select(d => new
            {
                d.OrderDetailId,
                OrderId = d.OrderDetail != null ? (int?)d.OrderDetail.PurchaseOrderId : null,
                OrderNumber = d.OrderDetail != null ? d.OrderDetail.PurchaseOrder.OrderNumber : null,
                OrderDate = d.OrderDetail != null ? (DateTime?)d.OrderDetail.PurchaseOrder.OrderDate : null,
                OrderStatus = d.OrderDetail != null ? (Domain.Enums.OrderStatus?)d.OrderDetail.PurchaseOrder.Status : null,
                OrderedQuantity = d.OrderDetail != null ? (decimal?)d.OrderDetail.OrderedQuantity : null,
                OrderTotalReceived = d.OrderDetail != null ? (decimal?)d.OrderDetail.ReceivedQuantity : null,
                d.ProductId,
                ProductCode = d.Product != null ? d.Product.ProductCode : "",
                ProductName = d.Product != null ? d.Product.ProductName : "",
                UnitName = d.Unit != null ? d.Unit.UnitName : "",
                UnitCode = d.Unit != null ? d.Unit.UnitCode : null,
                d.ReceivedQuantity
            })
            .ToListAsync();

        var groups = new List<LinkedOrderGroup>();
        // Only rows with an order are grouped here, one group per OrderId, ordered by the order
        // number of each group's first row, ignoring case.
        foreach (var orderGroup in rows.Where(r => r.OrderId.HasValue).GroupBy(r => r.OrderId!.Value).OrderBy(g => g.First().OrderNumber, StringComparer.OrdinalIgnoreCase))
        {
            var first = orderGroup.First();
            groups.Add(new LinkedOrderGroup
            {
                OrderId = orderGroup.Key,
                OrderNumber = first.OrderNumber ?? "—",
                OrderDate = first.OrderDate,
                OrderStatusText = first.OrderStatus.HasValue ? Domain.Terminology.PurchaseOrderStatusText.Coz(first.OrderStatus!.Value) : "—",
                IsHeaderLinked = headerOrderId == orderGroup.Key,
                ReceivedSummary = Helpers.UnitSummaryHelper.Format(orderGroup.Select(x => (x.ReceivedQuantity, x.UnitCode))),
                Lines = new ObservableCollection<LinkedOrderLine>(orderGroup
                    .GroupBy(r => r.OrderDetailId!.Value)
                    .Select(od =>
                    {
                        // Rows are merged per order detail. The received value sums this receipt's
                        // rows, while the remaining value is the detail's ordered quantity minus
                        // its total received. For example, ordered 10 and total received 6 with
                        // receipt rows of 2 and 1 gives 3 here and 4 remaining; it is null if
                        // either detail quantity is null.
                        var first = od.First();
                        return new LinkedOrderLine(first.ProductId, first.ProductCode, first.ProductName, first.UnitName,
                            first.OrderedQuantity, od.Sum(x => x.ReceivedQuantity),
                            first.OrderTotalReceived, first.OrderedQuantity.HasValue && first.OrderTotalReceived.HasValue
                                ? first.OrderedQuantity.Value - first.OrderTotalReceived.Value : null);
                    })
                    .OrderBy(x => x.ProductCode, StringComparer.OrdinalIgnoreCase))
            });
        }

        // This runs only when the header names an order that no receipt line points at, so that
        // order still appears.
        if (headerOrderId.HasValue && groups.All(g => g.OrderId != headerOrderId))
        {
            var headerPo = await context.PurchaseOrders.AsNoTracking()
                .Where(o => o.Id == headerOrderId.Value)
                .Select(o => new { o.OrderNumber, o.OrderDate, o.Status })
                .FirstOrDefaultAsync();
            // If the header order id matches no purchase order, no group is added.
            if (headerPo is not null)
            {
                var headerLines = await context.PurchaseOrderDetails.AsNoTracking()
                    .Where(d => d.PurchaseOrderId == headerOrderId.Value)
                    .OrderBy(d => d.LineNumber)
                    .Select(d => new
                    {
                        d.ProductId,
                        ProductCode = d.Product != null ? d.Product.ProductCode : "",
                        ProductName = d.Product != null ? d.Product.ProductName : "",
                        UnitName = d.Unit != null ? d.Unit.UnitName : "",
                        d.OrderedQuantity,
                        d.ReceivedQuantity
                    })
                    .ToListAsync();
                // Inserted at index 0 so it comes before the sorted groups. Its lines show zero
                // received on this receipt, and remaining is ordered minus the detail's own
                // received quantity.
                groups.Insert(0, new LinkedOrderGroup
                {
                    OrderId = headerOrderId.Value,
                    OrderNumber = headerPo.OrderNumber,
                    OrderDate = headerPo.OrderDate,
                    OrderStatusText = Domain.Terminology.PurchaseOrderStatusText.Coz(headerPo.Status),
                    IsHeaderLinked = true,
                    IsHeaderOnly = true,
                    ReceivedSummary = "—",
                    Lines = new ObservableCollection<LinkedOrderLine>(headerLines.Select(l =>
                        new LinkedOrderLine(l.ProductId, l.ProductCode, l.ProductName, l.UnitName,
                            l.OrderedQuantity, 0, l.ReceivedQuantity, l.OrderedQuantity - l.ReceivedQuantity)))
                });
            }
        }

        // These rows have no order detail and are merged per product, with their quantities
        // summed.
        var unlinkedRows = rows.Where(r => !r.OrderId.HasValue).ToList();
        if (unlinkedRows.Count > 0)
        {
            var unlinkedLines = new ObservableCollection<LinkedOrderLine>(unlinkedRows
                .GroupBy(r => r.ProductId)
                .Select(od =>
                {
                    var first = od.First();
                    return new LinkedOrderLine(first.ProductId, first.ProductCode, first.ProductName, first.UnitName,
                        null, od.Sum(x => x.ReceivedQuantity), null, null);
                })
                .OrderBy(x => x.ProductCode, StringComparer.OrdinalIgnoreCase));
            // The unlinked group is added last with OrderId 0 and IsUnlinked set. Its order number
            // and status fields hold fixed captions instead of order data.
            groups.Add(new LinkedOrderGroup
            {
                OrderId = 0,
                OrderNumber = "Siparişsiz / Fazla Teslim",
                OrderDate = null,
                OrderStatusText = "Satırı siparişe bağlı olmayan kalemler",
                IsUnlinked = true,
                ReceivedSummary = Helpers.UnitSummaryHelper.Format(unlinkedRows.Select(x => (x.ReceivedQuantity, x.UnitCode))),
                Lines = unlinkedLines
            });
        }

        // A new collection is assigned instead of changing the old one, so the UI sees a single
        // replacement.
        LinkedOrders = new ObservableCollection<LinkedOrderGroup>(groups);
        HasLinkedOrders = groups.Count > 0;
    }
}
