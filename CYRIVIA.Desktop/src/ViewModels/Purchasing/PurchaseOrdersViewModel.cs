/*
 * Lists purchase orders and opens the create, edit and detail sub-pages through MainViewModel.
 * LoadDataAsync is the single reload path: search, explicit reload and returning from a sub-page
 * all go through it. Opening an existing order for edit or detail records its id in
 * _sonAcilanSiparisId. After the sub-page closes and OnNavigatedBack reloads the list, that order
 * is selected again and SatiriGorunurYapIstendi lets the view bring it into sight. Excel export is
 * left to whoever handles ExportToExcelRequested.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>Satın alma siparişleri listesi: arama, yeni sipariş, düzenleme, detay ve Excel'e aktarma.</summary>
public partial class PurchaseOrdersViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Id of the order last opened for edit or detail; it is never cleared, so every later reload
    /// tries to reselect it.
    /// </summary>
    private int? _sonAcilanSiparisId;

    public event Action? ExportToExcelRequested;
    public event Action? SatiriGorunurYapIstendi;

    public PurchaseOrdersViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base("Satın Alma Siparişleri", "Tedarikçi siparişleri", "Purchasing")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
    }

    public override string RequiredPermissionCode => "PURCH.ORDERS.VIEW";

    [ObservableProperty] private ObservableCollection<PurchaseOrder> _items = new();
    [ObservableProperty] private PurchaseOrder? _selectedItem;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private int _totalCount;

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        IsLoading = true;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var query = context.PurchaseOrders.AsNoTracking()
                .Include(o => o.Supplier).Include(o => o.DeliveryWarehouse).AsQueryable();
            // A whitespace-only search means no filter; otherwise the trimmed text matches inside
            // the order number or the supplier's company name, with a missing name counting as
            // empty.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var s = SearchText.Trim();
                query = query.Where(o => o.OrderNumber.Contains(s) || (o.Supplier.CompanyName ?? "").Contains(s));
            }
            // Newest order date comes first; orders on the same date fall back to the higher Id
            // first, so the order stays stable between reloads.
            var list = await query.OrderByDescending(o => o.OrderDate).ThenByDescending(o => o.Id).ToListAsync();
            Items = new ObservableCollection<PurchaseOrder>(list);
            TotalCount = list.Count;
            IsDataInitialized = true;
            // If the search has filtered out the remembered order, both the selection and the
            // scroll request are skipped.
            if (_sonAcilanSiparisId is int id && list.FirstOrDefault(o => o.Id == id) is { } row)
            {
                SelectedItem = row;
                SatiriGorunurYapIstendi?.Invoke();
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "Siparişler yüklenemedi: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private Task SearchAsync() => LoadDataAsync();

    [RelayCommand]
    private async Task NewOrderAsync()
    {
        var vm = _serviceProvider.GetRequiredService<CreatePurchaseOrderViewModel>();
        await vm.InitializeAsync();
        await _serviceProvider.GetRequiredService<MainViewModel>().ShowPageAsync(vm, isSubPage: true);
    }

    [RelayCommand]
    private async Task EditOrderAsync()
    {
        if (SelectedItem == null) return;
        _sonAcilanSiparisId = SelectedItem.Id;
        var vm = _serviceProvider.GetRequiredService<EditPurchaseOrderViewModel>();
        await vm.InitializeForEditAsync(SelectedItem.Id);
        await _serviceProvider.GetRequiredService<MainViewModel>().ShowPageAsync(vm, isSubPage: true);
    }

    [RelayCommand]
    private async Task ViewDetailAsync()
    {
        if (SelectedItem == null) return;
        _sonAcilanSiparisId = SelectedItem.Id;
        var vm = _serviceProvider.GetRequiredService<PurchaseOrderDetailViewModel>();
        await vm.InitializeAsync(SelectedItem.Id);
        await _serviceProvider.GetRequiredService<MainViewModel>().ShowPageAsync(vm, isSubPage: true);
    }

    [RelayCommand]
    private void ExportToExcel() => ExportToExcelRequested?.Invoke();

    /// <summary>
    /// Fire-and-forget reload; LoadDataAsync catches its own exceptions into ErrorMessage, so
    /// nothing escapes the discarded task.
    /// </summary>
    public override void OnNavigatedBack() => _ = LoadDataAsync();
}
