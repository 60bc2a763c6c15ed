/*
 * Loads the set of products that share a master product with the current product, along with each
 * one's available stock, into bindable properties for the detail page. LoadAlternativeGroupAsync
 * first finds the master ID, then loads the non-deleted group and sums the inventory lots for
 * those IDs. It then fills AlternativeGroup, AlternativeMasterName, AlternativeGroupTotalStock and
 * HasAlternativeGroup.
 */
namespace CYRIVIA.Desktop.ViewModels.MDM;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

public partial class ProductDetailViewModel : PageViewModel
{
    [ObservableProperty] private string _targetCode;
    [ObservableProperty] private decimal _totalStock;

    [ObservableProperty] private bool _hasHistory;

    // --- Alternative Product Group ---
    private async Task LoadAlternativeGroupAsync()
    {
        // Each call gets its own context from the factory, which is disposed when the method
        // returns.
        await using var db = await _contextFactory.CreateDbContextAsync();

        // Find the master: if this product has a MasterProductId set, follow it; otherwise this is the master.
        var masterId = await db.Products
            .Where(p => p.Id == ProductId)
            .Select(p => p.MasterProductId)
            .FirstOrDefaultAsync() ?? ProductId;

        // Load the master + all its alternatives
        var group = await db.Products
            .Where(p => !p.IsDeleted && (p.Id == masterId || p.MasterProductId == masterId))
            .OrderBy(p => p.MasterProductId.HasValue ? 1 : 0)
            .ThenBy(p => p.ProductCode)
            .Select(p => new { p.Id, p.ProductCode, p.ProductName, p.MasterProductId })
            .AsNoTracking()
            .ToListAsync();

        // A group of one or none means there are no alternatives. All four properties are reset so
        // values from a previously shown product do not remain.
        if (group.Count <= 1)
        {
            AlternativeGroup = new ObservableCollection<AlternativeProductItem>();
            HasAlternativeGroup = false;
            AlternativeMasterName = null;
            AlternativeGroupTotalStock = 0;
            return;
        }

        // Compute stock per product in the group
        var ids = group.Select(g => g.Id).ToList();
        // Only non-deleted lots with a positive AvailableQuantity count. For example, lots of 5
        // and 3 give 8. Products with no such lots are absent from the dictionary and get 0.
        var stockByProduct = await db.InventoryLots
            .Where(l => !l.IsDeleted && ids.Contains(l.ProductId) && l.AvailableQuantity > 0)
            .GroupBy(l => l.ProductId)
            .Select(g => new { ProductId = g.Key, Total = g.Sum(l => l.AvailableQuantity) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Total);

        // The query order places the master first, because a null MasterProductId sorts as 0,
        // followed by alternatives ordered by code.
        AlternativeGroup = new ObservableCollection<AlternativeProductItem>(
            group.Select(g => new AlternativeProductItem
            {
                Id = g.Id,
                Name = g.ProductName ?? g.ProductCode,
                ProductCode = g.ProductCode,
                IsCurrent = g.Id == ProductId,
                IsMaster = !g.MasterProductId.HasValue,
                Stock = stockByProduct.TryGetValue(g.Id, out var s) ? s : 0m
            }));

        // This is null when the master is deleted (and so filtered out of the group) or has no
        // ProductName.
        AlternativeMasterName = group.FirstOrDefault(g => !g.MasterProductId.HasValue)?.ProductName;
        AlternativeGroupTotalStock = AlternativeGroup.Sum(a => a.Stock);
        HasAlternativeGroup = true;
    }

    private async Task LoadInventoryHistoryAsync()
    {
    }
}
