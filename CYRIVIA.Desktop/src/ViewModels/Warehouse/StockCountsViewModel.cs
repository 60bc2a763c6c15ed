/*
 * Lists all stock counts newest first, together with the active warehouses used for creating one.
 * It routes to the edit or scan screens through the main view model. A new count is created
 * without being started and opens straight in the editor. Passing id 0 to the scan screen lets it
 * ask for a warehouse, since its InitializeAsync treats ids of zero or less as a new count. Cancel
 * goes through the count service and reloads the list. Each load uses its own context and
 * untracked entities, and returning to this page reloads.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Depo = CYRIVIA.Domain.Entities.MDM.Warehouse;

namespace CYRIVIA.Desktop.ViewModels.Warehouse;

/// <summary>Stok sayımları: liste, seçilen depoda yeni sayım, sayımı açma/okutma ve iptal.</summary>
public partial class StockCountsViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IStockCountService _stockCountService;
    private readonly ICurrentUserProvider _currentUser;
    private readonly IServiceProvider _serviceProvider;

    public StockCountsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IStockCountService stockCountService,
        ICurrentUserProvider currentUser, IServiceProvider serviceProvider)
        : base("Stok Sayımları", "Dönem sonu sayım ve fark analizi", "Warehouse")
    {
        _contextFactory = contextFactory;
        _stockCountService = stockCountService;
        _currentUser = currentUser;
        _serviceProvider = serviceProvider;
    }

    public override string RequiredPermissionCode => "WH.COUNTS.VIEW";

    [ObservableProperty] private ObservableCollection<StockCount> _items = new();
    [ObservableProperty] private StockCount? _selectedItem;
    [ObservableProperty] private List<Depo> _warehouses = new();
    [ObservableProperty] private Depo? _selectedWarehouse;
    [ObservableProperty] private string? _newCountDescription;

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        IsLoading = true;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Only active warehouses are offered, and the list is replaced on every load.
            Warehouses = await context.Warehouses.AsNoTracking().Where(w => w.IsActive).OrderBy(w => w.WarehouseName).ToListAsync();
            // Every count is loaded without paging, ordered by count date with id descending as
            // the tie-break.
            var list = await context.StockCounts.AsNoTracking().Include(c => c.Warehouse)
                .OrderByDescending(c => c.CountDate).ThenByDescending(c => c.Id).ToListAsync();
            Items = new ObservableCollection<StockCount>(list);
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Sayımlar yüklenemedi: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task NewCountAsync()
    {
        if (SelectedWarehouse == null) { ErrorMessage = "Sayım için depo seçiniz."; return; }
        // startImmediately is false, so the count is created without being started. The
        // description may be null.
        var result = await _stockCountService.CreateCountAsync(SelectedWarehouse.Id, NewCountDescription,
            createdByUserId: _currentUser.UserId, startImmediately: false);
        if (!result.IsSuccess) { ErrorMessage = result.ErrorMessage; return; }
        // Data is the new count's id, which the editor opens.
        await _serviceProvider.GetRequiredService<MainViewModel>().NavigateToEditStockCount(result.Data);
    }

    [RelayCommand]
    private async Task OpenCountAsync()
    {
        // Without a selection the command does nothing.
        if (SelectedItem == null) return;
        await _serviceProvider.GetRequiredService<MainViewModel>().NavigateToEditStockCount(SelectedItem.Id);
    }

    /// <summary>Seçili sayımı QR ile sayar; seçim yoksa tarama ekranı yeni sayım için depo sorar.</summary>
    [RelayCommand]
    private Task ScanCountAsync()
        => _serviceProvider.GetRequiredService<MainViewModel>().NavigateToStockCountScan(SelectedItem?.Id ?? 0);

    [RelayCommand]
    private async Task CancelCountAsync()
    {
        if (SelectedItem == null) return;
        // On failure only the message is shown and the list is not reloaded.
        var result = await _stockCountService.CancelCountAsync(SelectedItem.Id, _currentUser.UserId);
        if (!result.IsSuccess) { ErrorMessage = result.ErrorMessage; return; }
        SuccessMessage = "Sayım iptal edildi.";
        await LoadDataAsync();
    }

    /// <summary>
    /// The reload runs without being awaited. LoadDataAsync catches its own exceptions into
    /// ErrorMessage.
    /// </summary>
    public override void OnNavigatedBack() => _ = LoadDataAsync();
}
