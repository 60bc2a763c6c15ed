/*
 * Backs the page that creates or edits a production order through IProductionOrderService.
 * InitializeAsync loads all lookups from one context and keeps every usable BOM in _allBoms. For a
 * positive id it then copies the stored order into the bound properties and sets IsEditMode.
 * Whenever ProductId changes, OnProductIdChanged narrows Boms from _allBoms and may reset BOMId
 * and UnitId, so _allBoms must be filled before ProductId is assigned. SaveAsync validates the
 * form, calls UpdateOrderAsync or CreateOrderAsync, and returns to the order list on success.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Production;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>
/// Üretim emri oluştur/düzenle: ürün ve reçete, miktar, hat, rota, tarih, öncelik, vardiya.
/// Kayıt üretim emri servisinden geçer (yeni emir numarası ve satırlar orada oluşturulur).
/// </summary>
public partial class CreateEditProductionOrderViewModel : PageViewModel
{
    /// <summary>
    /// Every load opens its own context from this factory; saves go through the order service
    /// instead.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IProductionOrderService _orderService;
    /// <summary>
    /// Optional and used only to find MainViewModel for navigation.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;

    public override string RequiredPermissionCode => "PROD.ORDERS.MANAGE";

    [ObservableProperty] private bool _isEditMode;
    [ObservableProperty] private int _orderId;
    [ObservableProperty] private string _orderNumber = string.Empty;
    [ObservableProperty] private int _productId;
    /// <summary>
    /// Zero means no BOM is chosen. SaveAsync rejects it, and the product-change handler falls back
    /// to zero when the product has no BOM.
    /// </summary>
    [ObservableProperty] private int _bOMId;
    [ObservableProperty] private decimal _plannedQuantity = 1;
    [ObservableProperty] private int _unitId;
    [ObservableProperty] private int? _productionLineId;
    [ObservableProperty] private int? _routingId;
    [ObservableProperty] private int? _productionGroupId;
    [ObservableProperty] private int? _shiftId;
    /// <summary>
    /// Both dates are non-nullable, so the end-before-start check in SaveAsync always has two
    /// values to compare.
    /// </summary>
    [ObservableProperty] private DateTime _plannedStartDate = DateTime.Today;
    [ObservableProperty] private DateTime _plannedEndDate = DateTime.Today;
    [ObservableProperty] private int _priority = 5;
    [ObservableProperty] private string? _customerOrderNumber;
    [ObservableProperty] private string? _lotNumber;
    [ObservableProperty] private string? _notes;

    [ObservableProperty] private ObservableCollection<Product> _products = new();
    /// <summary>
    /// Filtered view of _allBoms for the current product, rebuilt on every product change.
    /// </summary>
    [ObservableProperty] private ObservableCollection<BillOfMaterials> _boms = new();
    [ObservableProperty] private ObservableCollection<Unit> _units = new();
    [ObservableProperty] private ObservableCollection<ProductionLine> _productionLines = new();
    [ObservableProperty] private ObservableCollection<Routing> _routings = new();
    [ObservableProperty] private ObservableCollection<ProductionGroup> _productionGroups = new();
    [ObservableProperty] private ObservableCollection<ShiftDefinition> _shifts = new();

    /// <summary>
    /// Every active, undeleted BOM for all products, loaded once so that switching products filters
    /// in memory without another query.
    /// </summary>
    private List<BillOfMaterials> _allBoms = new();

    public CreateEditProductionOrderViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IProductionOrderService orderService, IServiceProvider? serviceProvider = null)
        : base("Yeni Üretim Emri", "Üretim emri tanımı", "Factory")
    {
        _contextFactory = contextFactory;
        _orderService = orderService;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// An id of zero or less opens an empty form; a positive id loads that order for editing.
    /// </summary>
    public async Task InitializeAsync(int id = 0)
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            Products = new ObservableCollection<Product>(await ctx.Products.AsNoTracking().Where(p => p.IsActive).OrderBy(p => p.ProductName).ToListAsync());
            _allBoms = await ctx.BillOfMaterials.AsNoTracking().Where(b => b.IsActive && !b.IsDeleted).OrderBy(b => b.BOMCode).ToListAsync();
            Units = new ObservableCollection<Unit>(await ctx.Units.AsNoTracking().Where(u => u.IsActive).OrderBy(u => u.UnitCode).ToListAsync());
            ProductionLines = new ObservableCollection<ProductionLine>(await ctx.ProductionLines.AsNoTracking().Where(l => l.IsActive && l.DeletedAt == null).OrderBy(l => l.LineCode).ToListAsync());
            Routings = new ObservableCollection<Routing>(await ctx.Routings.AsNoTracking().Where(r => r.IsActive && !r.IsDeleted).OrderBy(r => r.Code).ToListAsync());
            // Production groups come back in database order, because no sort is applied.
            ProductionGroups = new ObservableCollection<ProductionGroup>(await ctx.ProductionGroups.AsNoTracking().Where(g => g.IsActive).ToListAsync());
            Shifts = new ObservableCollection<ShiftDefinition>(await ctx.ShiftDefinitions.AsNoTracking().Where(s => s.IsActive).OrderBy(s => s.ShiftLetter).ToListAsync());

            if (id > 0)
            {
                var o = await ctx.ProductionOrders.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
                // If the order is missing, the page stays in create mode with an error, because
                // IsEditMode is never set.
                if (o == null) { SetError($"Üretim emri bulunamadı (Id {id})."); return; }
                (OrderId, OrderNumber, ProductId, BOMId, PlannedQuantity, UnitId) = (o.Id, o.OrderNumber, o.ProductId, o.BOMId, o.PlannedQuantity, o.UnitId);
                (ProductionLineId, RoutingId, ProductionGroupId, ShiftId) = (o.ProductionLineId, o.RoutingId, o.ProductionGroupId, o.ShiftId);
                (PlannedStartDate, PlannedEndDate, Priority) = (o.PlannedStartDate, o.PlannedEndDate, o.Priority);
                (CustomerOrderNumber, LotNumber, Notes) = (o.CustomerOrderNumber, o.LotNumber, o.Notes);
                // IsEditMode is set only after the copy. While ProductId was being assigned, the
                // change handler still saw create mode and picked a fallback BOM and base unit.
                // The later BOMId and UnitId assignments in the same tuples then restored the
                // stored values.
                IsEditMode = true;
                PageTitle = $"Üretim Emri {o.OrderNumber}";
            }
            else
            {
                IsEditMode = false;
                PageTitle = "Yeni Üretim Emri";
            }
        }
        catch (Exception ex)
        {
            SetError($"Sayfa hazırlanırken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Ürün seçilince reçeteler o ürüne daralır; birim ürünün ana birimi olur.</summary>
    partial void OnProductIdChanged(int value)
    {
        // Example: product 7 with BOMs 3 and 9 gives Boms {3, 9}. If BOMId was 5 it becomes 3, and
        // a product with no BOM sets it to 0.
        Boms = new ObservableCollection<BillOfMaterials>(_allBoms.Where(b => b.ProductId == value));
        if (Boms.All(b => b.Id != BOMId)) BOMId = Boms.FirstOrDefault()?.Id ?? 0;
        // Only in create mode does the unit follow the product's base unit; an edited order keeps
        // its stored unit.
        if (!IsEditMode && Products.FirstOrDefault(p => p.Id == value) is { } p) UnitId = p.BaseUnitId;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (ProductId <= 0 || BOMId <= 0) { SetError("Ürün ve reçete seçimi zorunludur."); return; }
        if (PlannedQuantity <= 0) { SetError("Planlanan miktar sıfırdan büyük olmalı."); return; }
        // All three checks run before IsLoading is set, so a rejected save never shows the busy
        // state.
        if (PlannedEndDate < PlannedStartDate) { SetError("Bitiş tarihi başlangıçtan önce olamaz."); return; }
        try
        {
            IsLoading = true;
            ClearError();
            if (IsEditMode)
            {
                // The update DTO carries no product, BOM, unit or lot number, so these stay as
                // stored when editing.
                var result = await _orderService.UpdateOrderAsync(OrderId, new UpdateProductionOrderDto
                {
                    PlannedQuantity = PlannedQuantity, ProductionLineId = ProductionLineId, RoutingId = RoutingId,
                    PlannedStartDate = PlannedStartDate, PlannedEndDate = PlannedEndDate, Priority = Priority,
                    CustomerOrderNumber = CustomerOrderNumber, Notes = Notes, ProductionGroupId = ProductionGroupId, ShiftId = ShiftId
                });
                // A failure returns early inside the try; the finally block still clears IsLoading
                // and the page stays open.
                if (!result.IsSuccess) { SetError(result.ErrorMessage ?? "Üretim emri güncellenemedi."); return; }
            }
            else
            {
                // The service assigns the order number and builds the lines, so the form sends
                // only the user's choices.
                var result = await _orderService.CreateOrderAsync(new CreateProductionOrderDto
                {
                    ProductId = ProductId, BOMId = BOMId, PlannedQuantity = PlannedQuantity, UnitId = UnitId,
                    ProductionLineId = ProductionLineId, RoutingId = RoutingId, PlannedStartDate = PlannedStartDate,
                    PlannedEndDate = PlannedEndDate, Priority = Priority, CustomerOrderNumber = CustomerOrderNumber,
                    Notes = Notes, ProductionGroupId = ProductionGroupId, ShiftId = ShiftId, LotNumber = LotNumber
                });
                if (!result.IsSuccess) { SetError(result.ErrorMessage ?? "Üretim emri oluşturulamadı."); return; }
            }
            // IsEditMode is unchanged since the branch above, so the message matches the operation
            // that just succeeded.
            SetSuccess(IsEditMode ? "Üretim emri güncellendi." : "Üretim emri oluşturuldu.");
            NavigateBack();
        }
        catch (Exception ex)
        {
            SetError($"Kayıt sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Cancel() => NavigateBack();

    /// <summary>
    /// Returns to the production order list through MainViewModel; if none can be resolved, nothing
    /// happens.
    /// </summary>
    private void NavigateBack()
        => (_serviceProvider?.GetService(typeof(MainViewModel)) as MainViewModel)?.GoBackToOrNavigate(typeof(ProductionOrdersViewModel));
}
