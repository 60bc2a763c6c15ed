/*
 * Backs a paged, filterable list of production lines, reading and writing through short-lived EF
 * Core contexts created by a factory. LoadDataAsync does the work: it reloads the warehouse filter
 * list, applies the search, status and warehouse filters, counts the matches, fetches one page and
 * recomputes the status counts. The search, clear and paging commands change filters or
 * CurrentPage first and then call it. Status change and delete write through their own context and
 * then reload. The management commands first check a permission through the optional service
 * provider, and the create and edit commands replace the main view model's current page after
 * pushing history.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Desktop.Converters;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.Production;

using Warehouse = CYRIVIA.Domain.Entities.MDM.Warehouse;

/// <summary>
/// Üretim Hatları Listesi ViewModel
/// </summary>
public partial class ProductionLinesViewModel : PageViewModel
{
    /// <summary>
    /// Each load or write creates and disposes its own context, so no tracked entities carry over
    /// between calls.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    [ObservableProperty]
    private ObservableCollection<ProductionLine> _items = new();

    [ObservableProperty]
    private ProductionLine? _selectedItem;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private int _totalCount;

    /// <summary>
    /// One-based; LoadDataAsync skips (CurrentPage - 1) * PageSize rows.
    /// </summary>
    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _pageSize = 50;

    [ObservableProperty]
    private string? _successMessage;

    [ObservableProperty]
    private string? _selectedStatus;

    [ObservableProperty]
    private int? _selectedWarehouseId;

    [ObservableProperty]
    private ObservableCollection<Warehouse> _warehouses = new();

    // İstatistikler
    [ObservableProperty]
    private int _idleCount;

    [ObservableProperty]
    private int _activeCount;

    [ObservableProperty]
    private int _maintenanceCount;

    public override string? RequiredPermissionCode => "PROD.LINES.VIEW";

    /// <summary>
    /// Example: 101 matches at 50 per page gives ceiling(2.02) = 3 pages, and zero matches gives 0.
    /// A non-positive PageSize returns 1 instead of dividing.
    /// </summary>
    public int TotalPages => PageSize > 0 ? (int)Math.Ceiling((double)TotalCount / PageSize) : 1;
    public StatusDisplayItem[] StatusOptions => ProductionStatusOptions.LineStatuses;

    private readonly IServiceProvider? _serviceProvider;

    public ProductionLinesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider? serviceProvider = null)
        : base("Üretim Hatları", "Üretim hattı tanımları ve yönetimi", "ProductionLine")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Returns false when there is no provider, the authorization service isn't registered, or the
    /// permission is missing. Every create, edit, status and delete command checks this first.
    /// </summary>
    private bool YetkiVar() => (_serviceProvider?.GetService(typeof(CYRIVIA.Desktop.Services.IAuthorizationService)) as CYRIVIA.Desktop.Services.IAuthorizationService)?.HasPermission("PROD.LINES.MANAGE") == true;

    /// <summary>
    /// Fire-and-forget. The discarded task catches its own exceptions and reports them through
    /// SetError.
    /// </summary>
    public override void OnNavigatedBack() => _ = GeriDonusTazeleAsync();

    private async Task GeriDonusTazeleAsync()
    {
        // Reloads only a page that has already loaded its data once.
        if (!IsDataInitialized) return;
        try { await LoadDataAsync(); }
        catch (Exception ex) { SetError($"Liste tazelenirken hata: {ex.Message}"); }
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();

        // Depo listesini yükle
        var warehouses = await context.Warehouses
            .Where(w => !w.IsDeleted && w.IsActive)
            .OrderBy(w => w.WarehouseName)
            .ToListAsync();

        // Assigning a new collection, rather than mutating the old one, raises the property change
        // that bound views need.
        Warehouses = new ObservableCollection<Warehouse>(warehouses);

        // Sorguyu oluştur
        var query = context.ProductionLines
            .Where(p => p.DeletedAt == null);

        // Arama filtresi
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // Both sides are lowered, so the match ignores case.
            var search = SearchText.ToLower();
            query = query.Where(p =>
                p.LineCode.ToLower().Contains(search) ||
                p.LineName.ToLower().Contains(search));
        }

        // Durum filtresi
        var selectedStatus = SelectedStatus;
        // The property is copied into a local just above, so the query captures a fixed value.
        // Null and empty both mean no status filter.
        if (!string.IsNullOrEmpty(selectedStatus))
        {
            query = query.Where(p => p.Status == selectedStatus);
        }

        // Depo filtresi
        var selectedWarehouseId = SelectedWarehouseId;
        // Null means all warehouses.
        if (selectedWarehouseId.HasValue)
        {
            query = query.Where(p => p.WarehouseId == selectedWarehouseId.Value);
        }

        // Toplam sayı
        TotalCount = await query.CountAsync();

        // Sayfalama
        var pagedItems = await query
            .Include(p => p.Warehouse)
            .OrderBy(p => p.LineCode)
            .Skip((CurrentPage - 1) * PageSize)
            .Take(PageSize)
            .AsNoTracking()
            .ToListAsync();

        // Items holds only the current page, ordered by LineCode and with Warehouse loaded;
        // TotalCount counts every filtered match. Example: page 3 at size 50 skips 100 rows.
        Items = new ObservableCollection<ProductionLine>(pagedItems);

        // İstatistikleri hesapla
        var allLines = await context.ProductionLines
            .Where(p => p.DeletedAt == null)
            .AsNoTracking()
            .ToListAsync();

        // These counts come from all non-deleted lines and ignore the active filters, so searching
        // doesn't change them. STOPPED lines aren't counted.
        IdleCount = allLines.Count(p => p.Status == "IDLE");
        ActiveCount = allLines.Count(p => p.Status == "ACTIVE");
        MaintenanceCount = allLines.Count(p => p.Status == "MAINTENANCE");
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // Going back to page 1 keeps a narrower filter from leaving CurrentPage past the last
        // page.
        CurrentPage = 1;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // Setting these properties does not reload by itself; the single reload comes at the end.
        SearchText = string.Empty;
        SelectedStatus = null;
        SelectedWarehouseId = null;
        CurrentPage = 1;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task NewRecordAsync()
    {
        if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (Üretim Hattı Yönet)."); return; }
        if (_serviceProvider?.GetService(typeof(CreateEditProductionLineViewModel)) is not CreateEditProductionLineViewModel vm
            || _serviceProvider?.GetService(typeof(MainViewModel)) is not MainViewModel mainVm)
        { SetError("Sayfa açılamadı (servis kaydı eksik)."); return; }
        // Passes 0 here, whereas EditRecordAsync passes the existing line's Id.
        await vm.InitializeAsync(0);
        // History is pushed before switching pages, so navigating back returns here and
        // OnNavigatedBack refreshes the list.
        mainVm.PushCurrentToHistory();
        mainVm.CurrentViewModel = vm;
    }

    [RelayCommand]
    private async Task EditRecordAsync(ProductionLine? item)
    {
        // A command parameter takes precedence over the selection. If both are null, nothing
        // happens, not even the permission check.
        var selected = item ?? SelectedItem;
        if (selected == null) return;
        if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (Üretim Hattı Yönet)."); return; }
        if (_serviceProvider?.GetService(typeof(CreateEditProductionLineViewModel)) is not CreateEditProductionLineViewModel vm
            || _serviceProvider?.GetService(typeof(MainViewModel)) is not MainViewModel mainVm)
        { SetError("Sayfa açılamadı (servis kaydı eksik)."); return; }
        await vm.InitializeAsync(selected.Id);
        mainVm.PushCurrentToHistory();
        mainVm.CurrentViewModel = vm;
    }

    [RelayCommand]
    private async Task SetStatusAsync(string newStatus)
    {
        if (SelectedItem == null) return;
        if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (Üretim Hattı Yönet)."); return; }

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();
            // The listed items are loaded with AsNoTracking, so the row is fetched again as a
            // tracked entity. If it no longer exists, no message is shown but the list still
            // reloads.
            var item = await context.ProductionLines.FindAsync(SelectedItem.Id);
            if (item != null)
            {
                item.Status = newStatus;
                await context.SaveChangesAsync();
                SuccessMessage = $"Hat durumu '{GetStatusText(newStatus)}' olarak güncellendi.";
            }
            // Errors thrown while reloading are also caught below and reported as a status-update
            // error.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Durum güncellenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedItem == null) return;
        if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (Üretim Hattı Yönet)."); return; }

        // Confirmation is asked before any context is opened; any answer other than Yes leaves
        // without changes.
        var result = System.Windows.MessageBox.Show(
            $"'{SelectedItem.LineName}' üretim hattını silmek istediğinizden emin misiniz?",
            "Silme Onayı",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (result != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Bağlı üretim emirleri kontrolü
            var hasOrders = await context.ProductionOrders
                .AnyAsync(po => po.ProductionLineId == SelectedItem.Id);

            // Refuses when any production order references this line. The return still runs the
            // finally block, which clears IsLoading.
            if (hasOrders)
            {
                SetError("Bu hatta bağlı üretim emirleri var. Önce emirleri siliniz!");
                return;
            }

            var item = await context.ProductionLines.FindAsync(SelectedItem.Id);
            if (item != null)
            {
                // This removes the row itself rather than setting DeletedAt, which the list
                // queries filter on.
                context.ProductionLines.Remove(item);
                await context.SaveChangesAsync();
                SuccessMessage = "Üretim hattı başarıyla silindi.";
            }
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadDataAsync();
    }

    /// <summary>
    /// The view subscribes and performs the export; the view model only signals.
    /// </summary>
    public event Action? ExportToExcelRequested;

    [RelayCommand]
    private void ExportToExcel()
    {
        ExportToExcelRequested?.Invoke();
    }

    [RelayCommand]
    private async Task NextPageAsync()
    {
        // Example: page 2, size 50, 101 matches: 100 < 101, so it moves to page 3. With exactly
        // 100 matches it stays.
        if (CurrentPage * PageSize < TotalCount)
        {
            CurrentPage++;
            await LoadDataAsync();
        }
    }

    [RelayCommand]
    private async Task PreviousPageAsync()
    {
        if (CurrentPage > 1)
        {
            CurrentPage--;
            await LoadDataAsync();
        }
    }

    /// <summary>
    /// Unknown codes are returned unchanged as their own label.
    /// </summary>
    public static string GetStatusText(string status) => status switch
    {
        "IDLE" => "Boşta",
        "ACTIVE" => "Çalışıyor",
        "MAINTENANCE" => "Bakımda",
        "STOPPED" => "Durduruldu",
        _ => status
    };

    /// <summary>
    /// Unknown codes fall back to the grey "#9E9E9E".
    /// </summary>
    public static string GetStatusColor(string status) => status switch
    {
        "IDLE" => "#607D8B",
        "ACTIVE" => "#4CAF50",
        "MAINTENANCE" => "#FF9800",
        "STOPPED" => "#F44336",
        _ => "#9E9E9E"
    };
}
