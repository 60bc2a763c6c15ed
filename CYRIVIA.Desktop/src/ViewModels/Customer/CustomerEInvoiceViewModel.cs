/*
 * Drives a customer e-invoice settings page. Each load reads customer-type partners (Customer or
 * Both) from a new database context, applies the server-side filters and paging to fill Items, and
 * loads the active customers into a side panel that is filtered in memory with Turkish-insensitive
 * search. Selecting an item loads its e-invoice profiles (PK labels). Commands edit the partner's
 * e-invoice flags, add, edit or delete profiles, and set one default per document type; an
 * E-Fatura default alias is also copied onto the partner. Every write saves through its own
 * context and then reloads, and snapshots taken when an edit starts back the unsaved-change
 * checks.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Helpers;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;

namespace CYRIVIA.Desktop.ViewModels.Customer;

/// <summary>
/// Müşteri E-Fatura/Gartevia Ayarları sayfası ViewModel'i
/// E-Fatura kullanıcı durumu, E-Arşiv, E-İrsaliye, Senaryo yönetimi
/// </summary>
public partial class CustomerEInvoiceViewModel : PageViewModel
{
    /// <summary>
    /// Each operation creates and disposes its own context. Rows loaded for display are untracked,
    /// so every save looks the entity up again by Id instead of reusing the displayed instance.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Shared navigation state. The constructor reads it once, NavigateBack and ClearFiltersAsync
    /// clear it, and NavigateToPage writes the source page into it before leaving.
    /// </summary>
    private readonly Services.INavigationContext _navigationContext;
    /// <summary>
    /// MainViewModel is resolved from this provider at navigation time rather than injected. If it
    /// cannot be resolved, the navigation call is skipped.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    #region Observable Properties

    /// <summary>
    /// Holds only the rows of the current page. Each load replaces the whole collection instead of
    /// editing it.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<CustomerEInvoiceItem> _items = new();

    /// <summary>
    /// A change runs OnSelectedItemChanged, which reloads Profiles for the new row or empties them
    /// when the value is null.
    /// </summary>
    [ObservableProperty]
    private CustomerEInvoiceItem? _selectedItem;

    /// <summary>
    /// A copy made by EditEInvoiceSettings. SaveAsync writes back only its e-invoice fields, so
    /// fields left unset on the copy never reach the database.
    /// </summary>
    [ObservableProperty]
    private BusinessPartner _editingEntity = new();

    [ObservableProperty]
    private bool _isEditing;

    /// <summary>
    /// Filters on the server against company name, partner code and tax number. CustomerSearchText,
    /// by contrast, only filters the side panel in memory.
    /// </summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string? _successMessage;

    // Filtreler
    [ObservableProperty]
    private string? _selectedInvoiceTypeFilter;

    /// <summary>
    /// Null means no filter; true or false keeps only partners whose IsEInvoiceUser matches. It is
    /// combined with the type filter, so "E-Arşiv" with true matches nothing.
    /// </summary>
    [ObservableProperty]
    private bool? _filterEInvoiceUser;

    // E-Fatura Etiketleri (PK Etiketleri)
    [ObservableProperty]
    private ObservableCollection<BusinessPartnerEInvoiceProfile> _profiles = new();

    /// <summary>
    /// The profile that EditProfile, DeleteProfileAsync and SetProfileAsDefaultAsync act on.
    /// </summary>
    [ObservableProperty]
    private BusinessPartnerEInvoiceProfile? _selectedProfile;

    /// <summary>
    /// For a new profile this very instance is added to the context. For an existing one it is a
    /// copy, and its values are moved onto the tracked row.
    /// </summary>
    [ObservableProperty]
    private BusinessPartnerEInvoiceProfile _editingProfile = new();

    /// <summary>
    /// The summary counters below cover all customer-type partners, ignoring every filter and
    /// IsActive. They are recomputed at the end of each load.
    /// </summary>
    [ObservableProperty]
    private int _totalCustomers;

    [ObservableProperty]
    private int _eInvoiceUsers;

    [ObservableProperty]
    private int _eArchiveUsers;

    [ObservableProperty]
    private int _eDespatchUsers;

    [ObservableProperty]
    private int _paperInvoiceUsers;
    
    [ObservableProperty]
    private bool _isEditingProfile;

    /// <summary>
    /// SaveProfileAsync uses this flag to choose between inserting EditingProfile and updating the
    /// row with the same Id.
    /// </summary>
    [ObservableProperty]
    private bool _isNewProfile;

    // Müşteri Listesi (Sol Panel)
    [ObservableProperty]
    private ObservableCollection<BusinessPartner> _customers = new();

    /// <summary>
    /// Rebuilt by UpdateFilteredCustomers from Customers whenever the list or CustomerSearchText
    /// changes.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<BusinessPartner> _filteredCustomers = new();

    /// <summary>
    /// Assigning through the property resets to page one and starts a load (see
    /// OnSelectedCustomerChanged). Code that only rebinds the selection assigns the backing field
    /// and raises PropertyChanged itself.
    /// </summary>
    [ObservableProperty]
    private BusinessPartner? _selectedCustomer;

    [ObservableProperty]
    private string _customerSearchText = string.Empty;

    // Sayfalama
    [ObservableProperty]
    private int _currentPage = 1;

    /// <summary>
    /// The number of rows fetched per page. TotalPages and the Skip/Take in LoadDataAsync both
    /// depend on it.
    /// </summary>
    [ObservableProperty]
    private int _pageSize = 100;

    /// <summary>
    /// The number of rows matching all filters before paging. It is set by LoadDataAsync, and a
    /// change also refreshes TotalPages.
    /// </summary>
    [ObservableProperty]
    private int _filteredCount;

    /// <summary>
    /// Never below 1. For example, 250 rows at 100 per page gives ceil(2.5) = 3, 0 rows gives
    /// Max(1, 0) = 1, and a PageSize of 0 or less gives 1.
    /// </summary>
    public int TotalPages => PageSize > 0 ? Math.Max(1, (int)Math.Ceiling((double)FilteredCount / PageSize)) : 1;

    // Navigasyon filtresi
    private int? _navigationCustomerId;

    /// <summary>
    /// The display name of the customer the page was opened for. It is shown while
    /// HasNavigationFilter is true.
    /// </summary>
    [ObservableProperty]
    private string? _filterCustomerName;

    [ObservableProperty]
    private bool _hasNavigationFilter;

    // Geri butonu için kaynak sayfa
    private Type? _sourcePageType;
    
    #endregion

    /// <summary>
    /// The permission code that PageViewModel checks for this page.
    /// </summary>
    public override string RequiredPermissionCode => "CUST.EINVOICE.VIEW";

    /// <summary>
    /// Reads the navigation context once. The filter values are written to backing fields, so no
    /// change handlers or notifications run during construction.
    /// </summary>
    public CustomerEInvoiceViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        Services.INavigationContext navigationContext,
        IServiceProvider serviceProvider) : base("E-Fatura Ayarları", "E-Fatura, E-Arşiv ve E-İrsaliye yönetimi", "FileDocument")
    {
        _contextFactory = contextFactory;
        _navigationContext = navigationContext;
        _serviceProvider = serviceProvider;

        // Navigasyon filtresi varsa uygula
        if (_navigationContext.CustomerId.HasValue)
        {
            // LoadDataAsync uses this Id to narrow the query to this single customer until
            // ClearFiltersAsync resets it.
            _navigationCustomerId = _navigationContext.CustomerId;
            _filterCustomerName = _navigationContext.CustomerName;
            _hasNavigationFilter = true;
        }

        // Captured even when there is no customer filter. NavigateBack falls back to
        // CustomersViewModel when it is null.
        _sourcePageType = _navigationContext.SourcePageType;
    }

    #region Navigation Commands

    /// <summary>
    /// Geri dön - üst anasayfa menüsünden geldiyse müşteriler sayfasına
    /// </summary>
    [RelayCommand]
    private void NavigateBack()
    {
        var targetPageType = _sourcePageType ?? typeof(CustomersViewModel);
        
        // Navigasyon verilerini temizle
        _navigationContext.Clear();
        
        // The shared context is cleared before the switch, so the target page opens without the
        // customer filter this page received.
        var mainViewModel = _serviceProvider.GetService(typeof(MainViewModel)) as MainViewModel;
        mainViewModel?.NavigateTo(targetPageType, null, false);
    }

    /// <summary>
    /// Müşteri filtreleme helper'ı
    /// </summary>
    private void UpdateFilteredCustomers()
    {
        // The current selection is kept so it stays in the filtered list while the user types a
        // term that excludes it, and so it can be matched again afterwards.
        var currentSelection = SelectedCustomer;
        
        // Türkçe karakterlere duyarsız normalize edilmiş arama
        var searchTerm = TurkishSearch.Normalize(CustomerSearchText);
        var list = new List<BusinessPartner>();
        
        foreach (var customer in Customers)
        {
            // A customer is kept when the normalized term is blank, when its name or code contains
            // the term after normalization, or when it is the very instance currently selected
            // (reference equality).
            if (string.IsNullOrWhiteSpace(searchTerm) ||
                TurkishSearch.NormalizedContains(customer.CompanyName, searchTerm) ||
                TurkishSearch.NormalizedContains(customer.PartnerCode, searchTerm) ||
                customer == currentSelection)
            {
                list.Add(customer);
            }
        }
        
        // A new collection replaces the old one, so bindings get one change notification instead
        // of one per item.
        FilteredCustomers = new ObservableCollection<BusinessPartner>(list);
        
        if (currentSelection != null)
        {
            // The selection is matched again by Id in the new list. The backing field is set
            // directly so OnSelectedCustomerChanged does not start a reload. PropertyChanged is
            // raised by hand so the view picks up the new instance.
            var found = FilteredCustomers.FirstOrDefault(c => c.Id == currentSelection.Id);
            if (found != null)
            {
                _selectedCustomer = found;
                OnPropertyChanged(nameof(SelectedCustomer));
            }
        }
    }
    
    #endregion

    #region Commands

    /// <summary>
    /// Reloads everything in order: builds the filtered partner query, counts it, fetches one page
    /// with profiles into Items, reloads the side-panel customers, recomputes the summary counters,
    /// then rebinds SelectedCustomer. IsLoading is true throughout, and errors go to SetError.
    /// </summary>
    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            // A fresh context per load, disposed at the end of the method, so nothing is tracked
            // between loads.
            await using var context = await _contextFactory.CreateDbContextAsync();
            
            // The base set is Customer or Both partner types. Unlike the side-panel list, it does
            // not require IsActive.
            var query = context.BusinessPartners
                .AsNoTracking()
                .Where(p => (p.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Customer || p.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Both));

            // Navigasyon filtresi (tek müşteri)
            if (_navigationCustomerId.HasValue)
            {
                // When the page was opened for one customer, every other filter applies only
                // within that single row.
                query = query.Where(p => p.Id == _navigationCustomerId.Value);
            }

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Runs on the server. TaxNumber is checked for null first because the column may
                // be empty.
                query = query.Where(p => p.CompanyName.Contains(SearchText) ||
                                         p.PartnerCode.Contains(SearchText) ||
                                         (p.TaxNumber != null && p.TaxNumber.Contains(SearchText)));
            }

            // Null, empty or "Tümü" means no type filter. A label the switch does not know falls
            // to the default case and leaves the query unchanged.
            if (!string.IsNullOrEmpty(SelectedInvoiceTypeFilter) && SelectedInvoiceTypeFilter != "Tümü")
            {
                // The categories follow GetInvoiceTypeText. E-Fatura means the flag is set;
                // E-Arşiv means no flag and an EArsiv scenario; Kağıt Fatura means no flag and any
                // other scenario. E-İrsaliye uses its own flag, so it can overlap the others.
                query = SelectedInvoiceTypeFilter switch
                {
                    "E-Fatura" => query.Where(p => p.IsEInvoiceUser),
                    "E-Arşiv" => query.Where(p => !p.IsEInvoiceUser && p.DefaultEInvoiceScenario == EInvoiceScenario.EArsiv),
                    "E-İrsaliye" => query.Where(p => p.IsEDespatchUser),
                    "Kağıt Fatura" => query.Where(p => !p.IsEInvoiceUser && p.DefaultEInvoiceScenario != EInvoiceScenario.EArsiv),
                    _ => query
                };
            }

            if (FilterEInvoiceUser.HasValue)
            {
                query = query.Where(p => p.IsEInvoiceUser == FilterEInvoiceUser.Value);
            }

            // Toplam sayı
            var totalCount = await query.CountAsync();
            // Set before the page is fetched, so TotalPages is already updated. The page then
            // skips (CurrentPage - 1) * PageSize rows; page 3 at 100 per page skips 200 and takes
            // 100, ordered by company name.
            FilteredCount = totalCount;

            // Pagination
            var customers = await query
                .Include(p => p.EInvoiceProfiles)
                .OrderBy(p => p.CompanyName)
                .Skip((CurrentPage - 1) * PageSize)
                .Take(PageSize)
                .ToListAsync();
            
            // ProfileCount comes from the included profiles of each row. DefaultAlias is read from
            // the partner's own EInvoiceAlias, not from a profile.
            Items = new ObservableCollection<CustomerEInvoiceItem>(
                customers.Select(bp => new CustomerEInvoiceItem
                {
                    Customer = bp,
                    InvoiceTypeText = GetInvoiceTypeText(bp),
                    ProfileCount = bp.EInvoiceProfiles.Count,
                    DefaultAlias = bp.EInvoiceAlias
                })
            );

            // Müşteri listesini yükle
            var allCustomers = await context.BusinessPartners
                .AsNoTracking()
                .Where(p => (p.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Customer || p.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Both) && p.IsActive)
                .OrderBy(p => p.CompanyName)
                .ToListAsync();

            // The side panel always gets the full active customer list, unpaged and unaffected by
            // the page filters.
            Customers = new ObservableCollection<BusinessPartner>(allCustomers);
            // Runs after Customers is replaced, so the side-panel filter applies to the fresh
            // instances.
            UpdateFilteredCustomers();

            // Özet
            TotalCustomers = await context.BusinessPartners.CountAsync(p => (p.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Customer || p.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Both));
            // Each counter is a separate COUNT query using the same category rules as the type
            // filter. The E-İrsaliye count can overlap the other three.
            EInvoiceUsers = await context.BusinessPartners.CountAsync(p => (p.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Customer || p.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Both) && p.IsEInvoiceUser);
            EArchiveUsers = await context.BusinessPartners.CountAsync(p => (p.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Customer || p.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Both) && !p.IsEInvoiceUser && 
                p.DefaultEInvoiceScenario == EInvoiceScenario.EArsiv);
            EDespatchUsers = await context.BusinessPartners.CountAsync(p => (p.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Customer || p.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Both) && p.IsEDespatchUser);
            PaperInvoiceUsers = await context.BusinessPartners.CountAsync(p => (p.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Customer || p.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Both) && !p.IsEInvoiceUser && 
                p.DefaultEInvoiceScenario != EInvoiceScenario.EArsiv);

            // Seçili müşteriyi yeni yüklenen listedeki kayıtla eşle
            var savedCustomerId = SelectedCustomer?.Id;
            // Customers was replaced with new instances, so the selection is matched again by Id.
            // The backing field is set to avoid OnSelectedCustomerChanged starting another load.
            if (savedCustomerId.HasValue)
            {
                var found = allCustomers.FirstOrDefault(c => c.Id == savedCustomerId.Value);
                if (found != null)
                {
                    _selectedCustomer = found;
                    OnPropertyChanged(nameof(SelectedCustomer));
                }
            }
        }
        catch (Exception ex)
        {
            // A failure partway through leaves whatever was already assigned. For example, Items
            // may be updated while the counters keep their old values.
            SetError($"Müşteriler yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Starts the profile load without awaiting it. Errors are sent to SetError, and the false
    /// argument is passed through to SafeFireAndForget unchanged.
    /// </summary>
    partial void OnSelectedItemChanged(CustomerEInvoiceItem? value)
    {
        LoadCustomerProfilesAsync().SafeFireAndForget(ex => SetError(ex.Message), false);
    }
    
    /// <summary>
    /// The IsLoading guard keeps this handler from starting a load while one is running.
    /// Assignments made during a load use the backing field anyway.
    /// </summary>
    partial void OnSelectedCustomerChanged(BusinessPartner? value)
    {
        // Müşteri seçildiğinde listeyi yeniden yükle
        if (!IsLoading)
        {
            CurrentPage = 1;
            // The returned task is discarded. LoadDataAsync catches its own exceptions and reports
            // them through SetError.
            _ = LoadDataCommand.ExecuteAsync(null);
        }
    }
    
    partial void OnCustomerSearchTextChanged(string value)
    {
        UpdateFilteredCustomers();
    }
    
    /// <summary>
    /// TotalPages is computed rather than stored, so its change has to be announced whenever
    /// FilteredCount changes.
    /// </summary>
    partial void OnFilteredCountChanged(int value)
    {
        OnPropertyChanged(nameof(TotalPages));
    }

    /// <summary>
    /// Loads the profiles of SelectedItem, with default profiles first and then by alias. A null
    /// selection empties the list without opening a context.
    /// </summary>
    private async Task LoadCustomerProfilesAsync()
    {
        if (SelectedItem == null)
        {
            Profiles = new ObservableCollection<BusinessPartnerEInvoiceProfile>();
            return;
        }

        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            
            // The selected customer's Id is read when the query runs. A selection change during
            // the await has its own load queued by OnSelectedItemChanged.
            var profiles = await context.Set<BusinessPartnerEInvoiceProfile>()
                .AsNoTracking()
                .Where(p => p.BusinessPartnerId == SelectedItem.Customer.Id)
                .OrderByDescending(p => p.IsDefault)
                .ThenBy(p => p.Alias)
                .ToListAsync();

            Profiles = new ObservableCollection<BusinessPartnerEInvoiceProfile>(profiles);
        }
        catch (Exception ex)
        {
            // Unlike the other loads, this one does not touch IsLoading, so it can run alongside a
            // LoadDataAsync in progress.
            SetError($"Profiller yüklenirken hata: {ex.Message}");
        }
    }
    
    [RelayCommand]
    private async Task SearchAsync()
    {
        // Re-runs the load with the current filters and keeps the current page number.
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // Changing CustomerSearchText immediately runs UpdateFilteredCustomers on the old list.
        SearchText = string.Empty;
        CustomerSearchText = string.Empty;
        SelectedInvoiceTypeFilter = null;
        FilterEInvoiceUser = null;
        // Assigning through the property runs OnSelectedCustomerChanged. When not loading, that
        // resets the page and starts its own load before the one at the end of this method.
        SelectedCustomer = null;
        
        // Navigasyon filtresini temizle
        FilterCustomerName = null;
        HasNavigationFilter = false;
        _navigationCustomerId = null;
        // The shared context is cleared as well, so pages opened later do not inherit the customer
        // filter.
        _navigationContext.Clear();
        
        CurrentPage = 1;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task FilterByTypeAsync(string type)
    {
        // The type label comes from the command parameter, and any value from InvoiceTypeFilters
        // is accepted. The page number is left as it is.
        SelectedInvoiceTypeFilter = type;
        await LoadDataAsync();
    }

    [RelayCommand]
    private void EditEInvoiceSettings()
    {
        // Works on the row selected in the grid, not on SelectedCustomer. Without a selected row
        // it does nothing.
        if (SelectedItem == null) return;

        var s = SelectedItem.Customer;
        // Only the identity and e-invoice fields are copied. SaveAsync writes back a subset of
        // these, so the other partner fields cannot be changed from here.
        EditingEntity = new BusinessPartner
        {
            Id = s.Id,
            PartnerCode = s.PartnerCode,
            CompanyName = s.CompanyName,
            TaxNumber = s.TaxNumber,
            TaxOffice = s.TaxOffice,
            IsEInvoiceUser = s.IsEInvoiceUser,
            IsEDespatchUser = s.IsEDespatchUser,
            DefaultEInvoiceScenario = s.DefaultEInvoiceScenario,
            EInvoiceAlias = s.EInvoiceAlias,
            EInvoiceStartDate = s.EInvoiceStartDate,
            EInvoiceAliasUpdateDate = s.EInvoiceAliasUpdateDate
        };

        IsEditing = true;
        // The snapshot is taken from the fresh copy, so HasUnsavedChanges compares against the
        // values at the moment editing started.
        CaptureSettingsSnapshot();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // The partner is found again by Id in the new context. If it is gone, nothing is
            // written and no success message is set, but the editor still closes and the data
            // reloads.
            var entity = await context.BusinessPartners.FindAsync(EditingEntity.Id);
            if (entity != null)
            {
                entity.IsEInvoiceUser = EditingEntity.IsEInvoiceUser;
                entity.IsEDespatchUser = EditingEntity.IsEDespatchUser;
                entity.DefaultEInvoiceScenario = EditingEntity.DefaultEInvoiceScenario;
                entity.EInvoiceAlias = EditingEntity.EInvoiceAlias;
                entity.EInvoiceStartDate = EditingEntity.EInvoiceStartDate;
                // The alias update date is set to local time on every save, even when the alias
                // itself did not change.
                entity.EInvoiceAliasUpdateDate = DateTime.Now;

                await context.SaveChangesAsync();
                SuccessMessage = "E-Fatura ayarları başarıyla güncellendi.";
            }

            IsEditing = false;
            // LoadDataAsync clears IsLoading in its own finally, so the page is briefly not
            // loading before this method's finally runs.
            await LoadDataAsync();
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
    private void CancelEdit()
    {
        IsEditing = false;
        // The editor gets a blank entity so the next edit cannot show this customer's values.
        EditingEntity = new BusinessPartner();
        ClearError();
    }

    #endregion

    #region Profile Commands

    [RelayCommand]
    private void NewProfile()
    {
        // A customer row must be selected, because the new profile takes its BusinessPartnerId
        // from it.
        if (SelectedItem == null)
        {
            SetError("Lütfen önce bir müşteri seçin!");
            return;
        }

        // Defaults to a PK alias for E-Fatura with today's date. It becomes the default only when
        // the loaded Profiles list is empty; for example, a customer's first profile starts as
        // default and a second does not.
        EditingProfile = new BusinessPartnerEInvoiceProfile
        {
            BusinessPartnerId = SelectedItem.Customer.Id,
            AliasType = "PK",
            DocumentType = EDocumentType.EInvoice,
            RegisterDate = DateTime.Now,
            IsDefault = Profiles.Count == 0
        };
        IsNewProfile = true;
        IsEditingProfile = true;
        CaptureProfileSnapshot();
    }

    [RelayCommand]
    private void EditProfile()
    {
        if (SelectedProfile == null) return;

        // A detached copy, so cancelling leaves SelectedProfile and the list untouched.
        EditingProfile = new BusinessPartnerEInvoiceProfile
        {
            Id = SelectedProfile.Id,
            BusinessPartnerId = SelectedProfile.BusinessPartnerId,
            Alias = SelectedProfile.Alias,
            AliasType = SelectedProfile.AliasType,
            IntegratorName = SelectedProfile.IntegratorName,
            RegisterDate = SelectedProfile.RegisterDate,
            DeleteDate = SelectedProfile.DeleteDate,
            IsDefault = SelectedProfile.IsDefault,
            DocumentType = SelectedProfile.DocumentType
        };
        IsNewProfile = false;
        IsEditingProfile = true;
        CaptureProfileSnapshot();
    }

    [RelayCommand]
    private async Task SaveProfileAsync()
    {
        try
        {
            // Checked before any database work or IsLoading change. A blank or whitespace alias
            // stops the save with an error.
            if (string.IsNullOrWhiteSpace(EditingProfile.Alias))
            {
                SetError("PK Etiketi (Alias) boş olamaz!");
                return;
            }

            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            if (IsNewProfile)
            {
                // The edited instance itself is inserted. The success message is set before
                // SaveChangesAsync, and a later failure is reported through SetError.
                context.Set<BusinessPartnerEInvoiceProfile>().Add(EditingProfile);
                SuccessMessage = "Profil başarıyla eklendi.";
            }
            else
            {
                // If the row no longer exists, nothing is changed, but the update message is still
                // shown and the rest of the save runs.
                var existing = await context.Set<BusinessPartnerEInvoiceProfile>().FindAsync(EditingProfile.Id);
                if (existing != null)
                {
                    existing.Alias = EditingProfile.Alias;
                    existing.AliasType = EditingProfile.AliasType;
                    existing.IntegratorName = EditingProfile.IntegratorName;
                    existing.RegisterDate = EditingProfile.RegisterDate;
                    existing.DeleteDate = EditingProfile.DeleteDate;
                    existing.IsDefault = EditingProfile.IsDefault;
                    existing.DocumentType = EditingProfile.DocumentType;
                }
                SuccessMessage = "Profil başarıyla güncellendi.";
            }

            // Bu belge tipi için varsayılan etiket işaretlendiyse, aynı tipteki diğerlerinin varsayılan işaretini kaldır
            if (EditingProfile.IsDefault)
            {
                // Only profiles of the same partner and document type lose their default mark.
                // Defaults of other document types stay as they are.
                var others = await context.Set<BusinessPartnerEInvoiceProfile>()
                    .Where(p => p.BusinessPartnerId == EditingProfile.BusinessPartnerId &&
                                p.DocumentType == EditingProfile.DocumentType &&
                                p.Id != EditingProfile.Id)
                    .ToListAsync();
                
                foreach (var other in others)
                {
                    other.IsDefault = false;
                }

                // E-Fatura varsayılan PK etiketini müşteriye yansıt
                var business = await context.BusinessPartners.FindAsync(EditingProfile.BusinessPartnerId);
                // Only an E-Fatura default is copied onto the partner as EInvoiceAlias, with the
                // update date set to local time.
                if (business != null && EditingProfile.DocumentType == EDocumentType.EInvoice)
                {
                    business.EInvoiceAlias = EditingProfile.Alias;
                    business.EInvoiceAliasUpdateDate = DateTime.Now;
                }
            }

            // A single SaveChangesAsync commits the profile, the cleared defaults and the partner
            // alias together.
            await context.SaveChangesAsync();
            IsEditingProfile = false;
            // Profiles reload first for the open customer, then the full page reload refreshes
            // ProfileCount and DefaultAlias in Items.
            await LoadCustomerProfilesAsync();
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Profil kaydedilirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CancelProfileEdit()
    {
        IsEditingProfile = false;
        // A blank profile clears the form so the next edit starts from nothing.
        EditingProfile = new BusinessPartnerEInvoiceProfile();
        ClearError();
    }

    [RelayCommand]
    private async Task DeleteProfileAsync()
    {
        // Needs a selected profile, and asks for confirmation with a yes/no message box before
        // anything is deleted.
        if (SelectedProfile == null) return;

        var result = System.Windows.MessageBox.Show(
            $"'{SelectedProfile.Alias}' profilini silmek istediğinizden emin misiniz?",
            "Silme Onayı",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        if (result != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;

            await using var context = await _contextFactory.CreateDbContextAsync();
            // Found again by Id in the new context. Only this row is removed; the partner's
            // EInvoiceAlias and the IsDefault marks of other profiles are not changed.
            var profile = await context.Set<BusinessPartnerEInvoiceProfile>().FindAsync(SelectedProfile.Id);
            if (profile != null)
            {
                context.Set<BusinessPartnerEInvoiceProfile>().Remove(profile);
                await context.SaveChangesAsync();
                SuccessMessage = "Profil başarıyla silindi.";
            }

            // Only the profile list reloads, so the ProfileCount shown in Items stays the same
            // until the next LoadDataAsync.
            await LoadCustomerProfilesAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Marks the selected profile as the only default of its document type. For example, with
    /// E-Fatura A (default), E-Fatura B and E-Arşiv C (default), choosing B clears A, sets B, and
    /// leaves C as it is.
    /// </summary>
    [RelayCommand]
    private async Task SetProfileAsDefaultAsync()
    {
        if (SelectedProfile == null) return;

        try
        {
            IsLoading = true;
            
            await using var context = await _contextFactory.CreateDbContextAsync();
            
            // Varsayılan yalnızca AYNI belge tipi içinde değiştirilir.
            // Örn: yeni E-Arşiv varsayılanı, mevcut E-Fatura varsayılanını düşürmez.
            var profiles = await context.Set<BusinessPartnerEInvoiceProfile>()
                .Where(p => p.BusinessPartnerId == SelectedProfile.BusinessPartnerId &&
                            p.DocumentType == SelectedProfile.DocumentType)
                .ToListAsync();
            
            foreach (var profile in profiles)
            {
                // One pass sets every profile of the type: true only for the matching Id, false
                // for all others, which keeps one default per type.
                profile.IsDefault = profile.Id == SelectedProfile.Id;
            }

            // As in SaveProfileAsync, only an E-Fatura default is copied onto the partner's
            // EInvoiceAlias.
            var business = await context.BusinessPartners.FindAsync(SelectedProfile.BusinessPartnerId);
            if (business != null && SelectedProfile.DocumentType == EDocumentType.EInvoice)
            {
                // E-Fatura varsayılan PK etiketini müşteriye yansıt
                business.EInvoiceAlias = SelectedProfile.Alias;
                business.EInvoiceAliasUpdateDate = DateTime.Now;
            }
            
            await context.SaveChangesAsync();
            
            SuccessMessage = "Varsayılan profil ayarlandı.";
            await LoadCustomerProfilesAsync();
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"İşlem sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    #endregion

    #region GİB Entegrasyonu

    [RelayCommand]
    private async Task QueryGibMukellefAsync()
    {
        if (SelectedItem == null)
        {
            SetError("Lütfen önce bir müşteri seçin!");
            return;
        }

        if (string.IsNullOrWhiteSpace(SelectedItem.Customer.TaxNumber))
        {
            SetError("Müşterinin vergi numarası tanımlı değil!");
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();

            await Task.Delay(1000); // Simüle edilmiş bekleme
            
            System.Windows.MessageBox.Show(
                $"GİB Mükellef Sorgulama\n\n" +
                $"VKN/TCKN: {SelectedItem.Customer.TaxNumber}\n" +
                $"Firma: {SelectedItem.Customer.CompanyName}\n\n" +
                $"Bu özellik GİB API entegrasyonu gerektirir.\n" +
                $"Gartevia veya başka bir entegratör üzerinden\n" +
                $"mükellef listesi çekilebilir.",
                "GİB Mükellef Sorgulama",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            SetError($"GİB sorgusu sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadDataAsync();
    }

    #endregion

    #region Profile Summary Commands

    [RelayCommand]
    private async Task MarkAsEInvoiceUserAsync()
    {
        if (SelectedItem == null) return;

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();
            var entity = await context.BusinessPartners.FindAsync(SelectedItem.Customer.Id);
            if (entity != null)
            {
                entity.IsEInvoiceUser = true;
                entity.DefaultEInvoiceScenario = EInvoiceScenario.Commercial;
                entity.EInvoiceStartDate = DateTime.Now;
                await context.SaveChangesAsync();
                SuccessMessage = $"{entity.CompanyName} E-Fatura mükellefi olarak işaretlendi.";
            }
            await LoadDataAsync();
        }
        catch (Exception ex) { SetError($"İşlem sırasında hata: {ex.Message}"); }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task MarkAsEArchiveUserAsync()
    {
        if (SelectedItem == null) return;

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();
            var entity = await context.BusinessPartners.FindAsync(SelectedItem.Customer.Id);
            if (entity != null)
            {
                entity.IsEInvoiceUser = false;
                entity.DefaultEInvoiceScenario = EInvoiceScenario.EArsiv;
                await context.SaveChangesAsync();
                SuccessMessage = $"{entity.CompanyName} E-Arşiv mükellefi olarak işaretlendi.";
            }
            await LoadDataAsync();
        }
        catch (Exception ex) { SetError($"İşlem sırasında hata: {ex.Message}"); }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task MarkAsPaperInvoiceUserAsync()
    {
        if (SelectedItem == null) return;

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();
            var entity = await context.BusinessPartners.FindAsync(SelectedItem.Customer.Id);
            if (entity != null)
            {
                entity.IsEInvoiceUser = false;
                entity.IsEDespatchUser = false;
                entity.DefaultEInvoiceScenario = EInvoiceScenario.Basic;
                entity.EInvoiceAlias = null;
                await context.SaveChangesAsync();
                SuccessMessage = $"{entity.CompanyName} Kağıt Fatura mükellefi olarak işaretlendi.";
            }
            await LoadDataAsync();
        }
        catch (Exception ex) { SetError($"İşlem sırasında hata: {ex.Message}"); }
        finally { IsLoading = false; }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// The labels here must match the cases in the LoadDataAsync switch, because any other label
    /// leaves the query unfiltered. A new array is created on each read.
    /// </summary>
    public string[] InvoiceTypeFilters => new[] { "Tümü", "E-Fatura", "E-Arşiv", "E-İrsaliye", "Kağıt Fatura" };

    /// <summary>
    /// The flag takes precedence over the scenario. For example, an e-invoice user with the EArsiv
    /// scenario still shows "E-Fatura". The e-despatch flag is not considered.
    /// </summary>
    public static string GetInvoiceTypeText(BusinessPartner customer)
    {
        if (customer.IsEInvoiceUser) return "E-Fatura";
        if (customer.DefaultEInvoiceScenario == EInvoiceScenario.EArsiv) return "E-Arşiv";
        return "Kağıt Fatura";
    }

    /// <summary>
    /// Values without a Turkish label fall back to the enum name.
    /// </summary>
    public static string GetScenarioText(EInvoiceScenario scenario) => scenario switch
    {
        EInvoiceScenario.Commercial => "Ticari Fatura",
        EInvoiceScenario.Basic => "Temel Fatura",
        EInvoiceScenario.Export => "İhracat Faturası",
        EInvoiceScenario.YolcuBeraberi => "Yolcu Beraberi",
        EInvoiceScenario.EArsiv => "E-Arşiv",
        _ => scenario.ToString()
    };

    public static string GetDocumentTypeText(EDocumentType type) => type switch
    {
        EDocumentType.EInvoice => "E-Fatura",
        EDocumentType.EDespatch => "E-İrsaliye",
        EDocumentType.EArchive => "E-Arşiv",
        EDocumentType.EProducerReceipt => "E-Müstahsil",
        EDocumentType.ESelfEmploymentReceipt => "E-SMM",
        _ => type.ToString()
    };

    /// <summary>
    /// Both arrays are created by Enum.GetValues on each read and list every value in declaration
    /// order.
    /// </summary>
    public EInvoiceScenario[] EInvoiceScenarios => Enum.GetValues<EInvoiceScenario>();
    public EDocumentType[] EDocumentTypes => Enum.GetValues<EDocumentType>();

    #endregion

    #region Pagination Commands

    [RelayCommand]
    private async Task FirstPageAsync()
    {
        // Each paging command checks its bound before reloading, so a click that would not move
        // the page does no database work.
        if (CurrentPage != 1) { CurrentPage = 1; await LoadDataAsync(); }
    }

    [RelayCommand]
    private async Task PreviousPageAsync()
    {
        if (CurrentPage > 1) { CurrentPage--; await LoadDataAsync(); }
    }

    [RelayCommand]
    private async Task NextPageAsync()
    {
        // The bound uses TotalPages from the last load's FilteredCount, not a new count.
        if (CurrentPage < TotalPages) { CurrentPage++; await LoadDataAsync(); }
    }

    [RelayCommand]
    private async Task LastPageAsync()
    {
        // Jumps straight to the computed last page; for example, with 250 rows at 100 per page it
        // goes to page 3.
        if (CurrentPage != TotalPages) { CurrentPage = TotalPages; await LoadDataAsync(); }
    }

    #endregion

    #region Müşteri Submenu Navigation

    /// <summary>
    /// The grid row takes precedence over the side-panel selection; the side panel is used only
    /// when no row is selected.
    /// </summary>
    private int? GetSelectedCustomerId() => SelectedItem?.Customer.Id ?? SelectedCustomer?.Id;
    private string? GetSelectedCustomerName() => SelectedItem?.Customer.CompanyName ?? SelectedCustomer?.CompanyName;

    [RelayCommand]
    private void NavigateToContacts()
    {
        // Each sibling-page command checks that a customer is selected, writes its Id and name
        // into the shared context, and then navigates.
        var selectedCustomerId = GetSelectedCustomerId();
        var selectedCustomerName = GetSelectedCustomerName();
        
        if (!selectedCustomerId.HasValue)
        {
            SetError("Lutfen bir musteri secin!");
            return;
        }

        // The filter has to be written before NavigateToPage, because the breadcrumb reads the
        // name back from the same context.
        _navigationContext.SetCustomerFilter(selectedCustomerId.Value, selectedCustomerName);
        NavigateToPage<CustomerContactsViewModel>();
    }

    [RelayCommand]
    private void NavigateToAddresses()
    {
        var selectedCustomerId = GetSelectedCustomerId();
        var selectedCustomerName = GetSelectedCustomerName();
        
        if (!selectedCustomerId.HasValue)
        {
            SetError("Lutfen bir musteri secin!");
            return;
        }

        _navigationContext.SetCustomerFilter(selectedCustomerId.Value, selectedCustomerName);
        NavigateToPage<CustomerAddressesViewModel>();
    }

    [RelayCommand]
    private void NavigateToNotes()
    {
        var selectedCustomerId = GetSelectedCustomerId();
        var selectedCustomerName = GetSelectedCustomerName();
        
        if (!selectedCustomerId.HasValue)
        {
            SetError("Lutfen bir musteri secin!");
            return;
        }

        _navigationContext.SetCustomerFilter(selectedCustomerId.Value, selectedCustomerName);
        NavigateToPage<CustomerNotesViewModel>();
    }

    /// <summary>
    /// Borc & Risk bu musteriye filtrelenmis sayfaya gider.
    /// </summary>
    [RelayCommand]
    private void NavigateToCredit()
    {
        var selectedCustomerId = GetSelectedCustomerId();
        var selectedCustomerName = GetSelectedCustomerName();

        if (!selectedCustomerId.HasValue)
        {
            SetError("Lutfen bir musteri secin!");
            return;
        }

        _navigationContext.SetCustomerFilter(selectedCustomerId.Value, selectedCustomerName);
        NavigateToPage<CustomerCreditViewModel>();
    }

    /// <summary>
    /// Records this page as the source so the target's back command can return here. The breadcrumb
    /// ends with the customer name from the context, or an empty string when it is null.
    /// </summary>
    private void NavigateToPage<T>() where T : BaseViewModel
    {
        _navigationContext.SourcePageType = GetType();
        _navigationContext.SourcePageTitle = PageTitle;
        var customerName = _navigationContext.CustomerName ?? "";
        var mainViewModel = _serviceProvider.GetService(typeof(MainViewModel)) as MainViewModel;
        mainViewModel?.NavigateTo(typeof(T), $"Ana Sayfa / Musteriler / {customerName}", true);
    }
    #endregion
    
    #region Dirty Check

    /// <summary>
    /// Kaydedilmemis degisiklik kontrolu icin snapshot
    /// </summary>
    private Dictionary<string, object?> _settingsSnapshot = new();
    /// <summary>
    /// An empty snapshot means no edit has started. The dirty checks return false or an empty list
    /// in that case.
    /// </summary>
    private Dictionary<string, object?> _profileSnapshot = new();

    /// <summary>
    /// Values are stored as objects. They are compared later with the default equality comparer,
    /// which compares boxed value types by value.
    /// </summary>
    private void CaptureSettingsSnapshot()
    {
        _settingsSnapshot = new Dictionary<string, object?>
        {
            ["IsEInvoiceUser"] = EditingEntity.IsEInvoiceUser,
            ["IsEDespatchUser"] = EditingEntity.IsEDespatchUser,
            ["DefaultEInvoiceScenario"] = EditingEntity.DefaultEInvoiceScenario,
            ["EInvoiceAlias"] = EditingEntity.EInvoiceAlias,
            ["EInvoiceStartDate"] = EditingEntity.EInvoiceStartDate
        };
    }

    /// <summary>
    /// Kaydedilmemis degisiklik var mi?
    /// </summary>
    public bool HasUnsavedChanges()
    {
        // Before any edit has started there is nothing to compare, so there are no unsaved
        // changes.
        if (_settingsSnapshot.Count == 0) return false;

        // The alias is compared as text, with null and empty treated as equal, so changing a null
        // alias to an empty one is not a change.
        return !EqualityComparer<object?>.Default.Equals(_settingsSnapshot.GetValueOrDefault("IsEInvoiceUser"), EditingEntity.IsEInvoiceUser) ||
               !EqualityComparer<object?>.Default.Equals(_settingsSnapshot.GetValueOrDefault("IsEDespatchUser"), EditingEntity.IsEDespatchUser) ||
               !EqualityComparer<object?>.Default.Equals(_settingsSnapshot.GetValueOrDefault("DefaultEInvoiceScenario"), EditingEntity.DefaultEInvoiceScenario) ||
               (_settingsSnapshot.GetValueOrDefault("EInvoiceAlias")?.ToString() ?? "") != (EditingEntity.EInvoiceAlias ?? "") ||
               !EqualityComparer<object?>.Default.Equals(_settingsSnapshot.GetValueOrDefault("EInvoiceStartDate"), EditingEntity.EInvoiceStartDate);
    }

    /// <summary>
    /// Degisiklik detaylarini dondur
    /// </summary>
    public List<ChangeDetail> GetChangeDetails()
    {
        // Produces one entry of label, old value and new value for each field that
        // HasUnsavedChanges would treat as changed.
        var changes = new List<ChangeDetail>();
        if (_settingsSnapshot.Count == 0) return changes;

        if (!EqualityComparer<object?>.Default.Equals(_settingsSnapshot.GetValueOrDefault("IsEInvoiceUser"), EditingEntity.IsEInvoiceUser))
            changes.Add(new ChangeDetail("E-Fatura Mükellefi",
                (_settingsSnapshot.GetValueOrDefault("IsEInvoiceUser") as bool? ?? false) ? "Evet" : "Hayır",
                EditingEntity.IsEInvoiceUser ? "Evet" : "Hayır"));

        if (!EqualityComparer<object?>.Default.Equals(_settingsSnapshot.GetValueOrDefault("IsEDespatchUser"), EditingEntity.IsEDespatchUser))
            changes.Add(new ChangeDetail("E-İrsaliye Mükellefi",
                (_settingsSnapshot.GetValueOrDefault("IsEDespatchUser") as bool? ?? false) ? "Evet" : "Hayır",
                EditingEntity.IsEDespatchUser ? "Evet" : "Hayır"));

        if (!EqualityComparer<object?>.Default.Equals(_settingsSnapshot.GetValueOrDefault("DefaultEInvoiceScenario"), EditingEntity.DefaultEInvoiceScenario))
            changes.Add(new ChangeDetail("Senaryo",
                _settingsSnapshot.GetValueOrDefault("DefaultEInvoiceScenario")?.ToString() ?? "(boş)",
                EditingEntity.DefaultEInvoiceScenario.ToString()));

        // As in HasUnsavedChanges, null and empty aliases are treated as equal; both are shown as
        // "(boş)".
        var orig = _settingsSnapshot.GetValueOrDefault("EInvoiceAlias")?.ToString() ?? "";
        var curr = EditingEntity.EInvoiceAlias ?? "";
        if (orig != curr)
            changes.Add(new ChangeDetail("PK Etiketi",
                string.IsNullOrEmpty(orig) ? "(boş)" : orig,
                string.IsNullOrEmpty(curr) ? "(boş)" : curr));

        // The old date is shown using its default ToString, while the new date is formatted as
        // dd.MM.yyyy.
        if (!EqualityComparer<object?>.Default.Equals(_settingsSnapshot.GetValueOrDefault("EInvoiceStartDate"), EditingEntity.EInvoiceStartDate))
            changes.Add(new ChangeDetail("Başlangıç Tarihi",
                _settingsSnapshot.GetValueOrDefault("EInvoiceStartDate")?.ToString() ?? "(boş)",
                EditingEntity.EInvoiceStartDate?.ToString("dd.MM.yyyy") ?? "(boş)"));

        return changes;
    }
    #endregion
    
    #region Profile Dirty Check

    /// <summary>
    /// Profil düzenlemesi için snapshot
    /// </summary>
    private void CaptureProfileSnapshot()
    {
        // Captures the fields the profile dirty check compares. DeleteDate is not included, so
        // changing only that field is not reported.
        _profileSnapshot = new Dictionary<string, object?>
        {
            ["Alias"] = EditingProfile.Alias,
            ["AliasType"] = EditingProfile.AliasType,
            ["DocumentType"] = EditingProfile.DocumentType,
            ["IntegratorName"] = EditingProfile.IntegratorName,
            ["RegisterDate"] = EditingProfile.RegisterDate,
            ["IsDefault"] = EditingProfile.IsDefault
        };
    }
    
        /// <summary>
    /// Profil kaydedilmemiş değişiklik var mı?
    /// </summary>
    public bool HasUnsavedProfileChanges()
    {
        // Before any edit has started, there are no unsaved changes.
        if (_profileSnapshot.Count == 0) return false;
        
        // The text fields treat null and empty as equal. The enum, date and flag are compared as
        // boxed values.
        return (_profileSnapshot.GetValueOrDefault("Alias")?.ToString() ?? "") != (EditingProfile.Alias ?? "") ||
               (_profileSnapshot.GetValueOrDefault("AliasType")?.ToString() ?? "") != (EditingProfile.AliasType ?? "") ||
               !EqualityComparer<object?>.Default.Equals(_profileSnapshot.GetValueOrDefault("DocumentType"), EditingProfile.DocumentType) ||
               (_profileSnapshot.GetValueOrDefault("IntegratorName")?.ToString() ?? "") != (EditingProfile.IntegratorName ?? "") ||
               !EqualityComparer<object?>.Default.Equals(_profileSnapshot.GetValueOrDefault("RegisterDate"), EditingProfile.RegisterDate) ||
               !EqualityComparer<object?>.Default.Equals(_profileSnapshot.GetValueOrDefault("IsDefault"), EditingProfile.IsDefault);
    }

    /// <summary>
    /// Profil degisiklik detaylarini dondur
    /// </summary>
    public List<ChangeDetail> GetProfileChangeDetails()
    {
        // Produces one entry of label, old value and new value for each field that
        // HasUnsavedProfileChanges would treat as changed.
        var changes = new List<ChangeDetail>();
        if (_profileSnapshot.Count == 0) return changes;

        var origAlias = _profileSnapshot.GetValueOrDefault("Alias")?.ToString() ?? "";
        var currAlias = EditingProfile.Alias ?? "";
        if (origAlias != currAlias)
            changes.Add(new ChangeDetail("Alias",
                string.IsNullOrEmpty(origAlias) ? "(boş)" : origAlias,
                string.IsNullOrEmpty(currAlias) ? "(boş)" : currAlias));

        var origAliasType = _profileSnapshot.GetValueOrDefault("AliasType")?.ToString() ?? "";
        var currAliasType = EditingProfile.AliasType ?? "";
        if (origAliasType != currAliasType)
            changes.Add(new ChangeDetail("Etiket Tipi",
                string.IsNullOrEmpty(origAliasType) ? "(boş)" : origAliasType,
                string.IsNullOrEmpty(currAliasType) ? "(boş)" : currAliasType));

        if (!EqualityComparer<object?>.Default.Equals(_profileSnapshot.GetValueOrDefault("DocumentType"), EditingProfile.DocumentType))
            changes.Add(new ChangeDetail("Belge Tipi",
                _profileSnapshot.GetValueOrDefault("DocumentType")?.ToString() ?? "(boş)",
                EditingProfile.DocumentType.ToString()));

        var origInt = _profileSnapshot.GetValueOrDefault("IntegratorName")?.ToString() ?? "";
        var currInt = EditingProfile.IntegratorName ?? "";
        if (origInt != currInt)
            changes.Add(new ChangeDetail("Entegratör",
                string.IsNullOrEmpty(origInt) ? "(boş)" : origInt,
                string.IsNullOrEmpty(currInt) ? "(boş)" : currInt));

        // The comparison uses the full DateTime value, so a change of time alone is reported even
        // though both sides display the same dd.MM.yyyy date.
        if (!EqualityComparer<object?>.Default.Equals(_profileSnapshot.GetValueOrDefault("RegisterDate"), EditingProfile.RegisterDate))
            changes.Add(new ChangeDetail("Kayıt Tarihi",
                (_profileSnapshot.GetValueOrDefault("RegisterDate") as DateTime?)?.ToString("dd.MM.yyyy") ?? "(boş)",
                EditingProfile.RegisterDate.ToString("dd.MM.yyyy")));

        // A missing snapshot value is shown as "Hayır", the same way false is shown.
        if (!EqualityComparer<object?>.Default.Equals(_profileSnapshot.GetValueOrDefault("IsDefault"), EditingProfile.IsDefault))
            changes.Add(new ChangeDetail("Varsayılan",
                (_profileSnapshot.GetValueOrDefault("IsDefault") as bool? ?? false) ? "Evet" : "Hayır",
                EditingProfile.IsDefault ? "Evet" : "Hayır"));

        // The list is empty when nothing changed.
        return changes;
    }
    #endregion
}
