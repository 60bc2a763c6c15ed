/*
 * Builds a new purchase order in memory and writes it as one Draft order with its details.
 * InitializeAsync fills the pickers, chooses a default warehouse and currency, and starts the grid
 * with a single blank template row. ApplyProductToLine and ApplyUnitToLine fill or re-price a
 * line, and EnsureTemplateRowAfterEdit keeps a blank row at the end. The totals are computed
 * properties, so each change to the lines must be followed by NotifyTotalsChanged. Saving takes
 * the order number from a sequence and then returns to the purchase order list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Purchasing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>
/// Yeni satın alma siparişi: tedarikçi, teslim deposu, para birimi ve kalemler. Ürün seçilince
/// birimi ve son alış fiyatı gelir; kayıt taslak (Draft) bir sipariş yazar.
/// </summary>
public partial class CreatePurchaseOrderViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IPurchaseHistoryLookupService _historyService;
    private readonly IServiceProvider _serviceProvider;

    public CreatePurchaseOrderViewModel(IDbContextFactory<CyriviaDbContext> contextFactory,
        IPurchaseHistoryLookupService historyService, IServiceProvider serviceProvider)
        : base("Yeni Satın Alma Siparişi", "Tedarikçiye sipariş", "Purchasing")
    {
        _contextFactory = contextFactory;
        _historyService = historyService;
        _serviceProvider = serviceProvider;
    }

    [ObservableProperty] private ObservableCollection<BusinessPartner> _suppliers = new();
    [ObservableProperty] private BusinessPartner? _selectedSupplier;
    [ObservableProperty] private ObservableCollection<Domain.Entities.MDM.Warehouse> _warehouses = new();
    [ObservableProperty] private Domain.Entities.MDM.Warehouse? _selectedWarehouse;
    [ObservableProperty] private ObservableCollection<Currency> _currencies = new();
    [ObservableProperty] private Currency? _selectedCurrency;
    [ObservableProperty] private ObservableCollection<Product> _products = new();
    [ObservableProperty] private ObservableCollection<Unit> _units = new();
    [ObservableProperty] private DateTime _orderDate = DateTime.Today;
    [ObservableProperty] private DateTime _requestedDeliveryDate = DateTime.Today.AddDays(7);
    [ObservableProperty] private string? _notes;
    [ObservableProperty] private ObservableCollection<PurchaseOrderLineItem> _lines = new();

    /// <summary>
    /// Lines with ProductId 0, such as the template row, are left out of all three totals.
    /// </summary>
    public decimal Subtotal => Lines.Where(l => l.ProductId > 0).Sum(l => l.LineTotal);
    public decimal TaxTotal => Lines.Where(l => l.ProductId > 0).Sum(l => l.TaxAmount);
    public decimal GrandTotal => Subtotal + TaxTotal;

    public async Task InitializeAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        Suppliers = new(await context.BusinessPartners.AsNoTracking()
            .Where(p => p.IsActive && (p.PartnerType == BusinessPartnerType.Supplier || p.PartnerType == BusinessPartnerType.Both))
            .OrderBy(p => p.CompanyName).ToListAsync());
        Warehouses = new(await context.Warehouses.AsNoTracking().Where(w => w.IsActive).OrderBy(w => w.WarehouseCode).ToListAsync());
        // The main warehouse is preferred, otherwise the first by code; with no active warehouse
        // it stays null and saving is refused.
        SelectedWarehouse = Warehouses.FirstOrDefault(w => w.IsMainWarehouse) ?? Warehouses.FirstOrDefault();
        Currencies = new(await context.Currencies.AsNoTracking().ToListAsync());
        // This query has no ordering, so the default is whichever currency the database returns
        // first.
        SelectedCurrency = Currencies.FirstOrDefault();
        Products = new(await context.Products.AsNoTracking().Where(p => p.IsActive).OrderBy(p => p.ProductName).ToListAsync());
        Units = new(await context.Set<Unit>().AsNoTracking().ToListAsync());
        // The grid starts with one blank row whose ProductId is 0.
        Lines = new() { new PurchaseOrderLineItem() };
        NotifyTotalsChanged();
    }

    /// <summary>Fills a line whose product was just chosen: code, name, base unit and last purchase price.</summary>
    public async void ApplyProductToLine(PurchaseOrderLineItem line)
    {
        // Products holds only active products, so an id that is not among them leaves the line
        // unchanged.
        var product = Products.FirstOrDefault(p => p.Id == line.ProductId);
        if (product == null) return;
        line.ProductCode = product.ProductCode ?? "";
        line.ProductName = product.ProductName ?? "";
        line.UnitId = product.BaseUnitId;
        // A quantity already entered is kept; only zero or less becomes 1.
        if (line.Quantity <= 0) line.Quantity = 1;
        // Awaited, so the totals refresh after the price arrives; lookup errors are caught inside
        // ApplyLastPriceAsync.
        await ApplyLastPriceAsync(line);
        NotifyTotalsChanged();
    }

    /// <summary>Re-prices a line after its unit changed, from the product's last purchase.</summary>
    public async void ApplyUnitToLine(PurchaseOrderLineItem line)
    {
        // The template row has no product to price.
        if (line.ProductId <= 0) return;
        await ApplyLastPriceAsync(line);
        NotifyTotalsChanged();
    }

    private async Task ApplyLastPriceAsync(PurchaseOrderLineItem line)
    {
        try
        {
            var history = await _historyService.GetForProductAsync(line.ProductId);
            // The price comes from the product's last purchase as the service returns it; when
            // there is none, the line keeps its current UnitPrice.
            if (history.LastPurchase?.UnitPrice is decimal price) line.UnitPrice = price;
        }
        catch (Exception ex)
        {
            // A failed lookup is shown as a message and leaves the line's price as it was.
            ErrorMessage = "Son alış fiyatı okunamadı: " + ex.Message;
        }
    }

    public void NotifyTotalsChanged()
    {
        OnPropertyChanged(nameof(Subtotal));
        OnPropertyChanged(nameof(TaxTotal));
        OnPropertyChanged(nameof(GrandTotal));
    }

    /// <summary>Keeps exactly one empty entry row (ProductId 0) at the end of the grid.</summary>
    public void EnsureTemplateRowAfterEdit()
    {
        // Adds a blank row when the grid is empty or the last row already has a product; a
        // trailing blank row is left alone, so blank rows do not pile up.
        if (Lines.Count == 0 || Lines[^1].ProductId > 0) Lines.Add(new PurchaseOrderLineItem());
    }

    [RelayCommand]
    private void RemoveLine(PurchaseOrderLineItem? line)
    {
        // The template row cannot be removed.
        if (line == null || line.ProductId == 0) return;
        Lines.Remove(line);
        NotifyTotalsChanged();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Only lines with a product and a positive quantity become details.
        var lines = Lines.Where(l => l.ProductId > 0 && l.Quantity > 0).ToList();
        if (SelectedSupplier == null || SelectedWarehouse == null || SelectedCurrency == null)
        {
            ErrorMessage = "Tedarikçi, depo ve para birimi seçiniz.";
            return;
        }
        if (lines.Count == 0) { ErrorMessage = "En az bir kalem giriniz."; return; }
        IsLoading = true;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // The number is padded to six digits, e.g. sequence 42 gives PO000042.
            var seq = await CyriviaDbContext.NextSequenceBaseAsync(context, "OrderSeq");
            // Header totals come from the computed properties, and LineNumber is counted from 1
            // over the kept lines.
            var order = new PurchaseOrder
            {
                OrderNumber = $"PO{seq:D6}", OrderDate = OrderDate, SupplierId = SelectedSupplier.Id,
                DeliveryWarehouseId = SelectedWarehouse.Id, RequestedDeliveryDate = RequestedDeliveryDate,
                CurrencyId = SelectedCurrency.Id, Status = OrderStatus.Draft, Notes = Notes,
                Subtotal = Subtotal, TaxAmount = TaxTotal, TotalAmount = GrandTotal,
                Details = lines.Select((l, i) => new PurchaseOrderDetail
                {
                    LineNumber = i + 1, ProductId = l.ProductId, OrderedQuantity = l.Quantity, UnitId = l.UnitId,
                    UnitPrice = l.UnitPrice, LineTotal = l.LineTotal, TaxRate = l.TaxRate, TaxAmount = l.TaxAmount
                }).ToList()
            };
            context.PurchaseOrders.Add(order);
            await context.SaveChangesAsync();
            SuccessMessage = "Sipariş kaydedildi: " + order.OrderNumber;
            // MainViewModel is resolved at save time and goes back to the purchase order list, or
            // navigates there.
            _serviceProvider.GetRequiredService<MainViewModel>().GoBackToOrNavigate(typeof(PurchaseOrdersViewModel));
        }
        catch (Exception ex)
        {
            ErrorMessage = "Sipariş kaydedilemedi: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Goes back without saving.
    /// </summary>
    [RelayCommand]
    private void Cancel() => _serviceProvider.GetRequiredService<MainViewModel>().GoBack();
}
