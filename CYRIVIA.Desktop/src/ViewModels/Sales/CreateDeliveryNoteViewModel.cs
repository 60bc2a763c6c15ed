/*
 * Drives a wizard-style page that builds a delivery note from sales orders, from a dispatch list
 * or from free line entry, with the mode held as a string code in CreationMode. Checked orders
 * from the source-order picker must share one customer. If they span one branch, their lines fill
 * the editable basket in MANUEL mode. If they span several branches, one draft note per branch is
 * created through IDeliveryNoteService. DeliveryLines is watched through collection and line
 * events that keep totals, validation, a trailing blank entry row and per-product case (package)
 * options in step. Customer and branch loads run as a cascade whose request ids let late results
 * be dropped.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.DTOs.MDM;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.System;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Desktop.ViewModels.MDM;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Logistics;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.Services;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateDeliveryNoteViewModel : PageViewModel, INavigationGuard, IKalemIzgarasiSahibi
{
    private readonly IDeliveryNoteService _deliveryNoteService;
    private readonly ISalesOrderService _salesOrderService;
    private readonly IFefoLotSelectionService _fefoLotService;
    /// <summary>
    /// Each database read creates its own short-lived context from this factory and disposes it
    /// with await using.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IServiceProvider _serviceProvider;
    private readonly MainViewModel _mainViewModel;
    private readonly CYRIVIA.Application.Interfaces.System.ICodeSequenceService _codeSequenceService;
    private readonly IPackageDefinitionProvider _packageDefinitionProvider;

    #region Observable Properties

    [ObservableProperty] private bool _canGoNext;
    [ObservableProperty] private bool _canGoPrevious;
    [ObservableProperty] private bool _canSave;
    [ObservableProperty] private bool _isOrderPickerOpen;
    [ObservableProperty] private SalesOrderDto? _selectedOrder;
    /// <summary>
    /// Mirrors how many SalesOrders rows are checked. ToggleOrderCheck recounts it, while
    /// LoadOrdersAsync and DropOrderBindings reset it to zero.
    /// </summary>
    [ObservableProperty] private int _checkedOrderCount;

    [ObservableProperty] private BusinessPartner? _selectedCustomer;
    [ObservableProperty] private BusinessPartner? _selectedBranch;      // Şube/lokasyon (irsaliyede seçilen)
    [ObservableProperty] private bool _customerHasBranches;

    // Kaynak siparişler listesi için tarih aralığı filtresi.
    [ObservableProperty] private DateTime? _sourceStartDate;
    [ObservableProperty] private DateTime? _sourceEndDate;
    private bool _suppressCustomerAutoLoad;

    [ObservableProperty] private bool _isCustomerLoading;

    /// <summary>Şube adresleri yüklenene kadar beklenen sevk adresi kimliği.</summary>
    private int? _pendingShippingAddressId;
    private bool _suppressFocusRequests;

    // Çıkış Listesi modu
    [ObservableProperty] private DispatchListSelectionItem? _selectedDispatchList;

    // Ön Baskı
    [ObservableProperty] private bool _isPreviewReady;

    [ObservableProperty] private DeliveryLineItem? _selectedLine;
    [ObservableProperty] private WarehouseStockItem? _selectedWarehouseItem;
    [ObservableProperty] private Address? _selectedShippingAddress;
    [ObservableProperty] private Vehicle? _selectedVehicle;
    private int _amountsCalcVersion;

    /// <summary>Düzenleme modunda açılan irsaliyenin kimliği (null = yeni kayıt).</summary>
    private int? _editingDeliveryNoteId;

    /// <summary>Sevk emrinden dönüştürmede taşınan çıkış listesi (null = normal irsaliye).</summary>
    private int? _kaynakCikisListesiId;
    /// <summary>Sevk emrinden dönüştürmede taşınan çıkış listesi No (görsel referans).</summary>
    private string? _kaynakCikisListesiNo;

    /// <summary>Teklifler ekranından dönüştürmede taşınan teklif kimliği (null = normal irsaliye).</summary>
    private int? _sourceQuotationId;

    private Action? _pendingLeaveAction;

    /// <summary>Ürün için koli seçenekleri.</summary>
    public IReadOnlyList<PackageDefinitionDto> GetPackageOptionsForProduct(int productId) =>
        _packageOptionsByProduct.TryGetValue(productId, out var list) ? list : Array.Empty<PackageDefinitionDto>();

    /// <summary>
    /// Hands the shared _packageOptionsByProduct dictionary to AmbalajCozumu.TanimlariYukleAsync,
    /// and callers then test that dictionary for the product's key.
    /// </summary>
    private Task EnsurePackageOptionsLoadedAsync(IEnumerable<int> productIds) =>
        AmbalajCozumu.TanimlariYukleAsync(_packageDefinitionProvider, _packageOptionsByProduct, productIds, "DeliveryNote");

    /// <summary>
    /// Runs when a line's product changes. It loads case options for that product at most once and
    /// then reapplies them to the line, keeping the line's current PackageDefinitionId as the
    /// preferred choice.
    /// </summary>
    private async Task KoliTanimlariniSonradanYukleAsync(DeliveryLineItem line)
    {
        var productId = line.ProductId;
        // HashSet.Add returns false for an id already present, so a product is looked up once per
        // page lifetime even when the first lookup found nothing. Ids of zero or less are skipped.
        if (productId <= 0 || !_packageLookupTried.Add(productId))
            return;

        await EnsurePackageOptionsLoadedAsync(new[] { productId });
        // The product may have changed while the load was awaited. The result then belongs to
        // another product and this line is left alone.
        if (line.ProductId != productId)
            return;

        // No options were found for the product, so the line keeps what it has.
        if (!_packageOptionsByProduct.ContainsKey(productId))
            return;

        ApplyPackageOptionsToLine(line, line.PackageDefinitionId);
    }

    /// <summary>
    /// Picks the line's case option in this order: the preferred definition id, then a snapshot
    /// units-per-case matched against UnitsPerPackage, then AmbalajCozumu.Coz with the line's
    /// PackQuantity as a hint.
    /// </summary>
    private void ApplyPackageOptionsToLine(DeliveryLineItem line, int? preferredPackageDefinitionId = null, int? snapshotUnitsPerCase = null)
    {
        // With no product chosen, the line's options, selection and definition id are all cleared.
        if (line.ProductId <= 0)
        {
            line.SelectedPackageOption = null;
            line.PackageDefinitionId = null;
            line.PackageOptions = new ObservableCollection<PackageDefinitionDto>();
            return;
        }

        var options = _packageOptionsByProduct.TryGetValue(line.ProductId, out var list)
            ? list
            : new List<PackageDefinitionDto>();
        // A new collection is built on each call, so the line gets its own list rather than the
        // cached one.
        line.PackageOptions = new ObservableCollection<PackageDefinitionDto>(options);

        PackageDefinitionDto? selected = null;
        if (preferredPackageDefinitionId.HasValue)
            selected = options.FirstOrDefault(o => o.Id == preferredPackageDefinitionId.Value);
        // The Coz fallback runs only when no positive snapshot is given. For example, with
        // preferred id 7 absent and snapshot 12, an option with UnitsPerPackage 12.0 is chosen; if
        // none matches, the selection stays null.
        if (selected == null && snapshotUnitsPerCase is > 0)
            selected = options.FirstOrDefault(o => (int)o.UnitsPerPackage == snapshotUnitsPerCase.Value);
        else if (selected == null)
        {
            // A PackQuantity of zero or less is passed as null, so it gives no hint.
            var resolution = AmbalajCozumu.Coz(options, null, null, line.PackQuantity > 0 ? line.PackQuantity : null);
            selected = resolution.Tanim;
            // When no definition is resolved but a positive per-case count is, that count is
            // written into PackQuantity.
            if (selected == null && resolution.KoliIci > 0 && line.PackQuantity != resolution.KoliIci)
                line.PackQuantity = resolution.KoliIci;
        }

        line.SelectedPackageOption = selected;
        // The preferred id is stored even when no loaded option matched it. The selected option's
        // id is used only when no preferred id was given.
        line.PackageDefinitionId = preferredPackageDefinitionId ?? selected?.Id;
        // A positive snapshot count overrides any PackQuantity set earlier, so a line built from
        // an order keeps the order's units per case.
        if (snapshotUnitsPerCase is > 0 && line.PackQuantity != snapshotUnitsPerCase.Value)
            line.PackQuantity = snapshotUnitsPerCase.Value;
    }

    #endregion

    #region Computed Properties

    /// <summary>
    /// These flags compare CreationMode exactly with the codes SIPARIS, MANUEL and CIKIS_LISTESI.
    /// Any other value leaves all three false.
    /// </summary>
    public bool IsOrderMode => CreationMode == "SIPARIS";
    public bool IsManualMode => CreationMode == "MANUEL";
    public bool IsDispatchListMode => CreationMode == "CIKIS_LISTESI";
    /// <summary>
    /// Steps count from 0, so 3 is the final step.
    /// </summary>
    public bool IsLastStep => CurrentStep == 3;

    #endregion

    #region Step 0: Creation Mode Selection Commands

    /// <summary>
    /// The command parameter becomes CreationMode as given. Only the three known codes switch on a
    /// mode flag.
    /// </summary>
    [RelayCommand]
    private void SetCreationMode(string mode)
    {
        CreationMode = mode;
    }

    #endregion

    #region Order Selection Commands

    [RelayCommand]
    private async Task OpenOrderPickerAsync()
    {
        // The date filter and preset are cleared before loading, so the picker opens on all open
        // orders.
        ClearError();
        SourceStartDate = null;
        SourceEndDate = null;
        ActiveSourceDatePreset = "All";
        await LoadOrdersAsync();
        IsOrderPickerOpen = true;
    }

    [RelayCommand]
    private void CloseOrderPicker()
    {
        IsOrderPickerOpen = false;
    }

    /// <summary>
    /// Kaynak siparişler satırındaki onay kutusu değiştiğinde çağrılır.
    /// </summary>
    [RelayCommand]
    private void ToggleOrderCheck(SalesOrderDto? order)
    {
        // This runs after the checkbox has already flipped, so the checked set below already
        // includes or excludes this order.
        if (order == null)
            return;

        // Aynı müşteri kuralı: farklı müşteriye ait seçim geri alınır, mesaj görünür.
        var checkedNow = SalesOrders.Where(o => o.IsSelectedForDelivery).ToList();
        // Suppose order A for customer 5 is checked and the user then checks B for customer 8. Two
        // distinct customers are found, so B, the order just toggled, is unchecked and the count
        // is taken again.
        if (checkedNow.Count > 1 && checkedNow.Select(o => o.CustomerId).Distinct().Count() > 1)
        {
            order.IsSelectedForDelivery = false;
            SetError("Seçili siparişler aynı müşteriye ait olmalıdır.");
            checkedNow = SalesOrders.Where(o => o.IsSelectedForDelivery).ToList();
        }
        else
        {
            ClearError();
        }

        CheckedOrderCount = checkedNow.Count;
    }

    [RelayCommand]
    private void OpenDispatchPicker()
    {
        _mainViewModel.NavigateToDispatchLists();
    }

    /// <summary>
    /// Seçimi onayla:
    ///   - Seçili yoksa kapat
    ///   - Birden fazla müşteri seçili → uyarı, kapatma
    ///   - Tek şube → Manuel moda geç, seçili siparişlerin kalemlerini basket'a doldur
    ///   - Birden fazla şube → her şube için ayrı taslak irsaliye oluştur
    /// </summary>
    [RelayCommand]
    private async Task ConfirmOrderSelectionAsync()
    {
        // Checked rows win. The highlighted SelectedOrder is used only when none are checked.
        var chk = SalesOrders.Where(o => o.IsSelectedForDelivery).ToList();
        if (chk.Count == 0 && SelectedOrder != null)
            chk = new List<SalesOrderDto> { SelectedOrder };

        if (chk.Count == 0)
        {
            IsOrderPickerOpen = false;
            return;
        }

        // Aynı müşteri zorunlu (çoklu seçimde)
        var distinctCustomerCount = chk.Select(o => o.CustomerId).Distinct().Count();
        // The same-customer rule is checked again here because the fallback path and earlier
        // states bypass ToggleOrderCheck.
        if (distinctCustomerCount > 1)
        {
            SetError("Seçili siparişler aynı müşteriye ait olmalıdır.");
            return;
        }

        // Şube bazında grupla: her şube ayrı irsaliye oluşturulur
        var branchGroups = chk.GroupBy(o => o.CustomerBranchId).ToList();

        // A null CustomerBranchId forms its own group. Orders 1 and 2 at branch 10 plus order 3
        // with no branch give two groups and so two drafts: one from
        // CreateDeliveryNoteFromOrdersAsync with ids 1 and 2, and one from
        // CreateDeliveryNoteFromOrderAsync with id 3.
        if (branchGroups.Count <= 1)
        {
            // Tek şube — Manuel basket akışı
            CreationMode = "MANUEL";
            // CreationMode is set to MANUEL before EnsurePhantomRow because that method returns
            // early in order and dispatch-list modes. Without the switch, no blank entry row would
            // be added.
            await LoadMultiOrderDetailsAsync(chk);
            _sourceOrderIds = chk.Select(o => o.Id).ToList();
            EnsurePhantomRow();
            IsOrderPickerOpen = false;
        }
        else
        {
            // Çoklu şube: her şube için ayrı irsaliye oluştur
            IsLoading = true;
            try
            {
                int created = 0;
                var failedBranches = new List<string>();
                // This context serves only the branch-name lookup. The drafts themselves go
                // through the delivery note service.
                await using var context = await _contextFactory.CreateDbContextAsync();

                // Şube ID'lerinden isim haritası oluştur
                var branchIdList = branchGroups
                    .Where(g => g.Key.HasValue)
                    .Select(g => g.Key!.Value)
                    .Distinct()
                    .ToList();
                // The query is skipped when every group has no branch.
                var branchNames = branchIdList.Count > 0
                    ? await context.Set<BusinessPartner>().AsNoTracking()
                        .Where(bp => branchIdList.Contains(bp.Id))
                        .ToDictionaryAsync(bp => bp.Id, bp => bp.CompanyName)
                    : new Dictionary<int, string>();

                foreach (var group in branchGroups)
                {
                    var orderIds = group.Select(o => o.Id).ToList();
                    // Labels fall back to "Şube #id" for an unknown branch and to "Merkez" for
                    // orders without a branch. The label appears only in error text.
                    var branchName = group.Key.HasValue && branchNames.TryGetValue(group.Key.Value, out var name)
                        ? name
                        : group.Key.HasValue ? $"Şube #{group.Key}" : "Merkez";

                    // The DTO carries only the date and branch, with ShippingAddressId 0 and an
                    // empty Details list. The order ids passed beside it are what the service
                    // receives to work from.
                    var createDto = new CreateDeliveryNoteDto
                    {
                        DeliveryDate = DeliveryDate,
                        CustomerBranchId = group.Key,
                        ShippingAddressId = 0,
                        Details = new List<CreateDeliveryNoteDetailDto>()
                    };

                    Result<DeliveryNoteDto> result;
                    if (orderIds.Count == 1)
                        result = await _deliveryNoteService.CreateDeliveryNoteFromOrderAsync(orderIds[0], createDto);
                    else
                        result = await _deliveryNoteService.CreateDeliveryNoteFromOrdersAsync(orderIds, createDto);

                    // A failed branch does not stop the loop. Each failure is collected with its
                    // label, so partial success is still reported.
                    if (result.IsSuccess) created++;
                    else failedBranches.Add($"{branchName}: {result.ErrorMessage ?? "irsaliye oluşturulamadı"}");
                }

                IsOrderPickerOpen = false;
                // The page navigates back to the delivery note list only when every branch
                // succeeded. Otherwise it stays open and shows the combined message.
                if (failedBranches.Count > 0)
                    SetError((created > 0 ? $"{created} taslak irsaliye oluşturuldu; " : "") + "oluşturulamayanlar → " + string.Join(" · ", failedBranches));
                else if (created > 0)
                    _mainViewModel.GoBackToOrNavigate(typeof(DeliveryNotesViewModel));
                else
                    SetError("Taslak irsaliyeler oluşturulamadı.");
            }
            finally
            {
                IsLoading = false;
            }
        }
    }

    #endregion

    #region Setup and helpers

    /// <summary>
    /// Holds the ids of the orders the manual basket was filled from. DropOrderBindings empties it.
    /// </summary>
    private List<int> _sourceOrderIds = new();
    /// <summary>
    /// Caches case options by product id. GetPackageOptionsForProduct and ApplyPackageOptionsToLine
    /// read it.
    /// </summary>
    private Dictionary<int, List<PackageDefinitionDto>> _packageOptionsByProduct = new();
    private readonly HashSet<int> _packageLookupTried = new();
    private List<CYRIVIA.Domain.Entities.MDM.Warehouse> _cachedWarehouses = new();
    /// <summary>
    /// Begin issues a request id for a customer or branch load, and loaders test IsStale with that
    /// id between steps to abandon out-of-date work.
    /// </summary>
    private readonly CascadeGuard _customerCascade = new();

    public CreateDeliveryNoteViewModel(
        IDeliveryNoteService deliveryNoteService,
        ISalesOrderService salesOrderService,
        IFefoLotSelectionService fefoLotService,
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IServiceProvider serviceProvider,
        MainViewModel mainViewModel,
        ICodeSequenceService codeSequenceService,
        IPackageDefinitionProvider packageDefinitionProvider)
        : base("Yeni İrsaliye", "Siparişten, çıkış listesinden ya da serbest sevk irsaliyesi", "TruckDelivery")
    {
        _deliveryNoteService = deliveryNoteService;
        _salesOrderService = salesOrderService;
        _fefoLotService = fefoLotService;
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
        _mainViewModel = mainViewModel;
        _codeSequenceService = codeSequenceService;
        _packageDefinitionProvider = packageDefinitionProvider;
        // Subscribing here means every line added later gets OnLinePropertyChanged attached
        // through OnDeliveryLinesChanged.
        DeliveryLines.CollectionChanged += OnDeliveryLinesChanged;
    }

    public override string? RequiredPermissionCode => "SALES.DELIVERIES.VIEW";

    /// <summary>Yeni irsaliye; sipariş verilmişse açık kalemleriyle doldurulur.</summary>
    public async Task InitializeAsync(int? salesOrderId)
    {
        // Lookups load before any order detail. Lines built by BuildLineFromOrderDetail copy the
        // Products and Units collections at that moment.
        ClearForm();
        await LoadLookupsAsync();
        if (salesOrderId is int id)
        {
            _sourceOrderIds = new List<int> { id };
            await LoadOrderDetailsAsync(id);
            // The mode is set after the order is loaded, so the order list it reloads does not
            // run beside the order query.
            CreationMode = "SIPARIS";
            // An order given at startup skips straight to step 2.
            CurrentStep = 2;
        }
        else
        {
            // Without an order, the page starts with an empty grid holding one blank entry row.
            DeliveryLines.Clear();
            EnsureLineEntryRow();
        }
        ValidateCurrentStep();
    }

    public bool IsEditMode => _editingDeliveryNoteId.HasValue;
    public CYRIVIA.Domain.Entities.MDM.Warehouse? SelectedWarehouse => SelectedWarehouseItem?.Warehouse;
    public bool IsCargoMode => ShippingMethod == "Cargo";
    public bool IsVehicleMode => ShippingMethod == "OwnVehicle";

    /// <summary>Çıkış listesinden gelen irsaliye.</summary>
    public bool CikisListesineBagli => _kaynakCikisListesiId.HasValue;
    /// <summary>Çıkış listesinden gelen satırların miktarı listeyle mutabıktır; satır silinmez.</summary>
    public bool MiktarKilitli => IsDispatchListMode || CikisListesineBagli;
    /// <summary>
    /// When no source dispatch-list number was carried over, the text falls back to the number of
    /// the dispatch list selected in dispatch-list mode.
    /// </summary>
    public string MiktarKilitAciklamasi =>
        $"Miktarlar çıkış listesiyle ({_kaynakCikisListesiNo ?? SelectedDispatchList?.DispatchNumber}) mutabık; satır silinemez.";

    /// <summary>
    /// Only real lines count, so the blank entry row never adds to quantity, case or line totals.
    /// </summary>
    public decimal TotalQuantity => DeliveryLines.Where(l => l.IsRealLine).Sum(l => l.QuantityShipped);
    public decimal TotalKoli => DeliveryLines.Where(l => l.IsRealLine).Sum(l => l.KoliCount);
    public int FilledLineCount => DeliveryLines.Count(l => l.IsRealLine);

    private void NotifyTotals()
    {
        OnPropertyChanged(nameof(TotalQuantity));
        OnPropertyChanged(nameof(TotalKoli));
        OnPropertyChanged(nameof(FilledLineCount));
        // The amount recomputation is started without awaiting, and only when amounts are shown.
        if (ShowAmounts) _ = ComputeAmountsAsync();
    }

    private void OnDeliveryLinesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Every added item, including the new side of a Replace, gets the line handler. Any
        // change, including Clear, refreshes the totals.
        if (e.NewItems != null)
            foreach (DeliveryLineItem line in e.NewItems) line.PropertyChanged += OnLinePropertyChanged;
        NotifyTotals();
    }

    private void OnLinePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not DeliveryLineItem line) return;
        // A product change starts the one-time case lookup and, if no blank row remains, lets
        // EnsurePhantomRow append another.
        if (e.PropertyName == nameof(DeliveryLineItem.ProductId))
        {
            _ = KoliTanimlariniSonradanYukleAsync(line);
            EnsurePhantomRow();
        }
        // Only product and shipped-quantity changes affect totals and step validity, so other line
        // properties do not trigger recomputation.
        if (e.PropertyName is nameof(DeliveryLineItem.ProductId) or nameof(DeliveryLineItem.QuantityShipped))
        {
            NotifyTotals();
            ValidateCurrentStep();
        }
    }

    /// <summary>Serbest girişte sonda bir boş giriş satırı bulunur.</summary>
    private void EnsurePhantomRow()
    {
        // Does nothing in order or dispatch-list mode, or when a blank row already exists, so at
        // most one blank row is appended per call.
        if (IsOrderMode || IsDispatchListMode || DeliveryLines.Any(l => !l.IsRealLine)) return;
        AddLine();
    }

    private void RemovePhantomRows()
    {
        // ToList takes a snapshot first, because removing items while enumerating the
        // ObservableCollection would throw.
        foreach (var line in DeliveryLines.Where(l => !l.IsRealLine).ToList())
            DeliveryLines.Remove(line);
    }

    private void EnsureLineEntryRow()
    {
        EnsurePhantomRow();
        NotifyTotals();
    }

    /// <summary>Sipariş bağını kaldırır; irsaliye serbest (manuel) kaydedilir.</summary>
    private void DropOrderBindings()
    {
        // Clears each tie to source orders: the id list, SalesOrderId, the picker checks and every
        // line's SalesOrderDetailId. It then switches to MANUEL.
        _sourceOrderIds = new List<int>();
        SalesOrderId = null;
        foreach (var order in SalesOrders) order.IsSelectedForDelivery = false;
        CheckedOrderCount = 0;
        foreach (var line in DeliveryLines) line.SalesOrderDetailId = null;
        CreationMode = "MANUEL";
    }

    /// <summary>Kaynak sipariş listesi: arama metni ve tarih aralığına göre, açık (sevk edilmemiş) siparişler.</summary>
    private async Task LoadOrdersAsync()
    {
        try
        {
            var result = await _salesOrderService.GetOrdersAsync(new OrderFilterDto
            {
                StartDate = SourceStartDate,
                EndDate = SourceEndDate?.Date.AddDays(1).AddTicks(-1),
                CustomerSearchText = string.IsNullOrWhiteSpace(OrderSearchText) ? null : OrderSearchText.Trim(),
                IsFullyShipped = false,
                PageSize = 500
            });
            // At most 500 orders come back. Draft, cancelled and completed orders are then dropped
            // from them.
            SalesOrders = new ObservableCollection<SalesOrderDto>(result.Items.Where(o =>
                o.Status is not (Domain.Enums.OrderStatus.Draft or Domain.Enums.OrderStatus.Cancelled or Domain.Enums.OrderStatus.Completed)));
            // The new collection has no checked rows, so the count goes back to zero.
            CheckedOrderCount = 0;
        }
        catch (Exception ex)
        {
            SetError($"Siparişler yüklenemedi: {ex.Message}");
        }
    }

    private DeliveryLineItem BuildLineFromOrderDetail(SalesOrderDetailDto detail, int lineNumber, string orderNumber, decimal openQuantity)
    {
        var line = new DeliveryLineItem
        {
            LineNumber = lineNumber,
            SalesOrderDetailId = detail.Id,
            SourceOrderNumber = orderNumber,
            AvailableProducts = new ObservableCollection<Product>(Products),
            AvailableUnits = new ObservableCollection<Unit>(Units),
            ProductId = detail.ProductId,
            ProductCode = detail.ProductCode,
            ProductName = detail.ProductName,
            QuantityOrdered = detail.OrderedQuantity,
            UnitId = detail.UnitId,
            UnitCode = detail.UnitCode ?? "AD"
        };
        // Case options are applied before the quantity is set, and the order detail's UnitsPerCase
        // snapshot overrides any resolved PackQuantity.
        ApplyPackageOptionsToLine(line, detail.PackageDefinitionId, detail.UnitsPerCase);
        // The shipped quantity starts at the open quantity passed in, not at the ordered quantity.
        line.QuantityShipped = openQuantity;
        return line;
    }

    /// <summary>Siparişin müşterisinin şubelerini yükler, siparişin şubesini seçer, sevk adreslerini getirir.</summary>
    private async Task ApplyOrderCustomerBranchAsync(BusinessPartner? customer, int? branchId)
    {
        if (customer == null) return;
        await LoadCustomerBranchesAsync(customer.Id);
        var branch = branchId.HasValue ? CustomerBranches.FirstOrDefault(b => b.Id == branchId.Value) : null;
        // The else path covers a branch that is already selected or no branch found. In that case
        // addresses load directly for the branch, or for the customer, under a new cascade
        // request.
        if (branch != null && !ReferenceEquals(branch, SelectedBranch))
            SelectedBranch = branch; // şube değişimi adresleri yükler
        else
            await LoadCustomerAddressesAsync(branch?.Id ?? customer.Id, _customerCascade.Begin());
    }

    private async Task LoadCustomerBranchesAsync(int customerId)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Branches are the active partners whose ParentCustomerId is this customer, sorted by
            // name. On error the message is shown and CustomerBranches stays as it was.
            var branches = await context.Set<BusinessPartner>()
                .Where(bp => bp.ParentCustomerId == customerId && bp.IsActive)
                .OrderBy(bp => bp.CompanyName)
                .AsNoTracking().ToListAsync();
            CustomerBranches = new ObservableCollection<BusinessPartner>(branches);
            CustomerHasBranches = branches.Count > 0;
        }
        catch (Exception ex)
        {
            SetError($"Şube bilgileri yüklenirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Loads branches, then addresses, then starts the customer stats without awaiting. It stops
    /// between steps once a newer request has made this one stale.
    /// </summary>
    private async Task LoadCustomerThenFocusAsync(int customerId, int requestId)
    {
        try
        {
            await LoadCustomerBranchesAsync(customerId);
            if (_customerCascade.IsStale(requestId)) return;
            await LoadCustomerAddressesAsync(customerId, requestId);
            if (_customerCascade.IsStale(requestId)) return;
            _ = LoadPartyStatsAsync(customerId, null);
        }
        finally
        {
            // Only the current request clears IsCustomerLoading, so an older request that finishes
            // late cannot hide the loading state of a newer one.
            if (!_customerCascade.IsStale(requestId)) IsCustomerLoading = false;
        }
    }

    private async Task LoadBranchThenFocusAsync(int branchId, bool suppressFocus, int requestId)
    {
        await LoadCustomerAddressesAsync(branchId, requestId);
        // Branch stats are requested only while this request is current and a customer is still
        // selected.
        if (!_customerCascade.IsStale(requestId) && SelectedCustomer != null)
            _ = LoadPartyStatsAsync(SelectedCustomer.Id, branchId);
    }

    /// <summary>
    /// A failure is swallowed. The previous stats stay in place and no error is shown.
    /// </summary>
    private async Task LoadPartyStatsAsync(int customerId, int? branchId = null)
    {
        try
        {
            var stats = await OrderStatsProvider.GetPartyStatsAsync(_contextFactory, customerId, branchId);
            // A late result for an earlier selection is dropped.
            if (branchId.HasValue) { if (SelectedBranch?.Id == branchId.Value) BranchStats = stats; }
            else if (SelectedCustomer?.Id == customerId) CustomerStats = stats;
        }
        catch
        {
        }
    }

    private async Task LoadProductInfoAsync(int productId, int customerId)
    {
        try
        {
            var info = await OrderStatsProvider.GetProductInfoAsync(_contextFactory, productId, customerId);
            // The info is applied only if both the selected line's product and the customer still
            // match the request. Errors are swallowed in the same way as for party stats.
            if (SelectedLine?.ProductId == productId && SelectedCustomer?.Id == customerId)
                ProductInfo = info;
        }
        catch
        {
        }
    }

    #endregion
}
