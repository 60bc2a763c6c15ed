/*
 * Lists stock transfers between warehouses and lets the user open, confirm or cancel one.
 * LoadDataAsync asks IStockTransferService for one page of up to 500 transfers matching the
 * trimmed search text. When WarehouseNameFilter is set, it keeps only transfers whose source or
 * target warehouse name equals it. Confirm and cancel act on SelectedItem, show a failed result's
 * message through ErrorMessage and reload only on success. A new transfer is built on a
 * CreateStockTransferViewModel sub-page, and coming back from a sub-page reloads the list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Warehouse;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Infrastructure.Identity;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Warehouse;

/// <summary>Depolar arası transferler: liste (IStockTransferService), yeni transfer, onay ve iptal.</summary>
public partial class StockTransfersViewModel : PageViewModel
{
    private readonly IStockTransferService _transferService;
    private readonly ICurrentUserProvider _currentUser;
    /// <summary>
    /// Resolves the creation page and MainViewModel only when a new transfer is started.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public StockTransfersViewModel(IStockTransferService transferService, ICurrentUserProvider currentUser, IServiceProvider serviceProvider)
        : base("Transfer", "Depolar arası stok nakli", "Warehouse")
    {
        _transferService = transferService;
        _currentUser = currentUser;
        _serviceProvider = serviceProvider;
    }

    public override string RequiredPermissionCode => "WH.TRANSFERS.VIEW";

    [ObservableProperty] private ObservableCollection<StockTransferListDto> _items = new();
    [ObservableProperty] private StockTransferListDto? _selectedItem;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private int _totalCount;
    /// <summary>Depolar ekranından açıldığında yalnız bu depodan çıkan ve bu depoya gelen transferler.</summary>
    [ObservableProperty] private string? _warehouseNameFilter;

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        IsLoading = true;
        try
        {
            // Blank search text is sent as null, so the service gets no text condition, and the
            // page size caps the list at 500 rows.
            var page = await _transferService.GetPagedAsync(new StockTransferFilterDto
            {
                SearchText = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim(),
                PageSize = 500
            });
            // The warehouse filter compares names in memory, so it only sees the rows this page
            // returned.
            Items = new ObservableCollection<StockTransferListDto>(page.Items.Where(t => WarehouseNameFilter == null
                || t.FromWarehouseName == WarehouseNameFilter || t.ToWarehouseName == WarehouseNameFilter));
            // Without the filter, TotalCount is the service's total, which can exceed the 500 rows
            // listed. With the filter, it is the number of rows kept, for example 3 of 500.
            TotalCount = WarehouseNameFilter == null ? page.TotalCount : Items.Count;
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Transferler yüklenemedi: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task NewTransferAsync()
    {
        var vm = _serviceProvider.GetRequiredService<CreateStockTransferViewModel>();
        await vm.InitializeAsync();
        await _serviceProvider.GetRequiredService<MainViewModel>().ShowPageAsync(vm, isSubPage: true);
    }

    [RelayCommand]
    private async Task ConfirmTransferAsync()
    {
        if (SelectedItem == null) return;
        // With no signed-in user id, 0 is passed as the acting user.
        var result = await _transferService.ConfirmAsync(SelectedItem.Id, _currentUser.UserId ?? 0);
        if (!result.IsSuccess) { ErrorMessage = result.ErrorMessage; return; }
        SuccessMessage = "Transfer onaylandı.";
        // Reloads so the row shows the status the service now holds.
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task CancelTransferAsync()
    {
        if (SelectedItem == null) return;
        var result = await _transferService.CancelAsync(SelectedItem.Id, "Kullanıcı iptali", _currentUser.UserId ?? 0);
        if (!result.IsSuccess) { ErrorMessage = result.ErrorMessage; return; }
        SuccessMessage = "Transfer iptal edildi.";
        await LoadDataAsync();
    }

    /// <summary>
    /// The discarded task reloads without blocking navigation, and its errors reach ErrorMessage
    /// through LoadDataAsync's catch.
    /// </summary>
    public override void OnNavigatedBack() => _ = LoadDataAsync();
}
