/*
 * Shows a paged, filterable list of production routings with their product, operations and work
 * centres, plus summary counts, and lets users with the manage permission open the create/edit
 * page, copy a routing or soft-delete it. Each load opens a fresh context, counts and fetches one
 * page, then recomputes statistics on that same context. Filter and paging commands adjust
 * CurrentPage and call LoadDataAsync. Copy and delete save their changes and then reload the list.
 * When the user comes back from the edit page, OnNavigatedBack reloads the list.
 */
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Desktop.Helpers;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;
using CYRIVIA.Desktop.Services;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>
/// Üretim Rotaları ana ViewModel'i
/// </summary>
public partial class RoutingsViewModel : PageViewModel
{
    /// <summary>
    /// Each command creates its own short-lived context from this factory and disposes it when
    /// done, so no tracked state carries over between loads.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Optional; when null, YetkiVar returns false and the navigation commands cannot resolve their
    /// pages, so every manage action reports an error.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;

    /// <summary>
    /// Gates viewing the page only; create, edit, copy and delete check the separate manage code in
    /// YetkiVar.
    /// </summary>
    public override string? RequiredPermissionCode => "PROD.ROUTINGS.VIEW";

    [ObservableProperty]
    private ObservableCollection<Routing> _routings = new();

    [ObservableProperty]
    private Routing? _selectedRouting;

    [ObservableProperty]
    private RoutingOperation? _selectedOperation;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string? _successMessage;

    [ObservableProperty]
    private RoutingStatus? _selectedStatus;

    [ObservableProperty]
    private bool _showActiveOnly = true;

    [ObservableProperty]
    private int _totalRoutings;

    [ObservableProperty]
    private int _activeRoutings;

    [ObservableProperty]
    private int _totalOperations;

    [ObservableProperty]
    private decimal _averageLeadTime;

    /// <summary>
    /// One-based page index; filter commands reset it to 1 before reloading.
    /// </summary>
    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _totalCount;

    private const int PageSize = 20;

    /// <summary>
    /// Rounds up so a partial last page counts, e.g. TotalCount 41 gives 41/20 = 2.05, so 3 pages;
    /// TotalCount 0 gives 0, so NextPage never advances.
    /// </summary>
    public int TotalPages => (int)Math.Ceiling(TotalCount / (double)PageSize);

    public List<EnumDisplayItem<RoutingStatus>> StatusOptions => EnumHelper.GetDisplayItems<RoutingStatus>();

    public RoutingsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider? serviceProvider = null)
        : base("Üretim Rotaları", "İş merkezi rotaları ve operasyon tanımları", "Routes")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Returns false if there is no provider, no registered authorization service, or the user
    /// lacks the manage permission.
    /// </summary>
    private bool YetkiVar() => (_serviceProvider?.GetService(typeof(IAuthorizationService)) as IAuthorizationService)?.HasPermission("PROD.ROUTINGS.MANAGE") ?? false;

    /// <summary>Düzenle sayfasından geri dönülünce (PopView) satırın güncellenmesi için.</summary>
    public override void OnNavigatedBack() => _ = GeriDonusTazeleAsync();

    private async Task GeriDonusTazeleAsync()
    {
        // Skips the refresh if the page was never loaded, so coming back does not trigger a first
        // load; errors go to SetError because OnNavigatedBack discards this task.
        if (!IsDataInitialized) return;
        try { await LoadDataAsync(); } catch (Exception ex) { SetError("Liste tazelenirken hata: " + ex.Message); }
    }

    partial void OnSelectedRoutingChanged(Routing? value)
    {
        // Clears the operation so a selection from the previously chosen routing is not left
        // showing.
        SelectedOperation = null;
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            SuccessMessage = null;

            // The same context serves both the page query and the statistics and is disposed when
            // the try block exits.
            await using var context = await _contextFactory.CreateDbContextAsync();
            await LoadRoutingsAsync(context);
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

    private async Task LoadRoutingsAsync(CyriviaDbContext context)
    {
        // Eager-loads product, operations and their work centres so the list can show them without
        // further queries.
        var query = context.Routings
            .Include(r => r.Product)
            .Include(r => r.Operations)
                .ThenInclude(o => o.WorkCenter)
            .AsQueryable();

        // Filters combine with AND; the search text matches if any one of the four code or name
        // fields contains it.
        if (ShowActiveOnly)
        {
            query = query.Where(r => r.IsActive);
        }

        if (SelectedStatus.HasValue)
        {
            query = query.Where(r => r.Status == SelectedStatus.Value);
        }

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            query = query.Where(r =>
                r.Code.Contains(SearchText) ||
                r.Name.Contains(SearchText) ||
                r.Product!.ProductCode.Contains(SearchText) ||
                r.Product!.ProductName.Contains(SearchText));
        }

        // Counted after filtering but before paging, so TotalCount covers every match and drives
        // TotalPages.
        TotalCount = await query.CountAsync();

        // Ordering by product code then routing code keeps page boundaries stable; e.g. page 3
        // skips 40 rows and takes 20.
        var routings = await query
            .OrderBy(r => r.Product.ProductCode)
            .ThenBy(r => r.Code)
            .Skip((CurrentPage - 1) * PageSize)
            .Take(PageSize)
            .ToListAsync();

        // Replacing the collection instance raises the property change, so bindings pick up the
        // new page.
        Routings = new ObservableCollection<Routing>(routings);
    }

    private async Task LoadStatisticsAsync(CyriviaDbContext context)
    {
        // Statistics ignore the search and status filters and look only at the IsActive flag;
        // TotalRoutings counts flagged rows, ActiveRoutings those whose Status is also Active.
        var activeRoutings = context.Routings.Where(r => r.IsActive);

        TotalRoutings = await activeRoutings.CountAsync();
        ActiveRoutings = await activeRoutings.CountAsync(r => r.Status == RoutingStatus.Active);
        TotalOperations = await context.RoutingOperations
            .CountAsync(o => o.Routing.IsActive);
        // The guard keeps AverageAsync off an empty set of active routings, which it does not
        // allow for a non-nullable value; with none, the average shows 0.
        AverageLeadTime = TotalRoutings > 0
            ? await activeRoutings.AverageAsync(r => r.TotalLeadTime)
            : 0;
    }

    [RelayCommand]
    public async Task ApplyFiltersAsync()
    {
        // Resets to the first page so a narrower filter does not land past the last page.
        CurrentPage = 1;
        await LoadDataAsync();
    }

    [RelayCommand]
    public async Task ClearFiltersAsync()
    {
        SelectedStatus = null;
        // Restores the same defaults the fields start with.
        ShowActiveOnly = true;
        SearchText = string.Empty;
        CurrentPage = 1;
        await LoadDataAsync();
    }

    [RelayCommand]
    public async Task NextPageAsync()
    {
        // Stays within 1..TotalPages and reloads only when the page actually changes.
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
    /// Raised by ExportToExcel; the subscriber produces the file, this class does no export work
    /// itself.
    /// </summary>
    public event Action? ExportToExcelRequested;

    [RelayCommand]
    public void ExportToExcel() => ExportToExcelRequested?.Invoke();

    [RelayCommand]
    public async Task NewRoutingAsync()
    {
        // The permission check runs before any service is resolved or the page is switched.
        if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (Rota Yönet)."); return; }
        var vm = _serviceProvider?.GetService(typeof(CreateEditRoutingViewModel)) as CreateEditRoutingViewModel;
        var mainVm = _serviceProvider?.GetService(typeof(MainViewModel)) as MainViewModel;
        if (vm == null || mainVm == null) { SetError("Sayfa açılamadı (servis kaydı eksik)."); return; }

        // Passes 0 as the routing id; history is pushed before CurrentViewModel changes so back
        // navigation returns to this list.
        await vm.InitializeAsync(0);
        mainVm.PushCurrentToHistory();
        mainVm.CurrentViewModel = vm;
    }

    [RelayCommand]
    public async Task EditRoutingAsync(Routing? routing)
    {
        // An explicit row argument wins over the current selection and also becomes the selection.
        var item = routing ?? SelectedRouting;
        if (item == null) return;
        if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (Rota Yönet)."); return; }
        if (routing != null) SelectedRouting = routing;

        var vm = _serviceProvider?.GetService(typeof(CreateEditRoutingViewModel)) as CreateEditRoutingViewModel;
        var mainVm = _serviceProvider?.GetService(typeof(MainViewModel)) as MainViewModel;
        if (vm == null || mainVm == null) { SetError("Sayfa açılamadı (servis kaydı eksik)."); return; }

        await vm.InitializeAsync(item.Id);
        mainVm.PushCurrentToHistory();
        mainVm.CurrentViewModel = vm;
    }

    [RelayCommand]
    public async Task CopyRoutingAsync()
    {
        if (SelectedRouting == null) return;
        if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (Rota Yönet)."); return; }

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Reloads the source by id from the database, with its operations, instead of using
            // the possibly stale list instance.
            var source = await context.Routings
                .Include(r => r.Operations)
                .FirstOrDefaultAsync(r => r.Id == SelectedRouting.Id);

            // If the source row no longer exists nothing is copied and no message is set;
            // otherwise the copy gets a suffixed code and name, version 1.0, Draft status and
            // today's validity start.
            if (source != null)
            {
                // Create copy with new code
                var newRouting = new Routing
                {
                    Code = $"{source.Code}-KOPYA",
                    Name = $"{source.Name} (Kopya)",
                    Description = source.Description,
                    ProductId = source.ProductId,
                    Version = "1.0",
                    ValidFrom = DateTime.Today,
                    Status = RoutingStatus.Draft,
                    BOMId = source.BOMId,
                    Notes = source.Notes,
                    IsActive = true,
                    CreatedDate = DateTime.Now
                };

                context.Routings.Add(newRouting);
                // The first save makes the database assign newRouting.Id, which each copied
                // operation needs as its RoutingId.
                await context.SaveChangesAsync();

                // Copy operations
                foreach (var op in source.Operations.OrderBy(o => o.Sequence))
                {
                    // Copied field by field in sequence order; the routing's totals are not copied
                    // but recomputed afterwards from these operations.
                    var newOp = new RoutingOperation
                    {
                        RoutingId = newRouting.Id,
                        Sequence = op.Sequence,
                        OperationCode = op.OperationCode,
                        OperationName = op.OperationName,
                        Description = op.Description,
                        WorkCenterId = op.WorkCenterId,
                        AlternateWorkCenterId = op.AlternateWorkCenterId,
                        SetupTime = op.SetupTime,
                        RunTime = op.RunTime,
                        WaitTime = op.WaitTime,
                        MoveTime = op.MoveTime,
                        QueueTime = op.QueueTime,
                        BatchSize = op.BatchSize,
                        ScrapRate = op.ScrapRate,
                        LaborCost = op.LaborCost,
                        MachineCost = op.MachineCost,
                        OverheadCost = op.OverheadCost,
                        IsSubcontracted = op.IsSubcontracted,
                        SubcontractorId = op.SubcontractorId,
                        RequiresInspection = op.RequiresInspection,
                        Notes = op.Notes,
                        IsActive = true,
                        CreatedDate = DateTime.Now
                    };
                    context.RoutingOperations.Add(newOp);
                }

                await context.SaveChangesAsync();
                // Runs after the second save so the recalculation query sees the copied
                // operations.
                await RecalculateRoutingTotalsAsync(context, newRouting.Id);

                SuccessMessage = "Rota kopyalandı";
                await LoadDataAsync();
            }
        }
        catch (Exception ex)
        {
            SetError($"Kopyalama hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task DeleteRoutingAsync()
    {
        if (SelectedRouting == null) return;
        if (!YetkiVar()) { SetError("Bu işlem için yetkiniz yok (Rota Yönet)."); return; }

        var result = MessageBox.Show(
            $"{SelectedRouting.Name} rotasını silmek istediğinize emin misiniz?",
            "Silme Onayı",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();
            // A row that is already gone is skipped without an error.
            var routing = await context.Routings.FindAsync(SelectedRouting.Id);
            if (routing != null)
            {
                // Soft delete: the row stays and only the IsDeleted flag is set.
                routing.IsDeleted = true;
                await context.SaveChangesAsync();
            }

            SuccessMessage = "Rota silindi";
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

    private async Task RecalculateRoutingTotalsAsync(CyriviaDbContext context, int routingId)
    {
        var routing = await context.Routings.FindAsync(routingId);
        if (routing == null) return;

        // Only active operations count toward the totals.
        var operations = await context.RoutingOperations
            .Where(o => o.RoutingId == routingId && o.IsActive)
            .ToListAsync();

        // Lead time is the minute total divided by 480, e.g. setup 60 plus run, wait, move and
        // queue 420 gives 480 / 480 = 1.0.
        const decimal neutralMinPerWorkingDay = 480m;
        routing.TotalSetupTime = operations.Sum(o => o.SetupTime);
        routing.TotalRunTime = operations.Sum(o => o.RunTime + o.WaitTime + o.MoveTime + o.QueueTime);
        routing.TotalLeadTime = (routing.TotalSetupTime + routing.TotalRunTime) / neutralMinPerWorkingDay;

        await context.SaveChangesAsync();
    }
}
