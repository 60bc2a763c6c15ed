/*
 * Loads one sales order for a detail page, along with the delivery notes and invoices that refer
 * to it. InitializeAsync must run first with the order id. It fetches the order, then its delivery
 * notes and invoices, each through its own service, and turns them into the row types the page
 * shows. The commands do nothing until Order is set, and they navigate through MainViewModel using
 * the loaded order's id.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Desktop.Views.Dialogs;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Sipariş detayı: one sales order with its lines, and the delivery notes and invoices made from
/// it.
/// </summary>
public partial class SalesOrderDetailViewModel : PageViewModel
{
    private readonly ISalesOrderService _salesOrderService;
    private readonly IDeliveryNoteService _deliveryNoteService;
    private readonly ISalesInvoiceService _salesInvoiceService;
    private readonly IServiceProvider _serviceProvider;

    [ObservableProperty] private SalesOrderDto? _order;
    [ObservableProperty] private ObservableCollection<SalesOrderDetailDto> _lines = [];
    [ObservableProperty] private ObservableCollection<RelatedDeliveryNote> _deliveryNotes = [];
    [ObservableProperty] private ObservableCollection<RelatedInvoice> _invoices = [];

    public override string? RequiredPermissionCode => "SALES.ORDERS.VIEW";

    public SalesOrderDetailViewModel(ISalesOrderService salesOrderService, IDeliveryNoteService deliveryNoteService,
        ISalesInvoiceService salesInvoiceService, IServiceProvider serviceProvider)
        : base("Sipariş Detayı", "Sipariş, kalemleri, irsaliye ve faturaları", "CartOutline")
    {
        _salesOrderService = salesOrderService;
        _deliveryNoteService = deliveryNoteService;
        _salesInvoiceService = salesInvoiceService;
        _serviceProvider = serviceProvider;
    }

    private MainViewModel Main => _serviceProvider.GetRequiredService<MainViewModel>();

    public async Task InitializeAsync(int salesOrderId)
    {
        try
        {
            IsLoading = true;
            ClearError();
            var result = await _salesOrderService.GetOrderByIdAsync(salesOrderId);
            // A failed or empty result stops here with a message; the finally block still clears
            // IsLoading, and the lines and related lists keep their earlier contents.
            if (result.IsFailure || result.Data == null) { SetError(result.ErrorMessage ?? "Sipariş bulunamadı."); return; }
            Order = result.Data;
            // The page title is set to carry the order number.
            PageTitle = $"Sipariş {Order.OrderNumber}";
            // Lines are shown sorted by LineNumber, whatever order the DTO holds them in.
            Lines = new ObservableCollection<SalesOrderDetailDto>(Order.Details.OrderBy(d => d.LineNumber));

            var notes = await _deliveryNoteService.GetDeliveryNotesByOrderIdAsync(salesOrderId);
            // A failed delivery note or invoice lookup shows no error, because null Data just
            // gives an empty list. Status falls back to the enum name when StatusText is null, and
            // only the count of detail lines is kept.
            DeliveryNotes = new ObservableCollection<RelatedDeliveryNote>((notes.Data ?? []).Select(n => new RelatedDeliveryNote(
                n.Id, n.DeliveryNoteNumber, n.DeliveryDate, n.StatusText ?? n.Status.ToString(), n.Details.Count, n.VehiclePlate, n.DriverName)));

            var invoices = await _salesInvoiceService.GetInvoicesByOrderIdAsync(salesOrderId);
            Invoices = new ObservableCollection<RelatedInvoice>((invoices.Data ?? []).Select(i => new RelatedInvoice(
                i.Id, i.InvoiceNumber, i.InvoiceDate, i.TotalAmount, i.StatusText, i.EInvoiceStatus)));
        }
        catch (Exception ex)
        {
            SetError("Sipariş yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task EditOrderAsync()
    {
        // Every command here checks Order first, so before a successful load they do nothing.
        if (Order != null) await Main.NavigateToEditSalesOrder(Order.Id);
    }

    [RelayCommand]
    private async Task CreateDeliveryNoteAsync()
    {
        if (Order != null) await Main.NavigateToCreateDeliveryNote(Order.Id);
    }

    [RelayCommand]
    private async Task CreateInvoiceAsync()
    {
        // "SIPARIS" with this order's id opens the invoice form for the order, the same call the
        // orders list makes.
        if (Order != null) await Main.NavigateToCreateSalesInvoice("SIPARIS", null, Order.Id);
    }

    [RelayCommand]
    private async Task OpenInvoiceAsync(RelatedInvoice? invoice)
    {
        // The invoice comes from the row the command is invoked with; null does nothing.
        if (invoice != null) await Main.NavigateToSalesInvoiceDetail(invoice.Id);
    }

    /// <summary>Siparişin işlem geçmişi (işlem günlüğü kayıtları).</summary>
    [RelayCommand]
    private void ShowHistory()
    {
        if (Order == null) return;
        // The history window gets the context factory, the table name "SalesOrders", and the
        // order's id and number to pick its records.
        IslemGecmisiPenceresi.Goster(_serviceProvider.GetRequiredService<IDbContextFactory<CyriviaDbContext>>(),
            "SalesOrders", Order.Id, Order.OrderNumber, $"Sipariş {Order.OrderNumber} — İşlem Geçmişi");
    }

    [RelayCommand]
    private void GoBack() => Main.GoBack();
}
