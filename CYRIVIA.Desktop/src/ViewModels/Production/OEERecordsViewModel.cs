/*
 * Lists OEE records from the database for a page view, with date and production-line filters,
 * paging, deletion, and navigation to a create/edit page. LoadDataAsync fills the line dropdown
 * and then calls LoadRecordsAsync. Filter changes, paging, presets, deletion and returning to the
 * page all reuse LoadRecordsAsync, and each call opens its own short-lived context from the
 * factory. Filter change hooks reset to page 1 and reload, but _isInitializingFilters silences
 * them while a preset sets both dates, so the preset reloads only once. Manage actions need
 * PROD.OEE.MANAGE through an authorization service resolved from the optional service provider.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>
/// OEE Kayıtları ViewModel - Günlük OEE veri girişi
/// </summary>
public partial class OEERecordsViewModel : PageViewModel
{
    /// <summary>
    /// A factory rather than one context, so each load or delete creates its own context and
    /// disposes it when the method ends.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Optional. When it is null, YetkiVar returns false, and New and Edit cannot resolve their
    /// services, so both only set an error.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;
    public override string RequiredPermissionCode => "PROD.OEE.VIEW";

    // Filter Properties - Default: last 7 days
    [ObservableProperty]
    private DateTime? _filterStartDate = DateTime.Today.AddDays(-7);

    /// <summary>
    /// Inclusive end day: LoadRecordsAsync turns it into an exclusive bound at the next midnight.
    /// </summary>
    [ObservableProperty]
    private DateTime? _filterEndDate = DateTime.Today;

    [ObservableProperty]
    private int? _filterProductionLineId;

    // Pagination properties
    [ObservableProperty]
    private int _currentPage = 1;

    /// <summary>
    /// Used both in the TotalPages calculation and in Skip/Take, so the two always agree.
    /// </summary>
    [ObservableProperty]
    private int _pageSize = 100;

    [ObservableProperty]
    private int _totalPages = 1;

    // Suppress intermediate property-changed reloads while a date preset is applied
    private bool _isInitializingFilters;

    // Data Collections
    [ObservableProperty]
    private ObservableCollection<OEERecord> _records = new();

    [ObservableProperty]
    private ObservableCollection<ProductionLine> _productionLines = new();

    [ObservableProperty]
    private int _totalCount;

    [ObservableProperty]
    private OEERecord? _selectedRecord;

    public OEERecordsViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IServiceProvider? serviceProvider = null)
        : base("OEE Kayıtları", "Günlük OEE veri girişi", "ChartMultiple")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Returns false when there is no provider, no registered IAuthorizationService, or no MANAGE
    /// permission, so manage commands refuse in all of those cases.
    /// </summary>
    private bool YetkiVar() =>
        (_serviceProvider?.GetService(typeof(IAuthorizationService)) as IAuthorizationService)
            ?.HasPermission("PROD.OEE.MANAGE") ?? false;

    /// <summary>
    /// Fire-and-forget. RefreshOnBackAsync catches its own exceptions and reports them through
    /// SetError.
    /// </summary>
    public override void OnNavigatedBack() => _ = RefreshOnBackAsync();

    private async System.Threading.Tasks.Task RefreshOnBackAsync()
    {
        // Skips the reload when IsDataInitialized is false.
        if (!IsDataInitialized) return;
        try
        {
            await LoadRecordsAsync();
        }
        catch (Exception ex)
        {
            SetError($"Liste tazelenirken hata: {ex.Message}");
        }
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            // This context only serves the production-line list; LoadRecordsAsync opens a separate
            // one for the records.
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Load production lines for filter dropdown
            var productionLines = await context.ProductionLines
                .Where(pl => pl.IsActive)
                .OrderBy(pl => pl.LineCode)
                .AsNoTracking()
                .ToListAsync();

            // Replaces the whole collection so the generated property raises a change for
            // bindings.
            ProductionLines = new ObservableCollection<ProductionLine>(productionLines);

            // Load records with current filters
            await LoadRecordsAsync();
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
    /// Counts the filtered rows, recomputes the page count, clamps CurrentPage, then fetches one
    /// sorted page. It neither sets IsLoading nor catches exceptions; every caller wraps it.
    /// </summary>
    private async Task LoadRecordsAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();

        // Filters are copied into locals first, so the query lambdas capture these values rather
        // than the live properties.
        var startDate = FilterStartDate;
        var endDate = FilterEndDate;
        var lineId = FilterProductionLineId;

        // Build query with filters (no tracking - read-only list)
        var query = context.OEERecords
            .Include(r => r.ProductionLine)
            .AsNoTracking()
            .AsQueryable();

        if (startDate.HasValue)
            query = query.Where(r => r.RecordDate >= startDate.Value);

        if (endDate.HasValue)
        {
            // A record stamped at any time on the chosen end day passes, because the bound is
            // midnight of the following day.
            var endExclusive = endDate.Value.Date.AddDays(1);
            query = query.Where(r => r.RecordDate < endExclusive);
        }

        if (lineId.HasValue)
            query = query.Where(r => r.ProductionLineId == lineId.Value);

        // Get total count for pagination
        TotalCount = await query.CountAsync();
        // For example, 250 rows at PageSize 100 give ceil(2.5) = 3 pages, and page 3 skips 200 and
        // takes 50. Zero rows still give 1 page because of Math.Max. The clamp below pulls
        // CurrentPage back, for example after deletions shrink the last page.
        TotalPages = Math.Max(1, (int)Math.Ceiling((double)TotalCount / PageSize));

        // Ensure current page is valid
        if (CurrentPage > TotalPages) CurrentPage = TotalPages;

        // Apply pagination and sorting
        var records = await query
            .OrderByDescending(r => r.RecordDate)
            .ThenBy(r => r.ProductionLine.LineCode)
            .Skip((CurrentPage - 1) * PageSize)
            .Take(PageSize)
            .ToListAsync();

        Records = new ObservableCollection<OEERecord>(records);
    }

    [RelayCommand]
    public async Task ApplyFiltersAsync()
    {
        try
        {
            IsLoading = true;
            CurrentPage = 1; // Reset to first page when filters change
            await LoadRecordsAsync();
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
    /// Shared wrapper for paging, presets and filter hooks. It shows the loading state and turns
    /// exceptions into an error message.
    /// </summary>
    private async System.Threading.Tasks.Task ReloadPageAsync()
    {
        try
        {
            IsLoading = true;
            await LoadRecordsAsync();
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

    [RelayCommand]
    private async Task FirstPageAsync()
    {
        if (CurrentPage != 1) { CurrentPage = 1; await ReloadPageAsync(); }
    }

    [RelayCommand]
    private async Task PreviousPageAsync()
    {
        if (CurrentPage > 1) { CurrentPage--; await ReloadPageAsync(); }
    }

    [RelayCommand]
    private async Task NextPageAsync()
    {
        // TotalPages comes from the most recent load, so the upper bound reflects the last count.
        if (CurrentPage < TotalPages) { CurrentPage++; await ReloadPageAsync(); }
    }

    [RelayCommand]
    private async Task LastPageAsync()
    {
        // On a single page TotalPages is 1, so this does nothing when already on page 1.
        if (CurrentPage != TotalPages) { CurrentPage = TotalPages; await ReloadPageAsync(); }
    }

    /// <summary>Toolbar'daki tarih aralığı için kısa özet</summary>
    public string DateRangeLabel
    {
        get
        {
            // Four cases cover both dates set, only one set, or neither, so the toolbar always
            // gets some text.
            if (!FilterStartDate.HasValue && !FilterEndDate.HasValue) return "Tüm Tarihler";
            if (FilterStartDate.HasValue && FilterEndDate.HasValue)
                return $"{FilterStartDate.Value:dd MMM} — {FilterEndDate.Value:dd MMM yyyy}";
            if (FilterStartDate.HasValue) return $"{FilterStartDate.Value:dd MMM yyyy}'den itibaren";
            return $"{FilterEndDate!.Value:dd MMM yyyy}'e kadar";
        }
    }

    /// <summary>Etkin tarih kısa yolu: Today / ThisWeek / ThisMonth / Last30 / All / (boş)</summary>
    public string ActiveDatePreset
    {
        get
        {
            if (!FilterStartDate.HasValue && !FilterEndDate.HasValue) return "All";
            var today = DateTime.Today;
            // Monday of the current week: Sunday (0) gives (0+6)%7 = 6 days back, Monday gives 0,
            // and Wednesday (3) gives 2.
            var sow = today.AddDays(-(((int)today.DayOfWeek) + 6) % 7);
            // Comparisons are exact DateTime equality, so a hand-picked range matching a preset is
            // reported as that preset. Any other range returns an empty string.
            if (FilterStartDate == today && FilterEndDate == today) return "Today";
            if (FilterStartDate == sow && FilterEndDate == sow.AddDays(6)) return "ThisWeek";
            // Last day of the month is the first of the next month minus one day, which handles 28
            // to 31 day months.
            if (FilterStartDate == new DateTime(today.Year, today.Month, 1) &&
                FilterEndDate == new DateTime(today.Year, today.Month, 1).AddMonths(1).AddDays(-1))
                return "ThisMonth";
            if (FilterStartDate == today.AddDays(-29) && FilterEndDate == today) return "Last30";
            return "";
        }
    }

    [RelayCommand]
    private async Task SetDatePresetAsync(string? preset)
    {
        // While this flag is set, each date assignment's changed hook returns early, so both dates
        // change before one reload.
        _isInitializingFilters = true;
        var today = DateTime.Today;
        // An unknown or null preset leaves the dates unchanged but still resets to page 1 and
        // reloads.
        switch (preset)
        {
            case "Today":
                FilterStartDate = today; FilterEndDate = today; break;
            case "ThisWeek":
                var sow = today.AddDays(-(((int)today.DayOfWeek) + 6) % 7);
                // The end date is derived from the start just assigned, giving Monday to Sunday.
                FilterStartDate = sow; FilterEndDate = FilterStartDate.Value.AddDays(6); break;
            case "ThisMonth":
                FilterStartDate = new DateTime(today.Year, today.Month, 1);
                FilterEndDate = FilterStartDate.Value.AddMonths(1).AddDays(-1); break;
            case "Last30":
                FilterStartDate = today.AddDays(-29); FilterEndDate = today; break;
            case "All":
                FilterStartDate = null; FilterEndDate = null; break;
        }
        _isInitializingFilters = false;
        // These notifications are raised here because the suppressed hooks skipped them.
        OnPropertyChanged(nameof(DateRangeLabel));
        OnPropertyChanged(nameof(ActiveDatePreset));
        CurrentPage = 1;
        await ReloadPageAsync();
    }

    // Filter changes reload automatically
    partial void OnFilterStartDateChanged(DateTime? value)
    {
        if (_isInitializingFilters) return; // avoid intermediate reloads while a preset is applied
        // DateRangeLabel and ActiveDatePreset are computed from the dates, so they need explicit
        // change notifications.
        OnPropertyChanged(nameof(DateRangeLabel));
        OnPropertyChanged(nameof(ActiveDatePreset));
        CurrentPage = 1;
        _ = ReloadPageAsync();
    }

    partial void OnFilterEndDateChanged(DateTime? value)
    {
        if (_isInitializingFilters) return;
        OnPropertyChanged(nameof(DateRangeLabel));
        OnPropertyChanged(nameof(ActiveDatePreset));
        CurrentPage = 1;
        _ = ReloadPageAsync();
    }

    /// <summary>
    /// The line filter does not appear in the date label or preset, so only paging is reset here.
    /// </summary>
    partial void OnFilterProductionLineIdChanged(int? value)
    {
        if (_isInitializingFilters) return;
        CurrentPage = 1;
        _ = ReloadPageAsync();
    }

    /// <summary>Tüm filtrelenmiş kayıtları Excel'e aktar</summary>
    public event Action? ExportToExcelRequested;

    [RelayCommand]
    private void ExportToExcel()
    {
        // Checks only the currently loaded page in Records. The export itself is done by whatever
        // handler subscribes to the event.
        if (Records.Count == 0)
        {
            SetError("Dışa aktarılacak veri bulunamadı!");
            return;
        }
        ExportToExcelRequested?.Invoke();
    }

    [RelayCommand]
    public async Task NewRecordAsync()
    {
        if (!YetkiVar())
        {
            SetError("Bu işlem için yetkiniz yok (OEE Kaydı Yönet).");
            return;
        }
        // Both the form view model and MainViewModel must resolve from the provider before any
        // navigation happens.
        if (_serviceProvider?.GetService(typeof(CreateEditOEERecordViewModel)) is not CreateEditOEERecordViewModel vm
            || _serviceProvider?.GetService(typeof(MainViewModel)) is not MainViewModel mainVm)
        {
            SetError("Sayfa açılamadı (servis kaydı eksik).");
            return;
        }
        // Id 0 initializes the form for a new record. The current page is pushed to history before
        // the switch.
        await vm.InitializeAsync(0);
        mainVm.PushCurrentToHistory();
        mainVm.CurrentViewModel = vm;
    }

    [RelayCommand]
    public async Task EditRecordAsync(OEERecord? record)
    {
        // Prefers the row passed by the command and falls back to the current selection. With
        // neither, it returns silently.
        var target = record ?? SelectedRecord;
        if (target == null) return;

        if (!YetkiVar())
        {
            SetError("Bu işlem için yetkiniz yok (OEE Kaydı Yönet).");
            return;
        }
        // Syncs the selection to the row that was actually edited.
        if (record != null) SelectedRecord = record;

        if (_serviceProvider?.GetService(typeof(CreateEditOEERecordViewModel)) is not CreateEditOEERecordViewModel vm
            || _serviceProvider?.GetService(typeof(MainViewModel)) is not MainViewModel mainVm)
        {
            SetError("Sayfa açılamadı (servis kaydı eksik).");
            return;
        }
        await vm.InitializeAsync(target.Id);
        mainVm.PushCurrentToHistory();
        mainVm.CurrentViewModel = vm;
    }

    [RelayCommand]
    public async Task DeleteAsync(OEERecord? record)
    {
        if (record == null) return;
        if (!YetkiVar())
        {
            SetError("Bu işlem için yetkiniz yok (OEE Kaydı Yönet).");
            return;
        }
        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Looks the record up again by Id in a fresh context. If it is already gone, the
            // removal is skipped and the list still reloads.
            var r = await context.OEERecords.FindAsync(record.Id);
            if (r != null)
            {
                context.OEERecords.Remove(r);
                await context.SaveChangesAsync();
            }
            // Stays on the current page; if that page is now past the end, the clamp in
            // LoadRecordsAsync moves it back.
            await LoadRecordsAsync();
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

    // Quick filter commands
    [RelayCommand]
    public async Task SetTodayAsync()
    {
        // These quick commands just forward to SetDatePresetAsync with a fixed preset name.
        await SetDatePresetAsync("Today");
    }

    [RelayCommand]
    public async Task SetThisWeekAsync()
    {
        await SetDatePresetAsync("ThisWeek");
    }

    [RelayCommand]
    public async Task SetThisMonthAsync()
    {
        await SetDatePresetAsync("ThisMonth");
    }
}
