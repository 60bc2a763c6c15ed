/*
 * Loads one warehouse for a read-only detail page: its record, its locations ordered by code, and
 * a per-product stock summary built from its inventory lots. InitializeAsync must be called with
 * the warehouse id before the page is shown. It uses one short-lived context from the factory and
 * reads without change tracking.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Depo = CYRIVIA.Domain.Entities.MDM.Warehouse;

namespace CYRIVIA.Desktop.ViewModels.Warehouse;

/// <summary>Bir deponun bilgileri, lokasyonları ve ürün bazında eldeki stok özeti (salt okunur).</summary>
public partial class WarehouseDetailViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public WarehouseDetailViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Depo Detayı", "Depo bilgileri ve stok", "Warehouse")
    {
        _contextFactory = contextFactory;
    }

    [ObservableProperty] private Depo? _warehouse;
    [ObservableProperty] private List<WarehouseLocation> _locations = new();
    [ObservableProperty] private List<ProductStockSummary> _stock = new();

    public async Task InitializeAsync(int warehouseId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        Warehouse = await context.Warehouses.AsNoTracking().FirstOrDefaultAsync(w => w.Id == warehouseId);
        // When no warehouse has this id, Locations and Stock keep their previous values and only
        // the error is set.
        if (Warehouse == null) { ErrorMessage = "Depo bulunamadı."; return; }
        // The title falls back from name to code, then to the literal "Depo" when both are null.
        PageTitle = Title = Warehouse.WarehouseName ?? Warehouse.WarehouseCode ?? "Depo";
        Locations = await context.WarehouseLocations.AsNoTracking().Where(l => l.WarehouseId == warehouseId)
            .OrderBy(l => l.LocationCode).ToListAsync();
        // Lots with zero quantity are skipped and the rest are summed per product, so lots of 5,
        // -2 and 0 give TotalQuantity 3 and LotCount 2.
        Stock = await context.InventoryLots.AsNoTracking().Where(l => l.WarehouseId == warehouseId && l.Quantity != 0)
            .GroupBy(l => new { l.ProductId, l.Product.ProductCode, l.Product.ProductName })
            .Select(g => new ProductStockSummary
            {
                ProductId = g.Key.ProductId, ProductCode = g.Key.ProductCode ?? "", ProductName = g.Key.ProductName ?? "",
                TotalQuantity = g.Sum(l => l.Quantity), LotCount = g.Count()
            })
            .OrderBy(s => s.ProductName).ToListAsync();
    }
}
