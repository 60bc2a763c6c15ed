/*
 * Builds an inventory report page from the database: active warehouse and category lookups, a
 * filtered list of inventory lots, and a set of summary figures. LoadDataAsync is the single
 * loading path; applying or clearing filters both end in it, and it reads the current filter
 * properties when the queries run. The lot list honours the warehouse, category, expiry and search
 * filters, while the summary figures ignore them, except that the two movement counts use the date
 * range. Export only raises an event for the view to handle, and only when the list has rows.
 */
using System.Collections.ObjectModel;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CYRIVIA.Desktop.ViewModels.Reports;

public partial class InventoryReportsViewModel : PageViewModel
{
    /// <summary>
    /// Each load creates its own context from this factory and disposes it when the load finishes.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public override string RequiredPermissionCode => "RPT.INVENTORY.VIEW";

    public InventoryReportsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Stok Raporlari", "Stok durumu ve envanter analizi", "ChartBar")
    {
        _contextFactory = contextFactory;
    }
    [ObservableProperty] private ObservableCollection<InventoryReportItem> _reportData = new();
    [ObservableProperty] private InventoryReportItem? _selectedItem;
    [ObservableProperty] private DateTime _startDate = Desktop.Helpers.TarihAraligi.MaliYilBasi();
    [ObservableProperty] private DateTime _endDate = Desktop.Helpers.TarihAraligi.Bugun();
    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// Each Deger value drives the expiry switch in LoadReportDataAsync: null means no expiry
    /// filter, a positive number is a window of that many days from today, -1 selects expired lots
    /// and -2 selects lots with no expiry date.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<SktFiltreSecenegi> SktSecenekleri { get; } = new()
    {
        new SktFiltreSecenegi { Deger = null, Ad = "SKT: tümü" },
        new SktFiltreSecenegi { Deger = 30, Ad = "30 gün içinde dolacak" },
        new SktFiltreSecenegi { Deger = 90, Ad = "90 gün içinde dolacak" },
        new SktFiltreSecenegi { Deger = 180, Ad = "180 gün içinde dolacak" },
        new SktFiltreSecenegi { Deger = -1, Ad = "SKT'si GEÇMİŞ" },
        new SktFiltreSecenegi { Deger = -2, Ad = "SKT'si OLMAYAN" }
    };
    [ObservableProperty] private int? _selectedWarehouseId;
    [ObservableProperty] private int? _selectedCategoryId;
    [ObservableProperty] private int? _selectedExpiryFilter;
    [ObservableProperty] private decimal _totalStockValue;
    [ObservableProperty] private decimal _quarantineStockValue;
    [ObservableProperty] private decimal _expiringStockValue;
    [ObservableProperty] private int _lowStockCount;
    [ObservableProperty] private int _topMovingCount;
    [ObservableProperty] private int _totalMovements;
    [ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<WarehouseLookup> _warehouses = new();
    [ObservableProperty] private System.Collections.ObjectModel.ObservableCollection<CategoryLookup> _categories = new();

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            // The helpers below receive this context and are awaited, so they finish before it is
            // disposed.
            await using var context = await _contextFactory.CreateDbContextAsync();

            var warehouseList = await context.Warehouses.Where(w => w.IsActive)
                .Select(w => new WarehouseLookup { Id = w.Id, Name = w.WarehouseName ?? "" })
                .AsNoTracking().OrderBy(w => w.Name).ToListAsync();
            // Merges the fresh list into the existing collection, keyed by Id, with a setter that
            // lets the helper replace the Warehouses property.
            Desktop.Helpers.AcilirListe.Tazele(Warehouses, warehouseList, x => x.Id, k => Warehouses = k);

            var categoryList = await context.ProductCategories.Where(c => c.IsActive)
                .Select(c => new CategoryLookup { Id = c.Id, Name = c.CategoryName ?? "" })
                .AsNoTracking().OrderBy(c => c.Name).ToListAsync();
            Desktop.Helpers.AcilirListe.Tazele(Categories, categoryList, x => x.Id, k => Categories = k);
            
            await LoadReportDataAsync(context);
            await LoadStatisticsAsync(context);
        }
        catch (Exception ex)
        {
            // A failure at any step lands here; anything assigned before the failure, such as
            // ReportData when only the statistics fail, stays on screen.
            SetError($"Veriler yuklenirken hata: {ex.Message}");
        }
        finally
        {
            // Runs on success and on error, so the busy state is always cleared.
            IsLoading = false;
        }
    }

    private async Task LoadReportDataAsync(CyriviaDbContext context)
    {
        // Lots with zero quantity are left out, but negative quantities still appear.
        var q = context.InventoryLots.AsNoTracking().Where(il => il.IsActive && il.Quantity != 0);
        if (SelectedWarehouseId.HasValue) q = q.Where(il => il.WarehouseId == SelectedWarehouseId.Value);
        if (SelectedCategoryId.HasValue) q = q.Where(il => il.Product.CategoryId == SelectedCategoryId.Value);
        var bugun = DateTime.Today;
        // With a filter of 30, a lot expiring today or within the next 30 days is included, while
        // one that expired yesterday is not; null or any other value leaves the query unchanged.
        q = SelectedExpiryFilter switch
        {
            -1 => q.Where(il => il.ExpiryDate != null && il.ExpiryDate < bugun),
            -2 => q.Where(il => il.ExpiryDate == null),
            > 0 => q.Where(il => il.ExpiryDate != null && il.ExpiryDate >= bugun && il.ExpiryDate <= bugun.AddDays(SelectedExpiryFilter.Value)),
            _ => q
        };
        // A null product code, product name or lot number is skipped rather than matched, so one
        // null field does not exclude the lot.
        if (!string.IsNullOrWhiteSpace(SearchText))
            q = q.Where(il => (il.Product.ProductCode != null && il.Product.ProductCode.Contains(SearchText))
                || (il.Product.ProductName != null && il.Product.ProductName.Contains(SearchText))
                || (il.LotNumber != null && il.LotNumber.Contains(SearchText)));
        // The whole collection is replaced instead of updated; sorting by code then expiry lists
        // each product's lots earliest-expiring first, and a missing unit cost shows as 0.
        ReportData = new ObservableCollection<InventoryReportItem>(await q
            .OrderBy(il => il.Product.ProductCode).ThenBy(il => il.ExpiryDate)
            .Select(il => new InventoryReportItem
            {
                LotId = il.Id, WarehouseName = il.Warehouse.WarehouseName ?? "", ProductCode = il.Product.ProductCode ?? "",
                ProductName = il.Product.ProductName ?? "", CategoryName = il.Product.Category != null ? il.Product.Category.CategoryName : null,
                LotNumber = il.LotNumber, ExpiryDate = il.ExpiryDate, Quantity = il.Quantity, AvailableQuantity = il.AvailableQuantity,
                UnitCost = il.UnitCost ?? 0
            }).ToListAsync());
    }

    private async Task LoadStatisticsAsync(CyriviaDbContext context)
    {
        // The cast to decimal? makes a sum over no rows return null, which the coalesce turns into
        // 0.
        TotalStockValue = await context.InventoryLots
            .Where(il => il.IsActive)
            .SumAsync(il => (decimal?)(il.Quantity * il.UnitCost)) ?? 0;

        // Counts only the unavailable part of each lot: quantity 50, available 35, unit cost 2
        // gives 30.
        QuarantineStockValue = await context.InventoryLots
            .Where(il => il.IsActive)
            .SumAsync(il => (decimal?)((il.Quantity - il.AvailableQuantity) * il.UnitCost)) ?? 0;

        var sktBugun = DateTime.Today;
        var sktEsik = DateTime.Today.AddDays(180);
        // Uses a fixed 180-day window regardless of the selected expiry filter.
        ExpiringStockValue = await context.InventoryLots
            .Where(il => il.IsActive && il.ExpiryDate != null && il.ExpiryDate >= sktBugun && il.ExpiryDate <= sktEsik)
            .SumAsync(il => (decimal?)(il.Quantity * il.UnitCost)) ?? 0;

        // Counts distinct products with at least one lot under 10, so a product with lots of 8 and
        // 40 is counted even though its total is 48.
        LowStockCount = await context.InventoryLots
            .Where(il => il.IsActive && il.Quantity < 10)
            .Select(il => il.ProductId)
            .Distinct()
            .CountAsync();

        // The end bound is compared with <, so this is an exclusive cut-off computed from EndDate
        // by the helper.
        var bitisHaric = Desktop.Helpers.TarihAraligi.GunSonuHaricKesim(EndDate);
        TopMovingCount = await context.InventoryTransactions
            .Where(t => t.IsActive && t.TransactionDate >= StartDate && t.TransactionDate < bitisHaric)
            .Select(t => t.ProductId)
            .Distinct()
            .CountAsync();

        // Uses the same window as TopMovingCount but counts every transaction instead of distinct
        // products.
        TotalMovements = await context.InventoryTransactions
            .Where(t => t.IsActive && t.TransactionDate >= StartDate && t.TransactionDate < bitisHaric)
            .CountAsync();
    }

    [RelayCommand]
    public async Task ApplyFiltersAsync()
    {
        await LoadDataAsync();
    }

    [RelayCommand]
    public async Task ClearFiltersAsync()
    {
        // Restores the same defaults as the field initialisers.
        StartDate = Desktop.Helpers.TarihAraligi.MaliYilBasi();
        EndDate = Desktop.Helpers.TarihAraligi.Bugun();
        SelectedWarehouseId = null;
        SelectedCategoryId = null;
        SelectedExpiryFilter = null;
        SearchText = string.Empty;
        await LoadDataAsync();
    }

    public event Action? ExportToExcelRequested;

    [RelayCommand]
    public async Task ExportToExcelAsync()
    {
        // Without this check the view would be asked to export an empty report.
        if (ReportData.Count == 0)
        {
            SetError("Dışa aktarılacak veri yok — önce raporu listeleyin.");
            return;
        }
        // With no subscriber nothing happens; the actual export happens in whichever code
        // subscribes to the event.
        ExportToExcelRequested?.Invoke();
        await Task.CompletedTask;
    }
}
