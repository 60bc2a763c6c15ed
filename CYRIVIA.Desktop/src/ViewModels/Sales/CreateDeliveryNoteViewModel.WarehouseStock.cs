using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using System.Linq;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateDeliveryNoteViewModel : PageViewModel, INavigationGuard, IKalemIzgarasiSahibi
{
    /// <summary>
    /// Seçili depodaki ürünlerin stoklarını anlık çeker ve UI'ı günceller.
    /// </summary>
    private async Task UpdateWarehouseStockAsync()
    {
        // Distinct keeps the product filter short; several lines for the same product would not
        // change the counts anyway.
        var productIds = DeliveryLines.Select(l => l.ProductId).Distinct().ToList();
        // With no lines, WarehouseItems is left as it was and no query runs.
        if (productIds.Count == 0) return;

        // TEK SORGUDA tüm stokları topla — N+1 yerine aggregate
        await using var context = await _contextFactory.CreateDbContextAsync();
        // This counts lots, not quantities. For example, two active lots of one product with 5 and
        // 3 on hand give that warehouse 2. Inactive or empty lots are never counted.
        var stockQuery = await context.Set<InventoryLot>()
            .Where(l => l.IsActive && productIds.Contains(l.ProductId) && l.AvailableQuantity > 0)
            .GroupBy(l => l.WarehouseId)
            .Select(g => new { WarehouseId = g.Key, Count = g.Count() })
            .ToListAsync();

        // Warehouses with no matching lots get no key here, so TryGetValue fails and they sort
        // after the stocked ones.
        var stockDict = stockQuery.ToDictionary(x => x.WarehouseId, x => x.Count);

        // Depo envanterini güncelle
        WarehouseItems = new ObservableCollection<WarehouseStockItem>(
            _cachedWarehouses.Select(w => new WarehouseStockItem
            {
                Warehouse = w,
                LotCount = stockDict.TryGetValue(w.Id, out var count) ? count : 0
            }).OrderByDescending(x => x.HasStock).ThenBy(x => x.Warehouse.WarehouseCode));
        // The new items replace the old ones, so the chosen warehouse is selected again by id.
        SelectedWarehouseItem = WarehouseItems.FirstOrDefault(w => w.Warehouse.Id == WarehouseId);
    }
}
