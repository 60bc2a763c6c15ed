/*
 * Lists active work centers from the database with search, type and status filters and fixed-size
 * pages, shows counts, capacity and efficiency for all active centers, and loads up to 30 upcoming
 * calendar entries for the selected center. LoadDataAsync reloads the production lines, the
 * current page and the statistics in that order through one context. Filter and paging commands
 * change CurrentPage first and then call LoadDataAsync. Status changes and deletion write through
 * a fresh context and then reload everything. Creating and editing resolve another view model and
 * MainViewModel from the optional service provider and switch the main view to it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>
/// İş Merkezleri ViewModel
/// Makine ve hatları yönetim işlemlerini içerir
/// </summary>
public partial class WorkCentersViewModel : PageViewModel
{
    /// <summary>
    /// Viewing needs this code, but every command that changes data checks the separate management
    /// code in YetkiVar.
    /// </summary>
    public override string? RequiredPermissionCode => "PROD.WORKCENTERS.VIEW";
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    /// <summary>
    /// İş Merkezi listesi
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<WorkCenter> _workCenters = new();

    /// <summary>
    /// Seçili iş merkezi
    /// </summary>
    [ObservableProperty]
    private WorkCenter? _selectedWorkCenter;
    /// <summary>
    /// Runs through the toolkit's generated setter on each selection change; the calendar load is
    /// started without awaiting, so the setter returns before the entries arrive.
    /// </summary>
    partial void OnSelectedWorkCenterChanged(WorkCenter? value)
    {
        if (value != null)
            LoadCalendarsForWorkCenter(value.Id);
        else
            Calendars.Clear();
    }

    /// <summary>
    /// Seçili iş merkezi takvim kayıtları
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<WorkCenterCalendar> _calendars = new();

    /// <summary>
    /// Arama metni
    /// </summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Başarı mesajı
    /// </summary>
    [ObservableProperty]
    private string? _successMessage;

    /// <summary>
    /// Seçili tip filtresi
    /// </summary>
    [ObservableProperty]
    private WorkCenterType? _selectedType;

    /// <summary>
    /// Seçili durum filtresi
    /// </summary>
    [ObservableProperty]
    private WorkCenterStatus? _selectedStatus;

    /// <summary>
    /// Toplam iş merkezi sayısı
    /// </summary>
    [ObservableProperty]
    private int _totalCenters;

    /// <summary>
    /// Kullanılabilir sayısı
    /// </summary>
    [ObservableProperty]
    private int _availableCount;

    /// <summary>
    /// Kullanımda sayısı
    /// </summary>
    [ObservableProperty]
    private int _inUseCount;

    /// <summary>
    /// Bakımda sayısı
    /// </summary>
    [ObservableProperty]
    private int _maintenanceCount;

    /// <summary>
    /// Toplam kapasite (günlük)
    /// </summary>
    [ObservableProperty]
    private decimal _totalCapacity;

    /// <summary>
    /// Ortalama verimlilik
    /// </summary>
    [ObservableProperty]
    private decimal _averageEfficiency;

    /// <summary>
    /// Sayfa numarası
    /// </summary>
    [ObservableProperty]
    private int _currentPage = 1;

    /// <summary>
    /// Sayfa boyutu
    /// </summary>
    [ObservableProperty]
    private int _pageSize = 50;

    /// <summary>
    /// Toplam sayfa sayısı
    /// </summary>
    public int TotalPages => PageSize > 0 ? (int)Math.Ceiling((double)TotalCenters / PageSize) : 1;

    /// <summary>
    /// Üretim hatları listesi
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ProductionLine> _productionLines = new();

    /// <summary>
    /// İş merkezi tipleri
    /// </summary>
    public List<EnumDisplayItem<WorkCenterType>> TypeOptions =>
        EnumHelper.GetDisplayItems<WorkCenterType>();

    /// <summary>
    /// İş merkezi durumları
    /// </summary>
    public List<EnumDisplayItem<WorkCenterStatus>> StatusOptions =>
        EnumHelper.GetDisplayItems<WorkCenterStatus>();

    /// <summary>
    /// Kapasite birimleri
    /// </summary>
    public List<EnumDisplayItem<CapacityUnit>> CapacityUnitOptions =>
        EnumHelper.GetDisplayItems<CapacityUnit>();
    /// <summary>
    /// Optional; when it is null, YetkiVar returns false and the create, edit and resolve steps
    /// fail, so the page can only be browsed.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;

    /// <summary>
    /// Resolves the authorization service on every call; the "== true" comparison turns a missing
    /// provider, an unregistered service or a null result into false.
    /// </summary>
    private bool YetkiVar()
    {
        var auth = _serviceProvider?.GetService(typeof(CYRIVIA.Desktop.Services.IAuthorizationService)) as CYRIVIA.Desktop.Services.IAuthorizationService;
        return auth?.HasPermission("PROD.WORKCENTERS.MANAGE") == true;
    }

    public WorkCentersViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IServiceProvider? serviceProvider = null)
        : base("İş Merkezleri", "Makine ve hat yönetimi", "Cogs")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// The task is discarded, so GeriDonusTazeleAsync must handle its own errors; returning to the
    /// page refreshes the list with the filters and page left in place.
    /// </summary>
    public override void OnNavigatedBack()
    {
        _ = GeriDonusTazeleAsync();
    }

    private async Task GeriDonusTazeleAsync()
    {
        // Skips the reload until IsDataInitialized is set, so coming back to a page that never
        // loaded starts no query.
        if (!IsDataInitialized) return;
        try { await LoadDataAsync(); }
        catch (Exception ex) { SetError($"Liste tazelenirken hata: {ex.Message}"); }
    }

    /// <summary>
    /// The toolkit generates LoadDataCommand from this method; the Async suffix is dropped from the
    /// command name.
    /// </summary>
    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            SuccessMessage = null;

            // This one context is passed to both loaders and awaited step by step, because an EF
            // Core context does not allow two queries at once.
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Üretim hatları listesini yükle
            var lines = await context.ProductionLines
                .Where(pl => pl.IsActive)
                .OrderBy(pl => pl.LineCode)
                .AsNoTracking()
                .ToListAsync();
            // Assigns a new collection instead of refilling the old one, so the bound list gets a
            // single property change.
            ProductionLines = new ObservableCollection<ProductionLine>(lines);

            await LoadWorkCentersAsync(context);
            await LoadStatisticsAsync(context);
        }
        catch (Exception ex)
        {
            SetError($"Veriler yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Each filter is added only when set, so with an empty search and no type or status every
    /// active center matches.
    /// </summary>
    private async Task LoadWorkCentersAsync(CyriviaDbContext context)
    {
        var query = context.WorkCenters.Where(wc => wc.IsActive);

        // Arama filtresi
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // SearchText is read when the query runs; the Description check skips centers that
            // have no description.
            query = query.Where(wc =>
                wc.Code.Contains(SearchText) ||
                wc.Name.Contains(SearchText) ||
                wc.Description != null && wc.Description.Contains(SearchText));
        }

        // Tip filtresi
        if (SelectedType.HasValue)
        {
            query = query.Where(wc => wc.Type == SelectedType.Value);
        }

        // Durum filtresi
        if (SelectedStatus.HasValue)
        {
            query = query.Where(wc => wc.Status == SelectedStatus.Value);
        }

        // Toplam sayıyı hesapla
        var totalCount = await query.CountAsync();
        // TotalCenters holds the filtered count, so TotalPages follows the active filters.
        TotalCenters = totalCount;

        // Sayfalama ve sıralama
        var skip = (CurrentPage - 1) * PageSize;
        // Ordering by Code keeps Skip and Take stable between pages; CurrentPage 3 with PageSize
        // 50 skips 100 rows and returns rows 101 to 150.
        var centers = await query
            .OrderBy(wc => wc.Code)
            .Skip(skip)
            .Take(PageSize)
            .AsNoTracking()
            .ToListAsync();

        WorkCenters = new ObservableCollection<WorkCenter>(centers);
    }

    /// <summary>
    /// Ignores the search, type and status filters, so the summary always covers every active
    /// center; each count is a separate query on the same context.
    /// </summary>
    private async Task LoadStatisticsAsync(CyriviaDbContext context)
    {
        // Only an IQueryable is built here; nothing runs until each CountAsync, SumAsync or
        // AverageAsync below.
        var activeCenters = context.WorkCenters
            .Where(wc => wc.IsActive);

        // Toplam sayı
        var activeTotal = await activeCenters.CountAsync();

        // Durum bazında sayılar
        AvailableCount = await activeCenters
            .CountAsync(wc => wc.Status == WorkCenterStatus.Available);

        InUseCount = await activeCenters
            .CountAsync(wc => wc.Status == WorkCenterStatus.InUse);

        MaintenanceCount = await activeCenters
            .CountAsync(wc => wc.Status == WorkCenterStatus.Maintenance);

        // Toplam kapasite
        TotalCapacity = await activeCenters
            .SumAsync(wc => wc.DailyCapacity);

        // Ortalama verimlilik
        AverageEfficiency = activeTotal > 0
            ? await activeCenters.AverageAsync(wc => wc.EfficiencyRate)
            : 0m;
    }

    /// <summary>
    /// async void, so callers cannot await it; any failure is swallowed and the previous calendar
    /// entries stay on screen.
    /// </summary>
    private async void LoadCalendarsForWorkCenter(int workCenterId)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Takes entries dated today or later, earliest first, capped at 30.
            var items = await context.WorkCenterCalendars
                .Where(c => c.WorkCenterId == workCenterId && c.Date >= DateTime.Today)
                .OrderBy(c => c.Date)
                .Take(30)
                .AsNoTracking()
                .ToListAsync();
            Calendars = new ObservableCollection<WorkCenterCalendar>(items);
        }
        catch { }
    }

    /// <summary>
    /// Goes back to page 1 first so a smaller filtered result is not asked for a page past its end.
    /// </summary>
    [RelayCommand]
    public async Task ApplyFiltersAsync()
    {
        CurrentPage = 1;
        await LoadDataAsync();
    }

    /// <summary>
    /// Setting the filter properties does not reload by itself; the explicit LoadDataAsync call
    /// applies the cleared state.
    /// </summary>
    [RelayCommand]
    public async Task ClearFiltersAsync()
    {
        SelectedType = null;
        SelectedStatus = null;
        SearchText = string.Empty;
        CurrentPage = 1;
        await LoadDataAsync();
    }

    /// <summary>
    /// Excel'e aktar isteği (View tarafından işlenir)
    /// </summary>
    public event Action? ExportToExcelRequested;

    /// <summary>
    /// Checks only the rows on the current page; the export itself is done by whatever handler the
    /// view attaches to ExportToExcelRequested.
    /// </summary>
    [RelayCommand]
    private void ExportToExcel()
    {
        if (WorkCenters.Count == 0)
        {
            SetError("Dışa aktarılacak veri bulunamadı!");
            return;
        }

        ExportToExcelRequested?.Invoke();
    }

    /// <summary>
    /// Passes 0 where editing passes an existing Id. The target view model is initialized before
    /// the current page is pushed to history and replaced.
    /// </summary>
    [RelayCommand]
    public async Task NewWorkCenterAsync()
    {
        if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (İş Merkezi Yönet)."); return; }

        var vm = _serviceProvider?.GetService(typeof(CreateEditWorkCenterViewModel)) as CreateEditWorkCenterViewModel;
        var mainVm = _serviceProvider?.GetService(typeof(MainViewModel)) as MainViewModel;
        if (vm == null || mainVm == null) { SetError("Sayfa açılamadı (servis kaydı eksik)."); return; }

        await vm.InitializeAsync(0);
        mainVm.PushCurrentToHistory();
        mainVm.CurrentViewModel = vm;
    }

    /// <summary>
    /// The center can come as a command parameter, for example from a row button, and otherwise
    /// falls back to the selection; with neither it returns silently, before the permission check.
    /// </summary>
    [RelayCommand]
    public async Task EditWorkCenterAsync(WorkCenter? center = null)
    {
        var targetCenter = center ?? SelectedWorkCenter;
        if (targetCenter == null) return;
        if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (İş Merkezi Yönet)."); return; }
        // Syncs the selection to the parameter so this list points at the edited row when the user
        // comes back.
        if (center != null) SelectedWorkCenter = center;

        var vm = _serviceProvider?.GetService(typeof(CreateEditWorkCenterViewModel)) as CreateEditWorkCenterViewModel;
        var mainVm = _serviceProvider?.GetService(typeof(MainViewModel)) as MainViewModel;
        if (vm == null || mainVm == null) { SetError("Sayfa açılamadı (servis kaydı eksik)."); return; }

        await vm.InitializeAsync(targetCenter.Id);
        mainVm.PushCurrentToHistory();
        mainVm.CurrentViewModel = vm;
    }

    /// <summary>
    /// Returns silently with no selection; the permission check and the Yes/No confirmation both
    /// come before any database access.
    /// </summary>
    [RelayCommand]
    public async Task DeleteWorkCenterAsync()
    {
        if (SelectedWorkCenter == null)
        {
            return;
        }

        if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (İş Merkezi Yönet)."); return; }
        var result = MessageBox.Show(
            $"{SelectedWorkCenter.Name} iş merkezini silmek istediğinize emin misiniz?",
            "Silme Onayı",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();
            var center = await context.WorkCenters.FindAsync(SelectedWorkCenter.Id);
            if (center != null)
            {
                // The row stays in the table with IsDeleted set rather than being removed.
                center.IsDeleted = true;
                await context.SaveChangesAsync();
            }

            SuccessMessage = "İş merkezi silindi";
            // Reloading through LoadDataAsync refreshes the list and the statistics after the
            // change.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Stays put on the last page; with TotalCenters 0, TotalPages is 0 and the check fails at
    /// once.
    /// </summary>
    [RelayCommand]
    public async Task NextPageAsync()
    {
        if (CurrentPage < TotalPages)
        {
            CurrentPage++;
            await LoadDataAsync();
        }
    }

    [RelayCommand]
    public async Task PreviousPageAsync()
    {
        if (CurrentPage > 1)
        {
            CurrentPage--;
            await LoadDataAsync();
        }
    }

    /// <summary>
    /// Each status command returns when nothing is selected and otherwise passes its target status
    /// and message to UpdateStatusAsync.
    /// </summary>
    [RelayCommand]
    public async Task SetAvailableAsync()
    {
        if (SelectedWorkCenter == null)
        {
            return;
        }

        await UpdateStatusAsync(WorkCenterStatus.Available, "Müsait durumuna alındı");
    }

    [RelayCommand]
    public async Task SetInUseAsync()
    {
        if (SelectedWorkCenter == null)
        {
            return;
        }

        await UpdateStatusAsync(WorkCenterStatus.InUse, "Kullanıma alındı");
    }

    [RelayCommand]
    public async Task SetMaintenanceAsync()
    {
        if (SelectedWorkCenter == null)
        {
            return;
        }

        await UpdateStatusAsync(WorkCenterStatus.Maintenance, "Bakıma alındı");
    }

    [RelayCommand]
    public async Task SetBreakdownAsync()
    {
        if (SelectedWorkCenter == null)
        {
            return;
        }

        await UpdateStatusAsync(WorkCenterStatus.Breakdown, "Arızalı olarak işaretlendi");
    }

    /// <summary>
    /// Callers check SelectedWorkCenter before calling, which is why the Id is read with the
    /// null-forgiving operator below.
    /// </summary>
    private async Task UpdateStatusAsync(WorkCenterStatus newStatus, string message)
    {
        if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (İş Merkezi Yönet)."); return; }
        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();
            // FindAsync returns a tracked entity, so the status and ModifiedDate set below are
            // written by SaveChangesAsync without an explicit Update call.
            var center = await context.WorkCenters.FindAsync(SelectedWorkCenter!.Id);
            if (center != null)
            {
                center.Status = newStatus;
                // Stored in local time from DateTime.Now.
                center.ModifiedDate = DateTime.Now;
                await context.SaveChangesAsync();
            }

            SuccessMessage = message;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Durum güncelleme hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }
}
