/*
 * Works out how much usable stock each completion component has in the chosen source warehouse, in
 * the component's own unit. Free quantities of approved, unexpired lots are summed per product and
 * unit, the selected order's own open reservations are added back, and each total is converted
 * into the component unit. Components with stock in a unit that cannot be converted are flagged,
 * and the results are written onto the component objects.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Helpers;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Production
{
    public partial class ProductionOrdersViewModel : PageViewModel
    {
        private async Task LoadCompletionAvailableStocksAsync()
        {
            // With no components or no warehouse, nothing is computed and components keep their
            // previous values.
            if (CompletionComponents.Count == 0 || SelectedCompletionSourceWarehouseId == null)
                return;

            var wh = SelectedCompletionSourceWarehouseId.Value;
            // A selected candidate's product takes priority over the primary one; Distinct means
            // each product is queried once.
            var ids = CompletionComponents
                .Select(c => c.SelectedCandidate?.ProductId ?? c.PrimaryProductId)
                .Distinct()
                .ToList();
            await using var db = await _contextFactory.CreateDbContextAsync();
            var now = DateTime.Now;
            // Free quantity is available minus reserved. A lot with no expiry date counts as never
            // expiring.
            var stocks = await db.InventoryLots.AsNoTracking()
                .Where(l => ids.Contains(l.ProductId) && l.WarehouseId == wh
                    && l.QualityStatus == QualityStatus.Approved && l.AvailableQuantity > 0
                    && (l.ExpiryDate == null || l.ExpiryDate >= now))
                .GroupBy(l => new { l.ProductId, l.UnitId })
                .Select(g => new { g.Key.ProductId, g.Key.UnitId, Qty = g.Sum(x => x.AvailableQuantity - x.ReservedQuantity) })
                .ToListAsync();
            if (SelectedItem != null)
            {
                var ordId = SelectedItem.Id;
                // Open reservations held by this order were subtracted as reserved, yet the order
                // may still use them, so they are added back. For example, available 10 and
                // reserved 4, of which 3 are this order's, gives 6 + 3 = 9.
                var kendiRezerv = await db.ProductionOrderReservations.AsNoTracking()
                    .Where(r => r.ProductionOrderId == ordId && r.ReleasedDate == null)
                    .Join(db.InventoryLots.AsNoTracking().Where(l => l.WarehouseId == wh),
                        r => r.InventoryLotId, l => l.Id,
                        (r, l) => new { l.ProductId, l.UnitId, r.Quantity })
                    .GroupBy(x => new { x.ProductId, x.UnitId })
                    .Select(g => new { g.Key.ProductId, g.Key.UnitId, Qty = g.Sum(x => x.Quantity) })
                    .ToListAsync();
                // Product and unit pairs found only in reservations are appended as rows of their
                // own.
                if (kendiRezerv.Count > 0)
                    stocks = stocks.Select(x => new
                        {
                            x.ProductId,
                            x.UnitId,
                            Qty = x.Qty + kendiRezerv.Where(k => k.ProductId == x.ProductId && k.UnitId == x.UnitId).Sum(k => k.Qty)
                        })
                        .Concat(kendiRezerv.Where(x => !stocks.Any(m => m.ProductId == x.ProductId && m.UnitId == x.UnitId))
                            .Select(x => new { x.ProductId, x.UnitId, x.Qty }))
                        .ToList();
            }
            var convs = await db.ProductUnitConversions.AsNoTracking()
                .Where(c => ids.Contains(c.ProductId))
                .ToListAsync();
            var units = await db.Units.AsNoTracking().ToListAsync();
            foreach (var component in CompletionComponents)
            {
                var pid = component.SelectedCandidate?.ProductId ?? component.PrimaryProductId;
                decimal totalAvail = 0;
                bool hasConv = true;
                // Depodan gelen (filtre/lot aktif) satırları topla
                foreach (var add in stocks.Where(x => x.ProductId == pid))
                {
                    if (add.UnitId == component.UnitId)
                    {
                        totalAvail += add.Qty;
                    }
                    else
                    {
                        // The quantity is divided by this factor, taken as lot units per one
                        // component unit, so a factor of 12 turns 24 into 2.
                        var conv = UnitConversionHelper.Convert(1, component.UnitId, add.UnitId,
                            convs.Where(c => c.ProductId == pid).ToList(), units);
                        // A null or non-positive factor drops that row and flags the component,
                        // while other rows still count.
                        if (conv is > 0) totalAvail += add.Qty / conv.Value;
                        else hasConv = false;
                    }
                }
                component.AvailableQuantity = totalAvail;
                component.HasConversionIssue = !hasConv;
            }
        }
    }
}
