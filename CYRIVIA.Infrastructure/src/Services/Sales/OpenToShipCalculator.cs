/*
 * Computes, for each sales order line, how much is still open to ship. It runs two read-only
 * queries in turn on the caller's context: one for ordered quantities and one for shipped
 * quantities summed per line.
 */
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

/// <summary>
/// Sipariş satırlarının sevk edilebilir açık miktarı: sipariş miktarı − iptal edilmemiş
/// irsaliyelerdeki (taslaklar dahil) satır miktarları, en az 0.
/// </summary>
public static class OpenToShipCalculator
{
    public static async Task<Dictionary<int, decimal>> ForLinesAsync(CyriviaDbContext context, List<int> salesOrderDetailIds, CancellationToken ct = default)
    {
        // An empty id list returns an empty map without touching the database.
        if (salesOrderDetailIds.Count == 0) return new();
        var siparis = await context.Set<SalesOrderDetail>().AsNoTracking()
            .Where(d => salesOrderDetailIds.Contains(d.Id))
            .ToDictionaryAsync(d => d.Id, d => d.OrderedQuantity, ct);
        var irsaliyede = await context.Set<DeliveryNoteDetail>().AsNoTracking()
            .Where(d => d.SalesOrderDetailId != null && salesOrderDetailIds.Contains(d.SalesOrderDetailId.Value) && !d.IsDeleted
                        && d.DeliveryNote!.Status != DeliveryNoteStatus.Cancelled && !d.DeliveryNote.IsDeleted)
            .GroupBy(d => d.SalesOrderDetailId!.Value)
            .Select(g => new { g.Key, Miktar = g.Sum(d => d.QuantityShipped) })
            .ToDictionaryAsync(x => x.Key, x => x.Miktar, ct);
        // Ids with no order line are left out of the result, and lines with no delivery note rows
        // subtract 0. Example: ordered 10 and shipped 4 + 8 = 12 gives max(0, −2) = 0.
        return siparis.ToDictionary(s => s.Key, s => Math.Max(0m, s.Value - irsaliyede.GetValueOrDefault(s.Key)));
    }
}
