/*
 * Runs a two-pane customer discount screen. The left pane lists customers with their discount
 * counts, and the right pane lists the selected customer's discounts. A popup editor edits one
 * discount with any number of tiers and shows a live net-price preview. Each database call opens
 * its own short-lived context from the injected factory; LoadCustomerGroupsAsync can also reuse a
 * context passed in by its caller. Changing the selected customer, the type filter or the
 * active-only switch reloads the discount list. Saving, deleting and toggling each write through a
 * fresh context and then reload the affected lists. SaveAsync reads the Editing* fields,
 * IsNewRecord and _editingDiscount, so NewDiscount or EditDiscountAsync must have filled them
 * first.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Müşteri İskontoları Yönetim Ekranı.
/// Firma bazlı grid + Sağda iskonto listesi + Dinamik kademe (N-tier) hesaplama.
/// </summary>
public partial class CustomerDiscountsViewModel : PageViewModel
{
    /// <summary>
    /// Every method creates and disposes its own context, so no tracked entity survives between
    /// calls. The entities bound to the lists are detached snapshots.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _dbContextFactory;
    /// <summary>
    /// Optional; the constructor reads only its CustomerId, and only once.
    /// </summary>
    private readonly CYRIVIA.Desktop.Services.INavigationContext? _navigationContext;
    /// <summary>
    /// Holds the customer to preselect on the first customer-list load. It is cleared once used, so
    /// later reloads do not select it again.
    /// </summary>
    private int? _navigationCustomerId;
    /// <summary>
    /// Set by EditDiscountAsync. In update mode SaveAsync uses only its Id to fetch the row again
    /// in a new context. It keeps its value until the next edit.
    /// </summary>
    private CustomerDiscount? _editingDiscount;

    /// <summary>
    /// Permission code this page reports through the base class override.
    /// </summary>
    public override string? RequiredPermissionCode => "SALES.DISCOUNTS.VIEW";

    #region Sol Panel - Müşteri Listesi

    /// <summary>
    /// Rebuilt as a new collection on every load rather than changed in place.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<CustomerDiscountGroup> _customerGroups = [];

    /// <summary>
    /// Setting this runs OnSelectedCustomerGroupChanged. That handler reloads the right pane and
    /// closes any open editor.
    /// </summary>
    [ObservableProperty]
    private CustomerDiscountGroup? _selectedCustomerGroup;

    /// <summary>
    /// Every change reruns the customer query. Matching is a lowercase contains test on company
    /// name and partner code, so "abc" matches "ABC Ltd".
    /// </summary>
    [ObservableProperty]
    private string _customerSearchText = string.Empty;

    #endregion

    #region Sağ Panel - İskonto Detay

    /// <summary>
    /// Replaced wholesale on each reload. The items come from an AsNoTracking query, so editing
    /// them does not change the database.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<CustomerDiscount> _customerDiscounts = [];

    /// <summary>
    /// Edit, delete, toggle and LoadExclusionsAsync all read this selection. Each one fetches the
    /// row again by Id rather than using this instance's values.
    /// </summary>
    [ObservableProperty]
    private CustomerDiscount? _selectedDiscount;

    /// <summary>
    /// Tabloda gösterilecek kademe sayısı (dinamik). Default 2.
    /// İskontolar yüklenirken mevcut en yüksek kademe sayısına göre set edilir.
    /// </summary>
    [ObservableProperty]
    private int _maxTierCount = 2;

    // Dinamik Kolon Görünürlük Bindingleri
    public bool IsDiscount2Visible => MaxTierCount >= 2;
    /// <summary>
    /// Each flag is recomputed on every read, and OnMaxTierCountChanged raises their notifications.
    /// Only columns up to the fifth have a flag, so a MaxTierCount above five shows no extra
    /// column.
    /// </summary>
    public bool IsDiscount3Visible => MaxTierCount >= 3;
    public bool IsDiscount4Visible => MaxTierCount >= 4;
    public bool IsDiscount5Visible => MaxTierCount >= 5;

    #endregion

    #region Edit Panel - Floating Popup (Tekil/Yeni)

    /// <summary>
    /// Popup visibility. Selecting another customer closes it and resets the form.
    /// </summary>
    [ObservableProperty]
    private bool _showEditPanel;

    /// <summary>
    /// Selects the insert branch (true) or the update branch (false) in SaveAsync.
    /// </summary>
    [ObservableProperty]
    private bool _isNewRecord;

    /// <summary>
    /// Changing this also raises ShowSuccessMessage through OnSuccessMessageChanged.
    /// </summary>
    [ObservableProperty]
    private string? _successMessage;

    /// <summary>
    /// True for any non-null, non-empty message.
    /// </summary>
    public bool ShowSuccessMessage => !string.IsNullOrEmpty(SuccessMessage);
    public bool HasSelectedDiscount => SelectedDiscount != null;

    /// <summary>
    /// Changing this refreshes the product, category and exemption-panel flags. For GENERAL with a
    /// customer selected, it also loads that customer's exclusions.
    /// </summary>
    [ObservableProperty]
    private CustomerDiscountType _editingDiscountType = CustomerDiscountType.GENERAL;

    /// <summary>
    /// SaveAsync requires this only for PRODUCT discounts, but it saves the value for every type.
    /// </summary>
    [ObservableProperty]
    private int? _editingProductId;

    /// <summary>
    /// Required only for CATEGORY discounts; it is saved as-is for the other types.
    /// </summary>
    [ObservableProperty]
    private int? _editingCategoryId;

    /// <summary>
    /// Cascade strategy (.NET enum serileştirmesiyle aynı: Multiply=1, Additive=2, Best=3).
    /// </summary>
    [ObservableProperty]
    private DiscountCascadeStrategy _editingCascadeStrategy = DiscountCascadeStrategy.Multiplicative;

    /// <summary>
    /// SaveAsync copies this and the two quantity bounds to the entity without checking them.
    /// </summary>
    [ObservableProperty]
    private decimal? _editingMaxDiscountPercentage;

    [ObservableProperty]
    private decimal? _editingMinQuantity;

    [ObservableProperty]
    private decimal? _editingMaxQuantity;

    /// <summary>
    /// Defaults to today. SaveAsync rejects DateTime's default value.
    /// </summary>
    [ObservableProperty]
    private DateTime _editingEffectiveDate = DateTime.Today;

    /// <summary>
    /// Defaults to 31 December of the current year. SaveAsync requires a value strictly after the
    /// effective date, so an expiry equal to the effective date is rejected.
    /// </summary>
    [ObservableProperty]
    private DateTime? _editingExpiryDate = new DateTime(DateTime.Today.Year, 12, 31);

    /// <summary>
    /// Defaults to 100. The discount list uses it as the sort key within each discount type.
    /// </summary>
    [ObservableProperty]
    private int _editingPriority = 100;

    [ObservableProperty]
    private bool _editingIsActive = true;

    /// <summary>
    /// Kademe listesi: N adet kademe destekler (dinamik).
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<EditableTier> _editingTiers = [];

    // --- Güvenli Fiyatlandırma Önizleme ---
    [ObservableProperty]
    private decimal _previewListPrice = 100.00m;

    /// <summary>
    /// Set by RecalculatePreview to the net price rounded to two decimals.
    /// </summary>
    [ObservableProperty]
    private decimal _calculatedNetPrice = 100.00m;

    /// <summary>
    /// Derived from the rounded amount, not from the tier percentages directly.
    /// </summary>
    [ObservableProperty]
    private decimal _totalDiscountPercentage;

    [ObservableProperty]
    private decimal _totalDiscountAmount;

    /// <summary>
    /// Holds one row per tier for Multiplicative, one summary row for Additive or BestMatch, and
    /// none when there are no tiers.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<TierCalculationStep> _tierCalculations = [];

    // Dropdown listeleri
    [ObservableProperty]
    private ObservableCollection<Product> _products = [];
    /// <summary>
    /// Holds active categories ordered by name, loaded in LoadDataAsync.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ProductCategory> _categories = [];

    /// <summary>
    /// Combo kutuları için değer / görünen metin listeleri.
    /// </summary>
    public System.Collections.Generic.List<DiscountTypeItem> DiscountTypeItems { get; } = new()
    {
        new() { Value = CustomerDiscountType.GENERAL, DisplayText = "Genel İskonto" },
        new() { Value = CustomerDiscountType.PRODUCT, DisplayText = "Ürün Bazlı İskonto" },
        new() { Value = CustomerDiscountType.CATEGORY, DisplayText = "Kategori Bazlı İskonto" },
        new() { Value = CustomerDiscountType.VOLUME, DisplayText = "Hacim Bazlı İskonto" },
        new() { Value = CustomerDiscountType.CAMPAIGN, DisplayText = "Kampanya İskontosu" },
    };

    /// <summary>
    /// Uses the same display texts as GetCascadeStrategyText.
    /// </summary>
    public System.Collections.Generic.List<CascadeStrategyItem> CascadeStrategyItems { get; } = new()
    {
        new() { Value = DiscountCascadeStrategy.Multiplicative, DisplayText = "Çarpımsal (Kademeli)" },
        new() { Value = DiscountCascadeStrategy.Additive, DisplayText = "Toplamsal" },
        new() { Value = DiscountCascadeStrategy.BestMatch, DisplayText = "En İyi Eşleşme" },
    };

    /// <summary>
    /// Exclusion scope choices. AddExclusionAsync requires a product for Product scope, a category
    /// for Category scope, and neither for All.
    /// </summary>
    public System.Collections.Generic.List<ExclusionScopeItem> ExclusionScopeItems { get; } = new()
    {
        new() { Value = ExclusionScope.Product, DisplayText = "Ürün" },
        new() { Value = ExclusionScope.Category, DisplayText = "Kategori" },
        new() { Value = ExclusionScope.All, DisplayText = "Tümü" },
    };

    // Backward compat — mevcut XAML ComboBox ItemsSource="{Binding DiscountTypes}" expects enum array
    public CustomerDiscountType[] DiscountTypes => Enum.GetValues<CustomerDiscountType>();
    /// <summary>
    /// Like DiscountTypes, these expose every declared enum value, sorted by underlying value, for
    /// views bound to raw enum values.
    /// </summary>
    public DiscountCascadeStrategy[] CascadeStrategies => Enum.GetValues<DiscountCascadeStrategy>();
    public ExclusionScope[] ExclusionScopes => Enum.GetValues<ExclusionScope>();

    #endregion

    #region Statistics

    /// <summary>
    /// Counts every customer shown in the left pane, including those with no discounts. It
    /// therefore follows the search text.
    /// </summary>
    [ObservableProperty]
    private int _totalCustomers;

    /// <summary>
    /// Counts every non-deleted discount in the database regardless of search, so it can disagree
    /// with the pane's contents.
    /// </summary>
    [ObservableProperty]
    private int _totalDiscounts;

    [ObservableProperty]
    private int _productDiscountCount;

    [ObservableProperty]
    private int _generalDiscountCount;

    #endregion

    #region İstisnalar/Exceptions

    /// <summary>
    /// Shared by the standalone exclusions panel and the editor's GENERAL exemption list. Whichever
    /// loader ran last decides its contents.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<CustomerDiscountExclusion> _exclusions = [];

    [ObservableProperty]
    private CustomerDiscountExclusion? _selectedExclusion;

    /// <summary>
    /// Only LoadExclusionsAsync sets this to true.
    /// </summary>
    [ObservableProperty]
    private bool _showExclusionsPanel;

    /// <summary>
    /// Read by both AddExclusionAsync and AddEditingExclusionAsync, and cleared by each after a
    /// successful add.
    /// </summary>
    [ObservableProperty]
    private int? _newExclusionProductId;

    [ObservableProperty]
    private int? _newExclusionCategoryId;

    [ObservableProperty]
    private string? _newExclusionReason;

    /// <summary>
    /// Reset to Product after each successful AddExclusionAsync.
    /// </summary>
    [ObservableProperty]
    private ExclusionScope _newExclusionScope = ExclusionScope.Product;

    #endregion

    #region Filters

    /// <summary>
    /// Null means all discount types.
    /// </summary>
    [ObservableProperty]
    private CustomerDiscountType? _selectedTypeFilter;

    /// <summary>
    /// When true, the discount list shows only active rows. The customer counts ignore activity
    /// either way.
    /// </summary>
    [ObservableProperty]
    private bool _showOnlyActive = true;

    #endregion

    /// <summary>
    /// Title, subtitle and icon name go to the base page. The navigation context is optional, so
    /// the page also works without one.
    /// </summary>
    public CustomerDiscountsViewModel(
        IDbContextFactory<CyriviaDbContext> dbContextFactory,
        CYRIVIA.Desktop.Services.INavigationContext? navigationContext = null) : base(
        "Müşteri İskontoları",
        "N-kademeli dinamik iskonto yönetimi",
        "PercentOutline")
    {
        _dbContextFactory = dbContextFactory;
        // Only the customer id is taken from the context. Nothing here reads it again after
        // construction.
        _navigationContext = navigationContext;

        // Eğer dışarıdan filtreleme geldiyse kaydet
        if (_navigationContext?.CustomerId != null)
        {
            // Kept until LoadCustomerGroupsAsync can select that customer, which needs the loaded
            // list.
            _navigationCustomerId = _navigationContext.CustomerId;
        }

        // The load task is not awaited. The constructor returns at once and the page fills in when
        // the queries finish. Failures are caught inside and reported through ErrorMessage.
        LoadDataAsync();
    }

    /// <summary>
    /// The generated setter calls this only when the selection actually changes.
    /// </summary>
    partial void OnSelectedCustomerGroupChanged(CustomerDiscountGroup? value)
    {
        // Not awaited: the handler returns before the right pane has reloaded.
        LoadCustomerDiscountsAsync();
        // ShowExclusionsPanelForGeneral depends on the selection, which the generated setter does
        // not know about, so its notification is raised by hand.
        OnPropertyChanged(nameof(ShowExclusionsPanelForGeneral)); // Genel İskonto Muaf Ürünler paneli
        // Switching customers discards an open edit, because SaveAsync writes under whichever
        // customer is currently selected.
        if (ShowEditPanel)
        {
            ShowEditPanel = false;
            ResetEditingFields();
        }
    }

    /// <summary>
    /// Called with no context, so LoadCustomerGroupsAsync creates and disposes its own. This runs
    /// on every change of the search text.
    /// </summary>
    partial void OnCustomerSearchTextChanged(string value) => LoadCustomerGroupsAsync();

    /// <summary>
    /// The generated setter notifies only MaxTierCount itself. The four derived visibility flags
    /// are announced here.
    /// </summary>
    partial void OnMaxTierCountChanged(int value)
    {
        OnPropertyChanged(nameof(IsDiscount2Visible));
        OnPropertyChanged(nameof(IsDiscount3Visible));
        OnPropertyChanged(nameof(IsDiscount4Visible));
        OnPropertyChanged(nameof(IsDiscount5Visible));
    }

    partial void OnSuccessMessageChanged(string? value) => OnPropertyChanged(nameof(ShowSuccessMessage));

    /// <summary>
    /// ShowProductField, ShowCategoryField and ShowExclusionsPanelForGeneral are computed from this
    /// value, so each needs an explicit notification.
    /// </summary>
    partial void OnEditingDiscountTypeChanged(CustomerDiscountType value)
    {
        OnPropertyChanged(nameof(ShowProductField));
        OnPropertyChanged(nameof(ShowCategoryField));
        OnPropertyChanged(nameof(ShowExclusionsPanelForGeneral));
        // Runs as a background task. LoadExclusionsForCustomerAsync swallows its own errors, so a
        // failure leaves Exclusions unchanged.
        if (value == CustomerDiscountType.GENERAL && SelectedCustomerGroup != null)
            _ = LoadExclusionsForCustomerAsync(SelectedCustomerGroup.CustomerId);
    }

    /// <summary>
    /// The preview result depends on the strategy, so any strategy change recomputes it
    /// immediately.
    /// </summary>
    partial void OnEditingCascadeStrategyChanged(DiscountCascadeStrategy value)
    {
        RecalculatePreview();
    }

    /// <summary>
    /// Recomputes the preview from the current tiers whenever the sample price changes.
    /// </summary>
    partial void OnPreviewListPriceChanged(decimal value)
    {
        RecalculatePreview();
    }

    /// <summary>
    /// Both filters only narrow the right pane; the customer list and the statistics ignore them.
    /// </summary>
    partial void OnSelectedTypeFilterChanged(CustomerDiscountType? value) => LoadCustomerDiscountsAsync();
    partial void OnShowOnlyActiveChanged(bool value) => LoadCustomerDiscountsAsync();

    /// <summary>
    /// Visible only while the editor's type is PRODUCT.
    /// </summary>
    public bool ShowProductField => EditingDiscountType == CustomerDiscountType.PRODUCT;
    public bool ShowCategoryField => EditingDiscountType == CustomerDiscountType.CATEGORY;
    /// <summary>
    /// The exemption panel needs both a GENERAL type and a selected customer, because exclusions
    /// are stored per customer.
    /// </summary>
    public bool ShowExclusionsPanelForGeneral => EditingDiscountType == CustomerDiscountType.GENERAL && SelectedCustomerGroup != null;

    /// <summary>
    /// Veri Yükleme
    /// </summary>
    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            // Clearing IsLoading in the finally block ensures the busy state ends even when a
            // query throws.
            IsLoading = true;

            // One context serves products, categories and the customer list.
            // LoadCustomerGroupsAsync does not dispose a context it was given, so this using
            // disposes it after all three.
            await using var context = await _dbContextFactory.CreateDbContextAsync();

            // Ürünler
            var products = await context.Set<Product>()
                .AsNoTracking()
                .Where(p => p.IsActive)
                .OrderBy(p => p.ProductCode)
                .ToListAsync();
            // Holds active products ordered by code, read without tracking, for the product combo
            // boxes.
            Products = new ObservableCollection<Product>(products);

            // Kategoriler
            var categories = await context.Set<ProductCategory>()
                .AsNoTracking()
                .Where(c => c.IsActive)
                .OrderBy(c => c.CategoryName)
                .ToListAsync();
            Categories = new ObservableCollection<ProductCategory>(categories);

            // Passing the context makes the customer query reuse this connection.
            await LoadCustomerGroupsAsync(context);
        }
        catch (Exception ex)
        {
            // One failure ends the remaining loads. Collections already assigned keep their new
            // contents.
            ErrorMessage = $"Veri yüklenirken hata oluştu: {ex.Message}";
        }
        finally
        {
            // Set even after a failure, so the page leaves its initial state either way.
            IsDataInitialized = true;
            IsLoading = false;
        }
    }

    /// <summary>
    /// Müşteri Listesi Yükleme
    /// </summary>
    private async Task LoadCustomerGroupsAsync(CyriviaDbContext? providedContext = null)
    {
        try
        {
            // True only when this method created the context. The finally block disposes only in
            // that case and leaves a caller's context to its owner.
            var ownsContext = providedContext == null;
            var context = providedContext ?? await _dbContextFactory.CreateDbContextAsync();
            try
            {
                // This builds an unexecuted query over non-deleted discounts. The search filter
                // and the grouping below are added before anything runs.
                var discounts = context.Set<CustomerDiscount>()
                    .Include(d => d.Customer)
                    .Include(d => d.Product)
                    .Include(d => d.Category)
                    .Include(d => d.Tiers)
                    .Where(d => !d.IsDeleted);

                // Filtre
                if (!string.IsNullOrWhiteSpace(CustomerSearchText))
                {
                    // Lowercasing both the search text and the columns makes the match
                    // case-insensitive in the translated query.
                    var searchText = CustomerSearchText.ToLower();
                    // A customer with discounts is kept only if its name or code matches. The
                    // null-forgiving operators assume both columns are present.
                    discounts = discounts.Where(d =>
                        (d.Customer != null && (d.Customer.CompanyName!.ToLower().Contains(searchText) ||
                         d.Customer.PartnerCode!.ToLower().Contains(searchText))));
                }

                // Groups discounts into one row per customer with type counts. Only GENERAL and
                // PRODUCT get their own counts; other types count only toward TotalCount. For
                // example, one GENERAL and two PRODUCT rows give Total 3, General 1, Product 2,
                // HasGeneralDiscount true. The in-memory sort then orders by total, product count
                // and general count, all descending.
                var rawGroups = await discounts
                    .GroupBy(d => new
                    {
                        d.CustomerId,
                        Code = d.Customer!.PartnerCode,
                        Name = d.Customer!.CompanyName
                    })
                    .Select(g => new
                    {
                        CustomerId = g.Key.CustomerId,
                        CustomerCode = g.Key.Code,
                        CustomerName = g.Key.Name,
                        TotalCount = g.Count(),
                        GeneralCount = g.Count(d => d.DiscountType == CustomerDiscountType.GENERAL),
                        ProductCount = g.Count(d => d.DiscountType == CustomerDiscountType.PRODUCT)
                    })
                    .OrderByDescending(g => g.TotalCount)
                    .ThenBy(g => g.CustomerName)
                    .ToListAsync();

                // Satırları gruba dönüştür ve sırala
                var customerGroups = rawGroups
                    .Select(g => new CustomerDiscountGroup
                    {
                        CustomerId = g.CustomerId,
                        CustomerCode = g.CustomerCode,
                        CustomerName = g.CustomerName,
                        TotalCount = g.TotalCount,
                        GeneralCount = g.GeneralCount,
                        ProductCount = g.ProductCount,
                        HasGeneralDiscount = g.GeneralCount > 0
                    })
                    .OrderByDescending(g => g.TotalCount)
                    .ThenByDescending(g => g.ProductCount)
                    .ThenByDescending(g => g.GeneralCount)
                    .ToList();

                // İskontosu henüz olmayan müşteriler de listelenir ki ilk iskontoları tanımlanabilsin.
                var listedIds = customerGroups.Select(g => g.CustomerId).ToList();
                // Customers absent from listedIds are appended after the grouped ones, ordered by
                // name, with the group's other fields left at their defaults. This includes
                // customers whose only discounts are deleted. The customer must be active, not
                // deleted, and of type Customer or Both.
                var withoutDiscount = context.BusinessPartners.AsNoTracking()
                    .Where(c => c.IsActive && !c.IsDeleted && !listedIds.Contains(c.Id)
                        && (c.PartnerType == BusinessPartnerType.Customer || c.PartnerType == BusinessPartnerType.Both));
                // Applies the same search to these customers, this time guarding null names and
                // codes explicitly.
                if (!string.IsNullOrWhiteSpace(CustomerSearchText))
                {
                    var searchText = CustomerSearchText.ToLower();
                    withoutDiscount = withoutDiscount.Where(c => (c.CompanyName != null && c.CompanyName.ToLower().Contains(searchText))
                        || (c.PartnerCode != null && c.PartnerCode.ToLower().Contains(searchText)));
                }
                // Appending keeps every customer that has discounts ahead of those without.
                customerGroups.AddRange(await withoutDiscount.OrderBy(c => c.CompanyName)
                    .Select(c => new CustomerDiscountGroup { CustomerId = c.Id, CustomerCode = c.PartnerCode, CustomerName = c.CompanyName })
                    .ToListAsync());

                // The left pane gets a new collection, so a selection holding an old instance must
                // be re-pointed below.
                CustomerGroups = new ObservableCollection<CustomerDiscountGroup>(customerGroups);

                // Statistics
                var allDiscounts = context.Set<CustomerDiscount>().Where(d => !d.IsDeleted);
                // These three counts run synchronously as separate queries over all non-deleted
                // discounts. The search and the pane filters do not affect them.
                var totalCount = allDiscounts.Count();
                var generalCount = allDiscounts.Count(d => d.DiscountType == CustomerDiscountType.GENERAL);
                var productCount = allDiscounts.Count(d => d.DiscountType == CustomerDiscountType.PRODUCT);
                // Includes the appended customers that have no discounts.
                var customerCount = customerGroups.Count;

                TotalCustomers = customerCount;
                TotalDiscounts = totalCount;
                GeneralDiscountCount = generalCount;
                ProductDiscountCount = productCount;

                // Seçili müşteri varsa yeniden set et
                var selectedId = SelectedCustomerGroup?.CustomerId;
                // If the selected customer is still listed, the matching object from the new list
                // is assigned. If it is not listed, the old selection stays in place.
                if (selectedId.HasValue)
                {
                    var previousSelected = customerGroups.FirstOrDefault(g => g.CustomerId == selectedId.Value);
                    if (previousSelected != null)
                    {
                        SelectedCustomerGroup = previousSelected;
                    }
                }
                // Bir cari ekranından açıldıysa o müşteri seçili gelir (ilk yüklemede bir kez).
                else if (_navigationCustomerId is int navigationCustomerId)
                {
                    // Cleared before selecting, so the navigation target is applied only once. If
                    // that customer is absent from the list, the selection stays null.
                    _navigationCustomerId = null;
                    SelectedCustomerGroup = customerGroups.FirstOrDefault(g => g.CustomerId == navigationCustomerId);
                }
            }
            finally
            {
                // A context passed in by the caller is left open for its owner to dispose.
                if (ownsContext)
                    await context.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            // The previous customer list and statistics remain if any step throws.
            ErrorMessage = $"Müşteri listesi yüklenirken hata: {ex.Message}";
        }
    }

    /// <summary>
    /// Seçili Müşteri İçin İskontoları Yükleme (Tier'ler ile birlikte)
    /// </summary>
    private async Task LoadCustomerDiscountsAsync()
    {
        // With no customer selected, the existing collection is emptied in place instead of being
        // replaced.
        if (SelectedCustomerGroup == null)
        {
            CustomerDiscounts.Clear();
            return;
        }

        try
        {
            await using var context = await _dbContextFactory.CreateDbContextAsync();
            // Loads only the selected customer's non-deleted discounts, including their tier rows,
            // for the tier count.
            var discounts = context.Set<CustomerDiscount>()
                .Include(d => d.Customer)
                .Include(d => d.Product)
                .Include(d => d.Category)
                .Include(d => d.Tiers)
                .Where(d => d.CustomerId == SelectedCustomerGroup.CustomerId && !d.IsDeleted);

            // Both filters combine with AND. For example, active-only plus PRODUCT leaves only
            // active product discounts.
            if (ShowOnlyActive)
                discounts = discounts.Where(d => d.IsActive);

            // Filters on the nullable filter's value only when one is set.
            if (SelectedTypeFilter.HasValue)
                discounts = discounts.Where(d => d.DiscountType == SelectedTypeFilter.Value);

            // Sorted by the type's underlying value, then by ascending priority.
            var list = await discounts
                .OrderBy(d => d.DiscountType)
                .ThenBy(d => d.Priority)
                .AsNoTracking()
                .ToListAsync();

            // MaxTierCount becomes the widest discount in the list. Each discount counts as the
            // larger of its non-deleted tier rows and its highest positive legacy percentage slot.
            // For example, two tier rows with Discount3Percentage 5 gives 3, and four tier rows
            // gives 4, so MaxTierCount is 4. An empty list yields 1.
            CustomerDiscounts = new ObservableCollection<CustomerDiscount>(list);

            // Tablodaki en yüksek kademe sayısını belirle
            MaxTierCount = list.Count > 0
                ? list.Max(d => Math.Max(
                    d.Tiers.Count(t => !t.IsDeleted),
                    d.Discount3Percentage > 0 ? 3 :
                    d.Discount2Percentage > 0 ? 2 :
                    d.Discount1Percentage > 0 ? 1 : 0))
                : 1;
            // A discount with no tier rows and all legacy percentages at zero yields 0. This floor
            // keeps at least one column visible.
            if (MaxTierCount == 0) MaxTierCount = 1; // Minimum 1 sütun göster
        }
        catch (Exception ex)
        {
            ErrorMessage = $"İskontolar yüklenirken hata: {ex.Message}";
        }
    }

    /// <summary>
    /// Yeni İskonto Ekleme Modu
    /// </summary>
    [RelayCommand]
    private void NewDiscount()
    {
        // SaveAsync writes the new discount under the selected customer, so a customer must be
        // chosen first.
        if (SelectedCustomerGroup == null)
        {
            ErrorMessage = "Lütfen önce sol panelden müşteri seçin!";
            return;
        }

        // Resetting clears the old tiers before the single default tier is added. It also sets the
        // type back to GENERAL, which may start an exclusions load.
        ResetEditingFields();

        // Default 1 kademeli
        EditingTiers.Add(new EditableTier
        {
            TierSequence = 1,
            TierName = "Kademe 1",
            DiscountPercentage = 0m
        });

        // Marks the insert path; SaveAsync does not read _editingDiscount when inserting.
        IsNewRecord = true;
        ShowEditPanel = true;
        SuccessMessage = null;
        ErrorMessage = null;
        // With one 0% tier, the preview shows the list price unchanged.
        RecalculatePreview();
    }

    /// <summary>
    /// İskonto Düzenleme Modu
    /// </summary>
    [RelayCommand]
    private async Task EditDiscountAsync()
    {
        // No selection means nothing to edit and no message is shown.
        if (SelectedDiscount == null)
            return;

        // This context is disposed in the finally block. The loaded entity stays referenced in
        // _editingDiscount, but only its Id is used afterwards.
        var context = await _dbContextFactory.CreateDbContextAsync();
        try
        {
            // Reads the row fresh instead of using the list's detached copy, so the form shows the
            // current database values.
            var discount = await context.Set<CustomerDiscount>()
                .Include(d => d.Customer)
                .Include(d => d.Product)
                .Include(d => d.Category)
                .Include(d => d.Tiers)
                .Where(d => d.Id == SelectedDiscount.Id)
                .FirstOrDefaultAsync();

            // The row may have been removed since the list was loaded.
            if (discount == null)
            {
                ErrorMessage = "Kayıt bulunamadı!";
                return;
            }

            _editingDiscount = discount;

            // Formu doldur
            EditingDiscountType = discount.DiscountType;
            // Assigning the type above may already have started a background exclusions load for
            // GENERAL discounts.
            EditingProductId = discount.ProductId;
            EditingCategoryId = discount.CategoryId;
            // This assignment runs RecalculatePreview against the previous form's tiers. The call
            // at the end recomputes once the new tiers are in place.
            EditingCascadeStrategy = discount.CascadeStrategy;
            EditingMaxDiscountPercentage = discount.MaxDiscountPercentage;
            EditingMinQuantity = discount.MinQuantity;
            EditingMaxQuantity = discount.MaxQuantity;
            EditingEffectiveDate = discount.EffectiveDate;
            EditingExpiryDate = discount.ExpiryDate;
            EditingPriority = discount.Priority;
            EditingIsActive = discount.IsActive;

            // Kademeleri çek
            EditingTiers.Clear();
            // Tier rows take precedence over the legacy percentage columns. They are copied in
            // sequence order.
            if (discount.Tiers.Any())
            {
                var sortedTiers = discount.Tiers.OrderBy(t => t.TierSequence);
                foreach (var t in sortedTiers)
                {
                    // A missing tier name falls back to "Kademe" plus the sequence number.
                    EditingTiers.Add(new EditableTier
                    {
                        Id = t.Id,
                        TierSequence = t.TierSequence,
                        TierName = t.TierName ?? $"Kademe {t.TierSequence}",
                        DiscountPercentage = t.DiscountPercentage
                    });
                }
            }
            else
            {
                // Backward compatibility: CustomerDiscountTier yoksa CustomerDiscount yüzdelerinden oluştur
                if (discount.Discount1Percentage > 0)
                    EditingTiers.Add(new EditableTier { TierSequence = 1, TierName = "Kademe 1", DiscountPercentage = discount.Discount1Percentage });
                // Only positive legacy percentages become tiers, and each keeps its slot number.
                // For example, Discount1 at 0 and Discount2 at 10 yields a single tier numbered 2.
                if (discount.Discount2Percentage > 0)
                    EditingTiers.Add(new EditableTier { TierSequence = 2, TierName = "Kademe 2", DiscountPercentage = discount.Discount2Percentage });
                if (discount.Discount3Percentage > 0)
                    EditingTiers.Add(new EditableTier { TierSequence = 3, TierName = "Kademe 3", DiscountPercentage = discount.Discount3Percentage });
            }

            // Guarantees that the editor always opens with at least one tier.
            if (!EditingTiers.Any())
                EditingTiers.Add(new EditableTier { TierSequence = 1, TierName = "Kademe 1", DiscountPercentage = 0m });

            // Marks the update path for SaveAsync, which will fetch the row again using
            // _editingDiscount's Id.
            IsNewRecord = false;
            ShowEditPanel = true;
            SuccessMessage = null;
            ErrorMessage = null;
            RecalculatePreview();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"İskonto yüklenirken hata oluştu: {ex.Message}";
        }
        finally
        {
            // Disposed on every path, including the early return when no row is found.
            context.Dispose();
        }
    }

    /// <summary>
    /// Kaydet (INSERT veya UPDATE)
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            // Validasyon
            if (SelectedCustomerGroup == null) { ErrorMessage = "Müşteri seçimi zorunludur!"; return; }
            // Checks run in order and stop at the first failure, leaving the form open with
            // ErrorMessage set.
            if (EditingDiscountType == CustomerDiscountType.PRODUCT && !EditingProductId.HasValue)
            { ErrorMessage = "Ürün bazlı iskonto için ürün seçimi zorunludur!"; return; }
            if (EditingDiscountType == CustomerDiscountType.CATEGORY && !EditingCategoryId.HasValue)
            { ErrorMessage = "Kategori bazlı iskonto için kategori seçimi zorunludur!"; return; }
            // Rejects the DateTime default value.
            if (EditingEffectiveDate == default)
            { ErrorMessage = "Başlangıç tarihi zorunludur!"; return; }
            if (!EditingExpiryDate.HasValue)
            { ErrorMessage = "Bitiş tarihi zorunludur!"; return; }
            // The expiry must be strictly later. Effective 1 March with expiry 1 March is
            // rejected; expiry 2 March passes.
            if (EditingExpiryDate.Value <= EditingEffectiveDate)
            { ErrorMessage = "Bitiş tarihi başlangıç tarihinden sonra olmalıdır!"; return; }

            // Each tier must lie between 0 and 100 inclusive. A tier of 100.5 stops the save,
            // while 0 and 100 are accepted.
            foreach (var tier in EditingTiers)
            {
                if (tier.DiscountPercentage < 0 || tier.DiscountPercentage > 100)
                { ErrorMessage = $"Kademe {tier.TierSequence} iskonto oranı 0-100 arasında olmalıdır!"; return; }
            }

            await using var context = await _dbContextFactory.CreateDbContextAsync();
            // Both branches write this id. Selecting another customer closes the editor, which
            // keeps it equal to the customer the form was opened for.
            var customerId = SelectedCustomerGroup.CustomerId;

            // Inserting creates the discount and then its tier rows. Updating replaces the fields
            // and swaps the tier rows.
            if (IsNewRecord)
            {
                // Genel iskonto: müşteri başına sadece 1 tane (tek paylaşılan satır)
                if (EditingDiscountType == CustomerDiscountType.GENERAL)
                {
                    // Allows at most one non-deleted GENERAL discount per customer. Soft-deleted
                    // ones do not block a new one.
                    var existing = await context.Set<CustomerDiscount>()
                        .AnyAsync(d => d.CustomerId == customerId && d.DiscountType == CustomerDiscountType.GENERAL && !d.IsDeleted);
                    if (existing) { ErrorMessage = "Bu müşteri için zaten genel iskonto tanımlı! Mevcut iskontoyu düzenleyin."; return; }
                }

                // The new entity takes every Editing* field. Its legacy percentages and tier rows
                // are filled in next.
                var discount = new CustomerDiscount
                {
                    CustomerId = customerId,
                    DiscountType = EditingDiscountType,
                    ProductId = EditingProductId,
                    CategoryId = EditingCategoryId,
                    CascadeStrategy = EditingCascadeStrategy,
                    MaxDiscountPercentage = EditingMaxDiscountPercentage,
                    MinQuantity = EditingMinQuantity,
                    MaxQuantity = EditingMaxQuantity,
                    EffectiveDate = EditingEffectiveDate,
                    ExpiryDate = EditingExpiryDate,
                    Priority = EditingPriority,
                    IsActive = EditingIsActive
                };

                // Backward compatibility Discount 1-3
                var sortedTiers = EditingTiers.OrderBy(t => t.TierSequence).ToList();
                // The legacy columns mirror the first three tiers by sequence, and missing slots
                // get 0. Tiers of 10 and 5 store 10, 5 and 0. A fourth tier exists only as a tier
                // row.
                discount.Discount1Percentage = sortedTiers.ElementAtOrDefault(0)?.DiscountPercentage ?? 0m;
                discount.Discount2Percentage = sortedTiers.ElementAtOrDefault(1)?.DiscountPercentage ?? 0m;
                discount.Discount3Percentage = sortedTiers.ElementAtOrDefault(2)?.DiscountPercentage ?? 0m;

                // Tier rows are not attached to the entity here. They are added separately once
                // the generated key exists.
                context.Set<CustomerDiscount>().Add(discount);
                // The first save produces discount.Id, which each tier row needs as DiscountId. If
                // the second save fails, the discount row remains without tier rows.
                await context.SaveChangesAsync(); // Discount Id üret

                // Yeni Tierlar
                foreach (var t in EditingTiers)
                {
                    // Copies each form tier's sequence, name and percentage. The form tier's Id is
                    // not used.
                    context.Set<CustomerDiscountTier>().Add(new CustomerDiscountTier
                    {
                        DiscountId = discount.Id,
                        TierSequence = t.TierSequence,
                        TierName = t.TierName,
                        DiscountPercentage = t.DiscountPercentage
                    });
                }
                await context.SaveChangesAsync();

                // The form is closed and the lists reload after the branch.
                SuccessMessage = "İskonto tanımı başarıyla eklendi!";
            }
            else
            {
                // If no discount was loaded for editing, the id is null, no row matches, and the
                // "not found" message is shown.
                var editingDiscountId = _editingDiscount?.Id;
                // This query is tracked, so the changes below are written by SaveChangesAsync.
                var discount = await context.Set<CustomerDiscount>()
                    .Include(d => d.Tiers)
                    .Where(d => d.Id == editingDiscountId)
                    .FirstOrDefaultAsync();

                // Covers both a missing id and a row removed since the form was opened.
                if (discount == null) { ErrorMessage = "Kayıt bulunamadı!"; return; }

                // Genel iskonto: başka bir kayda taşınmıyorsa kontrol gereksiz
                // (zaten mevcut kayıt düzenlendiği için duplicate olmaz)
                if (EditingDiscountType == CustomerDiscountType.GENERAL && discount.DiscountType != CustomerDiscountType.GENERAL)
                {
                    // Mevcut kaydın tipi değişiyor → başka bir Genel kayıt var mı?
                    var existing = await context.Set<CustomerDiscount>()
                        .AnyAsync(d => d.CustomerId == customerId && d.DiscountType == CustomerDiscountType.GENERAL
                            && d.Id != discount.Id && !d.IsDeleted);
                    // The GENERAL uniqueness check applies only when the type changes to GENERAL,
                    // and it excludes the row itself.
                    if (existing) { ErrorMessage = "Bu müşteri için zaten genel iskonto tanımlı!"; return; }
                }

                // Every editable field is overwritten, including the customer id.
                discount.CustomerId = customerId;
                discount.DiscountType = EditingDiscountType;
                discount.ProductId = EditingProductId;
                discount.CategoryId = EditingCategoryId;
                discount.CascadeStrategy = EditingCascadeStrategy;
                discount.MaxDiscountPercentage = EditingMaxDiscountPercentage;
                discount.MinQuantity = EditingMinQuantity;
                discount.MaxQuantity = EditingMaxQuantity;
                discount.EffectiveDate = EditingEffectiveDate;
                discount.ExpiryDate = EditingExpiryDate;
                discount.Priority = EditingPriority;
                discount.IsActive = EditingIsActive;

                // Sync backward compatibility 1-3
                var sortedTiers = EditingTiers.OrderBy(t => t.TierSequence).ToList();
                // Keeps the legacy columns in step with the edited tiers, using the same rule as
                // the insert branch.
                discount.Discount1Percentage = sortedTiers.ElementAtOrDefault(0)?.DiscountPercentage ?? 0m;
                discount.Discount2Percentage = sortedTiers.ElementAtOrDefault(1)?.DiscountPercentage ?? 0m;
                discount.Discount3Percentage = sortedTiers.ElementAtOrDefault(2)?.DiscountPercentage ?? 0m;

                // Eski tier kayıtlarını sil → yenileri ekle
                context.Set<CustomerDiscountTier>().RemoveRange(discount.Tiers);

                // Yeni kademe ekle
                foreach (var t in EditingTiers)
                {
                    // The existing tier rows are marked for removal above and replaced by new
                    // rows, so tier ids change on every update.
                    context.Set<CustomerDiscountTier>().Add(new CustomerDiscountTier
                    {
                        DiscountId = discount.Id,
                        TierSequence = t.TierSequence,
                        TierName = t.TierName,
                        DiscountPercentage = t.DiscountPercentage
                    });
                }

                // A single save commits the field changes, the tier removals and the new tiers
                // together.
                await context.SaveChangesAsync();
                SuccessMessage = "İskonto tanımı başarıyla güncellendi!";
            }

            // The form fields are not reset here. The customer list reloads first because its
            // counts may have changed, then the discount list reloads.
            ShowEditPanel = false;
            await LoadCustomerGroupsAsync();
            await LoadCustomerDiscountsAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Kayıt sırasında hata oluştu: {ex.Message}";
        }
    }

    /// <summary>
    /// Düzenlemeyi İptal Et
    /// </summary>
    [RelayCommand]
    private void CancelEdit()
    {
        // Clears both messages so the closed editor leaves no stale notice behind.
        ShowEditPanel = false;
        ResetEditingFields();
        SuccessMessage = null;
        ErrorMessage = null;
    }

    /// <summary>
    /// Sil (Soft Delete)
    /// </summary>
    [RelayCommand]
    private async Task DeleteAsync()
    {
        // Silently does nothing when no discount is selected.
        if (SelectedDiscount == null) return;

        try
        {
            await using var context = await _dbContextFactory.CreateDbContextAsync();
            // Includes the tier rows so they can be soft-deleted together with the discount.
            var discount = await context.Set<CustomerDiscount>()
                .Include(d => d.Tiers)
                .Where(d => d.Id == SelectedDiscount.Id)
                .FirstOrDefaultAsync();

            if (discount == null) { ErrorMessage = "Kayıt bulunamadı!"; return; }

            // Only a flag is set, and the row stays in the database. The customer queries skip
            // flagged discounts, so a customer left with none moves to the discount-free part of
            // the list.
            discount.IsDeleted = true;
            foreach (var tier in discount.Tiers)
            {
                tier.IsDeleted = true;
            }
            
            await context.SaveChangesAsync();

            SuccessMessage = "İskonto tanımı başarıyla silindi!";
            // The selection is cleared before reloading, because the deleted row will not return.
            SelectedDiscount = null;

            // Both lists reload because the customer's counts change.
            await LoadCustomerGroupsAsync();
            await LoadCustomerDiscountsAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Silme sırasında hata oluştu: {ex.Message}";
        }
    }

    /// <summary>
    /// Aktif/Pasif Toggle
    /// </summary>
    [RelayCommand]
    private async Task ToggleActiveAsync()
    {
        // Silently does nothing when no discount is selected.
        if (SelectedDiscount == null) return;

        try
        {
            await using var context = await _dbContextFactory.CreateDbContextAsync();
            var discount = await context.Set<CustomerDiscount>()
                .Where(d => d.Id == SelectedDiscount.Id)
                .FirstOrDefaultAsync();

            if (discount == null) { ErrorMessage = "Kayıt bulunamadı!"; return; }

            // Flips the stored value rather than the list copy's value, so the result follows the
            // database.
            discount.IsActive = !discount.IsActive;
            await context.SaveChangesAsync();

            SuccessMessage = discount.IsActive ? "İskonto aktif edildi!" : "İskonto pasif edildi!";
            // Only the discount list reloads, because the customer counts do not look at IsActive.
            await LoadCustomerDiscountsAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Durum değiştirme sırasında hata oluştu: {ex.Message}";
        }
    }

    /// <summary>
    /// Kademe Ekle
    /// </summary>
    [RelayCommand]
    private void AddTier()
    {
        // Assumes the sequences run from 1 to n. With three tiers, the new one is number 4 and
        // named "Kademe 4".
        var nextSeq = EditingTiers.Count + 1;
        EditingTiers.Add(new EditableTier
        {
            TierSequence = nextSeq,
            TierName = $"Kademe {nextSeq}",
            DiscountPercentage = 0m
        });
        // Recomputes the preview, although the new 0% tier does not change the net price.
        RecalculatePreview();
    }

    /// <summary>
    /// Kademe Sil
    /// </summary>
    [RelayCommand]
    private void RemoveTier(EditableTier tier)
    {
        // A null parameter or the last remaining tier is ignored, so at least one tier always
        // stays.
        if (tier == null || EditingTiers.Count <= 1) return; // En az 1 tane kalsın

        EditingTiers.Remove(tier);
        
        // Sequencelerini yeniden düzenle
        int seq = 1;
        // Renumbers in sequence order and overwrites the names. Removing tier 2 of three makes the
        // old tier 3 become "Kademe 2", and custom names are lost.
        foreach (var t in EditingTiers.OrderBy(x => x.TierSequence))
        {
            t.TierSequence = seq++;
            t.TierName = $"Kademe {t.TierSequence}";
        }

        // Recomputes the preview because a tier is gone and the remaining ones were renumbered.
        RecalculatePreview();
    }

    /// <summary>
    /// C# seviyesinde Kademeli Iskonto Önizlemesi (Preview Calculation)
    /// </summary>
    private void RecalculatePreview()
    {
        // Rebuilds the breakdown rows from scratch on every call.
        TierCalculations.Clear();
        // With no tiers, or a strategy not handled below, the net price stays at the list price.
        decimal currentPrice = PreviewListPrice;

        // Tiers are applied in sequence order, which matters only for Multiplicative.
        var sortedTiers = EditingTiers.OrderBy(t => t.TierSequence).ToList();

        switch (EditingCascadeStrategy)
        {
            // Each tier discounts the price left by the previous one. At 100 with 10% then 5%, the
            // price goes 100 to 90 (10 off), then to 85.50 (4.50 off). That is 14.5% in total, not
            // 15%.
            case DiscountCascadeStrategy.Multiplicative:
                foreach (var tier in sortedTiers)
                {
                    var before = currentPrice;
                    var rate = tier.DiscountPercentage / 100m;
                    var amount = currentPrice * rate;
                    // Equivalent to subtracting amount; the price never goes below zero because
                    // each rate is at most 100%.
                    currentPrice = currentPrice * (1 - rate);

                    TierCalculations.Add(new TierCalculationStep
                    {
                        TierName = tier.TierName ?? $"Kademe {tier.TierSequence}",
                        Percentage = tier.DiscountPercentage,
                        BeforePrice = before,
                        DiscountAmount = amount,
                        AfterPrice = currentPrice
                    });
                }
                break;

            // The percentages are summed and applied once to the list price. At 100 with 10% and
            // 5%, 15 is taken off and the net price is 85.
            case DiscountCascadeStrategy.Additive:
                var sumPercentage = sortedTiers.Sum(t => t.DiscountPercentage);
                var totalAmount = PreviewListPrice * (sumPercentage / 100m);
                // The tier validation bounds each rate but not the sum. Sums above 100 would give
                // a negative preview price.
                currentPrice = PreviewListPrice - totalAmount;

                // A single summary row replaces the per-tier breakdown.
                TierCalculations.Add(new TierCalculationStep
                {
                    TierName = $"Toplam İskonto",
                    Percentage = sumPercentage,
                    BeforePrice = PreviewListPrice,
                    DiscountAmount = totalAmount,
                    AfterPrice = currentPrice
                });
                break;

            // Only the largest single tier applies. Tiers of 10, 25 and 5 give 25 off 100, so the
            // net price is 75. On a tie the stable sort keeps the lower sequence.
            case DiscountCascadeStrategy.BestMatch:
                var bestTier = sortedTiers.OrderByDescending(t => t.DiscountPercentage).FirstOrDefault();
                // An empty tier list adds no row and leaves the list price.
                if (bestTier != null)
                {
                    var amount = PreviewListPrice * (bestTier.DiscountPercentage / 100m);
                    currentPrice = PreviewListPrice - amount;

                    TierCalculations.Add(new TierCalculationStep
                    {
                        TierName = "En İyi: " + bestTier.TierName,
                        Percentage = bestTier.DiscountPercentage,
                        BeforePrice = PreviewListPrice,
                        DiscountAmount = amount,
                        AfterPrice = currentPrice
                    });
                }
                break;
        }

        // Rounded to two decimals before the amount and percentage are derived from it.
        CalculatedNetPrice = Math.Round(currentPrice, 2);
        // Taken from the rounded net price, so the amount and net price always add up to the list
        // price.
        TotalDiscountAmount = Math.Round(PreviewListPrice - CalculatedNetPrice, 2);
        // A zero list price would divide by zero, so the percentage is 0 in that case. Otherwise
        // 14.50 off 100 gives 14.50%.
        TotalDiscountPercentage = PreviewListPrice > 0 
            ? Math.Round((TotalDiscountAmount / PreviewListPrice) * 100m, 2) 
            : 0m;
    }

    // =====================================================
    // EXCLUSIONS/İSTİSNALAR METHODS
    // =====================================================

    /// <summary>
    /// İstisnaları Yükle (sağ panel 'İstisnalar' butonu)
    /// </summary>
    [RelayCommand]
    private async Task LoadExclusionsAsync()
    {
        // Prefers the selected discount's customer and falls back to the selected customer group.
        var customerId = SelectedDiscount?.CustomerId ?? SelectedCustomerGroup?.CustomerId;
        // A missing or non-positive id stops here with a message.
        if (!customerId.HasValue || customerId.Value <= 0)
        {
            ErrorMessage = "Lütfen listeden müşteri seçin!";
            return;
        }

        try
        {
            await using var context = await _dbContextFactory.CreateDbContextAsync();
            // Loads active, non-deleted exclusions ordered by scope. Within a scope they are
            // ordered by product code, and rows without a product sort as an empty string, so they
            // come first.
            var exclusions = await context.Set<CustomerDiscountExclusion>()
                .Include(e => e.Customer)
                .Include(e => e.Product)
                .Include(e => e.Category)
                .Where(e => e.CustomerId == customerId && e.IsActive && !e.IsDeleted)
                .OrderBy(e => e.Scope)
                .ThenBy(e => e.Product != null ? e.Product.ProductCode : "")
                .AsNoTracking()
                .ToListAsync();

            // Replacing the collection also changes what the editor's exemption list shows.
            Exclusions = new ObservableCollection<CustomerDiscountExclusion>(exclusions);
            // This is the only place the standalone exclusions panel is opened.
            ShowExclusionsPanel = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"İstisnalar yüklenirken hata oluştu: {ex.Message}";
        }
    }

    /// <summary>
    /// İstisnaları Yükle (Edit Panel Filter içinden çağırılabilir)
    /// </summary>
    private async Task LoadExclusionsForCustomerAsync(int customerId)
    {
        // Same query as LoadExclusionsAsync, but for a given customer and without opening the
        // panel.
        try
        {
            await using var context = await _dbContextFactory.CreateDbContextAsync();
            var exclusions = await context.Set<CustomerDiscountExclusion>()
                .Include(e => e.Customer)
                .Include(e => e.Product)
                .Include(e => e.Category)
                .Where(e => e.CustomerId == customerId && e.IsActive && !e.IsDeleted)
                .OrderBy(e => e.Scope)
                .ThenBy(e => e.Product != null ? e.Product.ProductCode : "")
                .AsNoTracking()
                .ToListAsync();

            // The catch below ignores any failure, so Exclusions keeps its previous contents.
            Exclusions = new ObservableCollection<CustomerDiscountExclusion>(exclusions);
        }
        catch
        {
            // Muaf liste yüklenemezse sessizce geç
        }
    }

    /// <summary>
    /// İstisna Ekle
    /// </summary>
    [RelayCommand]
    private async Task AddExclusionAsync()
    {
        // Exclusions are stored per customer, so a customer must be selected.
        if (SelectedCustomerGroup == null)
        {
            ErrorMessage = "Müşteri seçimi zorunludur!";
            return;
        }

        // Product scope needs a product. The All scope needs neither a product nor a category.
        if (NewExclusionScope == ExclusionScope.Product && !NewExclusionProductId.HasValue)
        {
            ErrorMessage = "Ürün bazlı istisna için ürün seçimi zorunludur!";
            return;
        }

        // Category scope needs a category.
        if (NewExclusionScope == ExclusionScope.Category && !NewExclusionCategoryId.HasValue)
        {
            ErrorMessage = "Kategori bazlı istisna için kategori seçimi zorunludur!";
            return;
        }

        try
        {
            await using var context = await _dbContextFactory.CreateDbContextAsync();
            
            // Only the id that matches the scope is stored. If a product was chosen and the scope
            // is then switched to Category, only the category id is saved.
            var exclusion = new CustomerDiscountExclusion
            {
                CustomerId = SelectedCustomerGroup.CustomerId,
                Scope = NewExclusionScope,
                ProductId = NewExclusionScope == ExclusionScope.Product ? NewExclusionProductId : null,
                CategoryId = NewExclusionScope == ExclusionScope.Category ? NewExclusionCategoryId : null,
                EffectiveDate = DateTime.Today,
                Reason = NewExclusionReason,
                IsActive = true
            };

            // The new exclusion starts active and takes effect from today.
            context.Set<CustomerDiscountExclusion>().Add(exclusion);
            await context.SaveChangesAsync();

            // Clear input
            NewExclusionProductId = null;
            NewExclusionCategoryId = null;
            NewExclusionReason = null;
            NewExclusionScope = ExclusionScope.Product;

            SuccessMessage = "İstisna başarıyla eklendi!";
            // Reloads through the command path, which also opens the exclusions panel.
            await LoadExclusionsAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"İstisna eklenirken hata oluştu: {ex.Message}";
        }
    }

    /// <summary>
    /// İstisna Kaldır
    /// </summary>
    [RelayCommand]
    private async Task RemoveExclusionAsync()
    {
        // Silently does nothing when no exclusion is selected.
        if (SelectedExclusion == null) return;

        try
        {
            await using var context = await _dbContextFactory.CreateDbContextAsync();
            // Fetched again by Id, because the list items are untracked.
            var exclusion = await context.Set<CustomerDiscountExclusion>()
                .Where(e => e.Id == SelectedExclusion.Id)
                .FirstOrDefaultAsync();

            if (exclusion == null) { ErrorMessage = "İstisna bulunamadı!"; return; }

            // Soft delete; the loaders skip flagged rows.
            exclusion.IsDeleted = true;
            await context.SaveChangesAsync();

            SuccessMessage = "İstisna kaldırıldı!";
            // Reloads and keeps the panel open.
            await LoadExclusionsAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"İstisna kaldırılırken hata oluştu: {ex.Message}";
        }
    }

    /// <summary>
    /// İstisna Panel'ini Kapat
    /// </summary>
    [RelayCommand]
    private void CloseExclusions()
    {
        // Hides the panel and empties the collection in place.
        ShowExclusionsPanel = false;
        // This also empties the editor's exemption list, because both views share the collection.
        Exclusions.Clear();
    }

    // Edit panel'deki 'Muaf Ürün Ekle' butonu için yardımcı komutlar
    [RelayCommand]
    private async Task AddEditingExclusionAsync()
    {
        // Exemptions belong to the selected customer, so one must be chosen.
        if (SelectedCustomerGroup == null)
        {
            ErrorMessage = "Önce müşteri seçimi yapınız!";
            return;
        }

        // This path adds product exemptions only, so a product is required.
        if (!NewExclusionProductId.HasValue)
        {
            ErrorMessage = "Muaf edilecek ürün seçimi zorunludur!";
            return;
        }

        try
        {
            await using var context = await _dbContextFactory.CreateDbContextAsync();

            // Aynı müşteri-ürün kombinasyonu varsa tekrar ekleme
            var dupe = await context.Set<CustomerDiscountExclusion>()
                .AnyAsync(e => e.CustomerId == SelectedCustomerGroup.CustomerId
                    && e.ProductId == NewExclusionProductId
                    && e.IsActive && !e.IsDeleted);
            // The duplicate test matches active, non-deleted rows by customer and product id,
            // whatever their scope.
            if (dupe)
            {
                ErrorMessage = "Bu ürün zaten muaf listesinde!";
                return;
            }

            // Always uses Product scope, today's date and a fixed reason text.
            var exclusion = new CustomerDiscountExclusion
            {
                CustomerId = SelectedCustomerGroup.CustomerId,
                Scope = ExclusionScope.Product,
                ProductId = NewExclusionProductId,
                EffectiveDate = DateTime.Today,
                Reason = "Genel iskonto muafiyeti",
                IsActive = true
            };

            context.Set<CustomerDiscountExclusion>().Add(exclusion);
            await context.SaveChangesAsync();

            // Clear input (product dropdown resetle)
            NewExclusionProductId = null;

            SuccessMessage = "Ürün muaf listesine eklendi!";
            // Reloads through the silent loader, which leaves ShowExclusionsPanel unchanged.
            await LoadExclusionsForCustomerAsync(SelectedCustomerGroup.CustomerId);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Muaf ürün eklenirken hata oluştu: {ex.Message}";
        }
    }

    /// <summary>
    /// Takes the exclusion as a command parameter rather than reading SelectedExclusion, so each
    /// row can carry its own remove button.
    /// </summary>
    [RelayCommand]
    private async Task RemoveEditingExclusionAsync(CustomerDiscountExclusion exclusion)
    {
        // A null parameter is ignored.
        if (exclusion == null) return;

        try
        {
            await using var context = await _dbContextFactory.CreateDbContextAsync();
            var exc = await context.Set<CustomerDiscountExclusion>()
                .Where(e => e.Id == exclusion.Id)
                .FirstOrDefaultAsync();

            if (exc == null) { ErrorMessage = "Muafiyet bulunamadı!"; return; }

            // Soft delete, as in RemoveExclusionAsync.
            exc.IsDeleted = true;
            await context.SaveChangesAsync();

            SuccessMessage = "Ürün muaf listesinden kaldırıldı!";
            // Skips the reload if the selection was cleared in the meantime.
            if (SelectedCustomerGroup != null)
                await LoadExclusionsForCustomerAsync(SelectedCustomerGroup.CustomerId);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Muafiyet kaldırılırken hata oluştu: {ex.Message}";
        }
    }

    /// <summary>
    /// Filtreleri Temizle
    /// </summary>
    [RelayCommand]
    private void ClearFilters()
    {
        // Each assignment fires its change handler only if the value actually changes. The search
        // text reloads the customers, and the other two reload the discount list.
        CustomerSearchText = string.Empty;
        SelectedTypeFilter = null;
        ShowOnlyActive = true;
    }

    /// <summary>
    /// Yenile
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Clears the selection and both messages before reloading everything.
        SelectedDiscount = null;
        SuccessMessage = null;
        ErrorMessage = null;
        // Reloads products, categories and the customer list in one context.
        await LoadDataAsync();
    }

    /// <summary>
    /// Formatter (Iskonto Tipi)
    /// </summary>
    public string GetDiscountTypeText(CustomerDiscountType type)
    {
        // Unlisted values fall back to the enum member's name.
        return type switch
        {
            CustomerDiscountType.GENERAL => "Genel",
            CustomerDiscountType.PRODUCT => "Ürün Bazlı",
            CustomerDiscountType.CATEGORY => "Kategori Bazlı",
            CustomerDiscountType.VOLUME => "Hacim Bazlı",
            CustomerDiscountType.CAMPAIGN => "Kampanya",
            _ => type.ToString()
        };
    }

    /// <summary>
    /// Formatter (Kademeleme Stratejisi)
    /// </summary>
    public string GetCascadeStrategyText(DiscountCascadeStrategy strategy)
    {
        // Returns the same texts as CascadeStrategyItems, falling back to the enum member's name.
        return strategy switch
        {
            DiscountCascadeStrategy.Multiplicative => "Çarpımsal (Kademeli)",
            DiscountCascadeStrategy.Additive => "Toplamsal",
            DiscountCascadeStrategy.BestMatch => "En İyi Eşleşme",
            _ => strategy.ToString()
        };
    }

    /// <summary>
    /// Formatter (İstisna Kapsamı)
    /// </summary>
    public string GetExclusionScopeText(ExclusionScope scope)
    {
        // Returns the same texts as ExclusionScopeItems, falling back to the enum member's name.
        return scope switch
        {
            ExclusionScope.Product => "Ürün",
            ExclusionScope.Category => "Kategori",
            ExclusionScope.All => "Tümü",
            _ => scope.ToString()
        };
    }

    /// <summary>
    /// Restores the field-initializer defaults. Setting the type fires its handler, and setting the
    /// strategy can recompute the preview from the tiers still present at that point.
    /// </summary>
    private void ResetEditingFields()
    {
        EditingDiscountType = CustomerDiscountType.GENERAL;
        EditingProductId = null;
        EditingCategoryId = null;
        EditingCascadeStrategy = DiscountCascadeStrategy.Multiplicative;
        EditingMaxDiscountPercentage = null;
        EditingMinQuantity = null;
        EditingMaxQuantity = null;
        EditingEffectiveDate = DateTime.Today;
        EditingExpiryDate = new DateTime(DateTime.Today.Year, 12, 31);
        EditingPriority = 100;
        EditingIsActive = true;
        EditingTiers.Clear();
        // Clearing the breakdown after the tiers removes any rows that the strategy handler just
        // built from the old tiers.
        TierCalculations.Clear();
        // If the price was not already 100, its handler recalculates against the now-empty tier
        // list. The explicit values below cover the case where no handler fires.
        PreviewListPrice = 100.00m;
        CalculatedNetPrice = 100.00m;
        TotalDiscountPercentage = 0m;
        TotalDiscountAmount = 0m;
    }
}
