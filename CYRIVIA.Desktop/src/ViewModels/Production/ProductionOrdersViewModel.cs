/*
 * The production orders page view model loads non-deleted orders with search, filters and paging,
 * plus per-status counters and the reference lists its filters use. Most commands act on
 * SelectedItem: they open sub-pages through SubPageOpener or call the order service, then reload
 * the page when the call succeeds. Two dialogs keep their own context. _completionOrderId is what
 * ConfirmCompletionAsync completes. The _pkg fields, captured when packaging options load, feed
 * CreatePackagingOrderFromOptionAsync. A failed or missing service call shows an error through
 * SetError instead of throwing to the view.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Production;

using Warehouse = CYRIVIA.Domain.Entities.MDM.Warehouse;

public partial class ProductionOrdersViewModel : PageViewModel
{
    /// <summary>
    /// CommunityToolkit.Mvvm generates a public property from each of these fields, such as
    /// CompletionSourceWarehouses. Bind to and assign that property: writing the field directly
    /// raises no change notification.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Warehouse> _completionSourceWarehouses = new();
    /// <summary>
    /// The generated change hook for this value reloads the available stock of every completion
    /// component, so choosing a warehouse refreshes the quantities the dialog shows.
    /// </summary>
    [ObservableProperty] private int? _selectedCompletionSourceWarehouseId;
    [ObservableProperty] private string? _completionTitle = "Заказ произведен";
    [ObservableProperty] private string? _completionInfo = "Выберите, декомпозированы ли остатки после производства.";
    /// <summary>
    /// The initial 1 passes the greater-than-zero check in ConfirmCompletionAsync; zero or negative
    /// quantities are rejected there before the service is called.
    /// </summary>
    [ObservableProperty] private decimal _completionQuantity = 1;
    [ObservableProperty] private string _completionUnitText = "шт";
    [ObservableProperty] private decimal _completionScrapQuantity;
    [ObservableProperty] private bool _completionApproveNow = true;
    [ObservableProperty] private bool _completionCreateHandoff;
    [ObservableProperty] private ObservableCollection<Warehouse> _completionHandoffWarehouses = new();
    [ObservableProperty] private int? _selectedCompletionHandoffWarehouseId;
    /// <summary>
    /// LoadCompletionAvailableStocksAsync fills each row's AvailableQuantity and HasConversionIssue
    /// for the selected source warehouse.
    /// </summary>
    [ObservableProperty] private ObservableCollection<CompletionComponentRow> _completionComponents = new();
    [ObservableProperty] private CompletionComponentRow? _selectedCompletionComponent;
    /// <summary>
    /// This flag is stored, not computed from CompletionComponents, so it changes only when it is
    /// assigned itself.
    /// </summary>
    [ObservableProperty] private bool _hasCompletionComponents;

    #region Data Properties

    [ObservableProperty]
    private ObservableCollection<ProductionOrder> _items = new();

    /// <summary>
    /// Most commands act on this order. LoadDataAsync restores it by Id after every reload, and it
    /// becomes null when that order is not on the newly loaded page.
    /// </summary>
    [ObservableProperty]
    private ProductionOrder? _selectedItem;

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private bool _isPreviewVisible = false;

    [ObservableProperty]
    private int _totalCount;

    /// <summary>
    /// Paging starts at page 1, with 50 rows per page by default.
    /// </summary>
    [ObservableProperty]
    private int _currentPage = 1;

    /// <summary>
    /// PageSize drives both the Skip/Take in LoadDataAsync and TotalPages, so the two always agree
    /// on page boundaries.
    /// </summary>
    [ObservableProperty]
    private int _pageSize = 50;

    [ObservableProperty]
    private string? _successMessage = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ProductionLine> _productionLines = new();

    [ObservableProperty]
    private ObservableCollection<ProductionGroup> _productionGroups = new();

    [ObservableProperty]
    private ProductionStatus? _selectedStatus;

    [ObservableProperty]
    private int? _selectedProductId;

    [ObservableProperty]
    private int? _selectedLineId;

    [ObservableProperty]
    private DateTime? _filterStartDate;

    [ObservableProperty]
    private DateTime? _filterEndDate;

    [ObservableProperty]
    private int? _selectedGroupId;

    /// <summary>
    /// A nullable bool gives three states, so null stays distinct from false.
    /// </summary>
    [ObservableProperty]
    private bool? _filterIsPlanned;

    [ObservableProperty]
    private int _plannedCount;

    [ObservableProperty]
    private int _releasedCount;

    [ObservableProperty]
    private int _inProgressCount;

    #endregion

    /// <summary>
    /// Each operation creates and disposes its own context from this factory. Queries use
    /// AsNoTracking, so no tracked entities outlive a load.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IProductionOrderService _orderService;
    /// <summary>
    /// These services are optional. ConfirmCompletionAsync reports an error when the completion
    /// service is absent. CreatePackagingOrderFromOptionAsync just returns when the packaging
    /// service is absent.
    /// </summary>
    private readonly IProductionCompletionService? _completionService;
    private readonly IPackagingOrderService? _packagingOrderService;
    private readonly IServiceProvider? _serviceProvider;

    public override string? RequiredPermissionCode => "PROD.ORDERS.VIEW";

    public List<EnumDisplayItem<ProductionStatus>> StatusOptions => EnumHelper.GetDisplayItems<ProductionStatus>();
    [ObservableProperty] private ObservableCollection<Product> _products = new();
    [ObservableProperty] private int _completedCount;

    /// <summary>
    /// TotalPages rounds up: 120 orders at 50 per page give 3 pages, and 0 orders give 0. Because
    /// it is computed, LoadDataAsync raises its change notification by hand after TotalCount
    /// changes.
    /// </summary>
    public int TotalPages => PageSize > 0 ? (int)Math.Ceiling((double)TotalCount / PageSize) : 1;

    /// <summary>The view exports its grid when this is raised.</summary>
    public event Action? ExportToExcelRequested;

    /// <summary>The view scrolls the selected row into view when this is raised.</summary>
    public event Action? SatiriGorunurYapIstendi;

    // ── Tamamlama diyaloğu ──
    [ObservableProperty] private bool _isCompletionDialogOpen;
    [ObservableProperty] private ObservableCollection<Warehouse> _completionWarehouses = new();
    [ObservableProperty] private int? _selectedCompletionWarehouseId;
    [ObservableProperty] private ObservableCollection<WarehouseLocation> _completionLocationsAll = new();
    [ObservableProperty] private ObservableCollection<WarehouseLocation> _completionLocations = new();
    [ObservableProperty] private int? _selectedCompletionLocationId;
    /// <summary>
    /// ConfirmCompletionAsync completes this id rather than SelectedItem, so changing the grid
    /// selection while the dialog is open does not redirect the completion.
    /// </summary>
    private int _completionOrderId;

    // ── Paketleme seçenekleri ──
    [ObservableProperty] private bool _isPackagingOptionsOpen;
    [ObservableProperty] private ObservableCollection<PackagingOptionDto> _packagingOptions = new();
    [ObservableProperty] private PackagingOptionDto? _selectedPackagingOption;
    [ObservableProperty] private string? _packagingOptionsTitle;
    [ObservableProperty] private string? _packagingOptionsWarning;
    /// <summary>
    /// These fields are filled only after packaging options load successfully. The created
    /// packaging order therefore uses that load's quantity, unit and lot even if SelectedItem
    /// changes afterwards.
    /// </summary>
    private int _pkgProductionOrderId;
    private int _pkgSourceProductId;
    private decimal _pkgSourceQty;
    private int _pkgSourceUnitId;
    private string? _pkgSourceLot;

    /// <summary>
    /// Only the context factory and order service are required. The sub-page commands pass the
    /// optional provider to SubPageOpener and show an error whenever opening reports failure.
    /// </summary>
    public ProductionOrdersViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IProductionOrderService orderService,
        IServiceProvider? serviceProvider = null,
        IProductionCompletionService? completionService = null,
        IPackagingOrderService? packagingOrderService = null)
        : base("Üretim Emirleri", "Üretim emirleri ve iş emri takibi", "Factory")
    {
        _contextFactory = contextFactory;
        _orderService = orderService;
        _serviceProvider = serviceProvider;
        _completionService = completionService;
        _packagingOrderService = packagingOrderService;
    }

    public override void OnNavigatedBack()
    {
        // Reloads only after a first successful load; the returned task is discarded, and
        // LoadDataAsync catches its own exceptions.
        if (IsDataInitialized) _ = LoadDataAsync();
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Lines, groups and products for the filters are fetched only on the first load, and
            // later reloads keep them. The product list holds only products that have at least one
            // non-deleted order.
            if (!IsDataInitialized)
            {
                ProductionLines = new ObservableCollection<ProductionLine>(await context.ProductionLines.AsNoTracking().Where(l => l.IsActive && l.DeletedAt == null).OrderBy(l => l.LineCode).ToListAsync());
                ProductionGroups = new ObservableCollection<ProductionGroup>(await context.ProductionGroups.AsNoTracking().Where(g => g.IsActive).ToListAsync());
                Products = new ObservableCollection<Product>(await context.Products.AsNoTracking()
                    .Where(p => context.ProductionOrders.Any(o => o.ProductId == p.Id && !o.IsDeleted)).OrderBy(p => p.ProductName).ToListAsync());
            }

            var query = context.ProductionOrders.AsNoTracking().Where(o => !o.IsDeleted);
            // The trimmed text is matched as a substring against the order number, the lot number
            // or the product name. Whitespace-only input applies no search filter.
            var search = SearchText.Trim();
            if (search.Length > 0)
                query = query.Where(o => o.OrderNumber.Contains(search) || (o.LotNumber != null && o.LotNumber.Contains(search))
                    || (o.Product != null && o.Product.ProductName != null && o.Product.ProductName.Contains(search)));
            if (SelectedProductId.HasValue) { var p = SelectedProductId.Value; query = query.Where(o => o.ProductId == p); }
            if (SelectedLineId.HasValue) { var l = SelectedLineId.Value; query = query.Where(o => o.ProductionLineId == l); }
            if (SelectedGroupId.HasValue) { var g = SelectedGroupId.Value; query = query.Where(o => o.ProductionGroupId == g); }
            if (FilterIsPlanned.HasValue) { var pl = FilterIsPlanned.Value; query = query.Where(o => o.IsPlanned == pl); }
            // The start date is inclusive from midnight. The end date is moved to the next
            // midnight and compared with <, so orders planned any time on the end day are kept.
            if (FilterStartDate.HasValue) { var s = FilterStartDate.Value.Date; query = query.Where(o => o.PlannedStartDate >= s); }
            if (FilterEndDate.HasValue) { var e = FilterEndDate.Value.Date.AddDays(1); query = query.Where(o => o.PlannedStartDate < e); }

            // The counters cover every status of the filtered set; the status filter narrows only the list.
            var counts = await query.GroupBy(o => o.Status).Select(g => new { g.Key, Count = g.Count() }).ToListAsync();
            // Summing a filtered list yields 0 for a status with no orders, so statuses absent
            // from the grouped result show zero.
            PlannedCount = counts.Where(c => c.Key == ProductionStatus.Planned).Sum(c => c.Count);
            ReleasedCount = counts.Where(c => c.Key == ProductionStatus.Released).Sum(c => c.Count);
            InProgressCount = counts.Where(c => c.Key == ProductionStatus.InProgress).Sum(c => c.Count);
            CompletedCount = counts.Where(c => c.Key == ProductionStatus.Completed).Sum(c => c.Count);
            // The status filter is applied after the counters, so picking a status narrows the
            // list and TotalCount but not the four counters.
            if (SelectedStatus.HasValue) { var st = SelectedStatus.Value; query = query.Where(o => o.Status == st); }

            // TotalCount counts the fully filtered query, including status, and so sets the page
            // count.
            TotalCount = await query.CountAsync();
            var selectedId = SelectedItem?.Id;
            Items = new ObservableCollection<ProductionOrder>(await query
                .Include(o => o.Product).Include(o => o.Unit).Include(o => o.ProductionLine).Include(o => o.ProductionGroup)
                .OrderByDescending(o => o.PlannedStartDate).ThenByDescending(o => o.Id)
                .Skip((Math.Max(CurrentPage, 1) - 1) * PageSize).Take(PageSize).ToListAsync());
            SelectedItem = Items.FirstOrDefault(o => o.Id == selectedId);
            OnPropertyChanged(nameof(TotalPages));
            IsDataInitialized = true;
            // Raised after Items and SelectedItem are replaced, so the view can scroll to the
            // restored selection.
            SatiriGorunurYapIstendi?.Invoke();
        }
        catch (Exception ex)
        {
            SetError($"Üretim emirleri yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // Resetting to page 1 keeps a narrower result from being asked for a page past its end.
        CurrentPage = 1;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        SearchText = string.Empty;
        SelectedStatus = null;
        SelectedProductId = null;
        SelectedLineId = null;
        SelectedGroupId = null;
        FilterIsPlanned = null;
        FilterStartDate = null;
        FilterEndDate = null;
        // Every filter is cleared before the single reload, so only one query runs.
        CurrentPage = 1;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task NextPageAsync()
    {
        // When the result is empty, TotalPages is 0 and CurrentPage 1 already satisfies this
        // guard, so nothing reloads.
        if (CurrentPage >= TotalPages) return;
        CurrentPage++;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task PreviousPageAsync()
    {
        if (CurrentPage <= 1) return;
        CurrentPage--;
        await LoadDataAsync();
    }

    [RelayCommand]
    private void TogglePreview() => IsPreviewVisible = !IsPreviewVisible;

    [RelayCommand]
    private async Task NewOrderAsync()
    {
        if (!await SubPageOpener.OpenAsync<CreateEditProductionOrderViewModel>(_serviceProvider, vm => vm.InitializeAsync(0)))
            SetError("Sayfa açılamadı (servis kaydı eksik).");
    }

    [RelayCommand]
    private async Task EditOrderAsync(ProductionOrder? order)
    {
        // A row passed as the command parameter wins over the grid selection; with neither, the
        // command does nothing.
        var id = (order ?? SelectedItem)?.Id;
        if (id == null) return;
        if (!await SubPageOpener.OpenAsync<CreateEditProductionOrderViewModel>(_serviceProvider, vm => vm.InitializeAsync(id.Value)))
            SetError("Sayfa açılamadı (servis kaydı eksik).");
    }

    [RelayCommand]
    private async Task ViewDetailsAsync(ProductionOrder? order)
    {
        var id = (order ?? SelectedItem)?.Id;
        if (id == null) return;
        if (!await SubPageOpener.OpenAsync<ProductionOrderDetailViewModel>(_serviceProvider, vm => vm.InitializeAsync(id.Value)))
            SetError("Sayfa açılamadı (servis kaydı eksik).");
    }

    [RelayCommand]
    private async Task OpenOrderLinesAsync()
    {
        var id = SelectedItem?.Id;
        if (id == null) return;
        if (!await SubPageOpener.OpenAsync<ProductionOrderLinesViewModel>(_serviceProvider, vm => vm.LoadForOrderAsync(id.Value)))
            SetError("Sayfa açılamadı (servis kaydı eksik).");
    }

    [RelayCommand]
    private Task ReleaseOrderAsync() => RunOrderActionAsync(id => _orderService.ReleaseOrderAsync(id), "Emir serbest bırakıldı.");

    [RelayCommand]
    private Task StartOrderAsync() => RunOrderActionAsync(id => _orderService.StartOrderAsync(id), "Emir başlatıldı.");

    [RelayCommand]
    private async Task CancelOrderAsync()
    {
        if (SelectedItem == null) return;
        // The confirmation box blocks until answered; any answer other than Yes leaves the order
        // untouched.
        if (System.Windows.MessageBox.Show($"'{SelectedItem.OrderNumber}' numaralı emir iptal edilsin mi?", "İptal Onayı",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
        await RunOrderActionAsync(id => _orderService.CancelOrderAsync(id), "Emir iptal edildi.");
    }

    [RelayCommand]
    private async Task DuplicateOrderAsync()
    {
        if (SelectedItem == null) return;
        var result = await _orderService.DuplicateOrderAsync(SelectedItem.Id);
        // A failed duplication shows the service's message or a fallback and skips the reload.
        if (!result.IsSuccess) { SetError(result.ErrorMessage ?? "Emir kopyalanamadı."); return; }
        SuccessMessage = "Emir kopyalandı.";
        await LoadDataAsync();
    }

    /// <summary>
    /// The action receives the selected order's id. A failed Result sets the error and returns
    /// inside the try, so the finally resets IsLoading and the reload below is skipped. Exceptions
    /// are not caught here; they propagate after IsLoading is reset.
    /// </summary>
    private async Task RunOrderActionAsync(Func<int, Task<CYRIVIA.Application.Common.Result>> action, string success)
    {
        if (SelectedItem == null) return;
        try
        {
            IsLoading = true;
            var result = await action(SelectedItem.Id);
            if (!result.IsSuccess) { SetError(result.ErrorMessage ?? "İşlem yapılamadı."); return; }
            SuccessMessage = success;
        }
        finally
        {
            IsLoading = false;
        }
        // The reload runs after the finally, so LoadDataAsync manages IsLoading itself instead of
        // nesting inside this call's loading state.
        await LoadDataAsync();
    }

    [RelayCommand]
    private Task OpenCompletionDialog() => OpenCompletionDialogAsync();

    partial void OnSelectedCompletionWarehouseIdChanged(int? value)
    {
        // The visible locations are rebuilt from the full list for the chosen warehouse, and the
        // first one is preselected. A warehouse with no locations leaves the selection null, which
        // ConfirmCompletionAsync rejects.
        CompletionLocations = new ObservableCollection<WarehouseLocation>(CompletionLocationsAll.Where(l => l.WarehouseId == value));
        SelectedCompletionLocationId = CompletionLocations.FirstOrDefault()?.Id;
    }

    /// <summary>
    /// The stock refresh is fire-and-forget; RefreshCompletionStocksAsync catches failures and
    /// turns them into an error message.
    /// </summary>
    partial void OnSelectedCompletionSourceWarehouseIdChanged(int? value) => _ = RefreshCompletionStocksAsync();

    /// <summary>Reloads the source-warehouse stock of every component of the completion dialog.</summary>
    public async Task RefreshCompletionStocksAsync()
    {
        try
        {
            await LoadCompletionAvailableStocksAsync();
        }
        catch (Exception ex)
        {
            SetError($"Stoklar okunamadı: {ex.Message}");
        }
    }

    /// <summary>
    /// Completes the order through the completion service: the recipe materials are consumed from
    /// the source warehouse and the output enters the chosen location of the intermediate warehouse.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmCompletionAsync()
    {
        // Checks run in order, and the first failure sets its error and returns before IsLoading
        // or the service is touched.
        if (_completionService == null) { SetError("Tamamlama servisi kayıtlı değil."); return; }
        if (CompletionQuantity <= 0) { SetError("Üretilen miktar sıfırdan büyük olmalı."); return; }
        if (SelectedCompletionSourceWarehouseId == null) { SetError("Hammadde kaynak deposu seçin."); return; }
        if (SelectedCompletionLocationId == null) { SetError("Üretim ara deposunda bir lokasyon seçin."); return; }
        try
        {
            IsLoading = true;
            ClearError();
            // Only the quantity, the source warehouse and the target location are sent; the
            // service resolves everything else from the order id.
            var result = await _completionService.CompleteOrderAsync(_completionOrderId, CompletionQuantity,
                SelectedCompletionSourceWarehouseId.Value, SelectedCompletionLocationId.Value);
            // On failure the dialog stays open so the user can adjust and retry; the early return
            // also skips the reload.
            if (!result.IsSuccess) { SetError(result.ErrorMessage ?? "Emir tamamlanamadı."); return; }
            IsCompletionDialogOpen = false;
            SuccessMessage = "Üretim emri tamamlandı.";
        }
        catch (Exception ex)
        {
            SetError($"Tamamlama sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
        await LoadDataAsync();
    }

    [RelayCommand]
    private void CancelCompletion() => IsCompletionDialogOpen = false;

    [RelayCommand]
    private async Task OpenPackagingOptionsAsync()
    {
        if (SelectedItem == null) return;
        // The panel opens only if LoadPackagingOptionsAsync succeeds; otherwise its error message
        // is shown.
        await LoadPackagingOptionsAsync(SelectedItem.Id);
    }

    /// <summary>Creates a packaging order from the chosen packaging recipe for the order's output.</summary>
    [RelayCommand]
    private async Task CreatePackagingOrderFromOptionAsync()
    {
        // Returns silently when no option is chosen or the packaging service is not registered.
        if (SelectedPackagingOption == null || _packagingOrderService == null) return;
        // The source product, quantity, unit, lot and order come from the _pkg fields, not the
        // current selection; only BOMId comes from the chosen option.
        var result = await _packagingOrderService.CreateFromBomAsync(new CreatePackagingOrderFromBomDto
        {
            BOMId = SelectedPackagingOption.BOMId,
            SourceProductId = _pkgSourceProductId,
            SourceQuantity = _pkgSourceQty,
            SourceUnitId = _pkgSourceUnitId,
            SourceLotNumber = _pkgSourceLot,
            ProductionOrderId = _pkgProductionOrderId,
            OrderDate = DateTime.Now,
            PlannedStartDate = DateTime.Today
        });
        // On failure the panel stays open so another option can be chosen; success closes it
        // without reloading the order list.
        if (!result.IsSuccess) { SetError(result.ErrorMessage ?? "Paketleme emri oluşturulamadı."); return; }
        IsPackagingOptionsOpen = false;
        SuccessMessage = "Paketleme emri oluşturuldu.";
    }

    [RelayCommand]
    private void ClosePackagingOptions() => IsPackagingOptionsOpen = false;

    [RelayCommand]
    private void ExportToExcel()
    {
        // Export needs at least one row on the current page; the view performs the export itself
        // when the event fires.
        if (Items.Count == 0) { SetError("Dışa aktarılacak kayıt yok."); return; }
        ExportToExcelRequested?.Invoke();
    }
}
