/*
 * Drives the packaging order list page. It queries packaging orders through short-lived EF Core
 * contexts, filtering by search text, status, source and target product, priority and date range,
 * and pages the result. It also keeps per-status counters for the chosen date range. Filter and
 * page-size changes go through generated change handlers into LoadDataAsync, and
 * _suppressFilterReload mutes those handlers while several values are set together. Row commands
 * check the manage permission and the selected row's status, then call the packaging order or
 * packaging stock service or navigate through MainViewModel, and reload the list afterwards. The
 * id of the last opened order is remembered so that OnNavigatedBack can reload the list and
 * reselect that row.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using CommunityToolkit.Mvvm.Input;

using CYRIVIA.Application.Interfaces.MDM;

using CYRIVIA.Desktop.Helpers;

using CYRIVIA.Desktop.Services;

using CYRIVIA.Domain.Entities.MDM;

using CYRIVIA.Domain.Entities.Production;

using CYRIVIA.Infrastructure.Data;

using Microsoft.EntityFrameworkCore;

using Microsoft.Extensions.DependencyInjection;

using System;

using System.Collections.Generic;

using System.Collections.ObjectModel;

using System.Linq;

using System.Threading.Tasks;

using System.Windows;



namespace CYRIVIA.Desktop.ViewModels.Production;



/// <summary>

/// Paketleme Emirleri Ana Liste ViewModel

/// Yarı mamulden mamule paketleme işlemi

/// </summary>

public partial class PackagingOrdersViewModel : PageViewModel

{

    /// <summary>
    /// Permission needed to see the page. The create, edit, release, start, complete, cancel and
    /// delete commands also check the separate PROD.PACKAGING.MANAGE code through YetkiVar.
    /// </summary>
    public override string? RequiredPermissionCode => "PROD.PACKAGING.VIEW";

    /// <summary>
    /// Each load or write creates and disposes its own context, so no tracked entities or stale
    /// cache carry over between calls.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    /// <summary>
    /// Optional. Commands resolve MainViewModel, the edit page, authorization and the stock service
    /// from it on demand, and they report an error instead of running when it is null.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;
	/// <summary>
	/// Read only in CompleteOrderAsync, for the current user's id. When the service or its user is
	/// null, the completion is called with user id 0.
	/// </summary>
	private readonly IAuthService? _authService;

    /// <summary>
    /// Optional. Release, start and cancel show "service not found" through SetError instead of
    /// running when it was not injected.
    /// </summary>
    private readonly CYRIVIA.Application.Interfaces.Production.IPackagingOrderService? _packagingOrderService;

    // Seçili satır

    [ObservableProperty]

    private PackagingOrderListItem? _selectedItem;

    /// <summary>
    /// Number of rows matching all filters across every page, not only the loaded page. TotalPages
    /// is derived from it, and its change handler re-announces the paging properties.
    /// </summary>
    [ObservableProperty]

    private int _totalCount = 0;

    /// <summary>
    /// Null means no status filter. A change resets to page one and reloads, unless reloads are
    /// suppressed.
    /// </summary>
    [ObservableProperty]

    private PackagingOrderStatus? _selectedStatus;

    /// <summary>
    /// Null means any source product. A change reloads from page one through AutoReloadOnFilter.
    /// </summary>
    [ObservableProperty]

    private int? _selectedSourceProductId;

    /// <summary>
    /// Dates are compared by calendar day. The start keeps orders from midnight of its day, and the
    /// end keeps orders up to just before midnight of the day after it. Changing either date by
    /// hand switches the mode to Custom.
    /// </summary>
    [ObservableProperty]

    private DateTime? _filterStartDate;

    [ObservableProperty]

    private DateTime? _filterEndDate;

    /// <summary>
    /// Toggled only by ToggleAdvancedFilter. It controls visibility and has no effect on the query.
    /// </summary>
    [ObservableProperty]

    private bool _isAdvancedFilterVisible = false;

    /// <summary>
    /// Matched exactly against the order's Priority in LoadDataAsync. Null means any priority.
    /// </summary>
    [ObservableProperty]

    private int? _filterPriority;

    /// <summary>
    /// Keeps orders that have at least one line with this target product.
    /// </summary>
    [ObservableProperty]

    private int? _selectedTargetProductId;

    // ==================== DURUM İSTATİSTİKLERİ ====================
    [ObservableProperty]
    private int _draftCount = 0;

    /// <summary>
    /// The five counters are filled by LoadStatisticsAsync from the date range only, so status,
    /// product, priority and search filters do not change them.
    /// </summary>
    [ObservableProperty]
    private int _plannedCount = 0;

    [ObservableProperty]
    private int _releasedCount = 0;

    [ObservableProperty]
    private int _inProgressCount = 0;

    [ObservableProperty]
    private int _completedCount = 0;

    // ==================== OTOMATIK YÜKLENME + GERİ DÖNÜŞ YENİLEME ====================

    /// <summary>Toplu atama sırasında filtre/sayfa değişiklikleri tetiklenmez.</summary>

    private bool _suppressFilterReload;



    /// <summary>OnNavigatedBack → liste tazeleme sürüyor.</summary>

    private bool _geriDonusTazelemesi;



    /// <summary>Geri dönüşte seçili satırın listede görünür yapılması istenir.</summary>

    public event System.Action? SatiriGorunurYapIstendi;



    /// <summary>Önceki açılan detayın Id'si (geri dönüşte aynı satırı görünür yapmak için).</summary>

    private int? _sonAcilanId;

    /// <summary>
    /// The override is synchronous, so the refresh task is started and discarded rather than
    /// awaited. GeriDonusTazeleAsync handles its own errors.
    /// </summary>
    public override void OnNavigatedBack()

    {

        _ = GeriDonusTazeleAsync();

    }



    private async Task GeriDonusTazeleAsync()

    {

        // Before the first successful load there is nothing to refresh. LoadDataAsync sets
        // IsDataInitialized once a load succeeds.
        if (!IsDataInitialized) return; // Henüz ilk yükleme yapılmadı

        try

        {

            // The flag stays true only while this refresh runs and is cleared in finally.
            _geriDonusTazelemesi = true;

            // LoadDataAsync already tries to keep the current selection by Id. The next step then
            // prefers the order last opened from this page.
            await LoadDataAsync();



            // Seçili satırı geri yükle ve görünür yap

            if (_sonAcilanId.HasValue && _sonAcilanId.Value > 0)

                SelectedItem = Items.FirstOrDefault(x => x.Id == _sonAcilanId.Value);



            // Raised even when nothing ended up selected, so a subscriber has to cope with a null
            // SelectedItem.
            SatiriGorunurYapIstendi?.Invoke();

        }

        catch (Exception ex)

        {

            SetError($"Liste tazelenirken hata: {ex.Message}");

        }

        finally

        {

            _geriDonusTazelemesi = false;

            // Reset in finally so that an exception after the load cannot leave the page showing
            // as busy.
            IsLoading = false;

        }

    }

    /// <summary>
    /// Loads the page of orders that match the filters (search, status, source and target product,
    /// priority, date range), the product lookups on the first load, and the status counters.
    /// </summary>
    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            // A fresh context for this one load. It is disposed when the method leaves, including
            // on error.
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Product lookups are built only on the first load: products used as source by any
            // packaging order and as target by any order line, sorted by name. Later loads reuse
            // these collections.
            if (!IsDataInitialized)
            {
                SourceProducts = new ObservableCollection<Product>(await context.Products.AsNoTracking()
                    .Where(p => context.PackagingOrders.Any(po => po.SourceProductId == p.Id)).OrderBy(p => p.ProductName).ToListAsync());
                TargetProducts = new ObservableCollection<Product>(await context.Products.AsNoTracking()
                    .Where(p => context.PackagingOrderLines.Any(l => l.TargetProductId == p.Id)).OrderBy(p => p.ProductName).ToListAsync());
            }

            // Soft-deleted orders are excluded first. Each filter below narrows this query before
            // anything is sent to the database.
            var query = context.PackagingOrders.AsNoTracking().Where(po => !po.IsDeleted);
            var search = SearchText?.Trim();
            // The search text is trimmed, and blank text adds no condition. Otherwise it matches
            // the order number, source lot, source product name or source product code as a
            // substring.
            if (!string.IsNullOrEmpty(search))
                query = query.Where(po => po.OrderNumber.Contains(search)
                    || (po.SourceLotNumber != null && po.SourceLotNumber.Contains(search))
                    || (po.SourceProduct.ProductName != null && po.SourceProduct.ProductName.Contains(search))
                    || (po.SourceProduct.ProductCode != null && po.SourceProduct.ProductCode.Contains(search)));
            // Each filter value is copied into a local, so the query captures the value as it is
            // at this moment.
            if (SelectedStatus.HasValue) { var st = SelectedStatus.Value; query = query.Where(po => po.Status == st); }
            if (SelectedSourceProductId.HasValue) { var sp = SelectedSourceProductId.Value; query = query.Where(po => po.SourceProductId == sp); }
            if (SelectedTargetProductId.HasValue) { var tp = SelectedTargetProductId.Value; query = query.Where(po => po.Lines.Any(l => l.TargetProductId == tp)); }
            if (FilterPriority.HasValue) { var pr = FilterPriority.Value; query = query.Where(po => po.Priority == pr); }
            if (FilterStartDate.HasValue) { var s = FilterStartDate.Value.Date; query = query.Where(po => po.OrderDate >= s); }
            // Adding one day to the end date gives an exclusive bound. An order at 23:59 on the
            // end day is kept, and one at midnight of the following day is not.
            if (FilterEndDate.HasValue) { var e = FilterEndDate.Value.Date.AddDays(1); query = query.Where(po => po.OrderDate < e); }

            // The count runs before Skip/Take, so TotalCount covers every matching row.
            TotalCount = await query.CountAsync();
            // Newest OrderDate first, with Id as tie-breaker so that page boundaries stay stable.
            // Example: page 3 at 50 per page skips 100 rows, and a page below 1 is treated as page
            // 1. Line count, planned packages and packed packages ignore soft-deleted lines.
            var rows = await query
                .OrderByDescending(po => po.OrderDate).ThenByDescending(po => po.Id)
                .Skip((Math.Max(CurrentPage, 1) - 1) * PageSize).Take(PageSize)
                .Select(po => new PackagingOrderListItem
                {
                    Id = po.Id,
                    OrderNumber = po.OrderNumber,
                    OrderDate = po.OrderDate,
                    PlannedStartDate = po.PlannedStartDate,
                    Status = po.Status,
                    Priority = po.Priority,
                    SourceProductId = po.SourceProductId,
                    SourceProductCode = po.SourceProduct.ProductCode ?? "",
                    SourceProductName = po.SourceProduct.ProductName ?? "",
                    PlannedSourceQuantity = po.PlannedSourceQuantity,
                    ActualSourceQuantity = po.ActualSourceQuantity,
                    SourceUnitCode = po.SourceUnit.UnitCode ?? "",
                    SourceLotNumber = po.SourceLotNumber,
                    ProductionOrderNumber = po.ProductionOrder != null ? po.ProductionOrder.OrderNumber : null,
                    ProductionLineName = po.ProductionLine != null ? po.ProductionLine.LineName : null,
                    LineCount = po.Lines.Count(l => !l.IsDeleted),
                    PlannedPackages = po.Lines.Where(l => !l.IsDeleted).Sum(l => l.PlannedQuantity),
                    PackedPackages = po.Lines.Where(l => !l.IsDeleted).Sum(l => l.ActualQuantity),
                    Notes = po.Notes
                })
                .ToListAsync();
            // Items is rebuilt from new objects, so the selection is looked up again by Id. It
            // becomes null when that order is no longer on this page.
            var selectedId = SelectedItem?.Id;
            Items = new ObservableCollection<PackagingOrderListItem>(rows);
            if (selectedId.HasValue) SelectedItem = Items.FirstOrDefault(x => x.Id == selectedId.Value);
            // TotalPages, CanGoPrevious and CanGoNext are computed properties, so they are
            // announced by hand after every load.
            OnPropertyChanged(nameof(TotalPages));
            OnPropertyChanged(nameof(CanGoPrevious));
            OnPropertyChanged(nameof(CanGoNext));

            // Statistics load after the page. Their failures are swallowed inside, so they never
            // reach the catch below.
            await LoadStatisticsAsync();
            // Set only after a full successful pass, so a failed first load retries the product
            // lookups next time.
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            // Errors go to SetError instead of propagating. This is why the callers that discard
            // the task still get their failures shown.
            SetError($"Paketleme emirleri yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Her durum için ayrı sayacı yükle (hızlı SQL COUNT sorguları)
    /// </summary>
    private async Task LoadStatisticsAsync()
    {
        try
        {
            // Uses its own context, separate from the list query, which has already been disposed
            // by this point.
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Tarih aralığı filtresi uygulanmış istatistik tabanı
            var start = FilterStartDate;
            var end = FilterEndDate;

            // Only the date range is applied to this base. Statuses without a counter, such as
            // Cancelled and Closed, are not counted anywhere.
            var statsQuery = context.PackagingOrders.AsNoTracking().AsQueryable();

            if (start.HasValue)
            {
                var s = start.Value.Date;
                statsQuery = statsQuery.Where(po => po.OrderDate >= s);
            }

            if (end.HasValue)
            {
                // Same exclusive next-midnight bound as the list query, so the counters and the
                // list cover the same days.
                var e = end.Value.Date.AddDays(1);
                statsQuery = statsQuery.Where(po => po.OrderDate < e);
            }

            // Five COUNT queries run one after another on a single context. An EF Core context
            // cannot run concurrent queries, so each one is awaited in turn.
            DraftCount = await statsQuery.CountAsync(po => po.Status == PackagingOrderStatus.Draft);
            PlannedCount = await statsQuery.CountAsync(po => po.Status == PackagingOrderStatus.Planned);
            ReleasedCount = await statsQuery.CountAsync(po => po.Status == PackagingOrderStatus.Released);
            InProgressCount = await statsQuery.CountAsync(po => po.Status == PackagingOrderStatus.InProgress);
            CompletedCount = await statsQuery.CountAsync(po => po.Status == PackagingOrderStatus.Completed);
        }
        catch
        {
            // İstatistik hatası ana akışı etkilemesin
        }
    }

    /// <summary>

    /// Aramayı uygula

    /// </summary>

    [RelayCommand]

    private async Task SearchAsync()

    {

        // Resets to page one because the old page number may be beyond the TotalPages of the new
        // search.
        CurrentPage = 1;

        await LoadDataAsync();

    }



    /// <summary>

    /// Filtreleri temizle

    /// </summary>

    [RelayCommand]

    private async Task ClearFiltersAsync()

    {

        // Without the flag, each filter setter below that has a change handler would start its own
        // reload, and clearing the dates would switch the mode to Custom.
        _suppressFilterReload = true;

        SearchText = string.Empty;

        SelectedStatus = null;

        SelectedSourceProductId = null;

        SelectedTargetProductId = null;

        FilterStartDate = null;

        FilterEndDate = null;

        // The mode is set directly here, because ApplyDateFilterMode is not used. FilterPriority
        // and PageSize are left as they are.
        ActiveDateFilter = "All";

        _suppressFilterReload = false;

        // The flag is lowered before the page change. CurrentPage has no reload of its own, so the
        // one explicit load below does the work.
        CurrentPage = 1;

        await LoadDataAsync();

    }



    /// <summary>

    /// Yenile

    /// </summary>

    [RelayCommand]

    private async Task RefreshAsync()

    {

        // Reloads with the current page and filters unchanged.
        await LoadDataAsync();

    }

    // ==================== PAGINATION COMMANDS ====================



    [RelayCommand]

    private async Task NextPageAsync()

    {

        // Uses TotalPages from the last load. With 101 rows at 50 per page there are 3 pages, so
        // Next only works from pages 1 and 2.
        if (CurrentPage < TotalPages)

        {

            CurrentPage++;

            await LoadDataAsync();

        }

    }



    [RelayCommand]

    private async Task PreviousPageAsync()

    {

        // Page numbers start at 1, so Previous does nothing on the first page.
        if (CurrentPage > 1)

        {

            CurrentPage--;

            await LoadDataAsync();

        }

    }



    [RelayCommand]

    private async Task FirstPageAsync()

    {

        // Skips the reload when already on page one.
        if (CurrentPage != 1)

        {

            CurrentPage = 1;

            await LoadDataAsync();

        }

    }



    [RelayCommand]

    private async Task LastPageAsync()

    {

        // TotalPages is 0 when nothing matches, so Last does nothing on an empty result.
        if (TotalPages > 0 && CurrentPage != TotalPages)

        {

            CurrentPage = TotalPages;

            await LoadDataAsync();

        }

    }



    // ==================== COMMANDS ====================



    [RelayCommand]

    private void ToggleAdvancedFilter()

    {

        IsAdvancedFilterVisible = !IsAdvancedFilterVisible;

    }



    /// <summary>
    /// Preview panel visibility. It starts visible and is toggled by TogglePreview.
    /// </summary>
    [ObservableProperty]

    private bool _isPreviewVisible = true;



    [RelayCommand]

    private void TogglePreview()

    {

        IsPreviewVisible = !IsPreviewVisible;

    }

    /// <summary>
    /// Resolves the authorization service on every call. A missing provider or service counts as no
    /// permission, so the guarded commands refuse to run.
    /// </summary>
    private bool YetkiVar()

        => (_serviceProvider?.GetService(typeof(IAuthorizationService)) as IAuthorizationService)?

            .HasPermission("PROD.PACKAGING.MANAGE") ?? false;



    [RelayCommand]

    private async Task NewRecordAsync()

    {

        // Checks the permission before resolving anything. The form is initialized and awaited
        // before the history push and page switch.
        if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (Ambalaj Emri Yönet)."); return; }

        var vm = _serviceProvider?.GetService(typeof(CreateEditPackagingOrderViewModel)) as CreateEditPackagingOrderViewModel;

        var mainVm = _serviceProvider?.GetService(typeof(MainViewModel)) as MainViewModel;

        if (vm == null || mainVm == null) { SetError("Sayfa açılamadı (servis kaydı eksik)."); return; }

        await vm.InitializeAsync();

        mainVm.PushCurrentToHistory();

        mainVm.CurrentViewModel = vm;

    }



    [RelayCommand]

    private async Task EditRecordAsync()

    {

        // Does nothing silently without a selection. Otherwise it opens the same create/edit view
        // model, loaded with the selected order's Id.
        if (SelectedItem == null) return;

        if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (Ambalaj Emri Yönet)."); return; }

        var vm = _serviceProvider?.GetService(typeof(CreateEditPackagingOrderViewModel)) as CreateEditPackagingOrderViewModel;

        var mainVm = _serviceProvider?.GetService(typeof(MainViewModel)) as MainViewModel;

        if (vm == null || mainVm == null) { SetError("Sayfa açılamadı (servis kaydı eksik)."); return; }

        await vm.InitializeForEditAsync(SelectedItem.Id);

        mainVm.PushCurrentToHistory();

        mainVm.CurrentViewModel = vm;

    }



    [RelayCommand]

    private async Task ReleaseOrderAsync()

    {

        if (SelectedItem == null) return;

        if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (Ambalaj Emri Yönet)."); return; }

        if (_packagingOrderService == null) { SetError("Paketleme emri servisi bulunamadı."); return; }

        // Only Draft or Planned rows reach the service. The service can still refuse, for example
        // when the database state has moved on since the list was loaded.
        if (SelectedItem.Status != PackagingOrderStatus.Draft

            && SelectedItem.Status != PackagingOrderStatus.Planned)

        {

            MessageBox.Show("Sadece Taslak veya Planlanan emirler serbest bırakılabilir!", "Uyari", MessageBoxButton.OK, MessageBoxImage.Warning);

            return;

        }



        // The Id is read once, so the service call targets the order that was selected when the
        // command started.
        var id = SelectedItem.Id;

        var result = await _packagingOrderService.ReleaseAsync(id);

        if (!result.IsSuccess)

        {

            // On refusal the list is reloaded, so the row shows the current status from the
            // database.
            MessageBox.Show(result.ErrorMessage ?? "Emir serbest bırakılamadı.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);

            await LoadDataAsync();

            return;

        }



        await LoadDataAsync();

        SuccessMessage = "Emir serbest bırakıldı!";

    }



    [RelayCommand]

    private async Task StartOrderAsync()

    {

        if (SelectedItem == null) return;

        if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (Ambalaj Emri Yönet)."); return; }

        if (_packagingOrderService == null) { SetError("Paketleme emri servisi bulunamadı."); return; }

        // Only Released orders can be started. Other states are rejected before the service is
        // called.
        if (SelectedItem.Status != PackagingOrderStatus.Released)

        {

            MessageBox.Show("Sadece Serbest emirler başlatılabilir!", "Uyari", MessageBoxButton.OK, MessageBoxImage.Warning);

            return;

        }



        var id = SelectedItem.Id;

        var result = await _packagingOrderService.StartAsync(id);

        if (!result.IsSuccess)

        {

            MessageBox.Show(result.ErrorMessage ?? "Emir başlatılamadı.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);

            await LoadDataAsync();

            return;

        }



        await LoadDataAsync();

        SuccessMessage = "Emir başlatıldı!";

    }



    /// <summary>

    /// Paketleme Tamamla  yarı mamul tüketir, ara depoya paketler, depo teslim
    /// oluşturur (ELLE ürün eklenmez; stok girdileri şahit-numune kapısının ardından,
    /// Kalite + Depo ayrı zincirdeki uçlarda oluşur). Bu komut ZİNCİRİ BAŞLATIR.
    /// Komut tanımı (AllowConcurrentExecutions=false) çift tıklama / çoklu dispatch'i keser.
    /// </summary>

    [RelayCommand]

    private async Task CompleteOrderAsync()

    {

        if (SelectedItem == null) return;

        if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (Ambalaj Emri Yönet)."); return; }

        // This check uses the cached row. The database state is read again before the completion
        // call.
        if (SelectedItem.Status != PackagingOrderStatus.InProgress)

        {

            MessageBox.Show("Sadece Devam Eden emirler tamamlanabilir!", "Uyari", MessageBoxButton.OK, MessageBoxImage.Warning);

            return;

        }



        if (_serviceProvider == null)

        {

            MessageBox.Show("Servis sağlayıcı bulunamadı.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);

            return;

        }



        // The stock service is resolved only here and is not injected. A missing registration
        // stops the command with an error box.
        var stockService = _serviceProvider.GetService(typeof(CYRIVIA.Application.Interfaces.Production.IPackagingStockService)) as CYRIVIA.Application.Interfaces.Production.IPackagingStockService;

        if (stockService == null)

        {

            MessageBox.Show("Paketleme stok servisi bulunamadı.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);

            return;

        }



        var orderId = SelectedItem.Id;

        try

        {

            // 1) Gerçekleşen miktar kontrolü; eksikse planlanan miktarlarla tamamlama önerisi

            {

                // Step 1 uses a tracking context, so edits to the loaded lines can be saved. The
                // context is disposed at the end of this block.
                await using var ctx0 = await _contextFactory.CreateDbContextAsync();

                var lines0 = await ctx0.PackagingOrderLines

                    .Where(l => l.PackagingOrderId == orderId)

                    .ToListAsync();

                // Runs only when there is at least one line and every line's actual quantity is 0.
                // Partly entered quantities are left alone, and no prompt appears for them.
                if (lines0.Count > 0 && lines0.All(l => l.ActualQuantity == 0))

                {

                    var evet = MessageBox.Show(

                        "Çıktı kalemlerinde 'Gerçekleşen' miktar girilmemiş.\n\n" +

                        "Planlanan miktarları gerçekleşen olarak kabul edip tamamlamak ister misiniz?\n" +

                        "(Hassas fire/gerçek miktar için 'Satırlar' ekranından girebilirsiniz.)",

                        "Gerçekleşen Miktar", MessageBoxButton.YesNo, MessageBoxImage.Question);

                    // Declining ends the command with nothing changed.
                    if (evet != MessageBoxResult.Yes) return;

                    // Example: a line planned at 120 with actual 0 is saved with actual 120 before
                    // the stock service is called.
                    foreach (var l in lines0) l.ActualQuantity = l.PlannedQuantity;

                    await ctx0.SaveChangesAsync();

                }

            }



            // A fresh database read, because SelectedItem may be stale when another user has
            // changed the order. This context is disposed in finally before the long-running
            // completion call.
            var start = await _contextFactory.CreateDbContextAsync();

            try

            {

                var snapshot = await start.PackagingOrders.AsNoTracking()

                    .Where(o => o.Id == orderId)

                    .Select(o => new { o.Status, o.WorkCenterId, o.ProductionLineId })

                    .FirstOrDefaultAsync();

                // A null snapshot means no row with this Id exists any more. The list is reloaded
                // so the row disappears.
                if (snapshot == null)

                {

                    MessageBox.Show("Paketleme emri bulunamadı (silinmiş olabilir).", "Uyarı",

                        MessageBoxButton.OK, MessageBoxImage.Warning);

                    await LoadDataAsync();

                    return;

                }

                // Completion needs both a work center and a production line on the order. The
                // command stops without a reload so the user can edit the order first.
                if (snapshot.WorkCenterId == null || snapshot.ProductionLineId == null)

                {

                    MessageBox.Show(

                        "Paketlemenin hangi alanda/hatta yapıldığı kaydedilmeli.\n" +

                        "Önce paketleme emrini 'Düzenle' ile açıp 'İş Merkezi' ve 'Paketleme Hattı' seçin.",

                        "Paketleme Alanı", MessageBoxButton.OK, MessageBoxImage.Warning);

                    return;

                }

                // Already Completed in the database is handled as completion from another
                // terminal: reload and warn, with no second completion attempt.
                if (snapshot.Status == PackagingOrderStatus.Completed)

                {

                    await BaskaTerminalTamamladiAsync();

                    return;

                }

            }

            finally

            {

                await start.DisposeAsync();

            }



            var userId = _authService?.CurrentUser?.Id;

            // The two zero arguments are passed as they are. The user id falls back to 0 when no
            // user is signed in.
            var result = await stockService.CompletePackagingToHandoffAsync(orderId, 0, 0, userId ?? 0);

            if (!result.IsSuccess || result.Data == null)

            {

                var hata = result.ErrorMessage ?? string.Empty;

                // A failure whose message contains the already-completed phrase gets the same
                // handling as the snapshot case. This covers another terminal completing the order
                // between the check above and this call.
                if (hata.Contains("zaten tamamlanmış"))

                {

                    await BaskaTerminalTamamladiAsync();

                    return;

                }

                MessageBox.Show(result.ErrorMessage ?? "Paketleme tamamlanamadı.", "Hata",

                    MessageBoxButton.OK, MessageBoxImage.Error);

                return;

            }

            var sonuc = result.Data;



            // Ambalaj malzemeleri — tamamlamayı durdurmaz; eksik/stoksuz malzeme ZORUNLU alarm

            if (sonuc.PackagingWarnings.Count > 0)

            {

                // Packaging-material warnings do not undo the completion. They are shown before
                // the summary so the user sees them first.
                MessageBox.Show(

                    $"Şu ambalaj malzemeleri stoktan düşülemedi veya eksik düşüldü:\n\n• {string.Join("\n• ", sonuc.PackagingWarnings)}\n\n" +

                    "Paketleme tamamlandı; ambalaj stoklarını kontrol edip gerekirse elle düzeltin.",

                    "Ambalaj Malzemesi Uyarısı", MessageBoxButton.OK, MessageBoxImage.Warning);

            }



            // The summary is built from the result before the reload, so it reflects what this
            // completion produced.
            var ozet = TamamlamaOzetiKur(sonuc);

            await LoadDataAsync();

            // A non-blank service message takes priority. Otherwise the consumed quantity is
            // formatted with N0 together with the handoff count.
            SuccessMessage = string.IsNullOrWhiteSpace(sonuc.Message)

                ? $"Paketleme tamamlandı ✓  {sonuc.ConsumedSourceQuantity:N0} {sonuc.SourceUnitCode} yarımamul tüketildi · {sonuc.HandoffCount} depo teslim oluşturuldu (depo kabul + şahit numune bekliyor)."

                : sonuc.Message;

            MessageBox.Show(ozet, "Paketleme Tamamlandı", MessageBoxButton.OK, MessageBoxImage.Information);

        }

        catch (Exception ex)

        {

            // Any exception in this command, including the database checks, ends up in an error
            // box rather than in SetError.
            MessageBox.Show($"Paketleme tamamlanırken hata: {ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);

        }

    }



    private async Task BaskaTerminalTamamladiAsync()

    {

        // Reloads first, so the list already shows the completed state behind the warning.
        await LoadDataAsync();

        MessageBox.Show(

            "Bu emir başka bir kullanıcı/terminal tarafından tamamlandı.\n\n" +

            "Liste yenilendi; emrin güncel durumunu ve depo teslimlerini kontrol edin.",

            "Emir Zaten Tamamlanmış", MessageBoxButton.OK, MessageBoxImage.Warning);

    }



    private static string TamamlamaOzetiKur(

        CYRIVIA.Application.Interfaces.Production.PackagingCompletionResultDto sonuc)

    {

        // A leading space is added only when a unit exists. With no unit, "12.50" is printed
        // without a trailing space.
        var birim = string.IsNullOrWhiteSpace(sonuc.SourceUnitCode) ? string.Empty : " " + sonuc.SourceUnitCode;

        var sb = new System.Text.StringBuilder();

        sb.AppendLine("Paketleme tamamlandı ✓");

        sb.AppendLine();

        sb.AppendLine($"Emir: {sonuc.OrderNumber}");

        sb.AppendLine($"Tüketilen dökme yarımamul: {sonuc.ConsumedSourceQuantity:N2}{birim}");

        // The waste and packaging-movement lines appear only when their values are above zero.
        if (sonuc.WasteQuantity > 0)

            sb.AppendLine($"Fire: {sonuc.WasteQuantity:N2}{birim}");

        if (sonuc.PackagingConsumedMovementCount > 0)

            sb.AppendLine($"Ambalaj malzemesi: {sonuc.PackagingConsumedMovementCount} stok hareketi düşüldü");

        sb.AppendLine($"Depo teslim: {sonuc.HandoffCount} adet");

        // At most ten handoff numbers are listed. With 13 handoffs, ten are shown, followed by
        // "+3".
        foreach (var no in sonuc.HandoffNumbers.Take(10))

            sb.AppendLine($"   • {no}");

        if (sonuc.HandoffNumbers.Count > 10)

            sb.AppendLine($"   • … (+{sonuc.HandoffNumbers.Count - 10} teslim daha)");

        sb.AppendLine();

        sb.Append("Mamul stoğa girmesi için depo kabulü + şahit numune onayı bekleniyor.");

        return sb.ToString();

    }



    [RelayCommand]

    private async Task CancelOrderAsync()

    {

        if (SelectedItem == null) return;

        if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (Ambalaj Emri Yönet)."); return; }

        // Completed and Closed orders are rejected locally. All other states go to confirmation,
        // and the service makes the final decision.
        if (SelectedItem.Status == PackagingOrderStatus.Completed 

            || SelectedItem.Status == PackagingOrderStatus.Closed)

        {

            MessageBox.Show("Tamamlanan veya Kapatılan emirler iptal edilemez!", "Uyari", MessageBoxButton.OK, MessageBoxImage.Warning);

            return;

        }



        var result = MessageBox.Show(

            $"'{SelectedItem.OrderNumber}' numaralı emri iptal etmek istediğinizden emin misiniz?",

            "İptal Onayı",

            MessageBoxButton.YesNo,

            MessageBoxImage.Question);



        if (result != MessageBoxResult.Yes) return;



        // The service is checked only after the user confirms. Without it, the confirmed cancel
        // ends with an error.
        if (_packagingOrderService == null) { SetError("Paketleme emri servisi bulunamadı."); return; }

        var id = SelectedItem.Id;

        var iptal = await _packagingOrderService.CancelAsync(id);

        if (!iptal.IsSuccess)

        {

            MessageBox.Show(iptal.ErrorMessage ?? "Emir iptal edilemedi.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);

            // On refusal the list is reloaded, so the row shows its current state.
            await LoadDataAsync();

            return;

        }



        await LoadDataAsync();

        SuccessMessage = "Emir iptal edildi!";

    }



    /// <summary>

    /// Çıktı Kalemlerini Aç  Devam Eden/Tamamlanan emirde satır ekle/düzenle

    /// </summary>

    [RelayCommand]

    private async Task OpenOrderLinesAsync()

    {

        if (SelectedItem == null) return;

        try

        {

            if (_serviceProvider == null)

            {

                SetError("ServiceProvider bulunamadı!");

                return;

            }



            var mainVm = _serviceProvider.GetService<MainViewModel>();

            if (mainVm == null)

            {

                SetError("MainViewModel bulunamadı!");

                return;

            }



            // Remembered before navigating, so that OnNavigatedBack can reselect this row and ask
            // the view to scroll it into view.
            _sonAcilanId = SelectedItem.Id;

            await mainVm.NavigateToPackagingOrderLines(SelectedItem.Id);

        }

        catch (Exception ex)

        {

            SetError($"Satırlar açılırken hata: {ex.Message}");

        }

    }



    /// <summary>

    /// Detaya Git

    /// </summary>

    [RelayCommand]

    private async Task ViewDetailsAsync()

    {

        // Opens the lines page, the same as OpenOrderLinesAsync, not the order detail page.
        await OpenOrderLinesAsync();

    }



    /// <summary>

    /// Paketleme emri detay sayfasını açar

    /// </summary>

    [RelayCommand]

    private async Task OpenOrderDetailAsync(object? parameter)

    {

        // The Id is resolved in this order: a list item parameter, then an int parameter, then the
        // current selection.
        int orderId = 0;

        if (parameter is PackagingOrderListItem item)

        {

            orderId = item.Id;

        }

        else if (parameter is int id)

        {

            orderId = id;

        }

        else if (SelectedItem != null)

        {

            orderId = SelectedItem.Id;

        }



        // Id 0 means nothing could be resolved, so no navigation happens.
        if (orderId == 0) return;



        try

        {

            if (_serviceProvider == null)

            {

                SetError("ServiceProvider bulunamadı!");

                return;

            }



            var mainVm = _serviceProvider.GetService<MainViewModel>();

            if (mainVm == null)

            {

                SetError("MainViewModel bulunamadı!");

                return;

            }



            // Remembered for OnNavigatedBack, the same as when opening the lines page.
            _sonAcilanId = orderId;

            await mainVm.NavigateToPackagingOrderDetail(orderId);

        }

        catch (Exception ex)

        {

            SetError($"Detay açılırken hata: {ex.Message}");

        }

    }



    /// <summary>

    /// Ürün detay sayfasını açar

    /// </summary>

    [RelayCommand]

    private async Task OpenProductDetailAsync(object? parameter)

    {

        int productId = 0;



        // Here an int parameter is checked first, then a row's source product, then the selection.
        // This command does not set _sonAcilanId.
        if (parameter is int id)

        {

            productId = id;

        }

        else if (parameter is PackagingOrderListItem item)

        {

            productId = item.SourceProductId;

        }

        else if (SelectedItem != null)

        {

            productId = SelectedItem.SourceProductId;

        }



        if (productId == 0) return;



        try

        {

            if (_serviceProvider == null)

            {

                SetError("ServiceProvider bulunamadı!");

                return;

            }



            var mainVm = _serviceProvider.GetService<MainViewModel>();

            if (mainVm == null)

            {

                SetError("MainViewModel bulunamadı!");

                return;

            }



            await mainVm.NavigateToProductDetail(productId);

        }

        catch (Exception ex)

        {

            SetError($"Ürün detayı açılırken hata: {ex.Message}");

        }

    }



    [RelayCommand]

    private async Task DeleteAsync()

    {

        if (SelectedItem == null) return;

        if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (Ambalaj Emri Yönet)."); return; }

        // Only Draft or Cancelled orders can be deleted. This is a hard delete, not a soft delete.
        if (SelectedItem.Status != PackagingOrderStatus.Draft

            && SelectedItem.Status != PackagingOrderStatus.Cancelled)

        {

            MessageBox.Show("Sadece Taslak veya İptal edilmiş emirler silinebilir!", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);

            return;

        }



        var result = MessageBox.Show(

            $"'{SelectedItem.OrderNumber}' numaralı emri silmek istediğinizden emin misiniz?",

            "Silme Onayı",

            MessageBoxButton.YesNo,

            MessageBoxImage.Question);



        if (result == MessageBoxResult.Yes)

        {

            try

            {

                IsLoading = true;

                await using var context = await _contextFactory.CreateDbContextAsync();

                // The lines are loaded with the order and removed explicitly, so both are deleted
                // in one SaveChanges.
                var order = await context.PackagingOrders

                    .Include(po => po.Lines)

                    .FirstOrDefaultAsync(po => po.Id == SelectedItem.Id);



                if (order != null)

                {

                    if (order.Lines.Any())

                        context.PackagingOrderLines.RemoveRange(order.Lines);



                    context.PackagingOrders.Remove(order);

                    await context.SaveChangesAsync();



                    SuccessMessage = "Paketleme emri silindi!";

                }



                // Reloads even when the order was not found, so a row deleted elsewhere disappears
                // from the list.
                await LoadDataAsync();

            }

            catch (Exception ex)

            {

                SetError($"Silme sırasında hata: {ex.Message}");

            }

            finally

            {

                // LoadDataAsync already clears IsLoading. This covers the path where the delete
                // itself throws.
                IsLoading = false;

            }

        }

    }



    [RelayCommand]

    private void PrintLabel()

    {

        if (SelectedItem == null) return;

        MessageBox.Show($"Etiket yazdırma: {SelectedItem.OrderNumber}\nBu özellik yakında eklenecektir.", 

            "Etiket Yazdır", MessageBoxButton.OK, MessageBoxImage.Information);

    }



    // ==================== PROPERTIES ====================

    [ObservableProperty]

    private ObservableCollection<PackagingOrderListItem> _items = new();

    [ObservableProperty]

    private string _searchText = string.Empty;

    /// <summary>
    /// Page numbers start at 1. LoadDataAsync treats values below 1 as 1.
    /// </summary>
    [ObservableProperty]

    private int _currentPage = 1;

    /// <summary>
    /// Defaults to 50. A change re-announces the paging properties and reloads from page one,
    /// unless suppressed.
    /// </summary>
    [ObservableProperty]

    private int _pageSize = 50;

    /// <summary>
    /// Filled once, on the first successful load.
    /// </summary>
    [ObservableProperty]

    private ObservableCollection<Product> _sourceProducts = new();

    [ObservableProperty]

    private ObservableCollection<Product> _targetProducts = new();

    /// <summary>
    /// A new list is built by EnumHelper every time this property is read.
    /// </summary>
    public List<EnumDisplayItem<PackagingOrderStatus>> StatusOptions

        => EnumHelper.GetDisplayItems<PackagingOrderStatus>();



    /// <summary>

    /// Toplam sayfa sayısı

    /// </summary>

    public int TotalPages => PageSize > 0 ? (int)Math.Ceiling((double)TotalCount / PageSize) : 1;



    /// <summary>

    /// Önceki sayfa var mı

    /// </summary>

    public bool CanGoPrevious => CurrentPage > 1;



    /// <summary>

    /// Sonraki sayfa var mı

    /// </summary>

    public bool CanGoNext => CurrentPage < TotalPages;



    /// <summary>

    /// Sayfa boyutu seçenekleri

    /// </summary>

    public List<int> PageSizeOptions { get; } = new() { 10, 20, 50, 100 };

    // ==================== CONSTRUCTOR ====================

    public PackagingOrdersViewModel(

        IDbContextFactory<CyriviaDbContext> contextFactory, 

        IServiceProvider? serviceProvider = null,

        CYRIVIA.Desktop.Services.IAuthService? authService = null,

        CYRIVIA.Application.Interfaces.Production.IPackagingOrderService? packagingOrderService = null)

        : base("Paketleme Emirleri", "Yarı mamulden mamule paketleme işlemleri", "PackagingOrder")

    {

        _contextFactory = contextFactory;

        _serviceProvider = serviceProvider;

        _authService = authService;

        _packagingOrderService = packagingOrderService;

        // Suppression around the default Week range keeps the date handlers from switching the
        // mode to Custom and from loading before the page is shown.
        _suppressFilterReload = true;

        // Varsayılan tarih aralığı: BU HAFTA

        ApplyDateFilterMode("Week");

        _suppressFilterReload = false;

    }

    // === Tarih filtresi (butonlarla otomatik aralık — manuel seçim de desteklenir) ===



    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDateFilterToday), nameof(IsDateFilterWeek), nameof(IsDateFilterMonth), nameof(IsDateFilterLast30), nameof(IsDateFilterAll), nameof(IsDateFilterCustom))]
    private string _activeDateFilter = "Week"; // Today | Week | Month | Last30 | All | Custom

    /// <summary>
    /// These flags are re-announced through NotifyPropertyChangedFor whenever ActiveDateFilter
    /// changes. Only one of them is true for a known mode.
    /// </summary>
    public bool IsDateFilterToday => ActiveDateFilter == "Today";
    public bool IsDateFilterWeek => ActiveDateFilter == "Week";
    public bool IsDateFilterMonth => ActiveDateFilter == "Month";
    public bool IsDateFilterLast30 => ActiveDateFilter == "Last30";
    public bool IsDateFilterAll => ActiveDateFilter == "All";
    public bool IsDateFilterCustom => ActiveDateFilter == "Custom";

    /// <summary>
    /// The mode is set first, then the dates. The date change handlers would override the mode with
    /// Custom unless _suppressFilterReload is true, so every caller sets the flag around this call.
    /// </summary>
    private void ApplyDateFilterMode(string mode)
    {
        ActiveDateFilter = mode;
        var today = DateTime.Today;

        switch (mode)
        {
            case "Today":
                FilterStartDate = DateRangeHelper.GetStartOfDay(today);
                // The end is today's date. With the exclusive next-midnight bound in the queries,
                // this covers the whole day.
                FilterEndDate = today.Date;
                break;

            case "Week":
                FilterStartDate = DateRangeHelper.GetStartOfWeek(today);
                // Week start plus 6 days, so with the inclusive end day the range covers seven
                // days.
                FilterEndDate = DateRangeHelper.GetStartOfWeek(today).AddDays(6);
                break;

            case "Month":
                FilterStartDate = DateRangeHelper.GetStartOfMonth(today);
                // .Date removes any time part, so the next-midnight bound covers the full last day
                // of the month.
                FilterEndDate = DateRangeHelper.GetEndOfMonth(today).Date;
                break;

            case "Last30":
                // Today minus 29 through today is 30 calendar days, counting both ends.
                FilterStartDate = today.AddDays(-29);
                FilterEndDate = today;
                break;

            case "All":
            // An unknown mode clears both dates like All. ActiveDateFilter keeps the unknown text,
            // so none of the IsDateFilter flags is true.
            default:
                FilterStartDate = null;
                FilterEndDate = null;
                break;
        }
    }

    [RelayCommand]
    private async Task SetDateFilter(string mode)
    {
        // Suppression makes both date changes silent. The single load below replaces the two
        // reloads they would otherwise start.
        _suppressFilterReload = true;
        ApplyDateFilterMode(mode);
        _suppressFilterReload = false;
        CurrentPage = 1;
        await LoadDataAsync();
    }

    /// <summary>
    /// Filtrelerden biri değiştiğinde sayfa 1'e dönülüp otomatik yenilenir.
    /// </summary>
    private void AutoReloadOnFilter()
    {
        // The load task is discarded. LoadDataAsync reports its own errors through SetError.
        if (_suppressFilterReload) return;
        CurrentPage = 1;
        _ = LoadDataAsync();
    }

    /// <summary>Manuel tarih seçimi (özel aralık) — filtre "Özel" moduna geçer.</summary>
    private void OnManualDateChanged()
    {
        // A hand-picked date switches the mode to Custom and reloads from page one.
        if (_suppressFilterReload) return;
        ActiveDateFilter = "Custom";
        CurrentPage = 1;
        _ = LoadDataAsync();
    }

    // ==================== Excel Export ====================

    public event Action? ExportToExcelRequested;



    [RelayCommand]

    private void ExportToExcel()

    {

        // Checks only the loaded page. The view does the actual export when the event is raised.
        if (Items.Count == 0)

        {

            SetError("Dışa aktarılacak veri bulunamadı!");

            return;

        }



        // Trigger Export (View handles the actual Excel generation)

        ExportToExcelRequested?.Invoke();

    }



    /// <summary>
    /// A second command name that runs the same export.
    /// </summary>
    [RelayCommand]

    private void ExportExcel() => ExportToExcel();



    /// <summary>
    /// TotalCount feeds TotalPages and CanGoNext, so these computed properties are re-announced.
    /// </summary>
    partial void OnTotalCountChanged(int value)

    {

        OnPropertyChanged(nameof(TotalPages));

        OnPropertyChanged(nameof(CanGoPrevious));

        OnPropertyChanged(nameof(CanGoNext));

    }



    /// <summary>
    /// Only re-announces the navigation flags. Page commands call LoadDataAsync themselves.
    /// </summary>
    partial void OnCurrentPageChanged(int value)

    {

        OnPropertyChanged(nameof(CanGoPrevious));

        OnPropertyChanged(nameof(CanGoNext));

    }



    partial void OnPageSizeChanged(int value)

    {

        OnPropertyChanged(nameof(TotalPages));

        OnPropertyChanged(nameof(CanGoPrevious));

        OnPropertyChanged(nameof(CanGoNext));

        // The paging properties are re-announced even when suppressed. Only the reload is skipped.
        if (_suppressFilterReload) return;

        CurrentPage = 1;

        _ = LoadDataAsync();

    }



    /// <summary>
    /// Status and product filters share AutoReloadOnFilter, so each change returns to page one and
    /// reloads.
    /// </summary>
    partial void OnSelectedStatusChanged(PackagingOrderStatus? value) => AutoReloadOnFilter();

    partial void OnSelectedSourceProductIdChanged(int? value) => AutoReloadOnFilter();

    /// <summary>
    /// Both date fields go through OnManualDateChanged, which switches the mode to Custom.
    /// </summary>
    partial void OnFilterStartDateChanged(DateTime? value) => OnManualDateChanged();

    partial void OnFilterEndDateChanged(DateTime? value) => OnManualDateChanged();

    partial void OnSelectedTargetProductIdChanged(int? value) => AutoReloadOnFilter();



}
