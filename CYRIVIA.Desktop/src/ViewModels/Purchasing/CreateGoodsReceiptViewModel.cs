/*
 * Creates a goods receipt for a purchase order: loading lists the orders that still have a line
 * not fully received, and choosing one proposes each open line with its remaining quantity. On
 * save, the accepted quantities are checked against what is still open after other pending
 * receipts are taken away, and then one receipt with its detail lines is written in status
 * PENDING. A successful save reloads the order list and clears the lines.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Identity;
using CYRIVIA.Infrastructure.Services.Purchasing;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>
/// Mal kabulü oluşturma: açık bir satın alma siparişi seçilir, kalemlerin kalan miktarları
/// gelen miktar olarak önerilir; kayıt PENDING durumunda bir mal kabul fişi yazar.
/// </summary>
public partial class CreateGoodsReceiptViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly ICurrentUserProvider _currentUser;

    public CreateGoodsReceiptViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, ICurrentUserProvider currentUser)
        : base("Mal Kabul", "Siparişten mal kabulü", "Purchasing")
    {
        _contextFactory = contextFactory;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Holds only orders with at least one detail whose received quantity is below the ordered
    /// quantity.
    /// </summary>
    [ObservableProperty] private List<PurchaseOrder> _openOrders = new();
    [ObservableProperty] private PurchaseOrder? _selectedOrder;
    [ObservableProperty] private ObservableCollection<GoodsReceiptDetail> _lines = new();
    [ObservableProperty] private DateTime _receiptDate = DateTime.Today;
    [ObservableProperty] private string? _despatchNumber;
    [ObservableProperty] private string? _vehicleNumber;
    [ObservableProperty] private string? _driverName;

    [RelayCommand]
    private Task LoadOrdersAsync() => InitializeAsync();

    public async Task InitializeAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        OpenOrders = await context.PurchaseOrders.AsNoTracking().Include(o => o.Supplier)
            .Where(o => o.Details.Any(d => d.ReceivedQuantity < d.OrderedQuantity))
            .OrderByDescending(o => o.OrderDate).ToListAsync();
        // Clears the proposed lines, so a reload never leaves lines from an earlier order.
        Lines = new();
        IsDataInitialized = true;
    }

    /// <summary>
    /// A property change hook, so it is async void and the lines appear once the query finishes.
    /// </summary>
    async partial void OnSelectedOrderChanged(PurchaseOrder? value)
    {
        // Emptied first so the previous order's lines vanish while the new ones load; a cleared
        // selection stops here with no lines.
        Lines = new();
        if (value == null) return;
        await using var context = await _contextFactory.CreateDbContextAsync();
        var details = await context.PurchaseOrderDetails.AsNoTracking().Include(d => d.Product).Include(d => d.Unit)
            .Where(d => d.PurchaseOrderId == value.Id && d.ReceivedQuantity < d.OrderedQuantity)
            .OrderBy(d => d.LineNumber).ToListAsync();
        // LineNumber is counted from 1 over the open lines only, so it can differ from the order's
        // own line number; both quantities are proposed as the remainder, e.g. ordered 100 and
        // received 60 gives 40.
        Lines = new ObservableCollection<GoodsReceiptDetail>(details.Select((d, i) => new GoodsReceiptDetail
        {
            OrderDetailId = d.Id, LineNumber = i + 1, ProductId = d.ProductId, Product = d.Product, Unit = d.Unit, UnitId = d.UnitId,
            ReceivedQuantity = d.OrderedQuantity - d.ReceivedQuantity, AcceptedQuantity = d.OrderedQuantity - d.ReceivedQuantity,
            SupplierLotNumber = d.SupplierLotNumber, ExpiryDate = d.ExpiryDate, ManufacturingDate = d.ManufacturingDate
        }));
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (SelectedOrder == null) { ErrorMessage = "Sipariş seçiniz."; return; }
        // Lines with no received quantity are left out of the receipt.
        var lines = Lines.Where(l => l.ReceivedQuantity > 0).ToList();
        if (lines.Count == 0) { ErrorMessage = "Gelen miktar giriniz."; return; }
        IsLoading = true;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Sipariş kalanı aşılamaz: açık = sipariş − alınan − bekleyen diğer fişler.
            var siparis = await context.PurchaseOrderDetails.AsNoTracking().Include(d => d.Unit)
                .Where(d => d.PurchaseOrderId == SelectedOrder.Id).ToDictionaryAsync(d => d.Id);
            var rezerv = await OrderQuantityMath.RezerveByOrderDetailAsync(context, siparis.Keys);
            foreach (var l in lines)
            {
                // Lines without an order detail id, or with an id outside this order, skip the
                // check.
                if (l.OrderDetailId is not int odId || !siparis.TryGetValue(odId, out var od)) continue;
                // Example: ordered 100, received 60 and 30 on other pending receipts leaves 10; a
                // negative result is raised to 0.
                var acik = Math.Max(0, od.OrderedQuantity - od.ReceivedQuantity - rezerv.GetValueOrDefault(odId));
                // The accepted quantity is checked with a tolerance of 0.0001, so 10.00005 against
                // 10 passes, but 10.01 stops the whole save.
                if (l.AcceptedQuantity > acik + 0.0001m)
                {
                    ErrorMessage = $"{l.Product?.ProductName}: sipariş kalanı aşıldı (girilen {l.AcceptedQuantity:0.##} {od.Unit?.UnitCode}, kalan {acik:0.##} {od.Unit?.UnitCode}). Sipariş miktarı aşılamaz — fazlalık için ayrı bir mal kabul açın.";
                    return;
                }
            }
            // Numbered from the current time to the second and stored in the order's delivery
            // warehouse; ReceivedBy becomes 0 when no user id is known, and the detail lines are
            // new objects that carry only ids and values, not the Product and Unit loaded for
            // display.
            var receipt = new GoodsReceipt
            {
                ReceiptNumber = $"MK-{DateTime.Now:yyyyMMddHHmmss}", ReceiptDate = ReceiptDate, PurchaseOrderId = SelectedOrder.Id,
                SupplierId = SelectedOrder.SupplierId, WarehouseId = SelectedOrder.DeliveryWarehouseId,
                ReceivedBy = _currentUser.UserId ?? 0, Status = "PENDING", DespatchNumber = DespatchNumber,
                VehicleNumber = VehicleNumber, DriverName = DriverName,
                Details = lines.Select(l => new GoodsReceiptDetail
                {
                    OrderDetailId = l.OrderDetailId, LineNumber = l.LineNumber, ProductId = l.ProductId, UnitId = l.UnitId,
                    ReceivedQuantity = l.ReceivedQuantity, AcceptedQuantity = l.AcceptedQuantity,
                    SupplierLotNumber = l.SupplierLotNumber, InternalLotNumber = l.InternalLotNumber,
                    ManufacturingDate = l.ManufacturingDate, ExpiryDate = l.ExpiryDate
                }).ToList()
            };
            context.GoodsReceipts.Add(receipt);
            await context.SaveChangesAsync();
            SuccessMessage = "Mal kabul kaydedildi: " + receipt.ReceiptNumber;
            // Reloads the open orders and clears the lines, so fully received orders drop out of
            // the list.
            await InitializeAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Mal kabul kaydedilemedi: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }
}
