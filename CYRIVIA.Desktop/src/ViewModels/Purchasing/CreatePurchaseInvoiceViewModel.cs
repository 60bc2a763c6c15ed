/*
 * Runs a three-step wizard that collects a supplier, currency, dates and invoice type, then line
 * items, then shows totals and saves a draft purchase invoice with its detail rows.
 * InitializeAsync loads the lookup lists and the per-product package and tax caches, and it has to
 * finish before lines are added, because AssignPackageOptions and UrunVergisiniUygula read those
 * caches. Choosing a supplier loads that supplier's recent orders and receipts and starts the
 * manual-invoice gate check. Choosing an order or receipt replaces LineItems with lines built from
 * its details. Every line is hooked to change handlers, so edits to its product, tax or amounts
 * refresh its package options, its tax rate and the invoice totals.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.DTOs.MDM;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Shared;
using CYRIVIA.Desktop.Views.Shared;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>
/// Yeni alış faturası oluşturma ViewModel'i (3 adımlı wizard).
/// Adım 1: Satıcı & Detay, Adım 2: Kalemler, Adım 3: Özet & Kaydet
/// </summary>
public partial class CreatePurchaseInvoiceViewModel : PageViewModel
{
    /// <summary>
    /// Every load and save opens its own context from this factory and disposes it when that
    /// operation ends.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _dbContextFactory;
    /// <summary>
    /// Used only for navigation: back to the previous page, or back to the purchase invoice list
    /// after cancel or a successful save.
    /// </summary>
    private readonly MainViewModel _mainViewModel;
    /// <summary>
    /// Queried once in InitializeAsync for the active package definitions of all loaded products.
    /// </summary>
    private readonly IPackageDefinitionProvider _packageDefinitionProvider;

    /// <summary>
    /// Kept between 1 and 3 by GoNext and GoPrevious; every change raises the step flags and the
    /// navigation flags through OnCurrentStepChanged.
    /// </summary>
    [ObservableProperty]
    private int _currentStep = 1;

    // Form fields
    [ObservableProperty]
    private int _selectedSupplierId;

    /// <summary>
    /// Optional and not validated; it is copied unchanged onto the saved invoice.
    /// </summary>
    [ObservableProperty]
    private string? _supplierInvoiceNumber;

    /// <summary>
    /// InitializeAsync presets this to the default currency, or to the first active one. Step 1 and
    /// the save both require it to be positive.
    /// </summary>
    [ObservableProperty]
    private int _selectedCurrencyId;

    /// <summary>
    /// A null or non-positive value is saved as null, because a lifted comparison of null with 0 is
    /// false.
    /// </summary>
    [ObservableProperty]
    private int? _selectedPaymentTermId;

    /// <summary>
    /// Copied unchanged on save. It also supplies the date digits of the generated invoice number.
    /// </summary>
    [ObservableProperty]
    private DateTime _invoiceDate = DateTime.Today;

    /// <summary>
    /// Starts 30 days after today. No shown code recalculates it when the invoice date or payment
    /// term changes.
    /// </summary>
    [ObservableProperty]
    private DateTime _dueDate = DateTime.Today.AddDays(30);

    /// <summary>
    /// Setting a positive id reloads LineItems from that order's details and discards any lines
    /// already entered.
    /// </summary>
    [ObservableProperty]
    private int? _selectedPurchaseOrderId;

    /// <summary>
    /// Setting a positive id rebuilds LineItems from that receipt's details, in the same way as an
    /// order selection.
    /// </summary>
    [ObservableProperty]
    private int? _selectedGoodsReceiptId;

    /// <summary>
    /// Saved unchanged on the invoice; IsReturnInvoice is true only while this holds the return
    /// code.
    /// </summary>
    [ObservableProperty]
    private string _invoiceTypeCode = "ALIS"; // "ALIS" (default), "IADE", "FIYAT_FARKI"

    /// <summary>
    /// Code and label pairs for the type selector. The codes are the same strings that
    /// InvoiceTypeCode and IsReturnInvoice use.
    /// </summary>
    public List<KeyValuePair<string, string>> InvoiceTypeOptions { get; } = new()
    {
        new("ALIS", "Alış Faturası"),
        new("IADE", "İade (Satıcıya İade)"),
        new("FIYAT_FARKI", "Fiyat Farkı")
    };

    /// <summary>
    /// This collection is replaced wholesale by the order and receipt loaders. OnLineItemsChanged
    /// hooks the handlers onto each replacement.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<InvoiceLineItem> _lineItems = new();

    [ObservableProperty]
    private string? _notes;

    // Lookups
    [ObservableProperty]
    private ObservableCollection<BusinessPartner> _suppliers = new();

    /// <summary>
    /// Filled with active currencies ordered by code; the default-currency preselection reads the
    /// same query result.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Currency> _currencies = new();

    [ObservableProperty]
    private ObservableCollection<PaymentTerm> _paymentTerms = new();

    /// <summary>
    /// Besides feeding the product selector, this list gives the PackQuantity fallback when a
    /// product has no package definition.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Product> _products = new();

    /// <summary>
    /// The product picker looks up each picked product's base unit here. A unit missing from this
    /// list leaves the line with unit id 0.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Unit> _units = new();

    // Tax rates from database
    [ObservableProperty]
    private ObservableCollection<Tax> _taxes = new();

    // Satıcı seçildiğinde siparişler ve mal kabuller
    [ObservableProperty]
    private ObservableCollection<PurchaseOrder> _supplierOrders = new();

    /// <summary>
    /// Holds at most the 50 most recent receipts of the selected supplier; it is cleared when the
    /// supplier id drops to zero or below.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<GoodsReceipt> _supplierReceipts = new();

    // Ürün → Tax ID (satır eklenince ürün vergisini otomatik uygula)
    private readonly Dictionary<int, int?> _productTaxById = new();

    // E-Fatura mükellef kapısı (manuel oluşturulan faturalar için)
    private readonly IEInvoiceService? _eInvoiceService;
    /// <summary>
    /// Warning text from the gate check. It is null when the check reports the supplier as free and
    /// the result as definite, and also when the check throws.
    /// </summary>
    [ObservableProperty] private string? _mukellefUyarisi;
    /// <summary>
    /// True when the gate check does not report the supplier as free. It is reset to false when the
    /// supplier is cleared or the check throws.
    /// </summary>
    [ObservableProperty] private bool _mukellefEngeli;

    /// <summary>
    /// The e-invoice service is optional; without it, the gate check is built without a taxpayer
    /// lookup delegate.
    /// </summary>
    public CreatePurchaseInvoiceViewModel(
        IDbContextFactory<CyriviaDbContext> dbContextFactory,
        MainViewModel mainViewModel,
        IPackageDefinitionProvider packageDefinitionProvider,
        IEInvoiceService? eInvoiceService = null)
        : base("Yeni Alış Faturası", "Satıcı faturası oluşturun", "Receipt")
    {
        _dbContextFactory = dbContextFactory;
        _mainViewModel = mainViewModel;
        _packageDefinitionProvider = packageDefinitionProvider;
        _eInvoiceService = eInvoiceService;
        // Covers only the initial collection; collections assigned later are hooked in
        // OnLineItemsChanged.
        LineItems.CollectionChanged += OnLineItemsCollectionChanged;
    }

    // Seçilen ürüne tanımlı ambalaj seçenekleri (Breakdown için) — item başına ObservableCollection (UI binding)
    private System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<PackageDefinitionDto>> _packageOptionsByProduct = new();

    /// <summary>
    /// Ürünün kartında tanımlı vergisini kaleme otomatik uygular.
    /// </summary>
    private void UrunVergisiniUygula(InvoiceLineItem item)
    {
        // A line with no product gets no tax.
        if (item.ProductId <= 0) return;
        // Only products that have a tax are in the map, so an unknown product gives null, and the
        // line's current tax is left alone.
        var taxId = _productTaxById.TryGetValue(item.ProductId, out var tid) ? tid : null;
        if (taxId == null) return;
        item.TaxId = taxId;
        // An id that is missing from the loaded Taxes list gives a rate of 0.
        item.TaxRate = Taxes.FirstOrDefault(x => x.Id == taxId)?.Rate ?? 0;
        item.RecalculateTotal();
    }

    /// <summary>
    /// Seçilen ürünün ambalaj tanımlarını kalemin PackageOptions'una koyar.
    /// </summary>
    private void AssignPackageOptions(InvoiceLineItem item)
    {
        // Clearing the product also clears both the selected package and the list of choices.
        if (item.ProductId <= 0)
        {
            item.SelectedPackageOption = null;
            item.PackageOptions = new ObservableCollection<PackageDefinitionDto>();
            return;
        }

        // A product with no cached definitions gets an empty list of options, not null.
        var opts = _packageOptionsByProduct.TryGetValue(item.ProductId, out var list) ? list : new List<PackageDefinitionDto>();
        item.PackageOptions = new ObservableCollection<PackageDefinitionDto>(opts);

        // Tedarikçiye özel varsa onu, yoksa varsayılanı, o da yoksa ilk tanımı seç
        var seciliPaket = (SelectedSupplierId > 0 ? opts.FirstOrDefault(o => o.SupplierId == SelectedSupplierId) : null)
                          ?? opts.FirstOrDefault(o => o.IsDefault)
                          ?? opts.FirstOrDefault();
        // Example: with supplier 7 and options A (default) and B (supplier 7), B is chosen; with
        // no supplier 7 option, A is chosen; with no default either, the first option is chosen;
        // with no options, the result is null.
        item.SelectedPackageOption = seciliPaket;

        // Ambalaj tanımı yoksa ürün kartındaki koli içi adet (PackQuantity) kullanılır
        if (seciliPaket == null)
        {
            var urun = Products.FirstOrDefault(p => p.Id == item.ProductId);
            // This is null when the product is not in the loaded Products list or has no
            // PackQuantity.
            item.UnitsPerCase = urun?.PackQuantity;
        }
        // Lines with a quantity get their case breakdown recalculated from that quantity under the
        // newly chosen package.
        if (item.Quantity > 0) item.DerivePackBreakdownFromQuantity();
    }

    /// <summary>
    /// Only added items are hooked here. Any change, removals included, refreshes the totals and
    /// CanGoNext.
    /// </summary>
    private void OnLineItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null)
            foreach (InvoiceLineItem item in e.NewItems) WireLineItem(item);
        RefreshTotals();
    }

    private void WireLineItem(InvoiceLineItem item)
    {
        // Removing the handler before adding it keeps one subscription per item when an item is
        // hooked twice, once by CollectionChanged and once by OnLineItemsChanged.
        item.PropertyChanged -= OnLineItemPropertyChanged;
        item.PropertyChanged += OnLineItemPropertyChanged;
    }

    private void OnLineItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to the line total, tax or discount affect the invoice totals, so other
        // properties skip the refresh.
        if (e.PropertyName is nameof(InvoiceLineItem.LineTotal) or nameof(InvoiceLineItem.TaxAmount) or nameof(InvoiceLineItem.DiscountAmount))
            RefreshTotals();
        if (e.PropertyName == nameof(InvoiceLineItem.ProductId))
        {
            // Ürün seçilince kalemin ambalaj seçenekleri dolsun — Breakdown damgası için.
            if (sender is InvoiceLineItem item)
            {
                // Package options are assigned before the product tax is applied. Both use the
                // product id that has just changed.
                AssignPackageOptions(item);
                UrunVergisiniUygula(item);
            }
        }
        if (e.PropertyName == nameof(InvoiceLineItem.TaxId) && sender is InvoiceLineItem ti)
        {
            // A tax change looks up the rate again, recomputes the line and then refreshes the
            // invoice totals; an unknown tax id gives a rate of 0.
            ti.TaxRate = Taxes.FirstOrDefault(x => x.Id == ti.TaxId)?.Rate ?? 0;
            ti.RecalculateTotal();
            RefreshTotals();
        }
    }

    [RelayCommand]
    private void GoNext()
    {
        // Moving forward is blocked until the current step's rules hold; see ValidateCurrentStep.
        if (!ValidateCurrentStep()) return;
        if (CurrentStep < 3)
        {
            CurrentStep++;
            // Adım 3'e geçince toplamlar güncellensin
            if (CurrentStep == 3)
            {
                // Totals are raised again on arrival at step 3, so the summary shows the current
                // sums.
                OnPropertyChanged(nameof(SubTotal));
                OnPropertyChanged(nameof(TotalTax));
                OnPropertyChanged(nameof(TotalDiscount));
                OnPropertyChanged(nameof(GrandTotal));
            }
        }
    }

    [RelayCommand]
    private void GoPrevious()
    {
        // Going back needs no validation; the lowest step is 1.
        if (CurrentStep > 1) CurrentStep--;
    }

    [RelayCommand]
    private void GoBack()
    {
        // Returns to whichever page came before. Cancel instead goes straight to the purchase
        // invoice list.
        _mainViewModel.GoBack();
    }

    [RelayCommand]
    private void Cancel()
    {
        _mainViewModel.GoBackToOrNavigate(typeof(PurchaseInvoicesViewModel));
    }

    [RelayCommand]
    private void AddLineItem()
    {
        var lineNumber = LineItems.Count > 0 ? LineItems.Max(l => l.LineNumber) + 1 : 1;
        // The new line has quantity 1 and no product or unit, so step 2 cannot be passed until
        // both are chosen. The Add is hooked and totals are refreshed through CollectionChanged.
        LineItems.Add(new InvoiceLineItem { LineNumber = lineNumber, Quantity = 1 });
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(SubTotal));
        OnPropertyChanged(nameof(TotalTax));
        OnPropertyChanged(nameof(TotalDiscount));
        OnPropertyChanged(nameof(GrandTotal));
    }

    [RelayCommand]
    private async Task OpenProductPickerAsync()
    {
        try
        {
            var dialogVm = new ProductPickerDialogViewModel(_dbContextFactory);
            // The dialog's view model is loaded before the window is shown.
            await dialogVm.InitializeAsync();
            var dialog = new ProductPickerDialog
            {
                DataContext = dialogVm,
                Owner = System.Windows.Application.Current?.MainWindow
            };
            var result = dialog.ShowDialog();
            // Lines are added only when the dialog returned true, reported success and has at
            // least one picked product.
            if (result != true || !dialogVm.WasSuccessful || dialogVm.PickedProducts.Count == 0)
                return;

            foreach (var row in dialogVm.PickedProducts)
            {
                // The line's unit comes from the product's base unit. If that unit is not loaded,
                // the line gets unit id 0 and an empty code, and validation stops it.
                var unit = Units.FirstOrDefault(u => u.Id == row.Product.BaseUnitId);
                // The number is computed inside the loop, because every row added makes the next
                // number one higher.
                var lineNumber = LineItems.Count > 0 ? LineItems.Max(l => l.LineNumber) + 1 : 1;
                var item = new InvoiceLineItem
                {
                    LineNumber = lineNumber,
                    Quantity = 1,
                    ProductId = row.ProductId,
                    ProductCode = row.ProductCode,
                    ProductName = row.ProductName,
                    UnitId = unit?.Id ?? 0,
                    UnitCode = unit?.UnitCode ?? string.Empty
                };
                LineItems.Add(item);
                // The initializer set ProductId before the line was hooked, so no change event
                // fired, and options and tax have to be applied here directly.
                AssignPackageOptions(item);
                UrunVergisiniUygula(item);
            }
            RefreshTotals();
        }
        catch (Exception ex)
        {
            // Any failure in loading or showing the dialog becomes an on-page error; no lines from
            // that attempt are added after the failure.
            SetError($"Ürün seçim penceresi açılırken hata: {ex.Message}");
        }
    }

    [RelayCommand]
    private void RemoveLineItem(InvoiceLineItem? item)
    {
        // A null argument is ignored.
        if (item == null) return;
        LineItems.Remove(item);
        int number = 1;
        foreach (var li in LineItems)
            li.LineNumber = number++;

        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(SubTotal));
        OnPropertyChanged(nameof(TotalTax));
        OnPropertyChanged(nameof(TotalDiscount));
        OnPropertyChanged(nameof(GrandTotal));
    }

    [RelayCommand]
    private void RecalculateLines()
    {
        foreach (var line in LineItems)
        {
            // Each line recomputes its own amounts, then the invoice totals are raised once.
            line.RecalculateTotal();
        }
        RefreshTotals();
    }

    /// <summary>
    /// Raises the four totals and CanGoNext. CanSave and the step flags are not raised here.
    /// </summary>
    private void RefreshTotals()
    {
        OnPropertyChanged(nameof(SubTotal));
        OnPropertyChanged(nameof(TotalTax));
        OnPropertyChanged(nameof(TotalDiscount));
        OnPropertyChanged(nameof(GrandTotal));
        OnPropertyChanged(nameof(CanGoNext));
    }

    // ========== LOAD LINE ITEMS FROM ORDER/RECEIPT ==========

    private async Task LoadLineItemsFromOrderAsync(int orderId)
    {
        try
        {
            // Details are read without tracking, in detail id order.
            await using var context = await _dbContextFactory.CreateDbContextAsync();
            var details = await context.PurchaseOrderDetails
                .Include(d => d.Product)
                .Include(d => d.Unit)
                .AsNoTracking()
                .Where(d => d.PurchaseOrderId == orderId)
                .OrderBy(d => d.Id)
                .ToListAsync();

            var items = new ObservableCollection<InvoiceLineItem>();
            int number = 1;

            foreach (var d in details)
            {
                // Example: ordered 10 and received 4 gives 6; ordered 10 and received 10 (or more)
                // gives 0 or less, so the full 10 is used.
                var remainingQty = d.OrderedQuantity - d.ReceivedQuantity;
                items.Add(new InvoiceLineItem
                {
                    LineNumber = number++,
                    ProductId = d.ProductId,
                    ProductCode = d.Product?.ProductCode ?? "",
                    ProductName = d.Product?.ProductName ?? "",
                    UnitId = d.UnitId,
                    UnitCode = d.Unit?.UnitCode ?? "",
                    Quantity = remainingQty > 0 ? remainingQty : d.OrderedQuantity,
                    UnitPrice = d.UnitPrice,
                    TaxRate = d.TaxRate,
                    TaxId = d.TaxId,
                    OrderDetailId = d.Id,
                    ReceiptDetailId = null
                });
            }

            foreach (var item in items)
            {
                // Amounts are computed before the collection is assigned, so the first totals
                // refresh already sees the line values.
                item.RecalculateTotal();
            }

            // Assigning replaces every existing line. OnLineItemsChanged then hooks all the new
            // items.
            LineItems = items;
            // Ambalaj seçenekleri — satırlar oluştuktan sonra damgalansın
            foreach (var it in items) AssignPackageOptions(it);
            RefreshTotals();
        }
        catch (Exception ex)
        {
            // On failure, LineItems keeps whatever it held before the load.
            SetError($"Sipariş satırları yüklenemedi: {ex.Message}");
        }
    }

    private async Task LoadLineItemsFromReceiptAsync(int receiptId)
    {
        try
        {
            await using var context = await _dbContextFactory.CreateDbContextAsync();
            // The linked order detail is included because price and tax come from it. Lines follow
            // the receipt's own line order.
            var details = await context.GoodsReceiptDetails
                .Include(d => d.Product)
                .Include(d => d.Unit)
                .Include(d => d.OrderDetail)
                .AsNoTracking()
                .Where(d => d.ReceiptId == receiptId)
                .OrderBy(d => d.LineNumber)
                .ToListAsync();

            var items = new ObservableCollection<InvoiceLineItem>();
            int number = 1;

            foreach (var d in details)
            {
                // Quantity is the accepted quantity, and a lot number becomes the description.
                // Without a linked order detail the price and rate are 0 and the tax is null.
                items.Add(new InvoiceLineItem
                {
                    LineNumber = number++,
                    ProductId = d.ProductId,
                    ProductCode = d.Product?.ProductCode ?? "",
                    ProductName = d.Product?.ProductName ?? "",
                    Description = string.IsNullOrWhiteSpace(d.InternalLotNumber) ? null : $"Lot: {d.InternalLotNumber}",
                    UnitId = d.UnitId,
                    UnitCode = d.Unit?.UnitCode ?? "",
                    Quantity = d.AcceptedQuantity,
                    UnitPrice = d.OrderDetail?.UnitPrice ?? 0,
                    TaxRate = d.OrderDetail?.TaxRate ?? 0,
                    TaxId = d.OrderDetail?.TaxId,
                    OrderDetailId = d.OrderDetailId,
                    ReceiptDetailId = d.Id
                });
            }

            foreach (var item in items)
            {
                item.RecalculateTotal();
            }

            // As with orders, this replaces any lines entered before the receipt was chosen.
            LineItems = items;
            // Ambalaj seçenekleri — satırlar oluştuktan sonra damgalansın
            foreach (var it in items) AssignPackageOptions(it);
            RefreshTotals();
        }
        catch (Exception ex)
        {
            SetError($"Mal kabul satırları yüklenemedi: {ex.Message}");
        }
    }

    // ========== SAVE LOGIC ==========

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Save reports the first missing field and stops, whatever step the wizard is on.
        var eksik = IlkEksikAlan();
        if (eksik != null) { SetError(eksik); return; }

        ClearError();
        // Reset in the finally block on both success and failure.
        IsLoading = true;

        try
        {
            await using var context = await _dbContextFactory.CreateDbContextAsync();

            // The number is AF, then the invoice date as eight digits, then the current time as
            // six digits. The exchange rate is fixed at 1, and the totals are copied from the
            // computed properties.
            var invoice = new PurchaseInvoice
            {
                // AF + Tarih + Saat
                InvoiceNumber = $"AF{InvoiceDate:yyyyMMdd}{DateTime.Now:HHmmss}",
                InvoiceTypeCode = InvoiceTypeCode,
                SupplierInvoiceNumber = SupplierInvoiceNumber,
                InvoiceDate = InvoiceDate,
                DueDate = DueDate,
                SupplierId = SelectedSupplierId,
                PurchaseOrderId = SelectedPurchaseOrderId > 0 ? SelectedPurchaseOrderId : null,
                GoodsReceiptId = SelectedGoodsReceiptId > 0 ? SelectedGoodsReceiptId : null,
                CurrencyId = SelectedCurrencyId,
                ExchangeRate = 1,
                SubTotal = SubTotal,
                DiscountAmount = TotalDiscount,
                TaxAmount = TotalTax,
                TotalAmount = GrandTotal,
                PaidAmount = 0,
                Status = PurchaseInvoiceStatus.Draft,
                MatchingStatus = InvoiceMatchingStatus.NotMatched,
                PaymentTermId = SelectedPaymentTermId > 0 ? SelectedPaymentTermId : null,
                Notes = Notes,
                IsActive = true
            };

            context.PurchaseInvoices.Add(invoice);
            // The header is saved first so the database generates invoice.Id, which the detail
            // rows need.
            await context.SaveChangesAsync(); // ID oluşsun

            // Kalemleri kaydet
            int lineNumber = 1;
            // Detail line numbers restart at 1 in collection order and do not reuse the line's own
            // LineNumber.
            foreach (var li in LineItems)
            {
                // Case quantity and units per case are stored only when positive, otherwise null.
                // The package id comes from the selected option, or is null.
                var detail = new PurchaseInvoiceDetail
                {
                    InvoiceId = invoice.Id,
                    LineNumber = lineNumber++,
                    ProductId = li.ProductId,
                    Description = li.Description,
                    Quantity = li.Quantity,
                    // Koli/Breakdown damgası — kalem miktarı bunun KATI (ambalajlı alımda satırda da görünür)
                    CaseQuantity = li.KoliCount > 0 ? li.KoliCount : null,
                    UnitsPerCase = li.UnitsPerCase is > 0 ? li.UnitsPerCase : null,
                    PackageDefinitionId = li.SelectedPackageOption?.Id,
                    UnitId = li.UnitId,
                    UnitPrice = li.UnitPrice,
                    DiscountPercent = li.DiscountPercent,
                    DiscountAmount = li.DiscountAmount,
                    TaxId = li.TaxId,
                    TaxAmount = li.TaxAmount,
                    LineTotal = li.LineTotal,
                    OrderDetailId = li.OrderDetailId,
                    ReceiptDetailId = li.ReceiptDetailId,
                    IsActive = true
                };
                context.PurchaseInvoiceDetails.Add(detail);
            }

            // The second save writes all detail rows together.
            await context.SaveChangesAsync();

            // Navigation happens only after both saves succeed.
            _mainViewModel.GoBackToOrNavigate(typeof(PurchaseInvoicesViewModel));
        }
        catch (Exception ex)
        {
            // Any exception from either save appears on the page, and the wizard stays open.
            SetError($"Kayıt sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ========== VALIDATION ==========

    private bool ValidateCurrentStep()
    {
        // Step 1 needs a supplier and a currency. Step 2 needs at least one line, and every line
        // needs a product, a unit and a positive quantity. Step 3 always passes.
        return CurrentStep switch
        {
            1 => SelectedSupplierId > 0 && SelectedCurrencyId > 0,
            2 => LineItems.Count > 0 && LineItems.All(l => l.ProductId > 0 && l.UnitId > 0 && l.Quantity > 0),
            3 => true,
            _ => false
        };
    }

    /// <summary>
    /// Used only by CanSave. It repeats the save checks, not the per-step ones.
    /// </summary>
    private bool ValidateAllSteps()
    {
        return IlkEksikAlan() == null;
    }

    // Kaydetmede HANGİ alanın eksik olduğunu söyler; eksik yoksa null.
    private string? IlkEksikAlan()
    {
        // Checks run in order and the first failure wins, so a missing supplier is reported before
        // anything about the lines.
        if (SelectedSupplierId <= 0) return "Satıcı seçilmedi.";
        if (SelectedCurrencyId <= 0) return "Para birimi seçilmedi.";
        if (LineItems.Count == 0) return "Faturada kalem yok — en az bir satır ekleyin.";
        for (int i = 0; i < LineItems.Count; i++)
        {
            var l = LineItems[i];
            // Row numbers in messages are 1-based positions in the collection. Example: the first
            // line (index 0) is reported as row 1.
            if (l.ProductId <= 0) return $"{i + 1}. satırda ürün seçilmedi.";
            if (l.UnitId <= 0) return $"{i + 1}. satırda birim seçilmedi (ürün kartında birim tanımlı mı?).";
            if (l.Quantity <= 0) return $"{i + 1}. satırda miktar 0 — miktar girin.";
        }
        return null;
    }

    // ========== COMPUTED PROPERTIES ==========

    public bool CanGoNext => CurrentStep < 3 && ValidateCurrentStep();
    /// <summary>
    /// These flags depend on CurrentStep and are raised in OnCurrentStepChanged.
    /// </summary>
    public bool CanGoPrevious => CurrentStep > 1;
    /// <summary>
    /// True only on step 3 with every save check passing.
    /// </summary>
    public bool CanSave => CurrentStep == 3 && ValidateAllSteps();

    public bool IsStep1 => CurrentStep == 1;
    public bool IsStep2 => CurrentStep == 2;
    public bool IsStep3 => CurrentStep == 3;

    /// <summary>
    /// Raised from OnInvoiceTypeCodeChanged, because it depends only on the type code.
    /// </summary>
    public bool IsReturnInvoice => InvoiceTypeCode == "IADE";

    partial void OnCurrentStepChanged(int value)
    {
        // The computed properties have no change notification of their own, so the step change
        // raises every flag that depends on it.
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(CanGoPrevious));
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(IsStep1));
        OnPropertyChanged(nameof(IsStep2));
        OnPropertyChanged(nameof(IsStep3));
    }

    // Satıcı seçilince mükellef kapısı (manuel fatura → e-faturaya geçir uyarısı).
    partial void OnSelectedSupplierIdChanged(int value)
    {
        if (value > 0)
        {
            // Both loads are started without awaiting, and each catches its own exceptions.
            _ = LoadSupplierOrdersAsync(value);
            _ = ManuelFaturaKapisiKontrolAsync(value);
        }
        else
        {
            // With no supplier there is nothing to check, so any previous warning and block are
            // cleared.
            MukellefUyarisi = null;
            MukellefEngeli = false;
        }
        if (value <= 0)
        {
            // The supplier's orders and receipts are cleared so none from a previous supplier
            // remain selectable.
            SupplierOrders.Clear();
            SupplierReceipts.Clear();
        }

        OnPropertyChanged(nameof(CanGoNext));
    }

    partial void OnSelectedPurchaseOrderIdChanged(int? value)
    {
        // Null or non-positive ids are ignored, so clearing the order selection keeps the current
        // lines.
        if (value != null && value > 0)
        {
            _ = LoadLineItemsFromOrderAsync(value.Value);
        }
    }

    partial void OnSelectedGoodsReceiptIdChanged(int? value)
    {
        if (value != null && value > 0)
        {
            _ = LoadLineItemsFromReceiptAsync(value.Value);
        }
    }

    partial void OnInvoiceTypeCodeChanged(string value)
    {
        OnPropertyChanged(nameof(IsReturnInvoice));
    }

    partial void OnLineItemsChanged(ObservableCollection<InvoiceLineItem> value)
    {
        // The new collection is hooked, along with every item it already holds, before the totals
        // are raised.
        value.CollectionChanged += OnLineItemsCollectionChanged;
        foreach (var item in value) WireLineItem(item);
        RefreshTotals();
    }

    /// <summary>
    /// Each line's quantity times price is rounded to 2 decimals before summing, using the default
    /// to-even rounding. Example: 2.5 × 1.333 = 3.3325 gives 3.33.
    /// </summary>
    public decimal SubTotal => LineItems.Sum(l => Math.Round(l.Quantity * l.UnitPrice, 2));
    public decimal TotalTax => LineItems.Sum(l => l.TaxAmount);
    public decimal TotalDiscount => LineItems.Sum(l => l.DiscountAmount);
    /// <summary>
    /// Example: a subtotal of 100, a discount of 10 and a tax of 18 give 108.
    /// </summary>
    public decimal GrandTotal => SubTotal - TotalDiscount + TotalTax;

    public async Task InitializeAsync(string? invoiceTypeCode = null)
    {
        IsLoading = true;
        ClearError();

        // A caller-supplied type code overrides the default; blank values keep the current code.
        if (!string.IsNullOrWhiteSpace(invoiceTypeCode))
            InvoiceTypeCode = invoiceTypeCode;

        try
        {
            await using var context = await _dbContextFactory.CreateDbContextAsync();

            // Active partners that are suppliers or both suppliers and customers, ordered by
            // company name.
            var suppliers = await context.BusinessPartners
                .Where(bp => bp.IsActive && (bp.PartnerType == BusinessPartnerType.Supplier || bp.PartnerType == BusinessPartnerType.Both))
                .OrderBy(bp => bp.CompanyName)
                .AsNoTracking()
                .ToListAsync();
            Suppliers = new ObservableCollection<BusinessPartner>(suppliers);

            var currencies = await context.Currencies
                .Where(c => c.IsActive)
                .OrderBy(c => c.CurrencyCode)
                .AsNoTracking()
                .ToListAsync();
            Currencies = new ObservableCollection<Currency>(currencies);
            if (currencies.Count > 0)
            {
                // Prefers the currency flagged as default; otherwise the first by code.
                SelectedCurrencyId = currencies.FirstOrDefault(c => c.IsDefault)?.Id ?? currencies[0].Id;
            }

            var paymentTerms = await context.PaymentTerms
                .Where(pt => pt.IsActive)
                .OrderBy(pt => pt.TermName)
                .AsNoTracking()
                .ToListAsync();
            PaymentTerms = new ObservableCollection<PaymentTerm>(paymentTerms);

            var products = await context.Products
                .Where(p => p.IsActive)
                .OrderBy(p => p.ProductCode)
                .AsNoTracking()
                .ToListAsync();
            Products = new ObservableCollection<Product>(products);

            // Ürünlerin aktif ambalaj tanımları; alınamazsa boş kalır
            try
            {
                // The package definitions are grouped per product. A failure here is swallowed,
                // and the previous dictionary (empty at first) stays in place.
                _packageOptionsByProduct = AmbalajCozumu.KoliSozluguKur(
                    await _packageDefinitionProvider.GetActiveDefinitionsAsync(
                        products.Select(p => p.Id).ToList()));
            }
            catch (Exception) { }

            var units = await context.Units
                .Where(u => u.IsActive)
                .OrderBy(u => u.UnitCode)
                .AsNoTracking()
                .ToListAsync();
            Units = new ObservableCollection<Unit>(units);

            // Load tax rates from database
            var taxes = await context.Taxes
                .Where(t => t.IsActive)
                .OrderBy(t => t.TaxName)
                .AsNoTracking()
                .ToListAsync();
            // Only active taxes are loaded, so a tax id on an order detail that is not active
            // resolves to a rate of 0 when looked up.
            Taxes = new ObservableCollection<Tax>(taxes);

            // Ürünlerin varsayılan vergisi — satır eklenince otomatik uygulanır
            var taxById = await context.Products
                .Where(p => p.IsActive && p.TaxId != null)
                .Select(p => new { p.Id, p.TaxId })
                .AsNoTracking()
                .ToListAsync();
            // The map is rebuilt from active products that have a tax, which UrunVergisiniUygula
            // reads.
            _productTaxById.Clear();
            foreach (var x in taxById) _productTaxById[x.Id] = x.TaxId;
        }
        catch (Exception ex)
        {
            SetError($"Veriler yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task ManuelFaturaKapisiKontrolAsync(int supplierId)
    {
        try
        {
            var eFaturaServisi = _eInvoiceService;
            // The lookup delegate turns a failed e-invoice query into null, and null reads as
            // unknown rather than yes or no.
            var kapi = new CYRIVIA.Infrastructure.Services.Purchasing.ManuelFaturaKapisi(
                _dbContextFactory,
                eFaturaServisi == null ? null : async (vkn, ct) =>
                {
                    var r = await eFaturaServisi.IsEInvoiceUserAsync(vkn, ct);
                    return r.IsSuccess ? r.Data : (bool?)null;
                });
            var sonuc = await kapi.KontrolEtAsync(supplierId);
            // The supplier is blocked whenever the result is not free. The warning is shown unless
            // the result is both free and definite, so a free but uncertain result warns without
            // blocking.
            MukellefEngeli = !sonuc.Serbest;
            MukellefUyarisi = (sonuc.Serbest && sonuc.Kesin) ? null : sonuc.Sebep;
        }
        catch
        {
            // Any failure of the check clears both the block and the warning.
            MukellefEngeli = false;
            MukellefUyarisi = null;
        }
    }

    private async Task LoadSupplierOrdersAsync(int supplierId)
    {
        try
        {
            // Orders exclude cancelled ones; both lists keep the 50 most recent by their own date,
            // newest first.
            await using var context = await _dbContextFactory.CreateDbContextAsync();

            // Load purchase orders for this supplier (exclude cancelled)
            var orders = await context.PurchaseOrders
                .Where(po => po.SupplierId == supplierId && po.Status != OrderStatus.Cancelled)
                .OrderByDescending(po => po.OrderDate)
                .Take(50)
                .AsNoTracking()
                .ToListAsync();
            SupplierOrders = new ObservableCollection<PurchaseOrder>(orders);

            // Load goods receipts for this supplier
            var receipts = await context.GoodsReceipts
                .Where(gr => gr.SupplierId == supplierId)
                .OrderByDescending(gr => gr.ReceiptDate)
                .Take(50)
                .AsNoTracking()
                .ToListAsync();
            SupplierReceipts = new ObservableCollection<GoodsReceipt>(receipts);
        }
        catch
        {
            // Silently fail - orders/receipts are optional
        }
    }
}
