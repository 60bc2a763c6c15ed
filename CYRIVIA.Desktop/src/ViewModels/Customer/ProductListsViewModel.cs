/*
 * Manages which products each customer may see. It loads active customers with their live
 * assignment counts and filters them in memory by search text. For the selected customer it shows
 * assignments, adds them one product at a time or a whole product list at once, soft-deletes them,
 * and toggles the customer's restriction flag. Every database operation opens its own context from
 * the factory and disposes it before returning. Selecting a customer reloads its assignments in
 * the background, except while IsLoading is true or FilterCustomerGroups is rebuilding the list.
 * After each change, statistics are adjusted locally instead of reloading everything.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Windows;

namespace CYRIVIA.Desktop.ViewModels.Customer;

/// <summary>
/// Müşteri Tanımlı Ürünler ViewModel.
/// Müşteri bazında ürün listesi yönetimi.
/// </summary>
public partial class ProductListsViewModel : PageViewModel
{
    /// <summary>
    /// Source of a fresh context for each operation; no context is kept between calls.
    /// </summary>
    private readonly IDbContextFactory<Infrastructure.Data.CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Optional; when present it can carry a customer id from another page, which is consumed once
    /// and then cleared.
    /// </summary>
    private readonly INavigationContext? _navigationContext;

    // Sayfa navigasyonu ile gelen müşteri — LoadDataAsync tamamlanınca uygulanır
    private int? _navigationCustomerId;
    
    // Flag to prevent SelectedCustomerGroup setter from triggering load during filter operation
    private bool _isFiltering;

    /// <summary>
    /// Permission code checked by the page base class to decide whether the page may be shown.
    /// </summary>
    public override string RequiredPermissionCode => "CUST.PRODUCTLISTS.VIEW";

    #region Observable Properties

    /// <summary>
    /// The visible, filtered subset of _allCustomerGroups; it is rebuilt as a new collection on
    /// every filter rather than edited in place.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<CustomerAssignmentGroup> _customerGroups = new();
    
    // Tüm müşteri grupları (filtreleme için orijinal veri)
    private List<CustomerAssignmentGroup> _allCustomerGroups = new();

    /// <summary>
    /// Setting this normally starts an assignment reload through OnSelectedCustomerGroupChanged.
    /// </summary>
    [ObservableProperty]
    private CustomerAssignmentGroup? _selectedCustomerGroup;

    /// <summary>
    /// Rows for the selected customer only, replaced wholesale by LoadAssignmentsAsync.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<AssignmentDisplayItem> _customerAssignments = new();

    [ObservableProperty]
    private AssignmentDisplayItem? _selectedAssignment;

    /// <summary>
    /// Holds at most 500 products from ShowAddProductAsync; added products are removed from it
    /// locally.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Product> _availableProducts = new();

    [ObservableProperty]
    private Product? _selectedProduct;

    [ObservableProperty]
    private ObservableCollection<ProductCategory> _categories = new();

    /// <summary>
    /// Product lists that have not expired, filled when the add-list panel opens.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<AvailableListDisplayItem> _availableLists = new();

    [ObservableProperty]
    private AvailableListDisplayItem? _selectedListItem;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _productSearchText = string.Empty;

    [ObservableProperty]
    private ProductCategory? _selectedCategoryFilter;

    // İstatistikler
    [ObservableProperty]
    private int _totalAssignments;

    /// <summary>
    /// Counts the filtered customers, unlike TotalAssignments, which sums over all loaded
    /// customers.
    /// </summary>
    [ObservableProperty]
    private int _totalCustomers;

    [ObservableProperty]
    private int _customersWithRestriction;

    [ObservableProperty]
    private int _totalCategories;

    // Panel görünürlük durumları
    [ObservableProperty]
    private bool _showAddProductPanel;

    [ObservableProperty]
    private bool _showAddListPanel;

    // Başarı mesajı
    [ObservableProperty]
    private string? _successMessage;

    #endregion

    /// <summary>
    /// Passes the page title, subtitle and icon name to the base page; the navigation context may
    /// be null when the page is opened directly.
    /// </summary>
    public ProductListsViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        INavigationContext? navigationContext = null)
       : base("Müşteri Tanımlı Ürünler", "Müşteri bazında ürün atamaları", "FormatListBulleted")
    {
        _contextFactory = contextFactory;
        _navigationContext = navigationContext;

        // The property pattern matches only a non-null id, so a context without a customer leaves
        // _navigationCustomerId null.
        if (_navigationContext?.CustomerId is { } navCustId)
            _navigationCustomerId = navCustId;
    }

    #region Property Changed Handlers

    partial void OnSelectedCustomerGroupChanged(CustomerAssignmentGroup? value)
    {
        // FilterCustomerGroups sets this flag, so restoring the selection after a filter does not
        // start a second assignment load.
        if (_isFiltering) return;

        // While LoadDataAsync is running the reload is skipped; the discarded task goes through
        // SafeLoadAssignmentsAsync so its exceptions are caught instead of left unobserved.
        if (value != null && !IsLoading)
        {
            _ = SafeLoadAssignmentsAsync();
            return;
        }

        // Clearing the selection empties the assignment grid, but only when no load is in
        // progress.
        if (!IsLoading)
            CustomerAssignments = new ObservableCollection<AssignmentDisplayItem>();
    }

    partial void OnSearchTextChanged(string value)
    {
        // Before the first load the source list is empty, so typing does nothing until data
        // exists.
        if (_allCustomerGroups.Count > 0)
            FilterCustomerGroups();
    }

    #endregion

    #region Commands

    /// <summary>
    /// Public command that also backs SearchAsync, ClearFiltersAsync and RefreshAsync; each call
    /// reloads categories and customers and reapplies the current SearchText.
    /// </summary>
    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            SuccessMessage = null;

            var context = await _contextFactory.CreateDbContextAsync();
            try
            {
                // Only active categories whose name equals the single literal in the filter are
                // loaded, so TotalCategories is 0 or the number of such rows.
                var categories = await context.ProductCategories
                    .AsNoTracking()
                    .Where(c => c.IsActive && !c.IsDeleted && c.CategoryName == "MAMÜLLER")
                    .OrderBy(c => c.CategoryName)
                    .ToListAsync();
                Categories = new ObservableCollection<ProductCategory>(categories);

                // Müşterileri de yükle
                var customerQuery = context.BusinessPartners
                    .Where(bp => bp.IsActive && !bp.IsDeleted && 
                               (bp.PartnerType == BusinessPartnerType.Customer || bp.PartnerType == BusinessPartnerType.Both));

                // The assignment count is a correlated subquery per partner, using the same filter
                // as LoadAssignmentsAsync, so a customer's badge matches its grid. CustomerName
                // falls back to PartnerCode when CompanyName is null.
                var customers = await customerQuery
                    .Select(bp => new
                    {
                        bp.Id,
                        bp.PartnerCode,
                        CustomerName = bp.CompanyName ?? bp.PartnerCode,
                        bp.RestrictToAssignedProducts,
                        AssignmentCount = context.CustomerProductAssignments
                            .Where(a => a.CustomerId == bp.Id && a.ProductId != null && !a.IsDeleted)
                            .Count()
                    })
                    .OrderBy(c => c.PartnerCode)
                    .AsNoTracking()
                    .ToListAsync();

                _allCustomerGroups = customers.Select(g => new CustomerAssignmentGroup
                {
                    CustomerId = g.Id,
                    CustomerCode = g.PartnerCode,
                    CustomerName = g.CustomerName,
                    RestrictToAssignedProducts = g.RestrictToAssignedProducts,
                    AssignmentCount = g.AssignmentCount
                }).ToList();
                
                // Summed over all loaded customers before filtering; later add and remove commands
                // adjust it by hand.
                TotalAssignments = customers.Sum(g => g.AssignmentCount);
                TotalCategories = categories.Count;

                // Navigasyon hedefi: TTO/Son Skor gibi başka sayfalardan
                // "ürün listesi aç" ile gelindiyse o müşteriyi otomatik seç.
                int? navSelectId = null;
                // The navigation id is read once, then cleared along with the shared context, so
                // later refreshes do not keep jumping back to that customer.
                if (_navigationCustomerId is { } navCustomerId)
                {
                    navSelectId = navCustomerId;
                    // Searchbox'u navigate edilen ülkodla doldur ki kullanıcı müşteriyi bulsun
                    var navCustomer = _allCustomerGroups.FirstOrDefault(c => c.CustomerId == navCustomerId);
                    if (navCustomer != null)
                    {
                        // Backing field doğrudan ayarlanır (OnSearchTextChanged tetiklenmesin)
                        _searchText = navCustomer.CustomerCode;
                        // Raised by hand because writing the backing field bypasses the generated
                        // setter's notification.
                        OnPropertyChanged(nameof(SearchText));
                    }
                    _navigationCustomerId = null;
                    _navigationContext?.Clear();
                }

                // Filtering runs before IsLoading is cleared, so the selection restore inside it
                // cannot trigger a load.
                FilterCustomerGroups();
                // Must be cleared before the navigation target is selected, because
                // OnSelectedCustomerGroupChanged skips loading while IsLoading is true.
                IsLoading = false;

                // Filter sonrası: nav hedefi varsa onu seç.
                // Bu sayede OnSelectedCustomerGroupChanged → LoadAssignmentsAsync tetiklenir → ürünler listelenir
                if (navSelectId is { } targetId)
                {
                    // FirstOrDefault gives null when the target is not among the filtered active
                    // customers, which leaves the assignment grid empty.
                    SelectedCustomerGroup = CustomerGroups.FirstOrDefault(c => c.CustomerId == targetId);
                }
            }
            finally
            {
                // Disposal sits in its own finally so the context is released even when a query
                // throws.
                if (context != null) await context.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            // GetBaseException surfaces the innermost message, which for database failures is
            // usually the provider's error rather than a wrapper.
            SetError("Veriler yüklenirken hata: " + ex.GetBaseException().Message);
        }
        finally
        {
            // Only needed when an exception skipped the reset above; on success IsLoading is
            // already false.
            if (IsLoading) IsLoading = false;
        }
    }
    
    /// <summary>
    /// Rebuilds CustomerGroups from _allCustomerGroups without touching the database and recomputes
    /// the filtered counters.
    /// </summary>
    private void FilterCustomerGroups()
    {
        _isFiltering = true;
        try
        {
            // Remember selected customer ID before filtering
            var selectedId = SelectedCustomerGroup?.CustomerId;
            
            IEnumerable<CustomerAssignmentGroup> query = _allCustomerGroups.AsEnumerable();

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // The search text is normalized once; each customer's code and name is then
                // checked through the same helper, so a match on either keeps the row.
                var search = CYRIVIA.Shared.Helpers.TurkishSearch.Normalize(SearchText.Trim());
                query = query.Where(c =>
                    CYRIVIA.Shared.Helpers.TurkishSearch.NormalizedContains(c.CustomerCode, search) ||
                    CYRIVIA.Shared.Helpers.TurkishSearch.NormalizedContains(c.CustomerName, search));
            }

            var filtered = query.ToList();
            CustomerGroups = new ObservableCollection<CustomerAssignmentGroup>(filtered);
            TotalCustomers = filtered.Count;
            CustomersWithRestriction = filtered.Count(c => c.RestrictToAssignedProducts);
            
            // Restore selection if what was previously selected is still in filtered list
            if (selectedId.HasValue)
            {
                // If the previous customer was filtered out the selection becomes null; with
                // _isFiltering set, no assignment reload or clear happens either way.
                SelectedCustomerGroup = CustomerGroups.FirstOrDefault(c => c.CustomerId == selectedId.Value);
            }
        }
        finally
        {
            // Reset in finally so a throwing filter cannot leave selection changes permanently
            // ignored.
            _isFiltering = false;
        }
    }
    
    /// <summary>
    /// UI thread'inden doğrudan çağrılır — fire-and-forget güvenliği için exception catch
    /// </summary>
    private async Task SafeLoadAssignmentsAsync()
    {
        try
        {
            await LoadAssignmentsAsync();
        }
        catch (Exception ex)
        {
            SetError("Atamalar yüklenirken hata: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Loads the selected customer's non-deleted product assignments ordered by product code; it
    /// reports errors and also rethrows them so the awaiting command can stop and report too.
    /// </summary>
    private async Task LoadAssignmentsAsync()
    {
        // Without a selected customer there is nothing to query.
        if (SelectedCustomerGroup == null) return;

        try
        {
            var context = await _contextFactory.CreateDbContextAsync();
            try
            {
                // Rows whose product is missing show empty code and name, and a product without a
                // category shows "-".
                var assignments = await context.CustomerProductAssignments
                    .Where(a => a.CustomerId == SelectedCustomerGroup.CustomerId && a.ProductId != null && !a.IsDeleted)
                    .OrderBy(a => a.Product.ProductCode)
                    .Select(a => new AssignmentDisplayItem
                    {
                        AssignmentId = a.Id,
                        ProductId = a.ProductId!.Value,
                        ProductCode = a.Product != null ? a.Product.ProductCode : "",
                        ProductName = a.Product != null ? a.Product.ProductName : "",
                        CategoryName = a.Product != null && a.Product.Category != null ? a.Product.Category.CategoryName : "-",
                        EffectiveDate = a.EffectiveDate,
                        ExpiryDate = a.ExpiryDate
                    })
                    .AsNoTracking()
                    .ToListAsync();

                CustomerAssignments = new ObservableCollection<AssignmentDisplayItem>(assignments);
            }
            finally
            {
                if (context != null) await context.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            SetError("Atamalar yüklenirken hata: " + ex.GetBaseException().Message);
            // Rethrown so callers such as AddProductToCustomerAsync skip their statistics update
            // and success message when the reload fails.
            throw;
        }
    }

    #endregion

    #region Product Commands

    /// <summary>
    /// Closes the panel and resets its inputs, so the next opening starts with no category and no
    /// search text.
    /// </summary>
    [RelayCommand]
    private void CloseAddProductPanel()
    {
        ShowAddProductPanel = false;
        SelectedProduct = null;
        ProductSearchText = string.Empty;
        SelectedCategoryFilter = null;
    }

    /// <summary>
    /// Opens the add-product panel with the active products not yet assigned to the selected
    /// customer, narrowed by the product search text and category.
    /// </summary>
    private async Task ShowAddProductAsync()
    {
        // Reached through SearchProductsAsync. Without a selected customer it reports an error and
        // does not open the panel.
        if (SelectedCustomerGroup == null)
        {
            SetError("Lütfen önce bir müşteri seçin!");
            return;
        }
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var customerId = SelectedCustomerGroup.CustomerId;
            // Kept as an unexecuted query, so Contains below becomes a subquery and the whole
            // search runs in one round trip.
            var assigned = context.CustomerProductAssignments
                .Where(a => a.CustomerId == customerId && a.ProductId != null && !a.IsDeleted).Select(a => a.ProductId!.Value);
            var query = context.Products.AsNoTracking().Where(p => p.IsActive && !p.IsDeleted && !assigned.Contains(p.Id));
            if (SelectedCategoryFilter != null)
            {
                var categoryId = SelectedCategoryFilter.Id;
                query = query.Where(p => p.CategoryId == categoryId);
            }
            if (!string.IsNullOrWhiteSpace(ProductSearchText))
            {
                // Both sides are lowercased, so matching on product code or name ignores case.
                var text = ProductSearchText.Trim().ToLower();
                query = query.Where(p => (p.ProductCode != null && p.ProductCode.ToLower().Contains(text)) || (p.ProductName != null && p.ProductName.ToLower().Contains(text)));
            }
            // Only the first 500 matches by product code are returned, so a broad search may not
            // list every candidate.
            AvailableProducts = new ObservableCollection<Product>(await query.OrderBy(p => p.ProductCode).Take(500).ToListAsync());
            // Opening one panel closes the other; ShowAddListAsync does the reverse.
            ShowAddListPanel = false;
            ShowAddProductPanel = true;
        }
        catch (Exception ex)
        {
            SetError($"Ürünler yüklenemedi: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task SearchProductsAsync()
    {
        await ShowAddProductAsync();
    }

    [RelayCommand]
    private async Task AddProductToCustomerAsync()
    {
        // Both a customer and a product must be chosen; otherwise the command does nothing.
        if (SelectedCustomerGroup == null || SelectedProduct == null) return;

        try
        {
            IsLoading = true;

            var context = await _contextFactory.CreateDbContextAsync();
            try
            {
                // The assignment runs from today to 31 December of the current year; one added in
                // March expires at the end of that same year.
                var assignment = new CustomerProductAssignment
                {
                    CustomerId = SelectedCustomerGroup.CustomerId,
                    ProductId = SelectedProduct.Id,
                    EffectiveDate = DateTime.Today,
                    ExpiryDate = new DateTime(DateTime.Today.Year, 12, 31),
                    IsActive = true,
                    IsDeleted = false,
                    CreatedDate = DateTime.Now
                };

                context.CustomerProductAssignments.Add(assignment);
                await context.SaveChangesAsync();

                // Listeden kaldır
                AvailableProducts.Remove(SelectedProduct);
                SelectedProduct = null;

                // Atamaları yenile
                await LoadAssignmentsAsync();

                // İstatistikleri güncelle
                SelectedCustomerGroup.AssignmentCount = CustomerAssignments.Count;
                // The group object itself is unchanged, so its setter would not notify; this makes
                // bindings re-read the selected group's new values.
                OnPropertyChanged(nameof(SelectedCustomerGroup));
                TotalAssignments++;

                SuccessMessage = "Ürün müşteriye atandı.";
            }
            finally
            {
                if (context != null) await context.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            SetError("Ürün eklenirken hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RemoveAssignmentAsync()
    {
        if (SelectedCustomerGroup == null || SelectedAssignment == null) return;

        // A blocking confirmation runs before anything touches the database; any answer other than
        // Yes leaves the assignment alone.
        var result = MessageBox.Show(
            $"'{SelectedAssignment.ProductName}' ürününü müşteriden kaldırmak istediğinizden emin misiniz?",
            "Kaldırma Onayı",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;

            var context = await _contextFactory.CreateDbContextAsync();
            try
            {
                // FindAsync looks the row up by primary key; the change is a soft delete, keeping
                // the row while IsDeleted hides it from every query on this page.
                var assignment = await context.CustomerProductAssignments
                    .FindAsync(SelectedAssignment.AssignmentId);

                if (assignment != null)
                {
                    assignment.IsDeleted = true;
                    assignment.IsActive = false;
                    await context.SaveChangesAsync();
                }

                // Atamaları yenile
                await LoadAssignmentsAsync();

                // İstatistikleri güncelle
                SelectedCustomerGroup.AssignmentCount = CustomerAssignments.Count;
                // Raised by hand for the same reason as after adding a product: the selected group
                // instance has not changed.
                OnPropertyChanged(nameof(SelectedCustomerGroup));
                TotalAssignments--;

                SuccessMessage = "Ürün ataması kaldırıldı.";
            }
            finally
            {
                if (context != null) await context.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            SetError("Atama kaldırılırken hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ToggleRestrictAsync()
    {
        if (SelectedCustomerGroup == null) return;

        try
        {
            IsLoading = true;

            var context = await _contextFactory.CreateDbContextAsync();
            try
            {
                // The flag is flipped from the value stored in the database, not the cached group,
                // and the group is then updated to match what was saved.
                var partner = await context.BusinessPartners.FindAsync(SelectedCustomerGroup.CustomerId);
                if (partner != null)
                {
                    partner.RestrictToAssignedProducts = !partner.RestrictToAssignedProducts;
                    await context.SaveChangesAsync();

                    // UI güncelle
                    SelectedCustomerGroup.RestrictToAssignedProducts = partner.RestrictToAssignedProducts;
                    OnPropertyChanged(nameof(SelectedCustomerGroup));

                    // İstatistikleri güncelle
                    CustomersWithRestriction = CustomerGroups.Count(c => c.RestrictToAssignedProducts);

                    SuccessMessage = partner.RestrictToAssignedProducts
                        ? "Müşteri sadece atanmış ürünleri görebilir."
                        : "Müşteri tüm ürünleri görebilir.";
                }
            }
            finally
            {
                if (context != null) await context.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            SetError("Kısıtlama değiştirilirken hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    #endregion

    #region List Commands

    [RelayCommand]
    private async Task ShowAddListAsync()
    {
        if (SelectedCustomerGroup == null)
        {
            SetError("Lütfen önce bir müşteri seçin!");
            return;
        }

        try
        {
            var context = await _contextFactory.CreateDbContextAsync();
            try
            {
                // Aktif listeleri getir
                var lists = await context.CustomerProductLists
                    .Where(pl => pl.IsActive && !pl.IsDeleted && pl.ExpiryDate >= DateTime.Today)
                    .Select(pl => new AvailableListDisplayItem
                    {
                        Id = pl.Id,
                        Code = pl.Code,
                        Name = pl.Name,
                        ItemCount = context.CustomerProductListItems
                            .Where(i => i.ProductListId == pl.Id && !i.IsDeleted)
                            .Count(),
                        DateRange = pl.EffectiveDate.ToString("dd.MM.yyyy") + " - " + pl.ExpiryDate.ToString("dd.MM.yyyy")
                    })
                    .AsNoTracking()
                    .OrderBy(pl => pl.Code)
                    .ToListAsync();

                AvailableLists = new ObservableCollection<AvailableListDisplayItem>(lists);
                ShowAddListPanel = true;
                ShowAddProductPanel = false;
            }
            finally
            {
                if (context != null) await context.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            SetError("Listeler yüklenirken hata: " + ex.Message);
        }
    }

    [RelayCommand]
    private async Task AddListToCustomerAsync()
    {
        if (SelectedCustomerGroup == null || SelectedListItem == null) return;

        try
        {
            IsLoading = true;
            // Cleared first so an earlier error does not remain alongside this command's outcome.
            ClearError();

            var context = await _contextFactory.CreateDbContextAsync();
            try
            {
                // Listedeki ürünleri getir
                var listProductIds = await context.CustomerProductListItems
                    .Where(i => i.ProductListId == SelectedListItem.Id && !i.IsDeleted)
                    .Select(i => i.ProductId)
                    .ToListAsync();

                // Mevcut atamaları getir
                var existingProductIds = await context.CustomerProductAssignments
                    .Where(a => a.CustomerId == SelectedCustomerGroup.CustomerId && a.ProductId != null && !a.IsDeleted)
                    .Select(a => a.ProductId!.Value)
                    .ToListAsync();

                // Sadece yeni ürünleri ekle
                var newProductIds = listProductIds.Except(existingProductIds).ToList();

                if (newProductIds.Count == 0)
                {
                    // Nothing is saved and the panel stays open so another list can be picked.
                    SetError("Bu listedeki tüm ürünler zaten müşteriye atanmış.");
                    return;
                }

                // Every new assignment is added to the same context and saved together in one
                // SaveChangesAsync call.
                foreach (var productId in newProductIds)
                {
                    var assignment = new CustomerProductAssignment
                    {
                        CustomerId = SelectedCustomerGroup.CustomerId,
                        ProductId = productId,
                        ProductListId = SelectedListItem.Id,
                        EffectiveDate = DateTime.Today,
                        ExpiryDate = new DateTime(DateTime.Today.Year, 12, 31),
                        IsActive = true,
                        IsDeleted = false,
                        CreatedDate = DateTime.Now
                    };
                    context.CustomerProductAssignments.Add(assignment);
                }

                await context.SaveChangesAsync();

                // Atamaları yenile
                await LoadAssignmentsAsync();

                // İstatistikleri güncelle
                SelectedCustomerGroup.AssignmentCount = CustomerAssignments.Count;
                OnPropertyChanged(nameof(SelectedCustomerGroup));
                // The total grows by the number of rows actually inserted, 2 in the example above.
                TotalAssignments += newProductIds.Count;

                SuccessMessage = $"'{SelectedListItem.Name}' listesinden {newProductIds.Count} ürün müşteriye atandı.";
                // The panel closes and the selection resets only after a successful save.
                ShowAddListPanel = false;
                SelectedListItem = null;
            }
            finally
            {
                if (context != null) await context.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            SetError("Liste eklenirken hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CloseAddListPanel()
    {
        // Only the panel state is reset; AvailableLists is refilled the next time the panel opens.
        ShowAddListPanel = false;
        SelectedListItem = null;
    }

    #endregion

    #region Navigation Commands

    [RelayCommand]
    private async Task SearchAsync()
    {
        // Searching reloads from the database; the customer filter itself is applied in memory by
        // FilterCustomerGroups.
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // Setting SearchText filters at once through OnSearchTextChanged, and the reload then
        // brings fresh data.
        SearchText = string.Empty;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Same full reload as SearchAsync, keeping the current SearchText.
        await LoadDataAsync();
    }

    #endregion
}
