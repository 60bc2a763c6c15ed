/*
 * Manages customers' bank accounts on a list page. It loads currency, bank and customer lookups,
 * counts the statistic cards, and filters the list by a customer chosen in a dropdown or passed in
 * through the navigation context. It also saves, deletes, marks as primary or toggles the active
 * state of single accounts. InitializeAsync runs the base startup; LoadDataAsync can only restore
 * the navigation customer into SelectedCustomer once LoadLookupsAsync has filled the lookups. Each
 * database operation opens its own short-lived context from the factory. SelectedCustomer,
 * FilteredCustomers and the navigation customer id are the shared state that links filtering,
 * new-entity defaults and list reloads.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Helpers;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Windows;
using DomainCustomerBankAccount = CYRIVIA.Domain.Entities.Customer.CustomerBankAccount;
using DomainBank = CYRIVIA.Domain.Entities.Finance.Bank;

namespace CYRIVIA.Desktop.ViewModels.Customer;

/// <summary>
/// Müşteri Banka Hesapları ViewModel (Modern Design - CRUD + Statistics)
/// </summary>
public partial class CustomerBankAccountsViewModel : ModernListPageViewModel<DomainCustomerBankAccount>
{
    /// <summary>
    /// Read once in the constructor for the customer id, customer name and source page, and cleared
    /// again by NavigateBack and ClearFiltersAsync.
    /// </summary>
    private readonly INavigationContext _navigationContext;

    [ObservableProperty] private ObservableCollection<Currency> _currencies = [];
    [ObservableProperty] private ObservableCollection<DomainBank> _banks = [];
    [ObservableProperty] private ObservableCollection<BusinessPartner> _customers = [];
    /// <summary>
    /// Items source of the customer dropdown, rebuilt from Customers by UpdateFilteredCustomers
    /// whenever the search text changes or the lookups reload.
    /// </summary>
    [ObservableProperty] private ObservableCollection<BusinessPartner> _filteredCustomers = [];
    /// <summary>
    /// Assigning through the generated property runs OnSelectedCustomerChanged and reloads the
    /// list; code that must not reload writes the backing field and raises PropertyChanged by hand
    /// instead.
    /// </summary>
    [ObservableProperty] private BusinessPartner? _selectedCustomer;
    [ObservableProperty] private string _customerSearchText = string.Empty;

    // Statistics
    [ObservableProperty] private int _totalAccounts;
    [ObservableProperty] private int _activeAccounts;
    [ObservableProperty] private int _inactiveAccounts;
    [ObservableProperty] private int _primaryAccounts;

    // Navigation filter properties
    private int? _navigationCustomerId;
    /// <summary>
    /// FilterCustomerName and HasNavigationFilter describe the customer filter that came from
    /// navigation; the matching id is kept in _navigationCustomerId and is only applied when the
    /// dropdown has no selection.
    /// </summary>
    [ObservableProperty] private string? _filterCustomerName;
    [ObservableProperty] private bool _hasNavigationFilter;

    // Source page type for returning back
    private Type? _sourcePageType;

    /// <summary>
    /// Permission code the base page checks before showing this list.
    /// </summary>
    public override string RequiredPermissionCode => "CUST.CUSTOMERS.VIEW";

    public CustomerBankAccountsViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        INavigationContext navigationContext,
        IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider,
            "Müşteri Banka Hesapları",
            "Müşteri banka hesapları yönetimi",
            "BankOutline")
    {
        // The four cards configured below are filled in the same order by Statistic1Count to
        // Statistic4Count in LoadStatisticsAsync.
        _navigationContext = navigationContext;

        // Statistics kartlarını yapılandır
        ConfigureStatistics(
            "Toplam Hesap", "Bank", "#E6F0FA",
            "Aktif Hesap", "CheckCircle", "#DCFCE7",
            "Pasif Hesap", "BankMinus", "#FEF3C7",
            "Birincil Hesap", "Star", "#F3E8FF");

        // Handle navigation filter
        // NOT: Lookup verileri (müşteriler, bankalar, para birimleri) InitializeAsync'te yüklenecek
        // _navigationCustomerId burada set ediliyor, LoadLookupsAsync sonrası SelectedCustomer ayarlanacak
        if (_navigationContext.CustomerId.HasValue)
        {
            // Backing fields are written directly, so no change notifications or partial hooks run
            // during construction; SelectedCustomer is not set here because Customers is still
            // empty.
            _navigationCustomerId = _navigationContext.CustomerId;
            _filterCustomerName = _navigationContext.CustomerName;
            _hasNavigationFilter = true;
        }

        // Track source page type for returning back
        _sourcePageType = _navigationContext.SourcePageType;
    }

    public override async Task InitializeAsync()
    {
        // Base initialization - this calls LoadLookupsAsync then LoadDataAsync
        await base.InitializeAsync();
        // Set only after the base startup completes, so it stays false if that startup throws.
        IsDataInitialized = true;
    }

    [RelayCommand]
    private void NavigateBack()
    {
        // Return to source page if specified, otherwise default to Müşteriler
        var targetPageType = _sourcePageType ?? typeof(CustomersViewModel);
        // Cleared before navigating, so the next page opened does not inherit this customer
        // filter.
        _navigationContext.Clear();

        // If MainViewModel cannot be resolved, the cast yields null and the null-conditional call
        // skips navigation.
        var mainVm = _serviceProvider.GetService(typeof(MainViewModel)) as MainViewModel;
        mainVm?.GoBackToOrNavigate(targetPageType);
    }

    protected override async Task LoadLookupsAsync()
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync();

            // Load currencies
            var currencies = await context.Currencies
                .AsNoTracking()
                .Where(c => c.IsActive)
                .OrderBy(c => c.CurrencyCode)
                .ToListAsync();
            // Each lookup replaces the whole collection instance instead of clearing it, so
            // bindings see a single property change.
            Currencies = new ObservableCollection<Currency>(currencies);

            // Load banks
            var banks = await context.Banks
                .AsNoTracking()
                .OrderBy(b => b.SortOrder)
                .ToListAsync();
            Banks = new ObservableCollection<DomainBank>(banks);

            // Load customers (from BusinessPartners where PartnerType is Customer)
            // Sadece aktif ve parent'ı olmayan müşterileri göster (alt lokasyonlar hariç)
            var customers = await context.BusinessPartners
                .IgnoreQueryFilters()
                .AsNoTracking()
                .Where(bp => !bp.IsDeleted)
                .Where(bp => bp.IsActive && bp.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Customer && bp.ParentCustomerId == null)
                .OrderBy(bp => bp.CompanyName)
                .ToListAsync();
            // Only active, top-level Customer partners are listed; IgnoreQueryFilters turns off
            // the model's global filters, which is why the IsDeleted check is written out
            // explicitly in the query.
            Customers = new ObservableCollection<BusinessPartner>(customers);

            // Initialize filtered customers
            UpdateFilteredCustomers();
        }
        catch (Exception ex)
        {
            // Collections assigned before the failing query keep their new contents; the rest keep
            // their old ones.
            SetError($"Lookup verileri yüklenirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Override Edit to refresh lookup data before opening edit form
    /// </summary>
    protected override void Edit(DomainCustomerBankAccount? item)
    {
        // Fire and forget - base Edit is called once the lookup data is refreshed
        _ = EditWithRefreshAsync(item);
    }

    /// <summary>
    /// Because Edit discards this task, the form opens only after the lookups reload.
    /// LoadLookupsAsync catches its own errors, so base.Edit still runs when that reload fails.
    /// </summary>
    private async Task EditWithRefreshAsync(DomainCustomerBankAccount? item)
    {
        // Refresh lookup data first
        await LoadLookupsAsync();

        // Then call base Edit
        base.Edit(item);
    }

    protected override async Task LoadStatisticsAsync()
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync();

            // This unfiltered query is reused for three separate COUNT queries, so the cards count
            // every account, regardless of the customer filter or the partner-type restriction in
            // GetBaseQuery.
            var allAccounts = context.CustomerBankAccounts
                .AsNoTracking();

            var total = await allAccounts.CountAsync();
            TotalAccounts = total;

            ActiveAccounts = await allAccounts.CountAsync(a => a.IsActive);
            // Derived rather than queried: 10 accounts with 7 active gives 3 inactive.
            InactiveAccounts = TotalAccounts - ActiveAccounts;
            PrimaryAccounts = await allAccounts.CountAsync(a => a.IsPrimary);

            // Kartlara değerleri atayın
            Statistic1Count = TotalAccounts;
            // If any count fails, the catch below leaves all four cards at their previous values.
            Statistic2Count = ActiveAccounts;
            Statistic3Count = InactiveAccounts;
            Statistic4Count = PrimaryAccounts;
        }
        catch
        {
            // Ignore statistics loading errors
        }
    }

    /// <summary>
    /// Rebuilds the dropdown from the search text while keeping the current selection visible even
    /// when it does not match.
    /// </summary>
    private void UpdateFilteredCustomers()
    {
        var currentSelection = SelectedCustomer;

        // TurkishSearch normalizes both the search text and each name, so a match does not depend
        // on how the helper treats Turkish letters and case.
        var searchText = TurkishSearch.Normalize(CustomerSearchText);

        var filtered = new List<BusinessPartner>();
        foreach (var customer in Customers)
        {
            // Empty or whitespace search text lets every customer through; otherwise company name
            // or partner code must contain the text.
            if (string.IsNullOrWhiteSpace(searchText) ||
                TurkishSearch.NormalizedContains(customer.CompanyName, searchText) ||
                TurkishSearch.NormalizedContains(customer.PartnerCode, searchText) ||
                customer == currentSelection)
            {
                filtered.Add(customer);
            }
        }

        FilteredCustomers = new ObservableCollection<BusinessPartner>(filtered);

        // Restore selection if still valid, using Id comparison to handle object identity changes
        // between the navigation-loaded entity (from initial Customers list) and the dropdown item
        if (currentSelection != null)
        {
            // The selection is looked up again by Id, because the dropdown must hold an item from
            // the new FilteredCustomers list.
            var restoredSelection = FilteredCustomers.FirstOrDefault(c => c.Id == currentSelection.Id);
            if (restoredSelection != null)
            {
                // Writing the backing field avoids OnSelectedCustomerChanged, so restoring the
                // selection does not trigger another list reload.
                _selectedCustomer = restoredSelection;
                OnPropertyChanged(nameof(SelectedCustomer));
            }
        }
    }

    /// <summary>
    /// Skipped while IsLoading is set, so a change made during a running load does not start a
    /// second one; the task returned by SearchAsync is not awaited.
    /// </summary>
    partial void OnSelectedCustomerChanged(BusinessPartner? value)
    {
        // Müşteri filtresi değiştiğinde listeyi yeniden yükle
        if (!IsLoading)
            SearchAsync();
    }

    partial void OnCustomerSearchTextChanged(string value)
    {
        UpdateFilteredCustomers();
    }

    /// <summary>
    /// The dropdown customer takes precedence over the navigation id, which only applies while
    /// nothing is selected.
    /// </summary>
    protected override IQueryable<DomainCustomerBankAccount> ApplyAdvancedFilters(IQueryable<DomainCustomerBankAccount> query)
    {
        // Apply customer filter from dropdown
        if (SelectedCustomer != null)
        {
            // Copied into a local so the expression captures a plain int value rather than reading
            // the property when the query is translated.
            var customerId = SelectedCustomer.Id;
            query = query.Where(a => a.CustomerId == customerId);
        }
        // Apply customer filter from navigation context
        else if (_navigationCustomerId.HasValue)
        {
            var customerId = _navigationCustomerId.Value;
            query = query.Where(a => a.CustomerId == customerId);
        }

        return query;
    }

    protected override async Task ClearFiltersAsync()
    {
        // The search text is cleared first, so FilteredCustomers is rebuilt with all customers
        // before the selection is dropped.
        CustomerSearchText = string.Empty;
        // Goes through the property, so OnSelectedCustomerChanged runs and may start a search
        // before the base clear.
        SelectedCustomer = null;

        // Clear navigation filter
        FilterCustomerName = null;
        HasNavigationFilter = false;
        // Without this, ApplyAdvancedFilters would keep filtering by the navigation customer after
        // the dropdown is cleared.
        _navigationCustomerId = null;
        _navigationContext.Clear();

        await base.ClearFiltersAsync();
    }

    /// <summary>
    /// Override LoadDataAsync to restore SelectedCustomer from navigation context after lookups are loaded.
    /// </summary>
    protected override async Task LoadDataAsync()
    {
        // Restore selected customer from navigation (for "Hesapları Gör" flow)
        // This MUST happen here, AFTER LoadLookupsAsync() which is called by InitializeAsync() via base
        if (_navigationCustomerId.HasValue && SelectedCustomer == null)
        {
            // Searches FilteredCustomers, which holds every customer at startup because the search
            // text is empty. If the customer is not an active top-level one, nothing is selected,
            // but ApplyAdvancedFilters still filters by _navigationCustomerId.
            var customer = FilteredCustomers.FirstOrDefault(c => c.Id == _navigationCustomerId.Value);
            if (customer != null)
            {
                _selectedCustomer = customer;
                OnPropertyChanged(nameof(SelectedCustomer));
            }
        }

        // Reached on every reload, but the restore above only runs while SelectedCustomer is null.
        await base.LoadDataAsync();
    }

    protected override IQueryable<DomainCustomerBankAccount> GetBaseQuery(CyriviaDbContext context)
    {
        // Includes Customer, Bank and Currency for display, and keeps only accounts whose partner
        // is of Customer type. AsNoTracking means loaded rows are detached, which is why SaveAsync
        // attaches the edited copy with Update in a new context.
        return context.CustomerBankAccounts
            .Include(a => a.Customer)
            .Include(a => a.Bank)
            .Include(a => a.Currency)
            .Where(a => a.Customer.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Customer)
            .AsNoTracking();
    }

    protected override IQueryable<DomainCustomerBankAccount> ApplySearchFilter(IQueryable<DomainCustomerBankAccount> query, string searchText)
    {
        // Text is trimmed and lowercased, then compared with lowercased name, bank name and IBAN;
        // AccountNumber is compared as stored, so "TR12" becomes "tr12" before any comparison.
        var text = searchText.Trim().ToLower();
        return query.Where(a => (a.Customer != null && a.Customer.CompanyName != null && a.Customer.CompanyName.ToLower().Contains(text))
                                || (a.BankName != null && a.BankName.ToLower().Contains(text))
                                || (a.IBAN != null && a.IBAN.ToLower().Contains(text))
                                || (a.AccountNumber != null && a.AccountNumber.Contains(text)));
    }

    protected override Expression<Func<DomainCustomerBankAccount, object>> GetDefaultOrderExpression()
    {
        // Default ordering is by the customer's company name.
        return a => a.Customer.CompanyName;
    }

    protected override DomainCustomerBankAccount CreateNewEntity()
    {
        // The currency falls back from the default currency, to the first currency by code, to 0
        // when no currency is loaded.
        var account = new DomainCustomerBankAccount
        {
            BankName = string.Empty,
            AccountNumber = string.Empty,
            CurrencyId = Currencies.FirstOrDefault(c => c.IsDefault)?.Id ?? Currencies.FirstOrDefault()?.Id ?? 0,
            IsActive = true,
            IsPrimary = false,
        };

        // Eğer seçili bir müşteri varsa, otomatik olarak ata
        if (SelectedCustomer != null)
        {
            // Only the dropdown selection pre-fills the customer; a navigation id that was never
            // restored into SelectedCustomer leaves CustomerId at its default.
            account.CustomerId = SelectedCustomer.Id;
        }

        return account;
    }

    protected override DomainCustomerBankAccount CloneEntity(DomainCustomerBankAccount source)
    {
        // Copies scalar fields only, leaving the navigation properties unset, so edits on the copy
        // do not change the row shown in the list.
        return new DomainCustomerBankAccount
        {
            Id = source.Id,
            CustomerId = source.CustomerId,
            BankId = source.BankId,
            BankName = source.BankName,
            BranchName = source.BranchName,
            BranchCode = source.BranchCode,
            AccountNumber = source.AccountNumber,
            IBAN = source.IBAN,
            SwiftCode = source.SwiftCode,
            CurrencyId = source.CurrencyId,
            IsPrimary = source.IsPrimary,
            IsActive = source.IsActive,
        };
    }

    /// <summary>
    /// Checks run in order and stop at the first failure, leaving its message in SetError. A
    /// CustomerId of 0 means no customer was chosen, and either a bank from the list or a typed
    /// bank name is enough.
    /// </summary>
    protected override bool ValidateEntity(DomainCustomerBankAccount entity)
    {
        if (entity.CustomerId <= 0)
        {
            SetError("Müşteri seçimi zorunludur!");
            return false;
        }

        if (string.IsNullOrWhiteSpace(entity.BankName) && !entity.BankId.HasValue)
        {
            SetError("Banka adı veya banka seçimi zorunludur!");
            return false;
        }

        if (string.IsNullOrWhiteSpace(entity.AccountNumber))
        {
            SetError("Hesap numarası boş olamaz!");
            return false;
        }

        return true;
    }

    protected override async Task SaveAsync()
    {
        try
        {
            // Validation runs before IsLoading is set, so a rejected form never shows the loading
            // state.
            if (!ValidateEntity(EditingItem))
                return;

            IsLoading = true;
            ClearError();

            // Güncelle bank name from selected bank
            if (EditingItem.BankId.HasValue)
            {
                // When a bank is chosen, its ShortName, or its Name if that is null, overwrites
                // any typed bank name.
                var selectedBank = Banks.FirstOrDefault(b => b.Id == EditingItem.BankId.Value);
                if (selectedBank != null)
                {
                    EditingItem.BankName = selectedBank.ShortName ?? selectedBank.Name;
                }
            }

            using var context = await _contextFactory.CreateDbContextAsync();

            // If setting as primary, unmark other primary accounts for the same customer
            if (EditingItem.IsPrimary)
            {
                // Other primary accounts of the same customer are loaded as tracked entities and
                // cleared, and the same SaveChangesAsync saves them with the edited account. A
                // duplicate-IBAN return below disposes the context unsaved, so those changes are
                // discarded as well.
                var otherPrimaryAccounts = await context.CustomerBankAccounts
                    .Where(a => a.CustomerId == EditingItem.CustomerId && a.IsPrimary && a.Id != EditingItem.Id)
                    .ToListAsync();

                foreach (var account in otherPrimaryAccounts)
                {
                    account.IsPrimary = false;
                }
            }

            if (IsNewRecord)
            {
                // Check for duplicate IBAN within same customer
                if (!string.IsNullOrWhiteSpace(EditingItem.IBAN))
                {
                    // For a new record, any existing account of the same customer with an equal
                    // IBAN blocks the insert; an empty IBAN skips the check.
                    var exists = await context.CustomerBankAccounts
                        .AnyAsync(a => a.CustomerId == EditingItem.CustomerId && a.IBAN == EditingItem.IBAN);

                    if (exists)
                    {
                        SetError("Bu müşteriye ait aynı IBAN zaten kayıtlı!");
                        return;
                    }
                }

                context.CustomerBankAccounts.Add(EditingItem);
                SuccessMessage = "Müşteri banka hesabı başarıyla oluşturuldu.";
            }
            else
            {
                // Check for duplicate IBAN within same customer (excluding current record)
                if (!string.IsNullOrWhiteSpace(EditingItem.IBAN))
                {
                    var exists = await context.CustomerBankAccounts
                        .AnyAsync(a => a.CustomerId == EditingItem.CustomerId && a.IBAN == EditingItem.IBAN && a.Id != EditingItem.Id);

                    if (exists)
                    {
                        SetError("Bu müşteriye ait aynı IBAN başka bir kayıtta kullanılmaktadır!");
                        return;
                    }
                }

                // Update attaches the detached copy and marks all its properties modified, so
                // every column is written from the form.
                context.CustomerBankAccounts.Update(EditingItem);
                SuccessMessage = "Müşteri banka hesabı başarıyla güncellendi.";
            }

            await context.SaveChangesAsync();
            // The form closes and the list reloads only after a successful save; on error the form
            // stays open with its message.
            IsEditing = false;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Kayıt sırasında hata: {ex.Message}");
        }
        finally
        {
            // Runs on every path, including the early returns for a duplicate IBAN.
            IsLoading = false;
        }
    }

    protected override async Task DeleteSelectedAsync()
    {
        if (SelectedItem == null) return;

        // Asks for confirmation first; any answer other than Yes ends the delete without touching
        // the database.
        var result = MessageBox.Show(
            $"'{SelectedItem.Customer?.CompanyName} - {SelectedItem.BankName}' hesabını silmek istediğinizden emin misiniz?",
            "Silme Onayı",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            using var context = await _contextFactory.CreateDbContextAsync();

            // The row is looked up again by Id in a new context. If it is already gone, nothing is
            // removed, but the list still reloads.
            var account = await context.CustomerBankAccounts.FindAsync(SelectedItem.Id);
            if (account != null)
            {
                context.CustomerBankAccounts.Remove(account);
                await context.SaveChangesAsync();
                SuccessMessage = "Müşteri banka hesabı başarıyla silindi.";
            }

            await LoadDataAsync();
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
    /// Loads every account of the selected item's customer and sets IsPrimary true only for the
    /// selected one. For accounts 5, 8 and 9 with 8 selected, 8 becomes primary and 5 and 9 do not;
    /// inactive accounts are treated the same way.
    /// </summary>
    [RelayCommand]
    private async Task SetPrimaryAsync()
    {
        if (SelectedItem == null) return;

        try
        {
            IsLoading = true;
            using var context = await _contextFactory.CreateDbContextAsync();

            // Önce aynı müşterinin diğer tüm hesaplarını non-primary yap
            var customerAccounts = await context.CustomerBankAccounts
                .Where(a => a.CustomerId == SelectedItem.CustomerId)
                .ToListAsync();

            foreach (var account in customerAccounts)
            {
                account.IsPrimary = account.Id == SelectedItem.Id;
            }

            await context.SaveChangesAsync();
            SuccessMessage = $"'{SelectedItem.BankName}' hesabı birincil olarak ayarlandı.";
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Birincil hesap ayarlanırken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Flips the IsActive value read from the database rather than the list copy, and the message
    /// reports the state that was just saved.
    /// </summary>
    [RelayCommand]
    private async Task ToggleActiveAsync()
    {
        if (SelectedItem == null) return;

        try
        {
            IsLoading = true;
            using var context = await _contextFactory.CreateDbContextAsync();

            var account = await context.CustomerBankAccounts.FindAsync(SelectedItem.Id);
            if (account != null)
            {
                account.IsActive = !account.IsActive;
                await context.SaveChangesAsync();
                SuccessMessage = account.IsActive
                    ? "Hesap aktif edildi."
                    : "Hesap pasif edildi.";
            }

            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Durum güncellenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }
}
