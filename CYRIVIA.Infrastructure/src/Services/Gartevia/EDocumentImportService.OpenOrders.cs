/*
 * Builds a ranked list of a supplier's purchase orders for choosing which order an imported
 * document's lines should be matched against. One filtered query loads order lines, reserved
 * quantities are then subtracted in memory, and the lines are grouped per order into summary
 * records. Orders with nothing left to receive are kept only when they contain a requested
 * product, so they can be shown as already full.
 */
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

public partial class EDocumentImportService : IEDocumentImportService
{
    /// <summary>
    /// Tedarikçinin durum 1/2/4 olan siparişlerini bulur. Bir sipariş, eksik
    /// teslim kalemi varsa ya da son 120 gün içinde verilmişse dikkate alınır.
    /// Kalan miktar, rezerve edilen miktarlar düşülerek hesaplanır. Açık kalemi
    /// olmayan siparişler yalnızca talep edilen ürünlerden birini içeriyorsa
    /// listelenir. Sıralama: önce açık siparişler, sonra eşleşen kalem sayısı
    /// (çoktan aza), sipariş tarihi ve sipariş kimliği.
    /// </summary>
    public async Task<List<OpenPurchaseOrderInfo>> OpenOrdersForProductsAsync(int supplierId, IEnumerable<int>? productIds, CancellationToken ct)
    {
        // A null productIds becomes an empty list, so fully consumed orders are then never listed;
        // Distinct drops repeated ids.
        var pids = productIds?.Distinct().ToList() ?? [];
        // The context comes from the factory and is disposed when the method returns.
        using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        var pencereBaslangic = DateTime.Today.AddDays(-120);
        // Lines still short of their ordered quantity pass whatever their age, while fully
        // received lines pass only inside the window. An older order therefore contributes only
        // its outstanding lines to its group.
        var rows = await db.PurchaseOrderDetails
            .Where(d => !d.PurchaseOrder.IsDeleted
                        && d.PurchaseOrder.SupplierId == supplierId
                        && (d.PurchaseOrder.Status == OrderStatus.Confirmed || d.PurchaseOrder.Status == OrderStatus.InProgress || d.PurchaseOrder.Status == OrderStatus.Delivered)
                        && (d.OrderedQuantity > d.ReceivedQuantity
                            || d.PurchaseOrder.OrderDate >= pencereBaslangic))
            .Select(d => new
            {
                d.Id,
                d.PurchaseOrderId,
                OrderNumber = d.PurchaseOrder.OrderNumber,
                d.PurchaseOrder.OrderDate,
                d.ProductId,
                ProductCode = d.Product.ProductCode,
                UnitCode = d.Unit.UnitCode,
                d.OrderedQuantity,
                d.ReceivedQuantity
            })
            .AsNoTracking()
            .OrderBy(x => x.OrderDate).ThenBy(x => x.PurchaseOrderId)
            .ToListAsync(ct);

        // Reserved quantities are keyed by order line id, and a line with no entry counts as zero.
        var rezerve = await QueryReservedByOrderDetailAsync(db, rows.Select(x => x.Id), ct);
        // Remaining can go negative or to zero: ordered 100, received 60 and reserved 40 gives 0,
        // so the line is not open.
        var kayitlar = rows
            .Select(x => new { x.PurchaseOrderId, x.OrderNumber, x.OrderDate,
                x.ProductId, x.ProductCode, x.UnitCode, x.OrderedQuantity,
                Remaining = x.OrderedQuantity - x.ReceivedQuantity - rezerve.GetValueOrDefault(x.Id) })
            .ToList();

        var liste = new List<OpenPurchaseOrderInfo>();
        // GroupBy keeps the date-sorted row order, so First() within a group is read from that
        // order's own rows.
        foreach (var group in kayitlar.GroupBy(x => x.PurchaseOrderId))
        {
            var acikKalanlar = group.Where(x => x.Remaining > 0).ToList();
            var tamamlandi = acikKalanlar.Count == 0;
            if (!tamamlandi || group.Count(x => pids.Contains(x.ProductId)) > 0)
                liste.Add(new OpenPurchaseOrderInfo
                {
                    Id = group.Key,
                    OrderNumber = group.First().OrderNumber,
                    OrderDate = group.First().OrderDate,
                    OpenLineCount = acikKalanlar.Count,
                    MatchedLineCount = tamamlandi ? 0 : acikKalanlar.Count(x => pids.Contains(x.ProductId)),
                    RemainingSummary = tamamlandi
                        ? string.Join(" · ", group.Where(x => pids.Contains(x.ProductId)).Take(6)
                            .Select(x => $"{x.ProductCode}: sipariş {x.OrderedQuantity:N0} {x.UnitCode} — KALAN YOK"))
                        : string.Join(" · ", acikKalanlar.Take(6)
                            .Select(x => $"{x.ProductCode}: kalan {x.Remaining:N0} {x.UnitCode}"))
                          + (acikKalanlar.Count > 6 ? " · …" : ""),
                    IsFull = tamamlandi
                });
        }
        // Sorting on the bool puts false (open orders) before true (full orders).
        return liste.OrderBy(o => o.IsFull).ThenByDescending(o => o.MatchedLineCount)
            .ThenBy(o => o.OrderDate).ThenBy(o => o.Id).ToList();
    }
}
