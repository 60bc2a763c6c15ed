/*
 * Backs the page that creates or edits a packaging order. Lookup lists are loaded first from a
 * fresh database context. After that, InitializeAsync keeps the field defaults, while
 * InitializeForEditAsync copies the stored order into the bound properties and sets IsEditMode.
 * SaveAsync branches on IsEditMode: an edit writes a subset of fields straight to the tracked
 * entity, and a new order goes through IPackagingOrderService as a BOM-based or a manual DTO,
 * depending on whether BOMId is set. Both successful saves and Cancel leave through NavigateBack
 * to the packaging order list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Production;

using Warehouse = CYRIVIA.Domain.Entities.MDM.Warehouse;

/// <summary>
/// Paketleme emri oluştur/düzenle. Yeni emir paketleme emri servisinden açılır: paketleme reçetesi
/// seçilmişse satırlar reçeteden (CreateFromBomAsync), değilse elle (CreateManualAsync). Düzenlemede
/// başlık alanları (tarih, hat, vardiya, lot, öncelik, not) yazılır.
/// </summary>
public partial class CreateEditPackagingOrderViewModel : PageViewModel
{
    /// <summary>
    /// Each load or save opens its own short-lived context from this factory, so no tracked entity
    /// outlives a single method.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IPackagingOrderService _packagingOrderService;
    /// <summary>
    /// Optional and used only to resolve MainViewModel for navigation; when it is null, leaving the
    /// page does nothing.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;

    public override string RequiredPermissionCode => "PROD.PACKAGING.MANAGE";

    /// <summary>
    /// Set by the initializers and read by the product-change handler and by SaveAsync, which uses
    /// it to choose between updating and creating.
    /// </summary>
    [ObservableProperty] private bool _isEditMode;
    [ObservableProperty] private int _orderId;
    [ObservableProperty] private string _orderNumber = string.Empty;
    [ObservableProperty] private int _sourceProductId;
    /// <summary>
    /// Starts at 1 so an untouched new form already passes the positive-quantity check in
    /// SaveAsync.
    /// </summary>
    [ObservableProperty] private decimal _sourceQuantity = 1;
    [ObservableProperty] private int _sourceUnitId;
    [ObservableProperty] private string? _sourceLotNumber;
    [ObservableProperty] private int? _sourceWarehouseId;
    /// <summary>
    /// Null means a manual order, and any value routes creation through CreateFromBomAsync; an edit
    /// does not write it back.
    /// </summary>
    [ObservableProperty] private int? _bOMId;
    [ObservableProperty] private int? _productionLineId;
    [ObservableProperty] private int? _shiftId;
    [ObservableProperty] private DateTime? _plannedStartDate = DateTime.Today;
    [ObservableProperty] private DateTime? _plannedEndDate = DateTime.Today;
    [ObservableProperty] private int _priority = 5;
    [ObservableProperty] private string? _notes;

    [ObservableProperty] private ObservableCollection<Product> _products = new();
    /// <summary>
    /// Holds only BOMs whose BOMType is the string Packaging, so the recipe picker offers no other
    /// recipe types.
    /// </summary>
    [ObservableProperty] private ObservableCollection<BillOfMaterials> _packagingBoms = new();
    [ObservableProperty] private ObservableCollection<Unit> _units = new();
    [ObservableProperty] private ObservableCollection<Warehouse> _warehouses = new();
    [ObservableProperty] private ObservableCollection<ProductionLine> _productionLines = new();
    [ObservableProperty] private ObservableCollection<ShiftDefinition> _shifts = new();

    public CreateEditPackagingOrderViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IPackagingOrderService packagingOrderService, IServiceProvider? serviceProvider = null)
        : base("Yeni Paketleme Emri", "Yarı mamulden mamule paketleme emri", "PackageVariant")
    {
        _contextFactory = contextFactory;
        _packagingOrderService = packagingOrderService;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Entry point for a new order: it loads the lookups and keeps the field defaults.
    /// </summary>
    public async Task InitializeAsync()
    {
        await LoadLookupsAsync();
        IsEditMode = false;
        PageTitle = "Yeni Paketleme Emri";
    }

    /// <summary>
    /// Lookups load before the order so the pickers already contain the stored ids when those ids
    /// are assigned.
    /// </summary>
    public async Task InitializeForEditAsync(int id)
    {
        await LoadLookupsAsync();
        await using var ctx = await _contextFactory.CreateDbContextAsync();
        var o = await ctx.PackagingOrders.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        // A missing id leaves the page in create mode with an error shown, because IsEditMode is
        // only set after the fields are copied.
        if (o == null) { SetError($"Paketleme emri bulunamadı (Id {id})."); return; }
        (OrderId, OrderNumber, SourceProductId, SourceQuantity, SourceUnitId) = (o.Id, o.OrderNumber, o.SourceProductId, o.PlannedSourceQuantity, o.SourceUnitId);
        (SourceLotNumber, SourceWarehouseId, BOMId, ProductionLineId, ShiftId) = (o.SourceLotNumber, o.SourceWarehouseId, o.BOMId, o.ProductionLineId, o.ShiftId);
        (PlannedStartDate, PlannedEndDate, Priority, Notes) = (o.PlannedStartDate, o.PlannedEndDate, o.Priority, o.Notes);
        // IsEditMode turns true only after the copy, so assigning SourceProductId still ran the
        // change handler in create mode and replaced SourceUnitId with the product's base unit.
        // The stored unit survives only because SourceUnitId is assigned later in the same tuple.
        IsEditMode = true;
        PageTitle = $"Paketleme Emri {o.OrderNumber}";
    }

    /// <summary>
    /// Replaces every lookup collection with fresh, untracked lists of active rows. If a query
    /// throws, the message is shown and the collections replaced before the failure keep their new
    /// contents.
    /// </summary>
    private async Task LoadLookupsAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            Products = new ObservableCollection<Product>(await ctx.Products.AsNoTracking().Where(p => p.IsActive).OrderBy(p => p.ProductName).ToListAsync());
            PackagingBoms = new ObservableCollection<BillOfMaterials>(await ctx.BillOfMaterials.AsNoTracking()
                .Where(b => b.BOMType == "Packaging" && b.IsActive && !b.IsDeleted).OrderBy(b => b.BOMCode).ToListAsync());
            Units = new ObservableCollection<Unit>(await ctx.Units.AsNoTracking().Where(u => u.IsActive).OrderBy(u => u.UnitCode).ToListAsync());
            Warehouses = new ObservableCollection<Warehouse>(await ctx.Warehouses.AsNoTracking().Where(w => w.IsActive).OrderBy(w => w.WarehouseCode).ToListAsync());
            ProductionLines = new ObservableCollection<ProductionLine>(await ctx.ProductionLines.AsNoTracking().Where(l => l.IsActive && l.DeletedAt == null).OrderBy(l => l.LineCode).ToListAsync());
            Shifts = new ObservableCollection<ShiftDefinition>(await ctx.ShiftDefinitions.AsNoTracking().Where(s => s.IsActive).OrderBy(s => s.ShiftLetter).ToListAsync());
        }
        catch (Exception ex)
        {
            SetError($"Sayfa hazırlanırken hata: {ex.Message}");
        }
        finally
        {
            // Runs on success and failure alike, so the busy flag is always cleared.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Generated hook for SourceProductId. In create mode it defaults the unit to the chosen
    /// product's base unit; for example, picking product 4 whose BaseUnitId is 2 sets SourceUnitId
    /// to 2. An id not found in Products leaves the unit unchanged.
    /// </summary>
    partial void OnSourceProductIdChanged(int value)
    {
        if (!IsEditMode && Products.FirstOrDefault(p => p.Id == value) is { } p) SourceUnitId = p.BaseUnitId;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // These checks run before IsLoading is set, so a rejected save never toggles the busy
        // state. Edit mode checks product and unit too, although it does not write them.
        if (SourceProductId <= 0 || SourceUnitId <= 0) { SetError("Kaynak ürün ve birim zorunludur."); return; }
        if (SourceQuantity <= 0) { SetError("Kaynak miktarı sıfırdan büyük olmalı."); return; }
        try
        {
            IsLoading = true;
            ClearError();
            if (IsEditMode)
            {
                await using var ctx = await _contextFactory.CreateDbContextAsync();
                // Loaded with tracking so the property changes below are persisted by
                // SaveChangesAsync.
                var o = await ctx.PackagingOrders.FirstOrDefaultAsync(x => x.Id == OrderId);
                if (o == null) { SetError("Paketleme emri bulunamadı."); return; }
                // Only Draft and Planned orders accept changes; any other status is refused before
                // anything is written.
                if (o.Status != PackagingOrderStatus.Draft && o.Status != PackagingOrderStatus.Planned) { SetError("Yalnız taslak/planlı emir düzenlenebilir."); return; }
                // Source product, unit and BOM stay as stored; only the quantity, source lot and
                // warehouse, and the header fields change.
                o.PlannedSourceQuantity = SourceQuantity;
                o.SourceLotNumber = SourceLotNumber;
                o.SourceWarehouseId = SourceWarehouseId;
                o.ProductionLineId = ProductionLineId;
                o.ShiftId = ShiftId;
                o.PlannedStartDate = PlannedStartDate;
                o.PlannedEndDate = PlannedEndDate;
                o.Priority = Priority;
                o.Notes = Notes;
                o.ModifiedDate = DateTime.Now;
                await ctx.SaveChangesAsync();
            }
            else
            {
                // CreatePackagingOrderFromBomDto derives from the manual DTO, so the shared fields
                // below are filled once through the base-typed variable. For example, BOMId 12
                // yields a from-BOM DTO carrying 12, while a null BOMId yields a plain manual DTO.
                CreatePackagingOrderManualDto dto = BOMId.HasValue ? new CreatePackagingOrderFromBomDto { BOMId = BOMId.Value } : new CreatePackagingOrderManualDto();
                dto.SourceProductId = SourceProductId;
                dto.SourceQuantity = SourceQuantity;
                dto.SourceUnitId = SourceUnitId;
                dto.SourceLotNumber = SourceLotNumber;
                dto.SourceWarehouseId = SourceWarehouseId;
                // The order date is taken at the moment of saving; the form has no field for it.
                dto.OrderDate = DateTime.Now;
                dto.PlannedStartDate = PlannedStartDate;
                dto.PlannedEndDate = PlannedEndDate;
                dto.ShiftId = ShiftId;
                dto.ProductionLineId = ProductionLineId;
                dto.Priority = Priority;
                dto.Notes = Notes;
                // The runtime type chosen above decides which service method runs.
                var result = dto is CreatePackagingOrderFromBomDto fromBom
                    ? await _packagingOrderService.CreateFromBomAsync(fromBom)
                    : await _packagingOrderService.CreateManualAsync(dto);
                // A service failure returns early inside the try, so the finally block still
                // clears IsLoading and the page stays open with the message.
                if (!result.IsSuccess) { SetError(result.ErrorMessage ?? "Paketleme emri oluşturulamadı."); return; }
            }
            SetSuccess(IsEditMode ? "Paketleme emri güncellendi." : "Paketleme emri oluşturuldu.");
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
    /// Resolves MainViewModel on every call and asks it to return to the packaging order list. If
    /// there is no provider or no MainViewModel, the call is skipped.
    /// </summary>
    private void NavigateBack()
        => (_serviceProvider?.GetService(typeof(MainViewModel)) as MainViewModel)?.GoBackToOrNavigate(typeof(PackagingOrdersViewModel));
}
