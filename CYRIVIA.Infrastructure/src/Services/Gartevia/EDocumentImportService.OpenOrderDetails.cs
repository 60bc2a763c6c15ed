/*
 * Fetches a supplier's still-unfilled purchase order lines from undeleted confirmed or partially
 * shipped orders, optionally limited to given orders and products, oldest order first.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

public partial class EDocumentImportService : IEDocumentImportService
{
    private static async Task<List<PurchaseOrderDetail>> QueryOpenOrderDetailsAsync(CyriviaDbContext context, int supplierId, List<int> productIds, IReadOnlyList<int>? purchaseOrderIds)
    {
        var query = context.PurchaseOrderDetails
            .Include(d => d.PurchaseOrder)
            .Where(d => !d.PurchaseOrder.IsDeleted && d.PurchaseOrder.SupplierId == supplierId && (d.PurchaseOrder.Status == OrderStatus.Confirmed || d.PurchaseOrder.Status == OrderStatus.PartialShipped) && d.OrderedQuantity > d.ReceivedQuantity);

        // Non-positive and repeated ids are dropped; null or only invalid ids, e.g. [0, -1], leave
        // the order filter off.
        var poIdsLocal = purchaseOrderIds?.Where(i => i > 0).Distinct().ToList() ?? [];
        if (poIdsLocal.Count > 0)
            query = query.Where(d => poIdsLocal.Contains(d.PurchaseOrderId));
        
        // An empty product list applies no product filter rather than matching nothing.
        if (productIds.Count > 0)
            query = query.Where(d => productIds.Contains(d.ProductId));

        // Results are untracked, so edits to them aren't saved by this context; date, order id and
        // line number give a stable sequence.
        return await query
            .AsNoTracking()
            .OrderBy(d => d.PurchaseOrder.OrderDate)
            .ThenBy(d => d.PurchaseOrderId)
            .ThenBy(d => d.LineNumber)
            .ToListAsync();
    }
}
