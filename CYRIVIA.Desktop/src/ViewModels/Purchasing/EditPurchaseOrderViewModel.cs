/*
 * Loads one purchase order and the active lookup lists from the database into bindable state, lets
 * the user edit the header and detail lines, then saves it, confirms it or deletes it. Order
 * status and the goods-receipt flag decide what the user may do, through computed Can* properties
 * that the change callbacks re-announce. A snapshot taken after loading and after saving is
 * compared with the current state to detect unsaved changes, and GoBack routes leaving through a
 * confirm dialog when it finds any. Each database operation creates and disposes its own context,
 * and InitializeForEditAsync must run first because it sets EditingOrderId and the snapshot.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Desktop.ViewModels.Shared;
using CYRIVIA.Desktop.Views.Shared;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

public partial class EditPurchaseOrderViewModel : PageViewModel, INavigationGuard
{
    /// <summary>
    /// Every method creates its own short-lived context from this factory, so entities read with
    /// AsNoTracking stay detached from any later save.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _dbContextFactory;
    /// <summary>
    /// Used only to resolve MainViewModel when navigating back to the order list.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Set by InitializeForEditAsync; save, confirm and delete all reload the order by this id.
    /// </summary>
    [ObservableProperty]
    private int _editingOrderId;

    [ObservableProperty]
    private string _orderNumber = string.Empty;

    [ObservableProperty]
    private OrderStatus _orderStatus;

    [ObservableProperty]
    private string? _successMessage;

    /// <summary>
    /// True when the loaded order has at least one goods receipt; it blocks saving, adding or
    /// removing lines, and deleting.
    /// </summary>
    [ObservableProperty]
    private bool _hasGoodsReceipts;

    // Tarihler
    [ObservableProperty]
    private DateTime _orderDate = DateTime.Today;

    [ObservableProperty]
    private DateTime _requestedDeliveryDate = DateTime.Today.AddDays(7);

    // Seçilmiş lookup değerleri
    [ObservableProperty]
    private BusinessPartner? _selectedSupplier;

    [ObservableProperty]
    private Domain.Entities.MDM.Warehouse? _selectedWarehouse;

    [ObservableProperty]
    private Currency? _selectedCurrency;

    // Detay satırları
    [ObservableProperty]
    private ObservableCollection<PurchaseOrderDetail> _editingDetails = new();

    // Lookup listeleri
    [ObservableProperty]
    private ObservableCollection<BusinessPartner> _suppliers = new();

    [ObservableProperty]
    private ObservableCollection<Domain.Entities.MDM.Warehouse> _warehouses = new();

    [ObservableProperty]
    private ObservableCollection<Currency> _currencies = new();

    [ObservableProperty]
    private ObservableCollection<Product> _products = new();

    [ObservableProperty]
    private ObservableCollection<Unit> _units = new();

    // ============================================
    // STATUS HELPERS
    // ============================================

    public bool HasSuccess => !string.IsNullOrEmpty(SuccessMessage);

    public bool IsDraft => OrderStatus == OrderStatus.Draft;

    public bool IsConfirmed => OrderStatus == OrderStatus.Confirmed;

    /// <summary>
    /// True for every status except Draft and Cancelled, so a Confirmed order counts as beyond
    /// draft.
    /// </summary>
    public bool IsBeyondDraft => OrderStatus != OrderStatus.Draft && OrderStatus != OrderStatus.Cancelled;

    public bool IsCancelled => OrderStatus == OrderStatus.Cancelled;

    /// <summary>
    /// A Confirmed order without goods receipts can still be saved, but CanAddRemoveLines stays
    /// false, so only existing lines and header fields can change.
    /// </summary>
    public bool CanSave => (IsDraft || IsConfirmed) && !HasGoodsReceipts;

    public bool CanAddRemoveLines => IsDraft && !HasGoodsReceipts;

    public bool CanConfirm => IsDraft;

    public bool CanDelete => IsDraft && !HasGoodsReceipts;

    // ============================================
    // COMPUTED TOTALS
    // ============================================

    public decimal OrderSubtotal => EditingDetails.Sum(d => d.LineTotal);

    /// <summary>
    /// Sums the stored per-line TaxAmount, which is current only after RecalculateTotals has run.
    /// </summary>
    public decimal OrderTaxAmount => EditingDetails.Sum(d => d.TaxAmount);

    /// <summary>
    /// For example, a subtotal of 200.00 and tax of 36.00 give 236.00.
    /// </summary>
    public decimal OrderTotalAmount => OrderSubtotal + OrderTaxAmount;

    // ============================================
    // UNSAVED CHANGES TRACKING
    // ============================================

    private Dictionary<string, object?>? _originalSnapshot;

    /// <summary>
    /// Rebuilds a snapshot on every read, so the answer reflects edits made since the last load or
    /// save.
    /// </summary>
    public bool HasUnsavedWork => HasUnsavedChanges();

    private bool HasUnsavedChanges()
    {
        // Without a snapshot, as after a first load that threw, nothing counts as unsaved and
        // leaving never prompts.
        if (_originalSnapshot is null) return false;

        var current = CreateSnapshot();
        foreach (var key in _originalSnapshot.Keys)
        {
            // Values are compared as strings, with null treated as ""; only keys present in the
            // original snapshot are checked.
            var orig = _originalSnapshot[key]?.ToString() ?? "";
            var curr = current.TryGetValue(key, out var v) ? v?.ToString() ?? "" : "";
            if (orig != curr) return true;
        }
        return false;
    }

    private Dictionary<string, object?> CreateSnapshot()
    {
        // Edits register as changes only when they shift one of these values. TotalAmount is
        // recomputed here from quantity, price and rate rather than read from the lines, e.g. 2 ×
        // 50 at 18% gives 2 × 50 × 1.18 = 118.
        return new Dictionary<string, object?>
        {
            ["SupplierId"] = SelectedSupplier?.Id,
            ["WarehouseId"] = SelectedWarehouse?.Id,
            ["CurrencyId"] = SelectedCurrency?.Id,
            ["OrderDate"] = OrderDate,
            ["RequestedDeliveryDate"] = RequestedDeliveryDate,
            ["DetailCount"] = EditingDetails.Count,
            ["TotalAmount"] = EditingDetails.Sum(d => d.OrderedQuantity * d.UnitPrice * (1 + d.TaxRate / 100m))
        };
    }

    // ============================================
    // LEAVE CONFIRM DIALOG
    // ============================================

    [ObservableProperty]
    private bool _isLeaveConfirmOpen;

    /// <summary>
    /// Holds the navigation callback while the leave dialog is open; a second RequestLeave replaces
    /// it.
    /// </summary>
    private Action? _pendingLeaveAction;

    public void RequestLeave(Action onConfirmLeave)
    {
        _pendingLeaveAction = onConfirmLeave;
        IsLeaveConfirmOpen = true;
    }

    [RelayCommand]
    private void LeaveWithoutSave()
    {
        IsLeaveConfirmOpen = false;
        // The field is cleared before invoking, so a stored action runs at most once per request.
        var action = _pendingLeaveAction;
        _pendingLeaveAction = null;
        action?.Invoke();
    }

    [RelayCommand]
    private void CancelLeave()
    {
        IsLeaveConfirmOpen = false;
        // The stored action is dropped, so the user stays on the page.
        _pendingLeaveAction = null;
    }

    // ============================================
    // CONSTRUCTOR
    // ============================================

    public EditPurchaseOrderViewModel(
        IDbContextFactory<CyriviaDbContext> dbContextFactory,
        IServiceProvider serviceProvider)
        : base("Sipariş Düzenle", "Sipariş bilgilerini düzenleyin", "CartArrowDown")
    {
        _dbContextFactory = dbContextFactory;
        _serviceProvider = serviceProvider;
    }

    // ============================================
    // INITIALIZATION
    // ============================================

    public async Task InitializeForEditAsync(int orderId)
    {
        // Shows the busy state and clears any earlier error or success message before loading.
        IsLoading = true;
        ClearError();
        SuccessMessage = null;

        try
        {
            EditingOrderId = orderId;
            // Lookups must load first, because LoadOrderAsync selects the supplier, warehouse and
            // currency by matching ids in these lists; in the other order the selections would
            // stay null.
            await LoadLookupsAsync();
            await LoadOrderAsync(orderId);

            PageTitle = $"Sipariş Düzenle — {OrderNumber}";
            Title = PageTitle;

            // Taken after loading so the loaded values count as unchanged; this also happens when
            // LoadOrderAsync found no order and only set an error.
            _originalSnapshot = CreateSnapshot();
        }
        catch (Exception ex)
        {
            // Errors from either load end up here, and the snapshot step above is skipped.
            SetError($"Sipariş yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Runs five queries on one context, keeping only active rows, sorted by code or company name;
    /// suppliers include partners typed Supplier or Both. Each list is replaced with a new
    /// collection rather than filled in place.
    /// </summary>
    private async Task LoadLookupsAsync()
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync();

        // Suppliers
        var suppliers = await context.Set<BusinessPartner>()
            .AsNoTracking()
            .Where(bp => bp.IsActive &&
                         (bp.PartnerType == BusinessPartnerType.Supplier ||
                          bp.PartnerType == BusinessPartnerType.Both))
            .OrderBy(bp => bp.CompanyName)
            .ToListAsync();
        Suppliers = new ObservableCollection<BusinessPartner>(suppliers);

        // Warehouses
        var warehouses = await context.Set<Domain.Entities.MDM.Warehouse>()
            .AsNoTracking()
            .Where(w => w.IsActive)
            .OrderBy(w => w.WarehouseCode)
            .ToListAsync();
        Warehouses = new ObservableCollection<Domain.Entities.MDM.Warehouse>(warehouses);

        // Currencies
        var currencies = await context.Set<Currency>()
            .AsNoTracking()
            .Where(c => c.IsActive)
            .OrderBy(c => c.CurrencyCode)
            .ToListAsync();
        Currencies = new ObservableCollection<Currency>(currencies);

        // Products
        var products = await context.Set<Product>()
            .AsNoTracking()
            .Where(p => p.IsActive)
            .OrderBy(p => p.ProductCode)
            .ToListAsync();
        Products = new ObservableCollection<Product>(products);

        // Units
        var units = await context.Set<Unit>()
            .AsNoTracking()
            .Where(u => u.IsActive)
            .OrderBy(u => u.UnitCode)
            .ToListAsync();
        Units = new ObservableCollection<Unit>(units);
    }

    /// <summary>
    /// Reads the order with its supplier, warehouse, currency, detail lines with product and unit,
    /// and goods receipts, all untracked.
    /// </summary>
    private async Task LoadOrderAsync(int orderId)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync();

        var order = await context.Set<PurchaseOrder>()
            .AsNoTracking()
            .Include(o => o.Supplier)
            .Include(o => o.DeliveryWarehouse)
            .Include(o => o.Currency)
            .Include(o => o.Details)
                .ThenInclude(d => d.Product)
            .Include(o => o.Details)
                .ThenInclude(d => d.Unit)
            .Include(o => o.GoodsReceipts)
            .FirstOrDefaultAsync(o => o.Id == orderId);

        // When no order matches, the error is set and every field keeps its earlier value.
        if (order == null)
        {
            SetError("Sipariş bulunamadı!");
            return;
        }

        // Populate header fields
        OrderNumber = order.OrderNumber;
        // Setting the status runs OnOrderStatusChanged, which re-announces every status-derived
        // property.
        OrderStatus = order.Status;
        OrderDate = order.OrderDate;
        RequestedDeliveryDate = order.RequestedDeliveryDate;
        // A null GoodsReceipts gives a null count, and null > 0 is false, so the flag becomes
        // false.
        HasGoodsReceipts = order.GoodsReceipts?.Count > 0;

        // Set selected lookups
        SelectedSupplier = Suppliers.FirstOrDefault(s => s.Id == order.SupplierId);
        // Matching is by id against the active lookup lists, so an inactive supplier, warehouse or
        // currency leaves that selection null, and SaveAsync then rejects the order until one is
        // chosen.
        SelectedWarehouse = Warehouses.FirstOrDefault(w => w.Id == order.DeliveryWarehouseId);
        SelectedCurrency = Currencies.FirstOrDefault(c => c.Id == order.CurrencyId);

        // Populate detail lines
        EditingDetails = new ObservableCollection<PurchaseOrderDetail>(
            order.Details.OrderBy(d => d.LineNumber));

        // Recomputes LineTotal and TaxAmount from quantity, price and rate, overwriting the values
        // read from the database.
        RecalculateTotals();
    }

    // ============================================
    // DETAIL LINE MANAGEMENT
    // ============================================

    [RelayCommand]
    private void AddDetail()
    {
        // Lines can be added only on a draft order with no goods receipts.
        if (!CanAddRemoveLines) return;

        var nextLine = EditingDetails.Count > 0
            ? EditingDetails.Max(d => d.LineNumber) + 1
            : 1;

        // The new line has no product or unit set; the user fills them in through the bindings.
        EditingDetails.Add(new PurchaseOrderDetail
        {
            LineNumber = nextLine,
            OrderedQuantity = 1,
            UnitPrice = 0
        });

        RecalculateTotals();
    }

    [RelayCommand]
    private async Task OpenProductPickerAsync()
    {
        if (!CanAddRemoveLines) return;

        try
        {
            var dialogVm = new ProductPickerDialogViewModel(_dbContextFactory, null);
            await dialogVm.InitializeAsync(null, false);

            var dialog = new ProductPickerDialog
            {
                DataContext = dialogVm,
                Owner = System.Windows.Application.Current?.MainWindow
            };

            // Lines are added only when the dialog returned true, its view model reports success
            // and at least one product was picked.
            if (dialog.ShowDialog() == true && dialogVm.WasSuccessful && dialogVm.PickedProducts.Count > 0)
            {
                foreach (var row in dialogVm.PickedProducts)
                {
                    // Recomputed on each pass, so several picked products get consecutive numbers
                    // after the current maximum.
                    var nextLine = EditingDetails.Count > 0
                        ? EditingDetails.Max(d => d.LineNumber) + 1
                        : 1;

                    // The unit is the product's base unit when that unit is among the active
                    // Units, otherwise 0.
                    EditingDetails.Add(new PurchaseOrderDetail
                    {
                        LineNumber = nextLine,
                        OrderedQuantity = 1,
                        UnitPrice = 0,
                        ProductId = row.ProductId,
                        UnitId = Units.FirstOrDefault(u => u.Id == row.Product.BaseUnitId)?.Id ?? 0
                    });
                }
                RecalculateTotals();
            }
        }
        catch (Exception ex)
        {
            // Failures while opening or running the picker are shown as a page error and add no
            // lines.
            SetError($"Ürün seçim penceresi açılırken hata: {ex.Message}");
        }
    }

    [RelayCommand]
    private void RemoveDetail(PurchaseOrderDetail? detail)
    {
        // A null argument or a locked order leaves the lines unchanged.
        if (detail is null || !CanAddRemoveLines) return;

        EditingDetails.Remove(detail);

        // Re-number remaining lines
        var line = 1;
        foreach (var d in EditingDetails.OrderBy(x => x.LineNumber))
        {
            d.LineNumber = line++;
        }

        RecalculateTotals();
    }

    [RelayCommand]
    private void RecalculateLines()
    {
        // Bound for the UI to call after quantities, prices or rates are edited, since these edits
        // do not recompute anything by themselves.
        RecalculateTotals();
    }

    private void RecalculateTotals()
    {
        foreach (var d in EditingDetails)
        {
            // For example, 3 × 12.50 gives 37.50.
            d.LineTotal = d.OrderedQuantity * d.UnitPrice;
            // At 18% the tax is 37.50 × 18 / 100 = 6.75; Math.Round without a mode rounds
            // midpoints to even.
            d.TaxAmount = Math.Round(d.LineTotal * d.TaxRate / 100m, 2);
        }

        // OrderSubtotal, OrderTaxAmount and OrderTotalAmount are computed properties, so bindings only refresh on
        // these explicit notifications.
        OnPropertyChanged(nameof(OrderSubtotal));
        OnPropertyChanged(nameof(OrderTaxAmount));
        OnPropertyChanged(nameof(OrderTotalAmount));
    }

    // ============================================
    // PROPERTY CHANGE CALLBACKS
    // ============================================

    partial void OnOrderStatusChanged(OrderStatus value)
    {
        // Every property computed from OrderStatus is announced here, because bindings cannot see
        // that these getters depend on it.
        OnPropertyChanged(nameof(IsDraft));
        OnPropertyChanged(nameof(IsConfirmed));
        OnPropertyChanged(nameof(IsBeyondDraft));
        OnPropertyChanged(nameof(IsCancelled));
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(CanAddRemoveLines));
        OnPropertyChanged(nameof(CanConfirm));
        OnPropertyChanged(nameof(CanDelete));
    }

    partial void OnSuccessMessageChanged(string? value)
    {
        // HasSuccess is computed from SuccessMessage, so it is re-announced on each change.
        OnPropertyChanged(nameof(HasSuccess));
    }

    partial void OnHasGoodsReceiptsChanged(bool value)
    {
        // Only these three properties depend on HasGoodsReceipts.
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(CanAddRemoveLines));
        OnPropertyChanged(nameof(CanDelete));
    }

    // ============================================
    // COMMANDS
    // ============================================

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Does nothing unless the order is Draft or Confirmed and has no goods receipts.
        if (!CanSave) return;

        ClearError();
        SuccessMessage = null;

        // Validate header
        if (SelectedSupplier is null || SelectedWarehouse is null || SelectedCurrency is null)
        {
            // All three header selections are required; the lines are not checked further.
            SetError("Satıcı, depo ve para birimi alanları zorunludur!");
            return;
        }

        // Validate lines
        if (EditingDetails.Count == 0)
        {
            // An order must keep at least one line.
            SetError("En az bir sipariş satırı eklemelisiniz!");
            return;
        }

        try
        {
            IsLoading = true;
            // Totals are recomputed before the header amounts below are read from them.
            RecalculateTotals();

            await using var context = await _dbContextFactory.CreateDbContextAsync();

            // Tracked query, so the header changes and the detail removals below are written by
            // SaveChangesAsync.
            var order = await context.Set<PurchaseOrder>()
                .Include(o => o.Details)
                .FirstOrDefaultAsync(o => o.Id == EditingOrderId);

            if (order is null)
            {
                SetError("Sipariş bulunamadı!");
                return;
            }

            // Update header fields
            order.OrderDate = OrderDate;
            order.RequestedDeliveryDate = RequestedDeliveryDate;
            order.SupplierId = SelectedSupplier.Id;
            order.DeliveryWarehouseId = SelectedWarehouse.Id;
            order.CurrencyId = SelectedCurrency.Id;
            order.Subtotal = OrderSubtotal;
            order.TaxAmount = OrderTaxAmount;
            order.TotalAmount = OrderTotalAmount;

            // Remove all existing details
            context.Set<PurchaseOrderDetail>().RemoveRange(order.Details);

            // Add new detail lines
            var line = 1;
            // Every existing detail row was removed above and is recreated from the UI lines,
            // renumbered 1 to n in collection order rather than by LineNumber.
            foreach (var uiDetail in EditingDetails)
            {
                var detail = new PurchaseOrderDetail
                {
                    PurchaseOrderId = order.Id,
                    LineNumber = line++,
                    ProductId = uiDetail.ProductId,
                    OrderedQuantity = uiDetail.OrderedQuantity,
                    UnitPrice = uiDetail.UnitPrice,
                    UnitId = uiDetail.UnitId,
                    LineTotal = uiDetail.OrderedQuantity * uiDetail.UnitPrice,
                    TaxRate = uiDetail.TaxRate,
                    TaxAmount = uiDetail.TaxAmount,
                    TaxId = uiDetail.TaxId
                };
                context.Set<PurchaseOrderDetail>().Add(detail);
            }

            // Header updates, detail removals and new details are written in one SaveChangesAsync
            // call.
            await context.SaveChangesAsync();

            // Reload to get fresh data
            await LoadOrderAsync(EditingOrderId);
            // The snapshot is retaken after the reload, so the saved state counts as unchanged.
            _originalSnapshot = CreateSnapshot();

            // The success message is cleared three seconds later through the dispatcher; the delay
            // task is not awaited.
            SuccessMessage = $"Sipariş başarıyla güncellendi!";

            // Reset success message after delay
            _ = Task.Delay(3000).ContinueWith(_ =>
                System.Windows.Application.Current?.Dispatcher?.Invoke(() => SuccessMessage = null));
        }
        catch (Exception ex)
        {
            // After a failure the page keeps the user's edits and the old snapshot.
            SetError($"Kayıt sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ConfirmOrderAsync()
    {
        // Only a Draft order can be confirmed; goods receipts and lines are not checked.
        if (!CanConfirm) return;

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _dbContextFactory.CreateDbContextAsync();

            // Tracked query, so setting Status is enough for SaveChangesAsync to write it.
            var order = await context.Set<PurchaseOrder>()
                .FirstOrDefaultAsync(o => o.Id == EditingOrderId);

            if (order is null)
            {
                SetError("Sipariş bulunamadı!");
                return;
            }

            // Only the status is written. Pending header or line edits are not saved, so the
            // snapshot is retaken only when there are none, and they still prompt on leave.
            order.Status = OrderStatus.Confirmed;
            await context.SaveChangesAsync();

            // The local status changes only after the write succeeds, which also locks line
            // editing through the status callbacks.
            OrderStatus = OrderStatus.Confirmed;
            if (!HasUnsavedChanges()) _originalSnapshot = CreateSnapshot();
            SuccessMessage = "Sipariş onaylandı!";

            _ = Task.Delay(3000).ContinueWith(_ =>
                System.Windows.Application.Current?.Dispatcher?.Invoke(() => SuccessMessage = null));
        }
        catch (Exception ex)
        {
            SetError($"Onaylama sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task DeleteOrderAsync()
    {
        // Deleting needs a draft order without goods receipts.
        if (!CanDelete) return;

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _dbContextFactory.CreateDbContextAsync();

            var order = await context.Set<PurchaseOrder>()
                .Include(o => o.Details)
                .FirstOrDefaultAsync(o => o.Id == EditingOrderId);

            if (order is null)
            {
                SetError("Sipariş bulunamadı!");
                return;
            }

            // Delete details first
            context.Set<PurchaseOrderDetail>().RemoveRange(order.Details);

            // Delete order
            context.Set<PurchaseOrder>().Remove(order);

            // The details and the order are deleted in one SaveChangesAsync call, and navigation
            // happens only after it succeeds.
            await context.SaveChangesAsync();

            // Navigate back to list
            NavigateBackToList();
        }
        catch (Exception ex)
        {
            // On failure the page stays open with the error shown.
            SetError($"Silme sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void GoBack()
    {
        // With unsaved changes, navigation is deferred to the leave dialog and runs only if the
        // user picks LeaveWithoutSave.
        if (HasUnsavedChanges())
        {
            RequestLeave(() => NavigateBackToList());
        }
        else
        {
            NavigateBackToList();
        }
    }

    private void NavigateBackToList()
    {
        // MainViewModel is resolved on each call and asked to return to, or open, the purchase
        // order list.
        _serviceProvider.GetRequiredService<MainViewModel>().GoBackToOrNavigate(typeof(PurchaseOrdersViewModel));
    }
}
