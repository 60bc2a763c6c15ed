/*
 * Builds the form for creating or editing a sales invoice, whose lines come from one or more
 * delivery notes, from one sales order, or from manual entry. The SourceType string drives the
 * whole flow: each picker is opened by setting its source, resetting the date filter and loading
 * its list, and a confirm command validates the choice, fills the lines, loads addresses and
 * credit for the resulting customer, then closes the picker and raises the focus event.
 * InitializeAsync has to run first, because it sets the source, the step and the lookups before
 * any preselected document is confirmed. Package options are cached per product id for the line
 * methods to share, and a return invoice reads per-product price, discount and sold quantity from
 * the original invoice it names.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs;
using CYRIVIA.Application.DTOs.MDM;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Yeni Satış Faturası oluşturma ViewModel - Sihirbaz (Wizard) Yapısı
/// </summary>
public partial class CreateSalesInvoiceViewModel : PageViewModel, INavigationGuard
{
    private readonly ISalesInvoiceService _invoiceService;
    private readonly ISalesOrderService _salesOrderService;
    private readonly IDeliveryNoteService _deliveryNoteService;
    private readonly IFefoLotSelectionService _fefoLotService;
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// The constructor defaults this to null, so the service may be absent at run time.
    /// </summary>
    private readonly ITcmbExchangeRateService? _tcmbService;
    private readonly IPackageDefinitionProvider _packageDefinitionProvider;
    private readonly IPriceService _priceService;

    // === WİZARD ADIMları ===
    [ObservableProperty] private bool _canGoNext = true;
    [ObservableProperty] private bool _canGoPrevious = false;
    [ObservableProperty] private bool _canSave = false;

    /// <summary>
    /// True only when CurrentStep is exactly 4.
    /// </summary>
    public bool IsLastStep => CurrentStep == 4;

    // === KAYNAK YÖNETİMİ ===
    [ObservableProperty] private bool _isDeliveryNotePickerOpen = false;
    [ObservableProperty] private bool _isOrderPickerOpen = false;

    /// <summary>
    /// The three flags compare SourceType against fixed uppercase codes, so a value matching none
    /// of them leaves all three false.
    /// </summary>
    public bool IsFromDeliveryNote => SourceType == "IRSALIYE";
    public bool IsFromOrder => SourceType == "SIPARIS";
    public bool IsManual => SourceType == "MANUEL";

    [RelayCommand]
    private void SetSourceType(string sourceType)
    {
        SourceType = sourceType;
    }

    [RelayCommand]
    private async Task OpenDeliveryNotePickerAsync()
    {
        // The source is set and the date filter reset to "All" before loading, so the picker opens
        // on an unfiltered list. It is shown only after the load has finished.
        SourceType = "IRSALIYE";
        SourceStartDate = null;
        SourceEndDate = null;
        ActiveSourceDatePreset = "All";
        await LoadDeliveryNotesAsync();
        IsDeliveryNotePickerOpen = true;
    }

    [RelayCommand]
    private void CloseDeliveryNotePicker()
    {
        IsDeliveryNotePickerOpen = false;
    }

    [RelayCommand]
    private async Task ConfirmDeliveryNoteSelectionAsync()
    {
        // A delivery-note invoice needs at least one selected note, otherwise there are no lines
        // to populate.
        if (SelectedDeliveryNotes.Count == 0)
        {
            SetError("Lütfen en az bir irsaliye seçiniz!");
            return;
        }

        // All selected notes must share a CustomerId. For example, notes for customers 5 and 7
        // give a distinct count of 2, and the method stops before any line is changed.
        if (SelectedDeliveryNotes.Select(d => d.CustomerId).Distinct().Count() > 1)
        {
            SetError("Farklı müşterilere ait irsaliyeler tek faturaya alınamaz!");
            return;
        }

        SourceType = "IRSALIYE";
        // The customer checks below run after population, so they see whatever value population
        // left in SelectedCustomerId.
        await PopulateInvoiceLinesFromSourceAsync();

        // Addresses load only when the list is empty, which keeps an address list that is already
        // there. Credit reloads every time a customer is present.
        if (SelectedCustomerId > 0 && BillingAddresses.Count == 0)
            await LoadCustomerAddressesAsync(SelectedCustomerId, true);

        if (SelectedCustomerId > 0)
            await LoadCreditByCustomerIdAsync(SelectedCustomerId);

        IsDeliveryNotePickerOpen = false;
        // The null-conditional call means nothing happens when no view has subscribed.
        FocusProductEntryRequested?.Invoke();
    }

    [RelayCommand]
    private async Task OpenOrderPickerAsync()
    {
        // Mirrors the delivery-note picker: the source is forced, the date filter is reset to
        // "All", and the list loads before the picker is shown.
        SourceType = "SIPARIS";
        SourceStartDate = null;
        SourceEndDate = null;
        ActiveSourceDatePreset = "All";
        await LoadSalesOrdersAsync();
        IsOrderPickerOpen = true;
    }

    [RelayCommand]
    private void CloseOrderPicker()
    {
        IsOrderPickerOpen = false;
    }

    [RelayCommand]
    private async Task ConfirmOrderSelectionAsync()
    {
        // An order invoice needs exactly one selected order. The SetError text is the only
        // feedback, and the picker stays open.
        if (SelectedOrder is null)
        {
            SetError("Lütfen bir sipariş seçiniz!");
            return;
        }

        SourceType = "SIPARIS";
        await PopulateInvoiceLinesFromSourceAsync();

        if (SelectedCustomerId > 0 && BillingAddresses.Count == 0)
            await LoadCustomerAddressesAsync(SelectedCustomerId, true);

        if (SelectedCustomerId > 0)
            await LoadCreditByCustomerIdAsync(SelectedCustomerId);

        IsOrderPickerOpen = false;
        FocusProductEntryRequested?.Invoke();
    }

    [RelayCommand]
    private void SetManualSource()
    {
        SourceType = "MANUEL";
        // Source links are cleared first, then the lines. EnsureEmptyLineExists puts a blank entry
        // row back, and totals are recomputed from the emptied list.
        _sourceSalesOrderId = null;
        _sourceCustomerBranchId = null;
        _sourceQuotationId = null;
        SourceBranchName = null;
        InvoiceLines.Clear();
        EnsureEmptyLineExists();
        RecalculateTotals();
    }

    // === DÜZENLEME MODU ===
    private int? _editingInvoiceId;
    /// <summary>
    /// Edit mode is on whenever an invoice id is held.
    /// </summary>
    public bool IsEditMode => _editingInvoiceId.HasValue;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this reads as (from notes with at least one selected)
    /// or (from order with an order selected).
    /// </summary>
    public bool HasSourceBinding =>
        IsFromDeliveryNote && SelectedDeliveryNotes.Count > 0 ||
        IsFromOrder && SelectedOrder is not null;

    /// <summary>
    /// The customer can be changed only when not editing and not bound to a source document.
    /// </summary>
    public bool CanEditCustomer => !IsEditMode && !HasSourceBinding;

    public bool CanChooseSource => !IsEditMode;

    /// <summary>
    /// These computed properties raise no notifications of their own, so bound controls re-read
    /// them only when this method is called.
    /// </summary>
    private void NotifyCustomerLockChanged()
    {
        OnPropertyChanged(nameof(HasSourceBinding));
        OnPropertyChanged(nameof(CanEditCustomer));
    }

    /// <summary>
    /// Edit mode takes precedence over the return-invoice wording.
    /// </summary>
    public string SaveButtonText => IsEditMode
        ? "Değişiklikleri Kaydet"
        : (IsReturnInvoice ? "İade Faturasını Kaydet" : "Faturayı Kaydet");

    public string FormHeaderTitle => IsEditMode
        ? (IsReturnInvoice ? "İade Faturası Düzenle" : "Fatura Düzenle")
        : (IsReturnInvoice ? "Yeni Satış İade Faturası" : "Yeni Satış Faturası");

    public string FormHeaderSubtitle => IsReturnInvoice
        ? "İade edilen kalemleri girin — orijinal fatura no/tarihini yazmayı unutmayın"
        : "Müşteri/kaynak seçin, kalemleri girin — ya da irsaliyeden/siparişten doldurun";

    [RelayCommand]
    private async Task SetSourceDatePresetAsync(string preset)
    {
        var today = DateTime.Today;

        switch (preset)
        {
            case "Today":
                SourceStartDate = today;
                SourceEndDate = today;
                break;
            case "ThisWeek":
                // DayOfWeek has Sunday as 0, so (d + 6) % 7 counts back to Monday. For example,
                // Wednesday (3) gives 2 days, and Sunday (0) gives 6.
                var daysSinceMonday = ((int)today.DayOfWeek + 6) % 7;
                SourceStartDate = today.AddDays(-daysSinceMonday);
                SourceEndDate = today;
                break;
            case "ThisMonth":
                SourceStartDate = new DateTime(today.Year, today.Month, 1);
                SourceEndDate = today;
                break;
            case "Last30":
                // Today is included, so going back 29 days covers 30 days.
                SourceStartDate = today.AddDays(-29);
                SourceEndDate = today;
                break;
            case "All":
                SourceStartDate = null;
                SourceEndDate = null;
                break;
        }

        // An unknown preset leaves the dates unchanged but is still recorded as active.
        ActiveSourceDatePreset = preset;

        // Only the list of the current picker source is reloaded. In manual mode the preset only
        // changes the dates.
        if (IsFromDeliveryNote)
            await LoadDeliveryNotesAsync();
        else if (IsFromOrder)
            await LoadSalesOrdersAsync();
    }

    private int? _sourceSalesOrderId;
    private int? _sourceCustomerBranchId;

    [ObservableProperty] private string? _sourceBranchName;

    [ObservableProperty] private DateTime? _sourceStartDate;
    [ObservableProperty] private DateTime? _sourceEndDate;

    [ObservableProperty] private int? _deliveryNoteCustomerFilter;

    // Alıcı/Gönderici Bilgileri (Nullable)
    [ObservableProperty] private SalesOrderDto? _selectedOrder;
    [ObservableProperty] private BusinessPartner? _selectedCustomer;
    /// <summary>
    /// Checks in this class treat a value of 0 or less as "no customer".
    /// </summary>
    [ObservableProperty] private int _selectedCustomerId;
    [ObservableProperty] private BusinessPartner? _selectedBranch;

    // Bilgi Paneli Verileri
    [ObservableProperty] private bool _customerHasBranches;
    [ObservableProperty] private OrderPartyStats? _customerStats;
    [ObservableProperty] private OrderPartyStats? _branchStats;
    [ObservableProperty] private ProductSalesInfo? _productInfo;

    private bool _suppressCustomerAutoLoad;

    /// <summary>
    /// True only while InitializeAsync assigns SourceType.
    /// </summary>
    private bool _kaynakYuklemesiBastirildi;

    [ObservableProperty] private bool _isCustomerLoading;

    // Ürün Panelindeki Seçili İrsaliye Satır Detayı
    [ObservableProperty] private InvoiceLineItem? _selectedLine;

    [ObservableProperty] private InvoiceLineItem? _lastAddedLine;

    [ObservableProperty] private WarehouseStockItem? _selectedWarehouseItem;

    private DateTime? _storedDueDateOverride = null;

    // Tevkifat
    [ObservableProperty] private string? _withholdingTaxCode;
    [ObservableProperty] private decimal? _withholdingTaxRate;

    // Seçili Faturalama Adresi (Biling Address)
    [ObservableProperty] private Domain.Entities.MDM.Address? _selectedBillingAddress;

    // === DÖVİZLİ SATIŞ ALANLARI ===
    [ObservableProperty] private Domain.Entities.MDM.Currency? _selectedCurrency;
    [ObservableProperty] private string? _exchangeRateInfo;

    // === İHRACAT ALANLARI ===
    [ObservableProperty] private string? _exportIncoterm;            // FOB, CFR, CIF vb.
    [ObservableProperty] private string? _exportTransportMode;       // DENIZ, HAVA, KARA
    [ObservableProperty] private string? _exportPaymentMethod;       // Konsinye, Avans, Acik Hesap
    [ObservableProperty] private int? _exportPackageKap;             // Toplam kap sayisi
    [ObservableProperty] private int? _exportPackageKoli;            // Toplam koli sayisi
    [ObservableProperty] private decimal? _exportGrossWeight;        // Toplam brüt ağırlık (kg)
    [ObservableProperty] private decimal? _exportNetWeight;          // Toplam net ağırlık (kg)
    [ObservableProperty] private decimal? _exportFreightAmount;      // Navlun bedeli
    [ObservableProperty] private BankAccount? _selectedExportBankAccount; // SWIFT havalesi için banka hesabi

    private bool _isAutoFillingExport;

    private bool _exportGrossManual;
    private bool _exportNetManual;
    private bool _exportKoliManual;

    private int _exchangeRateCurrencyId;

    private bool _invoiceTypeAutoSetForExport;
    private bool _currencyAutoSetForExport;

    // === ÖDEME VADESİ ===
    [ObservableProperty] private Domain.Entities.MDM.PaymentTerm? _selectedPaymentTerm; // Vade seçimi

    // === CARI HAREKET BİLGİSİ ===
    [ObservableProperty] private DateTime? _dispatchDate = DateTime.Now;
    [ObservableProperty] private string? _dispatchNumber;
    [ObservableProperty] private string? _notes;

    // === iade FATURASİ ALANLARI ===
    [ObservableProperty] private string? _originalInvoiceNumber;
    [ObservableProperty] private DateTime? _originalInvoiceDate;

    [ObservableProperty] private bool _customerIsEInvoiceUser = false;

    /// <summary>
    /// Id of the original invoice found by LoadOriginalInvoiceLinesAsync. It stays 0 when no lookup
    /// has succeeded.
    /// </summary>
    private int _iadeOrijinalFaturaId = 0;

    private int? _sourceQuotationId;

    [ObservableProperty] private bool _isLeaveConfirmOpen = false;

    private Action? _pendingLeaveAction;

    public event Action? FocusProductEntryRequested;
    public event Action? FocusBranchRequested;
    public event Action? FocusDateRequested;

    private void ApplyPackageOptionsToInvoiceLine(InvoiceLineItem line, int? preferredPackageDefinitionId = null, bool varsayilanaDus = true)
    {
        // A line without a product gets an empty option list and no selection.
        if (line.ProductId <= 0)
        {
            line.SelectedPackageOption = null;
            line.PackageOptions = new ObservableCollection<PackageDefinitionDto>();
            return;
        }

        // A product missing from the cache yields an empty list, so the cache must be filled
        // through EnsurePackageDefinitionsLoadedAsync before this is called.
        var options = _packageOptionsByProduct.TryGetValue(line.ProductId, out var cached)
            ? cached
            : new List<PackageDefinitionDto>();
        line.PackageOptions = new ObservableCollection<PackageDefinitionDto>(options);

        PackageDefinitionDto? selected;
        // Manual lines with defaulting enabled let AmbalajCozumu.Coz pick a definition from the
        // preferred id. Source lines, or calls with defaulting off, accept only an exact id match
        // and otherwise get null.
        if (!line.IsFromSource && varsayilanaDus)
        {
            selected = AmbalajCozumu.Coz(options, preferredPackageDefinitionId, null, null).Tanim;
        }
        else
        {
            selected = preferredPackageDefinitionId.HasValue
                ? options.FirstOrDefault(o => o.Id == preferredPackageDefinitionId.Value)
                : null;
        }

        line.SelectedPackageOption = selected;

        // When the preferred definition is not among the options, the id is still written to the
        // line, so its package reference survives without a selected option.
        if (preferredPackageDefinitionId.HasValue && selected?.Id != preferredPackageDefinitionId.Value)
            line.PackageDefinitionId = preferredPackageDefinitionId;
    }

    private Task EnsurePackageDefinitionsLoadedAsync(IEnumerable<int> productIds)
    {
        // Fills _packageOptionsByProduct for the given products with the "SalesInvoice" context
        // and no cancellation.
        return AmbalajCozumu.TanimlariYukleAsync(_packageDefinitionProvider, _packageOptionsByProduct, productIds, "SalesInvoice", default);
    }

    private int? EslesenKoliTanimiId(int productId, int? koliIci)
    {
        // A missing or non-positive per-package count never matches a definition.
        if (!koliIci.HasValue || koliIci.Value <= 0)
            return null;

        if (!_packageOptionsByProduct.TryGetValue(productId, out var options))
            return null;

        // The first definition whose UnitsPerPackage, truncated to int, equals the count wins. For
        // example, 12 matches a definition of 12 or 12.5.
        return options.FirstOrDefault(o => (int)o.UnitsPerPackage == koliIci.Value)?.Id;
    }

    private async Task LoadCreditByCustomerIdAsync(int customerId)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var customer = await context.Set<BusinessPartner>()
                .AsNoTracking()
                .FirstOrDefaultAsync(bp => bp.Id == customerId);

            // Any failure is swallowed and leaves Credit unchanged.
            if (customer is not null)
                Credit.Load(customer);
        }
        catch
        {
        }

        // Stats load without being awaited and start even when the credit load failed.
        _ = LoadPartyStatsAsync(customerId, null);
    }

    private async Task LoadPartyStatsAsync(int customerId, int? branchId = null)
    {
        try
        {
            var stats = await OrderStatsProvider.GetPartyStatsAsync(_contextFactory, customerId, branchId);

            // Results are applied only if the same branch or customer is still selected, so a slow
            // reply for an earlier selection cannot overwrite a newer one.
            if (branchId.HasValue)
            {
                if (SelectedBranch?.Id == branchId.Value)
                    BranchStats = stats;
            }
            else if (SelectedCustomerId == customerId)
            {
                CustomerStats = stats;
            }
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

            // The product info is discarded when the selected line or the customer changed while
            // it was loading.
            if (SelectedLine?.ProductId == productId && SelectedCustomerId == customerId)
                ProductInfo = info;
        }
        catch
        {
        }
    }

    // === KURULUM ===
    private readonly CascadeGuard _customerCascade = new();
    /// <summary>
    /// Keyed by product id and shared by the package-option methods.
    /// </summary>
    private Dictionary<int, List<PackageDefinitionDto>> _packageOptionsByProduct = new();
    /// <summary>Satır başına son fiyatlama jetonu.</summary>
    private readonly Dictionary<InvoiceLineItem, int> _lineRepriceTokens = new();
    /// <summary>Satıra fiyat servisinden en son yazılan fiyat (elle değişmemişse miktarla yeniden fiyatlanır).</summary>
    private readonly Dictionary<InvoiceLineItem, decimal> _lastResolverPrices = new();
    /// <summary>İade faturasında ürün başına orijinal satırın fiyatı, iskontosu ve satılan miktarı.</summary>
    private readonly Dictionary<int, (decimal BirimFiyat, decimal Iskonto, decimal SatilanMiktar)> _iadeOrijinalSatirlar = new();

    /// <summary>Seçili müşterinin kredi limiti/blokaj durumu.</summary>
    public Shared.CustomerCreditStatusViewModel Credit { get; } = new();

    public bool IsReturnInvoice => InvoiceTypeCode == "IADE";

    /// <summary>
    /// Every change of the number starts a reload that is not awaited.
    /// </summary>
    partial void OnOriginalInvoiceNumberChanged(string? value) => _ = LoadOriginalInvoiceLinesAsync(value);

    /// <summary>
    /// İade faturasında girilen orijinal faturanın satırları okunur: ürün başına fiyat, iskonto ve
    /// satılan miktar (iade satırının fiyatı ve iade aşımı kontrolü bunları kullanır).
    /// </summary>
    private async Task LoadOriginalInvoiceLinesAsync(string? invoiceNumber)
    {
        // State is cleared first, so a blank number, a miss or a failure leaves no data from an
        // earlier number.
        _iadeOrijinalSatirlar.Clear();
        _iadeOrijinalFaturaId = 0;
        // The lookup runs only for return invoices with a non-blank number.
        if (!IsReturnInvoice || string.IsNullOrWhiteSpace(invoiceNumber)) return;
        try
        {
            var number = invoiceNumber.Trim();
            var customerId = SelectedCustomerId;
            await using var context = await _contextFactory.CreateDbContextAsync();
            var original = await context.Set<SalesInvoice>().AsNoTracking().Include(i => i.Details)
                .FirstOrDefaultAsync(i => i.InvoiceNumber == number && i.InvoiceTypeCode != "IADE"
                                          && (customerId <= 0 || i.CustomerId == customerId));
            if (original == null) return;
            _iadeOrijinalFaturaId = original.Id;
            // For each product, price and discount come from its first detail and quantities are
            // summed. For example, two details of one product with 10 and 5 units give a sold
            // quantity of 15 at the first detail's price.
            foreach (var g in original.Details.GroupBy(d => d.ProductId))
                _iadeOrijinalSatirlar[g.Key] = (g.First().UnitPrice, g.First().DiscountPercent, g.Sum(d => d.Quantity));
        }
        catch
        {
        }
    }

    [ObservableProperty] private ObservableCollection<TaxBreakdownItem> _taxBreakdown = new();

    public CreateSalesInvoiceViewModel(
        ISalesInvoiceService invoiceService,
        ISalesOrderService salesOrderService,
        IDeliveryNoteService deliveryNoteService,
        IFefoLotSelectionService fefoLotService,
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IServiceProvider serviceProvider,
        IPackageDefinitionProvider packageDefinitionProvider,
        IPriceService priceService,
        ITcmbExchangeRateService? tcmbService = null)
        : base("Yeni Satış Faturası", "İrsaliyeden, siparişten ya da manuel satış faturası", "FileDocument")
    {
        _invoiceService = invoiceService;
        _salesOrderService = salesOrderService;
        _deliveryNoteService = deliveryNoteService;
        _fefoLotService = fefoLotService;
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
        _packageDefinitionProvider = packageDefinitionProvider;
        _priceService = priceService;
        _tcmbService = tcmbService;
    }

    /// <summary>
    /// Permission code required to open this page.
    /// </summary>
    public override string? RequiredPermissionCode => "SALES.INVOICES.VIEW";

    /// <summary>
    /// Yeni fatura; kaynak "IRSALIYE" ise irsaliyeden, "SIPARIS" ise siparişten doldurulur,
    /// "MANUEL" boş başlar.
    /// </summary>
    public async Task InitializeAsync(string sourceType, int? deliveryNoteId, int? salesOrderId)
    {
        _kaynakYuklemesiBastirildi = true;
        // An empty or null source falls back to "MANUEL".
        SourceType = string.IsNullOrEmpty(sourceType) ? "MANUEL" : sourceType;
        _kaynakYuklemesiBastirildi = false;
        CurrentStep = 1;
        // Lookups load before preselection, so the loaded lists are searched first and the
        // services are queried by id only when the item is not in them.
        await LoadLookupsAsync();

        if (IsFromDeliveryNote && deliveryNoteId is int noteId)
        {
            var note = DeliveryNotes.FirstOrDefault(d => d.Id == noteId)
                       ?? (await _deliveryNoteService.GetDeliveryNoteByIdAsync(noteId)).Data;
            if (note != null)
            {
                // The note is marked and added, then goes through the same confirm path as a
                // picker choice, including the customer checks.
                note.IsSelectedForPicking = true;
                SelectedDeliveryNotes.Add(note);
                await ConfirmDeliveryNoteSelectionAsync();
            }
        }
        else if (IsFromOrder && salesOrderId is int orderId)
        {
            SelectedOrder = SalesOrders.FirstOrDefault(o => o.Id == orderId)
                            ?? (await _salesOrderService.GetOrderByIdAsync(orderId)).Data;
            if (SelectedOrder != null)
                await ConfirmOrderSelectionAsync();
        }
        else
        {
            // Manual mode, or a missing id, starts with one blank line.
            EnsureEmptyLineExists();
        }
        // Validation runs at the end of every path, including when a preselected document was not
        // found.
        ValidateCurrentStep();
    }
}
