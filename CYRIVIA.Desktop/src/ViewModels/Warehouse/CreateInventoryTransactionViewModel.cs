/*
 * Drives a three-step form that records one stock movement against one warehouse lot. Loading
 * active warehouses, products and units fills the pickers and selects a default warehouse. That
 * selection's change hook starts background loads of warehouse details and its stock summary.
 * Choosing a product then loads that product's lots, or, for receipt-like types, waits for a typed
 * lot number. Most selection and quantity hooks end in ValidateCurrentStep, which sets the
 * navigation and save flags for the current step. Saving inserts the movement and updates or
 * creates the lot inside one database transaction, then opens the movement list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.DTOs;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.Warehouse;

/// <summary>
/// Stok Hareketi Olusturma ViewModel - 3 Adimli Wizard
/// Adim 1: Islem Secimi (Islem Tipi, Kaynak Depo, Tarih)
/// Adim 2: Malzeme Secimi (Urun, Lot/Parti, Miktar, Birim)
/// Adim 3: Onay ve Kaydet
/// </summary>
public partial class CreateInventoryTransactionViewModel : PageViewModel
{
    /// <summary>
    /// Each load and the save create their own short-lived context from this factory and dispose
    /// it, so tracked entities never carry over between operations.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IInventoryService _inventoryService;
    private readonly MainViewModel _mainViewModel;

    // Wizard State
    [ObservableProperty]
    private int _currentStep = 1;

    [ObservableProperty]
    private bool _canGoNext;

    [ObservableProperty]
    private bool _canGoPrevious;

    [ObservableProperty]
    private bool _canSave;

    public bool IsLastStep => CurrentStep == 3;

    /// <summary>
    /// IsLastStep is computed from CurrentStep and raises no change notice of its own, so this hook
    /// raises it whenever the step changes.
    /// </summary>
    partial void OnCurrentStepChanged(int value)
    {
        OnPropertyChanged(nameof(IsLastStep));
    }

    // Step 1: Transaction Setup
    [ObservableProperty]
    private InventoryTransactionType _selectedTransactionType = InventoryTransactionType.Adjustment;

    // Yalnız kaydın lota uyguladığı tipler, her biri bir kez (enumun diğer adları aynı değerleri tekrarlar)
    public List<EnumDisplayItem<InventoryTransactionType>> TransactionTypeOptions { get; } = EnumHelper.GetDisplayItems<InventoryTransactionType>()
        .Where(i => i.Value is InventoryTransactionType.Receipt or InventoryTransactionType.Return or InventoryTransactionType.Conversion
            or InventoryTransactionType.Issue or InventoryTransactionType.Reserve or InventoryTransactionType.Quarantine
            or InventoryTransactionType.Adjustment)
        .Distinct()
        .ToList();

    [ObservableProperty]
    private ObservableCollection<Domain.Entities.MDM.Warehouse> _warehouses = new();

    [ObservableProperty]
    private Domain.Entities.MDM.Warehouse? _selectedWarehouse;

    [ObservableProperty]
    private DateTime _transactionDate = DateTime.Today;

    [ObservableProperty]
    private string? _referenceType;

    [ObservableProperty]
    private int? _referenceId;

    // Warehouse Info Display
    [ObservableProperty]
    private bool _warehouseHasLocations;

    [ObservableProperty]
    private string _warehouseDescription = string.Empty;

    [ObservableProperty]
    private string _warehouseTypeText = string.Empty;

    [ObservableProperty]
    private int _warehouseLocationCount;

    [ObservableProperty]
    private int _warehouseProductCount;

    // Step 2: Item Selection
    [ObservableProperty]
    private ObservableCollection<Product> _products = new();

    [ObservableProperty]
    private Product? _selectedProduct;

    [ObservableProperty]
    private ObservableCollection<Unit> _units = new();

    [ObservableProperty]
    private Unit? _selectedUnit;

    [ObservableProperty]
    private ObservableCollection<InventorySummaryDto> _warehouseStock = new();

    [ObservableProperty]
    private string _stockSearchText = string.Empty;

    /// <summary>
    /// Unfiltered stock summary for the selected warehouse. WarehouseStock is rebuilt from it on
    /// every search-text change, so this list must be replaced or cleared whenever the warehouse
    /// changes.
    /// </summary>
    private List<InventorySummaryDto> _allWarehouseStock = new();

    [ObservableProperty]
    private ObservableCollection<InventoryLot> _availableLots = new();

    [ObservableProperty]
    private InventoryLot? _selectedLot;

    [ObservableProperty]
    private string _lotNumber = string.Empty;

    [ObservableProperty]
    private DateTime? _manufacturingDate;

    [ObservableProperty]
    private DateTime? _expiryDate;

    [ObservableProperty]
    private decimal _quantity;

    [ObservableProperty]
    private string? _notes;

    /// <summary>
    /// Receipt, Return and Conversion add stock and take a hand-typed lot number, which may create
    /// a new lot on save. Adjustment is in neither group, so it needs an existing lot like the
    /// issue types.
    /// </summary>
    public bool IsReceiptType => SelectedTransactionType is
        InventoryTransactionType.Receipt or
        InventoryTransactionType.Return or
        InventoryTransactionType.Conversion;

    public bool IsIssueType => SelectedTransactionType is
        InventoryTransactionType.Issue or
        InventoryTransactionType.Reserve or
        InventoryTransactionType.Quarantine;

    /// <summary>
    /// Example: a lot with 50 available and Quantity 60 gives -10, which makes IsOverAllocated
    /// true. With no lot selected this is null and IsOverAllocated is false. Both are computed, so
    /// the lot and quantity hooks raise their notices.
    /// </summary>
    public decimal? RemainingQuantityAfter => SelectedLot is null
        ? null
        : SelectedLot.AvailableQuantity - Quantity;

    public bool IsOverAllocated => RemainingQuantityAfter.HasValue &&
        RemainingQuantityAfter.Value < 0;

    // Step 3: Summary Display
    public string TransactionTypeDisplay => EnumHelper.GetDescription(SelectedTransactionType);

    public string WarehouseDisplay => SelectedWarehouse == null
        ? "-"
        : $"{SelectedWarehouse.WarehouseCode} - {SelectedWarehouse.WarehouseName}";

    public string ProductDisplay => SelectedProduct == null
        ? "-"
        : $"{SelectedProduct.ProductCode} - {SelectedProduct.ProductName}";

    public string LotDisplay => string.IsNullOrEmpty(LotNumber) ? "-" : LotNumber;

    public string UnitDisplay => SelectedUnit?.UnitCode ?? "-";

    public CreateInventoryTransactionViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IInventoryService inventoryService,
        MainViewModel mainViewModel)
        : base("Yeni Stok Hareketi", "Stok giris/cikis/duzeltme islemi olusturun", "SwapVertical")
    {
        _contextFactory = contextFactory;
        _inventoryService = inventoryService;
        _mainViewModel = mainViewModel;
    }

    /// <summary>
    /// Meant to be awaited once after construction. The closing validation sets the step-one flags
    /// from whatever warehouse the load picked, including none.
    /// </summary>
    public async Task InitializeAsync()
    {
        await LoadLookupsAsync();
        ValidateCurrentStep();
    }

    private async Task LoadLookupsAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            // Warehouses come with their Locations included, and all three lists are read without
            // tracking because they only feed pickers.
            await using var context = await _contextFactory.CreateDbContextAsync();

            var warehouses = await context.Set<Domain.Entities.MDM.Warehouse>()
                .Include(w => w.Locations)
                .Where(w => w.IsActive)
                .OrderBy(w => w.WarehouseCode)
                .AsNoTracking()
                .ToListAsync();

            Warehouses = new ObservableCollection<Domain.Entities.MDM.Warehouse>(warehouses);

            var products = await context.Set<Product>()
                .Where(p => p.IsActive)
                .OrderBy(p => p.ProductCode)
                .AsNoTracking()
                .ToListAsync();

            Products = new ObservableCollection<Product>(products);

            var units = await context.Set<Unit>()
                .Where(u => u.IsActive)
                .OrderBy(u => u.UnitCode)
                .AsNoTracking()
                .ToListAsync();

            // Assigning SelectedWarehouse right after this runs OnSelectedWarehouseChanged, which
            // starts the info and stock loads. With no active warehouse it stays null, and step
            // one cannot advance.
            Units = new ObservableCollection<Unit>(units);

            // Varsayilan depo olarak ana depoyu sec
            SelectedWarehouse = Warehouses.FirstOrDefault(w => w.IsMainWarehouse) ?? Warehouses.FirstOrDefault();
        }
        catch (Exception ex)
        {
            // Collections assigned before the failing query keep their new contents. IsLoading is
            // reset in finally either way.
            SetError($"Veriler yuklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    partial void OnSelectedWarehouseChanged(Domain.Entities.MDM.Warehouse? value)
    {
        if (value != null)
        {
            // Neither load is awaited, and both catch their own exceptions. Their results reach
            // the properties whenever they finish, after this hook has already validated.
            _ = LoadWarehouseInfoAsync(value);
            _ = LoadWarehouseStockAsync(value.Id);
        }
        else
        {
            // With no warehouse, the cached and shown stock and every info field are reset, so the
            // stock panel shows nothing from the previous choice.
            _allWarehouseStock.Clear();
            WarehouseStock.Clear();
            WarehouseHasLocations = false;
            WarehouseDescription = string.Empty;
            WarehouseTypeText = string.Empty;
            WarehouseLocationCount = 0;
            WarehouseProductCount = 0;
        }
        ValidateCurrentStep();
    }

    partial void OnSelectedTransactionTypeChanged(InventoryTransactionType value)
    {
        OnPropertyChanged(nameof(IsReceiptType));
        OnPropertyChanged(nameof(IsIssueType));
        // A type change can flip IsReceiptType, which decides whether lots are loaded or cleared,
        // so the product hook is rerun for the current product.
        OnSelectedProductChanged(SelectedProduct);
    }

    /// <summary>
    /// Lots are loaded for every type but the receipt types, because those must pick an existing lot.
    /// Receipt types enter a lot number by hand instead.
    /// </summary>
    partial void OnSelectedProductChanged(Product? value)
    {
        if (value != null && SelectedWarehouse != null && !IsReceiptType)
        {
            // The load also selects the first lot it finds, and that selection fills LotNumber and
            // both dates.
            _ = LoadAvailableLotsAsync(SelectedWarehouse.Id, value.Id);
        }
        else
        {
            // Clearing SelectedLot does not touch LotNumber, so a receipt keeps any number already
            // typed.
            AvailableLots.Clear();
            SelectedLot = null;
        }

        // Secilen urune gore stokta gosterilen birimi otomatik sec
        if (value != null)
        {
            // The unit comes from the first stock row for this product in the cached warehouse
            // stock. If there is no row, the unit already chosen is kept. Right after a warehouse
            // change this cache may still be the old or an empty list.
            var stockItem = _allWarehouseStock.FirstOrDefault(s => s.ProductId == value.Id);
            if (stockItem != null)
            {
                SelectedUnit = Units.FirstOrDefault(u => u.Id == stockItem.UnitId);
            }
        }

        ValidateCurrentStep();
    }

    partial void OnSelectedUnitChanged(Unit? value)
    {
        ValidateCurrentStep();
    }

    partial void OnLotNumberChanged(string value)
    {
        ValidateCurrentStep();
    }

    partial void OnStockSearchTextChanged(string value)
    {
        FilterWarehouseStock();
    }

    partial void OnSelectedLotChanged(InventoryLot? value)
    {
        if (value != null)
        {
            // A chosen lot overwrites the lot number and both dates, so the summary and the save
            // use the lot's own values. Clearing the selection leaves them as they were.
            LotNumber = value.LotNumber;
            ExpiryDate = value.ExpiryDate;
            ManufacturingDate = value.ManufacturingDate;
        }
        OnPropertyChanged(nameof(RemainingQuantityAfter));
        OnPropertyChanged(nameof(IsOverAllocated));
        ValidateCurrentStep();
    }

    partial void OnQuantityChanged(decimal value)
    {
        OnPropertyChanged(nameof(RemainingQuantityAfter));
        OnPropertyChanged(nameof(IsOverAllocated));
        ValidateCurrentStep();
    }

    private async Task LoadWarehouseInfoAsync(Domain.Entities.MDM.Warehouse warehouse)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            var locationCount = await context.Set<WarehouseLocation>()
                .CountAsync(l => l.WarehouseId == warehouse.Id);

            // Counts distinct products that have at least one lot in this warehouse with available
            // stock, not the number of lots.
            var productCount = await context.Set<InventoryLot>()
                .Where(l => l.WarehouseId == warehouse.Id && l.AvailableQuantity > 0)
                .Select(l => l.ProductId)
                .Distinct()
                .CountAsync();

            WarehouseHasLocations = locationCount > 0;
            WarehouseLocationCount = locationCount;
            WarehouseTypeText = EnumHelper.GetDescription(warehouse.WarehouseType);
            // Example: Description null, Address "Depo Cad. 5", District and City null gives "Depo
            // Cad. 5," once the trailing spaces are trimmed. A non-null Description always wins,
            // and with neither value the fixed text is shown.
            WarehouseDescription = warehouse.Description
                ?? (warehouse.Address != null ? $"{warehouse.Address}, {warehouse.District} {warehouse.City}".Trim() : "Lokasyon ve aciklama tanimlanmamis");
            WarehouseProductCount = productCount;
        }
        catch (Exception ex)
        {
            SetError($"Depo bilgileri yuklenemedi: {ex.Message}");
        }
    }

    private async Task LoadWarehouseStockAsync(int warehouseId)
    {
        try
        {
            // A failed result, null data or an exception all empty both the cache and the shown
            // list, so the previous warehouse's stock is dropped.
            var result = await _inventoryService.GetInventorySummaryAsync(warehouseId);
            if (result.IsSuccess && result.Data != null)
            {
                _allWarehouseStock = result.Data.ToList();
                FilterWarehouseStock();
            }
            else
            {
                _allWarehouseStock.Clear();
                WarehouseStock.Clear();
            }
        }
        catch
        {
            _allWarehouseStock.Clear();
            WarehouseStock.Clear();
        }
    }

    private void FilterWarehouseStock()
    {
        // The search text is trimmed and normalized once, then matched against each row's product
        // code or name. Blank text shows the whole cache. The collection is replaced rather than
        // edited.
        var aranan = CYRIVIA.Shared.Helpers.TurkishSearch.Normalize(StockSearchText?.Trim());
        var filtered = string.IsNullOrWhiteSpace(StockSearchText)
            ? _allWarehouseStock
            : _allWarehouseStock.Where(s =>
                CYRIVIA.Shared.Helpers.TurkishSearch.NormalizedContains(s.ProductCode, aranan) ||
                CYRIVIA.Shared.Helpers.TurkishSearch.NormalizedContains(s.ProductName, aranan)).ToList();
        WarehouseStock = new ObservableCollection<InventorySummaryDto>(filtered);
    }

    private async Task LoadAvailableLotsAsync(int warehouseId, int productId)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Only lots with available stock are offered, ordered earliest expiry first and then
            // earliest received. The first of these is selected automatically.
            var lots = await context.Set<InventoryLot>()
                .Include(l => l.Unit)
                .Where(l => l.WarehouseId == warehouseId &&
                            l.ProductId == productId &&
                            l.AvailableQuantity > 0)
                .OrderBy(l => l.ExpiryDate)
                .ThenBy(l => l.ReceivedDate)
                .AsNoTracking()
                .ToListAsync();

            AvailableLots = new ObservableCollection<InventoryLot>(lots);
            SelectedLot = AvailableLots.FirstOrDefault();
        }
        catch (Exception ex)
        {
            SetError($"Lotlar yuklenemedi: {ex.Message}");
        }
    }

    [RelayCommand]
    private void NextStep()
    {
        // The command has no CanExecute of its own, so the flag computed for the current step is
        // checked here.
        if (!CanGoNext) return;

        if (CurrentStep < 3)
        {
            CurrentStep++;
            // Flags are recomputed right after the increment so they describe the new step, not
            // the one just left.
            ValidateCurrentStep();

            // Recalculate summary display properties on the summary step
            if (CurrentStep == 3)
            {
                RecalculateSummary();
            }
        }
    }

    [RelayCommand]
    private void PreviousStep()
    {
        // Going back keeps every entered value, and only the flags are recomputed for the earlier
        // step.
        if (CurrentStep > 1)
        {
            CurrentStep--;
            ValidateCurrentStep();
        }
    }

    private void ValidateCurrentStep()
    {
        switch (CurrentStep)
        {
            case 1:
                CanGoNext = SelectedWarehouse != null;
                CanGoPrevious = false;
                CanSave = false;
                break;

            case 2:
                // Receipt-like types need a typed lot number, and the others need a selected lot.
                // Example: an Issue with product, unit and Quantity 5 but no lot in stock keeps
                // CanGoNext false, because AvailableLots is empty and SelectedLot is null.
                var hasLotOrMsg = IsReceiptType
                    ? !string.IsNullOrWhiteSpace(LotNumber)
                    : SelectedLot != null;

                CanGoNext = SelectedProduct != null &&
                            SelectedUnit != null &&
                            Quantity > 0 &&
                            hasLotOrMsg;
                CanGoPrevious = true;
                CanSave = false;
                break;

            case 3:
                CanGoNext = false;
                CanGoPrevious = true;
                // Step three only shows the summary, so saving is allowed without rechecking step
                // two. SaveTransactionAsync repeats only the null checks.
                CanSave = true;
                break;
        }
    }

    private void RecalculateSummary()
    {
        OnPropertyChanged(nameof(TransactionTypeDisplay));
        OnPropertyChanged(nameof(WarehouseDisplay));
        OnPropertyChanged(nameof(ProductDisplay));
        OnPropertyChanged(nameof(LotDisplay));
        OnPropertyChanged(nameof(UnitDisplay));
    }

    [RelayCommand]
    private void SelectProductFromStock(InventorySummaryDto stockItem)
    {
        if (stockItem == null) return;

        // Setting SelectedProduct runs its hook, which may pick a unit from the first stock row.
        // The explicit unit assignment after it makes the clicked row's unit win when the product
        // has rows in several units.
        SelectedProduct = Products.FirstOrDefault(p => p.Id == stockItem.ProductId);
        SelectedUnit = Units.FirstOrDefault(u => u.Id == stockItem.UnitId);
    }

    [RelayCommand]
    private async Task SaveTransactionAsync()
    {
        // The quantity and lot rules are not rechecked here; they were enforced when leaving step
        // two.
        if (!CanSave || SelectedWarehouse == null || SelectedProduct == null || SelectedUnit == null)
            return;

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // The lot number falls back from the typed number to the selected lot's number, then
            // to the literal "MANUAL". In that last case UpdateInventoryLotAsync finds no lot
            // number and leaves lots untouched.
            var transaction = new InventoryTransaction
            {
                TransactionDate = TransactionDate,
                TransactionType = SelectedTransactionType,
                WarehouseId = SelectedWarehouse.Id,
                ProductId = SelectedProduct.Id,
                LotNumber = string.IsNullOrWhiteSpace(LotNumber) ? (SelectedLot?.LotNumber ?? "MANUAL") : LotNumber,
                Quantity = Quantity,
                UnitId = SelectedUnit.Id,
                ReferenceType = ReferenceType,
                ReferenceId = ReferenceId
            };

            // Saved on its own first. The lot update below runs a second SaveChangesAsync on the
            // same context, and both commit together in one transaction.
            await using var tx = await context.Database.BeginTransactionAsync();
            context.Set<InventoryTransaction>().Add(transaction);
            await context.SaveChangesAsync();

            // Lot stok miktarını güncelle
            await UpdateInventoryLotAsync(context);
            await tx.CommitAsync();

            // Navigation happens only after the commit. On any exception the form stays open with
            // the message, and the uncommitted transaction is rolled back when it is disposed.
            _mainViewModel.NavigateToInventoryTransactionsCommand.Execute(null);
        }
        catch (Exception ex)
        {
            SetError($"Hareket kaydedilirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Applies the saved movement to the matching lot, looked up by warehouse, product and lot
    /// number. The caller's transaction is not committed if this step throws, so the movement is
    /// rolled back with the lot. A lot that is not found fails every type but the receipt types.
    /// </summary>
    private async Task UpdateInventoryLotAsync(CyriviaDbContext context)
    {
        // These early returns leave every lot unchanged, while the caller still commits the
        // movement itself.
        if (SelectedProduct == null || SelectedWarehouse == null || SelectedUnit == null) return;

        var actualLotNumber = !string.IsNullOrWhiteSpace(LotNumber) ? LotNumber : SelectedLot?.LotNumber;
        if (string.IsNullOrWhiteSpace(actualLotNumber)) return;

        var lot = await context.Set<InventoryLot>()
            .FirstOrDefaultAsync(l => l.WarehouseId == SelectedWarehouse.Id &&
                                      l.ProductId == SelectedProduct.Id &&
                                      l.LotNumber == actualLotNumber);

        if (lot != null)
        {
            switch (SelectedTransactionType)
            {
                case InventoryTransactionType.Receipt:
                case InventoryTransactionType.Return:
                case InventoryTransactionType.Conversion:
                    // Adds to both totals. Example: 100 on hand and 80 available with Quantity 10
                    // become 110 and 90.
                    lot.Quantity += Quantity;
                    lot.AvailableQuantity += Quantity;
                    break;

                case InventoryTransactionType.Issue:
                case InventoryTransactionType.Reserve:
                    // IsOverAllocated only signals this in the UI; the lot as saved is checked here.
                    if (lot.AvailableQuantity < Quantity)
                        throw new InvalidOperationException($"Yetersiz stok. Lot: {lot.LotNumber}, Mevcut: {lot.AvailableQuantity}, Istenen: {Quantity}");
                    lot.Quantity -= Quantity;
                    lot.AvailableQuantity -= Quantity;
                    break;

                case InventoryTransactionType.Quarantine:
                    // Takes from quarantined stock first and from available stock for the rest.
                    // Example: 4 quarantined, 10 available and Quantity 6 take 4 and 2, leaving 0
                    // and 8. Quantity 20 would need 16 available, so it throws and reports 14. The
                    // decrement above is then never saved, because SaveChangesAsync is not
                    // reached.
                    lot.Quantity -= Quantity;
                    var fromQuarantine = Math.Min(lot.QuarantineQuantity, Quantity);
                    if (lot.AvailableQuantity < Quantity - fromQuarantine)
                        throw new InvalidOperationException($"Yetersiz stok. Lot: {lot.LotNumber}, Mevcut: {lot.AvailableQuantity + fromQuarantine}, Istenen: {Quantity}");
                    lot.QuarantineQuantity -= fromQuarantine;
                    lot.AvailableQuantity -= (Quantity - fromQuarantine);
                    break;

                case InventoryTransactionType.Adjustment:
                    // Step two only lets a positive Quantity through, so an adjustment here only
                    // adds to the lot.
                    lot.Quantity += Quantity;
                    lot.AvailableQuantity += Quantity;
                    break;
            }
        }
        else if (IsReceiptType)
        {
            // Yeni lot olustur
            lot = new InventoryLot
            {
                WarehouseId = SelectedWarehouse.Id,
                ProductId = SelectedProduct.Id,
                LotNumber = actualLotNumber,
                ManufacturingDate = ManufacturingDate,
                ExpiryDate = ExpiryDate,
                Quantity = Quantity,
                AvailableQuantity = Quantity,
                UnitId = SelectedUnit.Id,
                QualityStatus = QualityStatus.Passed,
                SourceType = "Manual",
                ReceivedDate = DateTime.Now
            };
            // The new lot starts with both totals equal to Quantity, status Passed and a received
            // time of now. It is only tracked until the save below writes it.
            context.Set<InventoryLot>().Add(lot);
        }
        else
        {
            throw new InvalidOperationException($"Lot bulunamadi: {actualLotNumber}");
        }

        // The lot was loaded with tracking, so this one save writes either its changed totals or
        // the new lot, inside the caller's open transaction.
        await context.SaveChangesAsync();
    }

    [RelayCommand]
    private void GoBack()
    {
        _mainViewModel.GoBack();
    }

    [RelayCommand]
    private void Cancel()
    {
        // Leaves for the movement list without saving anything entered.
        _mainViewModel.NavigateToInventoryTransactionsCommand.Execute(null);
    }

    [RelayCommand]
    private void GenerateLotNumber()
    {
        // Builds the number from the current local date and time to the second. Setting LotNumber
        // reruns step validation through its hook.
        LotNumber = $"LOT-{DateTime.Now:yyyyMMdd}-{DateTime.Now:HHmmss}";
    }
}
