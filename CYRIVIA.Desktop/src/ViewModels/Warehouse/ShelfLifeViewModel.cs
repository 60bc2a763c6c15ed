/*
 * Shows inventory lots that still hold stock and carry an expiry date, grouped by how soon they
 * expire, sorted earliest-expiring first and paged in memory. SearchAsync loads the lots matching
 * the warehouse, category and expiry filters, computes the counters, applies the text and status
 * filters, then fills one page of ShelfLifeItem rows. LoadStatisticsAsync then recomputes the same
 * counters with database COUNT/SUM queries over the same filters. Filter property handlers trigger
 * these loads, and _isInitializingFilters lets SetDatePresetAsync change both dates while running
 * a single reload. Scrap and quarantine actions write quality status and quantity changes to the
 * selected lot and then reload.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Warehouse;

/// <summary>
/// SKT (Son Kullanma Tarihi) / FEFO Takip ViewModel
/// Features: Tarih bazli stok takibi, SKT uyarilari, FEFO siralama
/// </summary>
public partial class ShelfLifeViewModel : PageViewModel
{
    /// <summary>
    /// Every operation creates its own context from this factory and disposes it when the operation
    /// ends, so no tracked entities live between calls.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Permission code this page reports through the PageViewModel override.
    /// </summary>
    public override string RequiredPermissionCode => "WH.SHELFLIFE.VIEW";

    public ShelfLifeViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("SKT Takip", "Son kullanma tarihi ve FEFO yonetimi", "CalendarClock")
    {
        _contextFactory = contextFactory;
    }

    #region Observable Properties

    /// <summary>
    /// Each search replaces the whole collection rather than changing it in place;
    /// OnShelfLifeItemsChanged relies on that to raise IsEmpty.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ShelfLifeItem> _shelfLifeItems = new();

    /// <summary>
    /// Target of the detail view and the scrap, quarantine and transfer commands; each of those
    /// does nothing useful while it is null.
    /// </summary>
    [ObservableProperty]
    private ShelfLifeItem? _selectedItem;

    // Statistics
    [ObservableProperty]
    private int _criticalCount;

    [ObservableProperty]
    private int _warningCount;

    [ObservableProperty]
    private int _normalCount;

    [ObservableProperty]
    private int _expiredCount;

    /// <summary>
    /// Stock value of lots expiring within CriticalDays, expired lots included; a lot with no unit
    /// cost adds zero.
    /// </summary>
    [ObservableProperty]
    private decimal _atRiskValue;

    // Filters
    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Null means no warehouse filter; setting it resets to page 1 and reloads both the list and
    /// the counters.
    /// </summary>
    [ObservableProperty]
    private CYRIVIA.Domain.Entities.MDM.Warehouse? _selectedWarehouse;

    [ObservableProperty]
    private CYRIVIA.Domain.Entities.MDM.ProductCategory? _selectedCategory;

    /// <summary>
    /// Must equal one of the labels in SearchAsync's status switch; "Tumu" and any other value fall
    /// through to the unfiltered default.
    /// </summary>
    [ObservableProperty]
    private string _selectedShelfLifeStatus = "Tumu";

    /// <summary>
    /// The From date is compared as given, inclusive, while the To date is widened to the end of
    /// its day in both queries.
    /// </summary>
    [ObservableProperty]
    private DateTime? _expiryFromFilter;

    [ObservableProperty]
    private DateTime? _expiryToFilter;

    [ObservableProperty]
    private ObservableCollection<CYRIVIA.Domain.Entities.MDM.Warehouse> _warehouses = new();

    [ObservableProperty]
    private ObservableCollection<CYRIVIA.Domain.Entities.MDM.ProductCategory> _categories = new();

    // Suppresses the per-property change handlers while several filters are set at once.
    private bool _isInitializingFilters;

    /// <summary>
    /// Options for SelectedShelfLifeStatus; the strings are matched literally in SearchAsync.
    /// </summary>
    public string[] ShelfLifeStatuses { get; } = { "Tumu", "Kritik", "Uyari", "Normal", "Suresi Gecmis" };

    // SKT thresholds
    private const int CriticalDays = 7;
    /// <summary>
    /// Bucket edges in days from today: expired is at or before today, critical is up to 7 days,
    /// warning runs from just after 7 to 30 days, and normal is beyond 30.
    /// </summary>
    private const int WarningDays = 30;

    // UI States
    [ObservableProperty]
    private bool _isDetailViewOpen;

    [ObservableProperty]
    private string? _successMessage;

    [ObservableProperty]
    private int _totalCount;

    [ObservableProperty]
    private int _currentPage = 1;

    /// <summary>
    /// Paging runs over the sorted in-memory list, so this sets the row count per page and not a
    /// database limit.
    /// </summary>
    [ObservableProperty]
    private int _pageSize = 100;

    [ObservableProperty]
    private int _totalPages = 1;

    /// <summary>
    /// Raised by hand from the date handlers and SetDatePresetAsync, because it is computed from
    /// two properties and has no backing field.
    /// </summary>
    public string DateRangeLabel
    {
        get
        {
            if (ExpiryFromFilter == null && ExpiryToFilter == null)
                return "Tüm SKT'ler";
            if (ExpiryFromFilter != null && ExpiryToFilter != null)
                return $"{ExpiryFromFilter.Value:dd MMM} — {ExpiryToFilter.Value:dd MMM yyyy}";
            if (ExpiryFromFilter != null)
                return $"{ExpiryFromFilter.Value:dd MMM yyyy}'den itibaren";
            return $"{ExpiryToFilter!.Value:dd MMM yyyy}'e kadar";
        }
    }

    /// <summary>
    /// Reverse-maps the current date filters to a preset key by comparing them with today, so a
    /// custom range, or a preset set on an earlier day, returns an empty string.
    /// </summary>
    public string ActiveDatePreset
    {
        get
        {
            if (ExpiryFromFilter == null && ExpiryToFilter == null)
                return "All";

            var today = DateTime.Today;
            if (ExpiryFromFilter == today && ExpiryToFilter == today.AddDays(7))
                return "Next7";
            if (ExpiryFromFilter == today && ExpiryToFilter == today.AddDays(30))
                return "Next30";
            if (ExpiryFromFilter == today && ExpiryToFilter == today.AddDays(90))
                return "Next90";
            // Matches the Expired preset shape: no lower bound and today as the upper bound.
            if (ExpiryFromFilter == null && ExpiryToFilter == today)
                return "Expired";

            return "";
        }
    }

    [RelayCommand]
    private async Task SetDatePresetAsync(string preset)
    {
        // Suppresses the two date handlers so that setting From and then To does not start two
        // separate reloads with a half-updated range.
        _isInitializingFilters = true;

        var today = DateTime.Today;
        // An unrecognised preset leaves the dates unchanged but still falls through to the reload
        // below.
        switch (preset)
        {
            case "Next7":
                ExpiryFromFilter = today;
                ExpiryToFilter = today.AddDays(7);
                break;
            case "Next30":
                ExpiryFromFilter = today;
                ExpiryToFilter = today.AddDays(30);
                break;
            case "Next90":
                ExpiryFromFilter = today;
                ExpiryToFilter = today.AddDays(90);
                break;
            case "Expired":
                ExpiryFromFilter = null;
                ExpiryToFilter = today;
                break;
            case "All":
                ExpiryFromFilter = null;
                ExpiryToFilter = null;
                break;
        }

        // The flag must be cleared before the reload, or later filter changes made by the user
        // would be ignored.
        _isInitializingFilters = false;

        // The suppressed handlers normally raise these, so they are raised here once both dates
        // hold their final values.
        OnPropertyChanged(nameof(DateRangeLabel));
        OnPropertyChanged(nameof(ActiveDatePreset));

        CurrentPage = 1;
        // Runs the list query and the counter queries once for the new range.
        await SearchAndLoadStatisticsAsync();
    }

    #endregion

    #region Commands

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            // The flags are set before the lookups; SearchAsync sets them again and resets
            // IsLoading in its own finally block.
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Loads only active warehouses, ordered by code, as the filter source; replacing the
            // collection leaves SelectedWarehouse as it is.
            var warehouses = await context.Set<CYRIVIA.Domain.Entities.MDM.Warehouse>()
                .Where(w => w.IsActive)
                .OrderBy(w => w.WarehouseCode)
                .AsNoTracking()
                .ToListAsync();
            Warehouses = new ObservableCollection<CYRIVIA.Domain.Entities.MDM.Warehouse>(warehouses);

            var categories = await context.ProductCategories
                .Where(c => c.IsActive)
                .OrderBy(c => c.CategoryName)
                .AsNoTracking()
                .ToListAsync();
            Categories = new ObservableCollection<CYRIVIA.Domain.Entities.MDM.ProductCategory>(categories);

            // The list query runs first and fills the counters from memory; the database
            // statistics then overwrite them.
            await SearchAsync();
            await LoadStatisticsAsync();
        }
        catch (Exception ex)
        {
            SetError($"Veriler yuklenirken hata: {ex.Message}");
        }
        finally
        {
            // Set even when loading fails, so the page counts as initialised after the first
            // attempt.
            IsDataInitialized = true;
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Filter values are copied once at the start so the whole query uses the filters as
            // they stood when the search began.
            var warehouseId = SelectedWarehouse?.Id;
            var categoryId = SelectedCategory?.Id;
            var expiryFrom = ExpiryFromFilter;
            var expiryTo = ExpiryToFilter;

            // Build base query
            IQueryable<InventoryLot> query = context.Set<InventoryLot>()
                .AsNoTracking()
                .Include(l => l.Product).ThenInclude(p => p.Category)
                .Include(l => l.Warehouse)
                .Include(l => l.Unit)
                .Where(l => l.Quantity > 0 && l.ExpiryDate != null);

            // Apply filters
            if (warehouseId.HasValue)
                query = query.Where(l => l.WarehouseId == warehouseId.Value);

            if (categoryId.HasValue)
                query = query.Where(l => l.Product != null && l.Product.CategoryId == categoryId.Value);

            // A From value with a time of day keeps that time; only the To bound is widened to a
            // whole day.
            if (expiryFrom.HasValue)
                query = query.Where(l => l.ExpiryDate >= expiryFrom.Value);

            if (expiryTo.HasValue)
            {
                // Inclusive day: everything up to end of the selected day
                var endExclusive = expiryTo.Value.Date.AddDays(1);
                // For example, a To date at any time on day D becomes an exclusive bound at
                // midnight of D+1, so lots expiring late on D are still included.
                query = query.Where(l => l.ExpiryDate < endExclusive);
            }

            // Everything that passes the database filters is loaded; text, status, sorting and
            // paging all happen in memory after this.
            var allLots = await query.ToListAsync();

            // Calculate statistics
            var today = DateTime.Today;
            // today is midnight, so for a lot expiring exactly 7 days later at midnight,
            // ExpiryDate <= criticalDate holds and the lot counts as critical; one expiring a day
            // later counts as warning.
            var criticalDate = today.AddDays(CriticalDays);
            var warningDate = today.AddDays(WarningDays);

            // These counters cover every lot loaded above, before the text and status filters, so
            // they do not shrink when the user types or picks a status.
            CriticalCount = allLots.Count(l => l.ExpiryDate <= criticalDate && l.ExpiryDate > today);
            WarningCount = allLots.Count(l => l.ExpiryDate > criticalDate && l.ExpiryDate <= warningDate);
            NormalCount = allLots.Count(l => l.ExpiryDate > warningDate);
            // A lot expiring at midnight today counts as expired, while one expiring later today
            // is greater than today and counts as critical.
            ExpiredCount = allLots.Count(l => l.ExpiryDate <= today);
            AtRiskValue = allLots.Where(l => l.ExpiryDate <= criticalDate)
                                 .Sum(l => l.Quantity * (l.UnitCost ?? 0));

            // The text filter and the status filter below narrow only the displayed rows.
            IEnumerable<InventoryLot> filteredLots = allLots;

            // Apply search text filter
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // The trimmed, lower-cased text is matched as a substring against the lot number,
                // product code and product name, and any one match keeps the lot.
                var searchLower = SearchText.ToLower().Trim();
                filteredLots = filteredLots.Where(l =>
                    (l.LotNumber != null && l.LotNumber.ToLower().Contains(searchLower)) ||
                    (l.Product?.ProductCode != null && l.Product.ProductCode.ToLower().Contains(searchLower)) ||
                    (l.Product?.ProductName != null && l.Product.ProductName.ToLower().Contains(searchLower))
                );
            }

            // Apply SKT status filter
            filteredLots = SelectedShelfLifeStatus switch
            {
                "Suresi Gecmis" => filteredLots.Where(l => l.ExpiryDate <= today),
                "Kritik" => filteredLots.Where(l => l.ExpiryDate > today && l.ExpiryDate <= criticalDate),
                "Uyari" => filteredLots.Where(l => l.ExpiryDate > criticalDate && l.ExpiryDate <= warningDate),
                "Normal" => filteredLots.Where(l => l.ExpiryDate > warningDate),
                _ => filteredLots
            };

            // Sort by expiry date (FEFO - First Expired First Out)
            var sortedList = filteredLots.OrderBy(l => l.ExpiryDate).ToList();

            // Pagination
            TotalCount = sortedList.Count;
            // For example, 250 rows with PageSize 100 give 3 pages; zero rows still give 1 page,
            // so CurrentPage never drops to 0.
            TotalPages = Math.Max(1, (int)Math.Ceiling(TotalCount / (double)PageSize));
            // Clamps the page after filters shrink the result, such as being on page 3 when only 2
            // pages remain.
            if (CurrentPage > TotalPages) CurrentPage = TotalPages;
            if (CurrentPage < 1) CurrentPage = 1;

            // With CurrentPage 2 and PageSize 100, this skips 100 rows and takes rows 101 to 200
            // of the sorted list.
            var pagedList = sortedList.Skip((CurrentPage - 1) * PageSize).Take(PageSize).ToList();

            // Convert to ShelfLifeItem
            var fefoOrder = 1;
            // FefoOrder numbers the rows from 1 within this page only, since the counter starts
            // again on every search; RemainingDays truncates TotalDays, so an expiry 36 hours
            // ahead gives 1. Missing values default to unit "AD", zero cost and 90 shelf-life
            // days.
            ShelfLifeItems = new ObservableCollection<ShelfLifeItem>(
                pagedList.Select(l => new ShelfLifeItem
                {
                    Id = l.Id,
                    LotNumber = l.LotNumber,
                    ProductCode = l.Product?.ProductCode ?? "",
                    ProductName = l.Product?.ProductName ?? "",
                    CategoryName = l.Product?.Category?.CategoryName ?? "",
                    WarehouseName = l.Warehouse?.WarehouseName ?? "",
                    ManufacturingDate = l.ManufacturingDate,
                    ExpiryDate = l.ExpiryDate,
                    Quantity = l.Quantity,
                    AvailableQuantity = l.AvailableQuantity,
                    ReservedQuantity = l.ReservedQuantity,
                    UnitCode = l.Unit?.UnitCode ?? "AD",
                    UnitCost = l.UnitCost ?? 0,
                    TotalValue = l.Quantity * (l.UnitCost ?? 0),
                    RemainingDays = l.ExpiryDate.HasValue
                        ? (int)(l.ExpiryDate.Value - today).TotalDays
                        : null,
                    ShelfLifeDays = l.Product?.ShelfLifeDays ?? 90,
                    FefoOrder = fefoOrder++
                })
            );
        }
        catch (Exception ex)
        {
            // The error is reported and the current page of rows stays as it was.
            SetError($"Arama hatasi: {ex.Message}");
        }
        finally
        {
            IsDataInitialized = true;
            IsLoading = false;
        }
    }

    /// <summary>
    /// Runs the list query and then refreshes the statistics.
    /// </summary>
    private async Task SearchAndLoadStatisticsAsync()
    {
        // The two calls run in sequence so the database counters land after the in-memory ones and
        // replace them.
        await SearchAsync();
        await LoadStatisticsAsync();
    }

    /// <summary>
    /// Aggregates computed in the database with separate COUNT/SUM queries.
    /// </summary>
    [RelayCommand]
    private async Task LoadStatisticsAsync()
    {
        // This method sets no IsLoading or error state, so a failure here is invisible to the
        // user.
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            var warehouseId = SelectedWarehouse?.Id;
            var categoryId = SelectedCategory?.Id;
            var expiryFrom = ExpiryFromFilter;
            DateTime? expiryTo = ExpiryToFilter;

            // Applies the same warehouse, category and expiry filters as SearchAsync, without
            // includes, because only aggregates are read.
            var query = context.Set<InventoryLot>()
                .AsNoTracking()
                .Where(l => l.Quantity > 0 && l.ExpiryDate != null);

            if (warehouseId.HasValue)
                query = query.Where(l => l.WarehouseId == warehouseId.Value);

            if (categoryId.HasValue)
                query = query.Where(l => l.Product != null && l.Product.CategoryId == categoryId.Value);

            if (expiryFrom.HasValue)
                query = query.Where(l => l.ExpiryDate >= expiryFrom.Value);

            if (expiryTo.HasValue)
            {
                // Inclusive day: everything up to end of the selected day
                var endExclusive = expiryTo.Value.Date.AddDays(1);
                query = query.Where(l => l.ExpiryDate < endExclusive);
            }

            var today = DateTime.Today;
            var criticalDate = today.AddDays(CriticalDays);
            var warningDate = today.AddDays(WarningDays);

            // Each counter is a separate database round trip over the same filtered query, giving
            // five queries in all.
            CriticalCount = await query
                .CountAsync(l => l.ExpiryDate <= criticalDate && l.ExpiryDate > today);

            WarningCount = await query
                .CountAsync(l => l.ExpiryDate > criticalDate && l.ExpiryDate <= warningDate);

            NormalCount = await query
                .CountAsync(l => l.ExpiryDate > warningDate);

            ExpiredCount = await query
                .CountAsync(l => l.ExpiryDate <= today);

            // The cast to decimal? lets an empty set sum to null, which then becomes 0.
            AtRiskValue = (await query
                .Where(l => l.ExpiryDate <= criticalDate)
                .SumAsync(l => (decimal?)(l.Quantity * (l.UnitCost ?? 0)))) ?? 0;
        }
        catch
        {
            // Non-critical: leave the counters as-is on failure
        }
    }

    [RelayCommand]
    private async Task MarkAsScrapAsync()
    {
        // Only lots whose row reports IsExpired can be scrapped, and the user must confirm first.
        if (SelectedItem == null) return;

        if (!SelectedItem.IsExpired)
        {
            MessageBox.Show("Sadece suresi gecmis urunler hurda olarak isaretlenebilir.", "Uyari", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = MessageBox.Show(
            $"'{SelectedItem.ProductName}' urununu ({SelectedItem.LotNumber}) hurda olarak isaretlemek istediginizden emin misiniz?\n\nBu islem geri alinamaz!",
            "Hurda/Fire Onay",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;

            await using var context = await _contextFactory.CreateDbContextAsync();
            // The lot is looked up again by Id in a fresh context; if it has been removed since
            // the list loaded, an error is shown and nothing is saved.
            var entity = await context.Set<InventoryLot>().FindAsync(SelectedItem.Id);
            if (entity == null)
            {
                SetError("Parti bulunamadi!");
                return;
            }

            // Scrapping moves the whole Quantity into QuarantineQuantity, overwriting any earlier
            // quarantine amount, and leaves nothing available.
            entity.QualityStatus = QualityStatus.Rejected;
            entity.AvailableQuantity = 0;
            entity.QuarantineQuantity = entity.Quantity;
            await context.SaveChangesAsync();

            // Reloads the list and counters so the changed lot shows its new state; the return
            // inside the try still reaches the finally block.
            await SearchAndLoadStatisticsAsync();
            MessageBox.Show("Ürün hurda/fire olarak işaretlendi.", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            SetError($"Hurda isleminde hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task QuarantineAsync()
    {
        // Unlike scrapping, quarantine is offered for any selected lot regardless of its expiry.
        if (SelectedItem == null) return;

        var result = MessageBox.Show(
            $"'{SelectedItem.ProductName}' urununu ({SelectedItem.LotNumber}) karantinaya almak istediginizden emin misiniz?",
            "Karantina Onay",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;

            await using var context = await _contextFactory.CreateDbContextAsync();
            var entity = await context.Set<InventoryLot>().FindAsync(SelectedItem.Id);
            if (entity == null)
            {
                SetError("Parti bulunamadi!");
                return;
            }

            entity.QualityStatus = QualityStatus.Quarantine;
            // The available amount is added before it is zeroed; for example, 40 available and 10
            // already quarantined end as 0 and 50.
            entity.QuarantineQuantity += entity.AvailableQuantity;
            entity.AvailableQuantity = 0;
            await context.SaveChangesAsync();

            await SearchAndLoadStatisticsAsync();
            MessageBox.Show("Ürün karantinaya alındı.", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            SetError($"Karantina isleminde hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Transfer()
    {
        if (SelectedItem == null)
        {
            MessageBox.Show("Lütfen bir ürün seçin.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Only shows an informational message with the lot and product; no data changes.
        MessageBox.Show($"Transfer işlemi için Stok Transferleri sayfasına yönlendirileceksiniz.\n\nLot: {SelectedItem.LotNumber}\nÜrün: {SelectedItem.ProductName}", "Transfer", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Clears the selection and message, then reloads the lookups, the list and the counters
        // from page 1.
        SelectedItem = null;
        SuccessMessage = null;
        CurrentPage = 1;
        await LoadDataAsync();
    }

    [RelayCommand]
    private void ViewDetail(ShelfLifeItem? item)
    {
        // With no argument, the detail view opens for the current selection, and it stays closed
        // when nothing is selected.
        if (item != null)
        {
            SelectedItem = item;
        }

        if (SelectedItem != null)
        {
            IsDetailViewOpen = true;
        }
    }

    [RelayCommand]
    private void CloseDetail()
    {
        IsDetailViewOpen = false;
    }

    [RelayCommand]
    private void Export()
    {
        // Shows a notice only; ExportToExcel below is the path that raises the export event.
        MessageBox.Show("Excel export ozelligi yaklasimda...", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Raised without arguments; the subscriber reads what it needs from this view model.
    /// </summary>
    public event Action? ExportToExcelRequested;

    [RelayCommand]
    private void ExportToExcel()
    {
        // Checks only the rows on the current page, so an empty page blocks the export.
        if (ShelfLifeItems.Count == 0)
        {
            ErrorMessage = "Dışa aktarılacak veri bulunamadı!";
            return;
        }

        ExportToExcelRequested?.Invoke();
    }

    [RelayCommand]
    private async Task FirstPageAsync()
    {
        // Paging commands rerun only the list query, because the counters do not depend on the
        // page.
        if (CurrentPage != 1)
        {
            CurrentPage = 1;
            await SearchAsync();
        }
    }

    [RelayCommand]
    private async Task PreviousPageAsync()
    {
        if (CurrentPage > 1)
        {
            CurrentPage--;
            await SearchAsync();
        }
    }

    [RelayCommand]
    private async Task NextPageAsync()
    {
        // TotalPages comes from the last search, so this stops at the last page that search found.
        if (CurrentPage < TotalPages)
        {
            CurrentPage++;
            await SearchAsync();
        }
    }

    [RelayCommand]
    private async Task LastPageAsync()
    {
        if (CurrentPage != TotalPages)
        {
            CurrentPage = TotalPages;
            await SearchAsync();
        }
    }

    #endregion

    #region Computed Properties

    /// <summary>
    /// Treats a null collection as empty as well as one with no rows.
    /// </summary>
    public bool IsEmpty => ShelfLifeItems == null || ShelfLifeItems.Count == 0;

    #endregion

    #region Property Change Handlers

    partial void OnShelfLifeItemsChanged(ObservableCollection<ShelfLifeItem> value)
    {
        // Raised here because IsEmpty has no change notification of its own.
        OnPropertyChanged(nameof(IsEmpty));
    }

    partial void OnSearchTextChanged(string value)
    {
        // Typing only resets the page; the text is applied the next time SearchAsync runs.
        if (_isInitializingFilters) return;
        CurrentPage = 1;
    }

    partial void OnSelectedWarehouseChanged(CYRIVIA.Domain.Entities.MDM.Warehouse? value)
    {
        if (_isInitializingFilters) return;
        CurrentPage = 1;
        // The task is discarded; SearchAsync reports its own errors and LoadStatisticsAsync
        // swallows its own, so neither failure escapes.
        _ = SearchAndLoadStatisticsAsync();
    }

    partial void OnSelectedCategoryChanged(CYRIVIA.Domain.Entities.MDM.ProductCategory? value)
    {
        if (_isInitializingFilters) return;
        CurrentPage = 1;
        _ = SearchAndLoadStatisticsAsync();
    }

    partial void OnSelectedShelfLifeStatusChanged(string value)
    {
        if (_isInitializingFilters) return;
        CurrentPage = 1;
        // Status affects only the displayed rows, so the counters are not queried again.
        _ = SearchAsync();
    }

    partial void OnExpiryFromFilterChanged(DateTime? value)
    {
        if (_isInitializingFilters) return;
        // When SetDatePresetAsync raises the flag, these notifications and the reload are skipped
        // here and done there once.
        OnPropertyChanged(nameof(DateRangeLabel));
        OnPropertyChanged(nameof(ActiveDatePreset));
        CurrentPage = 1;
        _ = SearchAndLoadStatisticsAsync();
    }

    partial void OnExpiryToFilterChanged(DateTime? value)
    {
        if (_isInitializingFilters) return;
        OnPropertyChanged(nameof(DateRangeLabel));
        OnPropertyChanged(nameof(ActiveDatePreset));
        CurrentPage = 1;
        _ = SearchAndLoadStatisticsAsync();
    }

    #endregion
}
