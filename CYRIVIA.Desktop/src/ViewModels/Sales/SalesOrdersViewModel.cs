/*
 * Lists sales orders and runs the actions on the selected order. Loading builds a filter from the
 * bound text, date range, status and optional customer id, then replaces the Orders collection.
 * Status changes go through the order service and reload while keeping the selection. Editing,
 * detail, delivery notes and invoices are reached by navigating through MainViewModel with the
 * order id. The new-order form is created and initialized here before it is shown, and export and
 * row scrolling are raised as events for the view.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Siparişler: the sales order list, filtered by text, date and status, with the order's next
/// steps (new, edit, detail, confirm, cancel, delivery note, invoice, export).
/// </summary>
public partial class SalesOrdersViewModel : PageViewModel, ICariyeGoreSuzulebilir
{
    private readonly ISalesOrderService _salesOrderService;
    private readonly IServiceProvider _serviceProvider;

    /// <summary>Asks the view to export its grid.</summary>
    public event Action? ExportToExcelRequested;

    /// <summary>Asks the view to scroll the selected row into sight.</summary>
    public event Action? SatiriGorunurYapIstendi;

    /// <summary>
    /// Replaced whole on each load, so row objects do not survive a reload.
    /// </summary>
    [ObservableProperty] private ObservableCollection<SalesOrderDto> _orders = [];
    [ObservableProperty] private SalesOrderDto? _selectedOrder;
    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// Starts one month back; null means no lower bound.
    /// </summary>
    [ObservableProperty] private DateTime? _startDate = DateTime.Today.AddMonths(-1);
    [ObservableProperty] private DateTime? _endDate;
    /// <summary>
    /// Null means every status.
    /// </summary>
    [ObservableProperty] private OrderStatus? _selectedStatus;
    /// <summary>
    /// Set by CariyeGoreSuzAsync and cleared by ClearFiltersAsync.
    /// </summary>
    [ObservableProperty] private int? _customerId;
    [ObservableProperty] private int _totalCount;

    /// <summary>
    /// Statuses offered by the status filter, in display order.
    /// </summary>
    public OrderStatus[] Statuses { get; } = [OrderStatus.Draft, OrderStatus.Confirmed, OrderStatus.InProgress,
        OrderStatus.PartialShipped, OrderStatus.Shipped, OrderStatus.Delivered, OrderStatus.Invoiced,
        OrderStatus.Completed, OrderStatus.Cancelled];

    public override string? RequiredPermissionCode => "SALES.ORDERS.VIEW";

    public SalesOrdersViewModel(ISalesOrderService salesOrderService, IServiceProvider serviceProvider)
        : base("Siparişler", "Satış siparişlerini oluştur ve onayla", "CartOutline")
    {
        _salesOrderService = salesOrderService;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Looked up from the service provider each time it is used.
    /// </summary>
    private MainViewModel Main => _serviceProvider.GetRequiredService<MainViewModel>();

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            // The end date becomes the day's last tick so the chosen day is included: 15 March
            // gives 15 March 23:59:59.9999999. Blank text goes as null, and PageSize 1000 loads up
            // to 1000 orders in a single page, while TotalCount reports the service's full count.
            var filter = new OrderFilterDto
            {
                StartDate = StartDate,
                EndDate = EndDate?.Date.AddDays(1).AddTicks(-1),
                CustomerId = CustomerId,
                CustomerSearchText = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim(),
                Status = SelectedStatus,
                PageSize = 1000
            };
            var page = await _salesOrderService.GetOrdersAsync(filter);
            Orders = new ObservableCollection<SalesOrderDto>(page.Items);
            TotalCount = page.TotalCount;
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            // On failure the earlier rows stay and the exception text is shown.
            SetError("Siparişler yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Reloads after returning from a sub page and selects the same order again.</summary>
    public async Task GeriDonusTazeleAsync()
    {
        // Taken before the reload, because the new collection holds new objects and the order has
        // to be matched again by id.
        var selectedId = SelectedOrder?.Id;
        await LoadDataAsync();
        if (selectedId == null) return;
        // Null when the order has dropped out of the filtered list; only a found order triggers
        // the scroll request.
        SelectedOrder = Orders.FirstOrDefault(o => o.Id == selectedId);
        if (SelectedOrder != null) SatiriGorunurYapIstendi?.Invoke();
    }

    /// <summary>
    /// Filters to one partner: search text is cleared and the start date removed so older orders
    /// show too, while status and end date are kept.
    /// </summary>
    public async Task CariyeGoreSuzAsync(int partnerId, string ad)
    {
        CustomerId = partnerId;
        SearchText = string.Empty;
        StartDate = null;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        SearchText = string.Empty;
        SelectedStatus = null;
        CustomerId = null;
        // Back to the one-month default the field starts with.
        StartDate = DateTime.Today.AddMonths(-1);
        EndDate = null;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task NewOrderAsync()
    {
        // The form loads its lookups before it shows (navigation alone starts no loader).
        var form = _serviceProvider.GetRequiredService<CreateSalesOrderViewModel>();
        await form.InitializeAsync();
        await Main.ShowPageAsync(form, isSubPage: true);
    }

    [RelayCommand]
    private async Task EditOrderAsync()
    {
        if (SelectedOrder == null) { SetError("Lütfen bir sipariş seçiniz!"); return; }
        await Main.NavigateToEditSalesOrder(SelectedOrder.Id);
    }

    [RelayCommand]
    private async Task ShowDetailAsync()
    {
        if (SelectedOrder == null) { SetError("Lütfen bir sipariş seçiniz!"); return; }
        await Main.NavigateToSalesOrderDetail(SelectedOrder.Id);
    }

    [RelayCommand]
    private async Task ConfirmOrderAsync()
    {
        if (SelectedOrder == null) { SetError("Lütfen bir sipariş seçiniz!"); return; }
        var result = await _salesOrderService.ConfirmOrderAsync(SelectedOrder.Id);
        // On failure the service message, or the fallback text, is shown and nothing is reloaded.
        if (result.IsFailure) { SetError(result.ErrorMessage ?? "Sipariş onaylanamadı."); return; }
        // The message reads SelectedOrder before GeriDonusTazeleAsync replaces it.
        SetSuccess($"{SelectedOrder.OrderNumber} onaylandı.");
        await GeriDonusTazeleAsync();
    }

    [RelayCommand]
    private async Task CancelOrderAsync()
    {
        if (SelectedOrder == null) { SetError("Lütfen bir sipariş seçiniz!"); return; }
        // Only a Yes answer goes on to the service call.
        if (MessageBox.Show($"{SelectedOrder.OrderNumber} numaralı sipariş iptal edilsin mi?", "Sipariş İptali",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var result = await _salesOrderService.CancelOrderAsync(SelectedOrder.Id);
        if (result.IsFailure) { SetError(result.ErrorMessage ?? "Sipariş iptal edilemedi."); return; }
        SetSuccess($"{SelectedOrder.OrderNumber} iptal edildi.");
        await GeriDonusTazeleAsync();
    }

    [RelayCommand]
    private async Task CreateDeliveryNoteAsync()
    {
        if (SelectedOrder == null) { SetError("Lütfen bir sipariş seçiniz!"); return; }
        await Main.NavigateToCreateDeliveryNote(SelectedOrder.Id);
    }

    [RelayCommand]
    private async Task CreateInvoiceAsync()
    {
        if (SelectedOrder == null) { SetError("Lütfen bir sipariş seçiniz!"); return; }
        // "SIPARIS" and the order id open the invoice form for this order; the middle argument is
        // left null here.
        await Main.NavigateToCreateSalesInvoice("SIPARIS", null, SelectedOrder.Id);
    }

    [RelayCommand]
    private void ExportExcel() => ExportToExcelRequested?.Invoke();
}
