/*
 * Drives the setup, customer lookups, product filtering and pricing for a sales-order wizard of up
 * to four steps. InitializeAsync loads lookups and resets the order lines. After the first view
 * load, each later view load refreshes the selected customer's credit fields from the database.
 * The branch, address, contact and discount loaders take an optional cascade version and drop
 * their results if _customerCascade reports it stale, so a late reply for an earlier customer
 * cannot overwrite the current one. NextStepAsync loads product data lazily on entering step 2,
 * and FilterProductsAsync narrows DisplayProducts into FilteredDisplayProducts.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.MDM;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Collections.ObjectModel;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateSalesOrderViewModel : PageViewModel, INavigationGuard, IKalemIzgarasiSahibi
{
    /// <summary>
    /// Each extra discount column appears once MaxDiscountTier reaches its number; with a tier of
    /// 4, columns 3 and 4 show and column 5 stays hidden.
    /// </summary>
    public bool IsDiscount3ColumnVisible => MaxDiscountTier >= 3;
    public bool IsDiscount4ColumnVisible => MaxDiscountTier >= 4;
    public bool IsDiscount5ColumnVisible => MaxDiscountTier >= 5;

    // ---- Ürün detay & büyütme/zoom state ----
    [RelayCommand]
    private void ShowProductDetail(ProductDisplayItem? item)
    {
        // A null item is ignored, so the detail panel keeps whatever it showed before.
        if (item == null) return;
        SelectedProductDetail = item;
        IsProductDetailOpen = true;
    }

    [RelayCommand]
    private void CloseProductDetail()
    {
        IsProductDetailOpen = false;
    }

    [RelayCommand]
    private void ShowImageZoom(string mode)
    {
        // The mode string is stored as given, with no check against known values.
        ZoomMode = mode;
        IsImageZoomOpen = true;
    }

    [RelayCommand]
    private void CloseImageZoom()
    {
        IsImageZoomOpen = false;
    }

    public int CartItemCount => Cart.Count;

    /// <summary>
    /// Filters are combined with AND in a fixed order: discount shortcut, then search text, then
    /// category. The query stays lazy until ToList runs.
    /// </summary>
    private async Task FilterProductsAsync(CancellationToken ct)
    {
        try
        {
            const int debounceMs = 200;
            // Only callers passing a real token get the 200 ms debounce; CancellationToken.None
            // runs at once. If the token is cancelled during the delay, Task.Delay throws
            // OperationCanceledException, which the catch below swallows.
            if (ct != System.Threading.CancellationToken.None)
                await Task.Delay(debounceMs, ct);

            // İskonto kısayol filtresi önce
            var query = DisplayProducts.AsEnumerable();
            if (ActiveDiscountShortcut != null)
                query = query.Where(p => ActiveDiscountShortcut.ProductIds.Contains(p.ProductId));

            if (!string.IsNullOrWhiteSpace(ProductFilterText))
            {
                // The search text is trimmed and normalized once, and each product's code and name
                // is compared against that one normalized value.
                var search = TurkishSearch.Normalize(ProductFilterText.Trim());
                query = query.Where(p => TurkishSearch.NormalizedContains(p.ProductCode, search) ||
                                          TurkishSearch.NormalizedContains(p.ProductName, search));
            }

            // Categories match by name equality, not by an id.
            if (SelectedCategoryFilter != null)
                query = query.Where(p => p.CategoryName == SelectedCategoryFilter.CategoryName);

            // A cancelled run never publishes its result. The list is swapped for a new collection
            // rather than edited in place.
            if (!ct.IsCancellationRequested)
                FilteredDisplayProducts = new ObservableCollection<ProductDisplayItem>(query.ToList());
        }
        catch (OperationCanceledException) { /* new filter in progress */ }
    }

    /// <summary>
    /// Resolves UnitPrice through a chain of fallbacks: with no customer it uses the base price;
    /// otherwise it tries the customer price, then the base price on a failed result or an
    /// exception. Any final failure yields 0.
    /// </summary>
    private async Task LoadProductPriceAsync(int productId)
    {
        if (SelectedCustomer == null)
        {
            try
            {
                var r = await _priceService.GetBasePriceAsync(productId);
                UnitPrice = r.IsSuccess ? r.Data : 0m;
            }
            catch { UnitPrice = 0m; }
            return;
        }

        try
        {
            // The current Quantity is passed in, so the customer price may depend on how many
            // units are ordered.
            var result = await _priceService.GetProductPriceAsync(SelectedCustomer.Id, productId, Quantity);
            if (result.IsSuccess)
            {
                UnitPrice = result.Data;
            }
            else
            {
                var baseResult = await _priceService.GetBasePriceAsync(productId);
                UnitPrice = baseResult.IsSuccess ? baseResult.Data : 0m;
            }
        }
        catch
        {
            try
            {
                var baseResult = await _priceService.GetBasePriceAsync(productId);
                UnitPrice = baseResult.IsSuccess ? baseResult.Data : 0m;
            }
            catch
            {
                UnitPrice = 0m;
            }
        }
    }

    // ---- ürün paket satiri ----
    private Dictionary<int, List<PackageDefinitionDto>> _packageOptionsByProduct = new();
    private readonly Dictionary<SalesOrderDetail, int?> _rowPackageSnapshot = new();

    // ---- Stale response + per-line re-price race guard'ları ----
    private readonly CascadeGuard _customerCascade = new();
    private readonly Dictionary<object, int> _lineRepriceTokens = new();
    private readonly Dictionary<object, decimal> _lastResolvedPrice = new();

    /// <summary>
    /// Starts at 1 and is the quantity sent to the customer price lookup.
    /// </summary>
    [ObservableProperty]
    private decimal _quantity = 1m;

    /// <summary>
    /// Starting at 1 keeps discount columns 3 to 5 hidden until something raises the tier.
    /// </summary>
    [ObservableProperty]
    private int _maxDiscountTier = 1;

    public CreateSalesOrderViewModel(
        ISalesOrderService salesOrderService,
        ICustomerDiscountService discountService,
        IPriceService priceService,
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IAuthService authService,
        IPackageDefinitionProvider packageDefinitionProvider,
        ICustomerCodeGenerator codeGenerator)
        : base("Yeni Satış Siparişi", "5 adımlı sipariş oluşturma sihirbazı", "CartPlus")
    {
        // The injected services are stored without null checks.
        _salesOrderService = salesOrderService;
        _discountService = discountService;
        _priceService = priceService;
        _contextFactory = contextFactory;
        _authService = authService;
        _packageDefinitionProvider = packageDefinitionProvider;
        _codeGenerator = codeGenerator;
    }

    /// <summary>
    /// Lookups load first so that step validation and the order-line reset see populated data.
    /// Command states are refreshed last, after the reset.
    /// </summary>
    public async Task InitializeAsync()
    {
        await LoadLookupsAsync();
        ValidateCurrentStep();

        // ResetOrderLines sonrası tüm command'ların CanExecute'u yeniden evaluate edilsin.
        ResetOrderLines();
        RefreshOrderCommandStates();
    }

    public async Task OnViewLoadedAsync()
    {
        // The first call only sets the flag; every later call refreshes the selected customer's
        // data from the database.
        if (!_viewLoadedOnce)
        {
            _viewLoadedOnce = true;
            return;
        }

        await RefreshCustomerLookupsAsync();
    }

    private async Task RefreshCustomerLookupsAsync()
    {
        try
        {
            // Captured before the await so the check below can tell whether the user picked
            // another customer while the query ran.
            var selectedCustomer = SelectedCustomer;
            if (selectedCustomer == null)
                return;

            await using var context = await _contextFactory.CreateDbContextAsync();
            var freshCustomer = await context.Set<BusinessPartner>()
                .AsNoTracking()
                .FirstOrDefaultAsync(bp => bp.Id == selectedCustomer.Id);

            // Fresh values are copied into the existing instance instead of replacing it, so
            // SelectedCustomer keeps the same reference. The update is skipped if the selection
            // changed or the customer row no longer exists.
            if (freshCustomer != null && ReferenceEquals(SelectedCustomer, selectedCustomer))
            {
                selectedCustomer.CreditLimit = freshCustomer.CreditLimit;
                selectedCustomer.CreditUsed = freshCustomer.CreditUsed;
                selectedCustomer.IsCreditBlocked = freshCustomer.IsCreditBlocked;
                selectedCustomer.CreditBlockReason = freshCustomer.CreditBlockReason;
                selectedCustomer.PaymentDueDays = freshCustomer.PaymentDueDays;
                selectedCustomer.PriceListId = freshCustomer.PriceListId;
                selectedCustomer.CustomerType = freshCustomer.CustomerType;
                selectedCustomer.RestrictToAssignedProducts = freshCustomer.RestrictToAssignedProducts;
                LoadCustomerCreditInfo(selectedCustomer);
                ValidateCurrentStep();
                RefreshOrderCommandStates();
            }
        }
        catch (Exception)
        {
            /* Refresh başarısız olursa veri eski kalır, manuel yenileme ile düzelebilir */
        }
    }

    /// <summary>
    /// Returns only active top-level partners whose type is Customer or Both, sorted by company
    /// name. Branches, which have a ParentCustomerId, are excluded. The list is stamped for search
    /// before it is returned.
    /// </summary>
    private static async Task<List<BusinessPartner>> FetchCustomersAsync(CyriviaDbContext context)
    {
        var list = await context.Set<BusinessPartner>()
            .AsNoTracking()
            .Where(bp => bp.IsActive && bp.ParentCustomerId == null &&
                (bp.PartnerType == BusinessPartnerType.Customer ||
                 bp.PartnerType == BusinessPartnerType.Both))
            .OrderBy(bp => bp.CompanyName)
            .ToListAsync();

        await PartnerSearchStamp.StampAsync(context, list);
        return list;
    }

    private async Task LoadCustomerBranchesAsync(int customerId, int? cascadeVersion = null)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var branches = await context.Set<BusinessPartner>()
                .AsNoTracking()
                .Where(bp => bp.ParentCustomerId == customerId && bp.IsActive)
                .OrderBy(bp => bp.CompanyName)
                .ToListAsync();
            // Branches are stamped together with the parent customer's company name.
            await PartnerSearchStamp.StampAsync(context, branches, SelectedCustomer?.CompanyName);
            // The stale check comes after the query, so results that belong to a customer selected
            // earlier are discarded. Calls without a version always apply their results.
            if (cascadeVersion.HasValue && _customerCascade.IsStale(cascadeVersion.Value)) return;
            CustomerBranches = new ObservableCollection<BusinessPartner>(branches);
        }
        catch (Exception ex)
        {
            SetError($"Şube bilgileri yüklenirken hata: {ex.Message}");
        }
    }

    private async Task LoadCustomerAddressesAsync(int customerId, int? cascadeVersion = null)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Addresses are linked by the EntityType string "BusinessPartner" plus EntityId, with
            // City and District loaded alongside.
            var addresses = await context.Set<Address>()
                .AsNoTracking()
                .Include(a => a.City)
                .Include(a => a.District)
                .Where(a => a.EntityType == "BusinessPartner" && a.EntityId == customerId)
                .ToListAsync();
            if (cascadeVersion.HasValue && _customerCascade.IsStale(cascadeVersion.Value)) return;
            CustomerAddresses = new ObservableCollection<Address>(addresses);
        }
        catch (Exception ex)
        {
            SetError($"Adres bilgileri yüklenirken hata: {ex.Message}");
        }
    }

    private async Task LoadCustomerContactsAsync(int customerId, int? cascadeVersion = null)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Decision makers come first, then primary contacts.
            var contacts = await context.Set<CustomerContact>()
                .AsNoTracking()
                .Where(c => c.CustomerId == customerId)
                .OrderByDescending(c => c.IsDecisionMaker)
                .ThenByDescending(c => c.IsPrimary)
                .ToListAsync();
            if (cascadeVersion.HasValue && _customerCascade.IsStale(cascadeVersion.Value)) return;
            CustomerContacts = new ObservableCollection<CustomerContact>(contacts);
            // default contact selection
            var defaultContact = contacts.FirstOrDefault(c => c.IsDecisionMaker)
                              ?? contacts.FirstOrDefault(c => c.IsPrimary);
            SelectedContact = defaultContact;
        }
        catch (Exception ex)
        {
            SetError($"İrtibat kişileri yüklenirken hata: {ex.Message}");
        }
    }

    private async Task LoadCustomerDiscountAsync(int customerId, int? cascadeVersion = null)
    {
        try
        {
            var result = await _discountService.GetCustomerDiscountsAsync(customerId);
            // The stale check follows the service call. A failed result or null data leaves the
            // previous discount and summary untouched.
            if (cascadeVersion.HasValue && _customerCascade.IsStale(cascadeVersion.Value)) return;
            if (result.IsSuccess && result.Data != null)
            {
                // Only the first GENERAL-type discount is used for the summary.
                CustomerGeneralDiscount = result.Data.FirstOrDefault(d => d.DiscountType == CustomerDiscountType.GENERAL);

                if (CustomerGeneralDiscount != null)
                {
                    var discountParts = new List<string>();

                    // Kademeli iskonto: sınırsız tier
                    if (CustomerGeneralDiscount.Tiers?.Count > 0)
                    {
                        // Tiers are listed in sequence order and zero percentages are skipped;
                        // tiers of 10, 0 and 5 yield "10% + 5%".
                        foreach (var tier in CustomerGeneralDiscount.Tiers.OrderBy(t => t.TierSequence))
                        {
                            if (tier.DiscountPercentage > 0)
                                discountParts.Add($"{tier.DiscountPercentage}%");
                        }
                    }
                    else
                    {
                        // Eski tek tier formatı (Discount1-3) geri uyumluluk
                        if (CustomerGeneralDiscount.Discount1Percentage > 0)
                            discountParts.Add($"{CustomerGeneralDiscount.Discount1Percentage}%");
                        // Used only when no tiers exist, reading the fixed Discount1 to Discount3
                        // fields instead.
                        if (CustomerGeneralDiscount.Discount2Percentage > 0)
                            discountParts.Add($"{CustomerGeneralDiscount.Discount2Percentage}%");
                        if (CustomerGeneralDiscount.Discount3Percentage > 0)
                            discountParts.Add($"{CustomerGeneralDiscount.Discount3Percentage}%");
                    }

                    if (discountParts.Any())
                    {
                        // For example, the parts 10% and 5% become "Genel İskonto: 10% + 5%".
                        DiscountSummary = $"Genel İskonto: {string.Join(" + ", discountParts)}";
                    }
                    else
                    {
                        DiscountSummary = null;
                    }
                }
                else
                {
                    DiscountSummary = null;
                }
            }
        }
        catch (Exception ex)
        {
            SetError($"Müşteri iskonto bilgileri yüklenirken hata: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task NextStepAsync()
    {
        if (!CanGoNext) return;

        // Steps run from 1 to 4; at step 4 this command does nothing, even when CanGoNext is true.
        if (CurrentStep < 4)
        {
            CurrentStep++;

            // Product data loads only once, on first entry to step 2 while DisplayProducts is
            // empty, and the three loads run concurrently.
            if (CurrentStep == 2 && DisplayProducts.Count == 0)
            {
                await Task.WhenAll(LoadProductDisplayItemsAsync(), LoadFrequentProductsAsync(), LoadDiscountShortcutsAsync());
            }

            ValidateCurrentStep();
        }
    }

    public bool IsLastStep => CurrentStep == 4;

    [RelayCommand]
    private void PreviousStep()
    {
        // Step 1 is the lower bound. Going back reloads nothing and only re-validates the step.
        if (CurrentStep > 1)
        {
            CurrentStep--;
            ValidateCurrentStep();
        }
    }
}
