/*
 * Backs the list page for suppliers' bank accounts. It loads supplier, bank and currency lookups,
 * counts accounts for four statistic cards, narrows the list by supplier and by the active and
 * primary flags, and saves, deletes, toggles and marks accounts as primary, each through a
 * short-lived database context from the factory. A supplier id found in the shared navigation
 * context at construction becomes a filter, and LoadDataAsync turns it into SelectedSupplier when
 * the filtered supplier list contains that supplier. Changes to the filter properties start
 * SearchAsync through the generated partial change hooks. Moving to contacts or addresses writes
 * the chosen supplier into the same navigation context, and NavigateBack clears it.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Supplier;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Helpers;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Supplier;

public partial class SupplierBankAccountsViewModel : ViewModels.Base.ModernListPageViewModel<SupplierBankAccount>
{
    private readonly INavigationContext _navigationContext;

    public override string RequiredPermissionCode => "SUPP.SUPPLIERS.VIEW";

    // ===== Supplier Filter =====
    [ObservableProperty]
    private ObservableCollection<BusinessPartner> _suppliers = new();

    [ObservableProperty]
    private ObservableCollection<Bank> _banks = new();

    [ObservableProperty]
    private ObservableCollection<Currency> _currencies = new();

    [ObservableProperty]
    private ObservableCollection<BusinessPartner> _filteredSuppliers = new();

    [ObservableProperty]
    private BusinessPartner? _selectedSupplier;

    [ObservableProperty]
    private string _supplierSearchText = string.Empty;

    // ===== Filters =====
    [ObservableProperty]
    private bool? _isActiveFilter = true;

    /// <summary>
    /// Null means no filter on the primary flag, while true or false keeps only matching accounts;
    /// IsActiveFilter above works the same way but starts at true, so inactive accounts are hidden
    /// at first.
    /// </summary>
    [ObservableProperty]
    private bool? _filterPrimary;

    // ===== Statistics =====
    [ObservableProperty]
    private int _totalAccounts;

    [ObservableProperty]
    private int _activeAccounts;

    [ObservableProperty]
    private int _inactiveAccounts;

    [ObservableProperty]
    private int _primaryAccounts;

    // ===== Navigation =====
    private int? _navigationSupplierId;

    /// <summary>
    /// The navigation supplier id above stays set until ClearFiltersAsync, and ApplyAdvancedFilters
    /// uses it only while SelectedSupplier is null.
    /// </summary>
    [ObservableProperty]
    private string? _filterSupplierName;

    [ObservableProperty]
    private bool _hasNavigationFilter;

    /// <summary>
    /// Captured at construction because NavigateToPage later overwrites SourcePageType in the
    /// shared context with this page's own type.
    /// </summary>
    private Type? _sourcePageType;

    public SupplierBankAccountsViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        INavigationContext navigationContext,
        IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Satıcı Banka Hesapları", "Satıcı banka hesapları yönetimi", "Bank")
    {
        _navigationContext = navigationContext;

        // İstatistik kartları - statik label'lar
        ConfigureStatistics(
            "Toplam Hesap", "Bank", "#E6F0FA",
            "Aktif Hesap", "CheckCircle", "#DCFCE7",
            "Pasif Hesap", "BankMinus", "#FEF3C7",
            "Birincil Hesap", "Star", "#F3E8FF");

        // Navigasyon: bir satıcıdan yönlendirilmişse bu satıcının hesaplarını göster
        if (_navigationContext.SupplierId.HasValue)
        {
            // Backing fields are assigned directly, so no change notification or partial hook runs
            // while the object is being built.
            _navigationSupplierId = _navigationContext.SupplierId;
            _filterSupplierName = _navigationContext.SupplierName;
            _hasNavigationFilter = true;
        }

        // Geri dönüş için hedef sayfa tipini sakla
        _sourcePageType = _navigationContext.SourcePageType;
    }

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        IsDataInitialized = true;
    }

    [RelayCommand]
    private void NavigateBack()
    {
        // Falls back to the suppliers list when no page was recorded as the source.
        var targetPageType = _sourcePageType ?? typeof(SuppliersViewModel);
        // Cleared before leaving so the next page built does not pick up this supplier filter from
        // the shared context.
        _navigationContext.Clear();

        if (_serviceProvider.GetService(typeof(MainViewModel)) is MainViewModel mainViewModel)
        {
            mainViewModel.GoBackToOrNavigate(targetPageType);
        }
    }

    protected override async Task LoadLookupsAsync()
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync();

            // Query filters are bypassed, so only the deleted flag written here is re-checked,
            // along with supplier type and the active flag.
            var suppliers = await context.BusinessPartners
                .IgnoreQueryFilters()
                .Where(bp => !bp.IsDeleted && bp.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Supplier && bp.IsActive)
                .AsNoTracking()
                .OrderBy(bp => bp.CompanyName)
                .ToListAsync();
            Suppliers = new ObservableCollection<BusinessPartner>(suppliers);
            // Rebuilds the dropdown list at once so it reflects the new Suppliers instances and
            // the current search text.
            UpdateFilteredSuppliers();

            var banks = await context.Banks
                .AsNoTracking()
                .OrderBy(b => b.SortOrder)
                .ToListAsync();
            Banks = new ObservableCollection<Bank>(banks);

            var currencies = await context.Currencies
                .AsNoTracking()
                .Where(c => c.IsActive)
                .OrderBy(c => c.CurrencyCode)
                .ToListAsync();
            Currencies = new ObservableCollection<Currency>(currencies);
        }
        catch (Exception ex)
        {
            // A failure in any query skips the remaining ones; collections already assigned keep
            // their new contents.
            SetError($"Lookup verileri yüklenirken hata: {ex.Message}");
        }
    }

    // Kebab menüden "Düzenle" işlemi için dropdown verisini taze yükle
    protected override void Edit(SupplierBankAccount item)
    {
        // Fire-and-forget; exceptions from the lookup reload are caught inside LoadLookupsAsync,
        // and base.Edit only runs after the reload finishes.
        _ = EditWithRefreshAsync(item);
    }

    private async Task EditWithRefreshAsync(SupplierBankAccount item)
    {
        await LoadLookupsAsync();
        base.Edit(item);
    }

    protected override async Task LoadStatisticsAsync()
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync();

            // Only a query definition; each CountAsync below runs its own database query against
            // it.
            var allAccounts = context.SupplierBankAccounts.AsNoTracking();

            TotalAccounts = await allAccounts.CountAsync();
            ActiveAccounts = await allAccounts.CountAsync(a => a.IsActive);
            // Derived rather than queried, e.g. 10 total and 7 active gives 3 inactive.
            InactiveAccounts = TotalAccounts - ActiveAccounts;
            PrimaryAccounts = await allAccounts.CountAsync(a => a.IsPrimary);

            // Copies the counts into the base cards in the same order as the ConfigureStatistics
            // call in the constructor.
            Statistic1Count = TotalAccounts;
            Statistic2Count = ActiveAccounts;
            Statistic3Count = InactiveAccounts;
            Statistic4Count = PrimaryAccounts;
        }
        catch
        {
            // İstatistik hatası sessiz geçilir
        }
    }

    private void UpdateFilteredSuppliers()
    {
        // Snapshot taken before the list is rebuilt, so the selection can be kept and re-pointed
        // afterwards.
        var currentSelection = SelectedSupplier;

        var normalizedSearch = TurkishSearch.Normalize(SupplierSearchText);
        var filteredList = new List<BusinessPartner>();

        foreach (var supplier in Suppliers)
        {
            // An empty or whitespace search keeps every supplier; otherwise company name or
            // partner code must contain the text under TurkishSearch normalization.
            if (string.IsNullOrWhiteSpace(normalizedSearch) ||
                TurkishSearch.NormalizedContains(supplier.CompanyName, normalizedSearch) ||
                TurkishSearch.NormalizedContains(supplier.PartnerCode, normalizedSearch))
            {
                filteredList.Add(supplier);
            }
            else if (supplier == currentSelection)
            {
                // Keeps the selected supplier in the list even when it doesn't match, so the
                // dropdown doesn't lose its selection while the user types.
                filteredList.Add(supplier);
            }
        }

        FilteredSuppliers = new ObservableCollection<BusinessPartner>(filteredList);

        if (currentSelection != null)
        {
            // Matched by Id so that, after LoadLookupsAsync replaces Suppliers with new instances,
            // the selection points at the instance in the new list when that list holds it.
            var matching = FilteredSuppliers.FirstOrDefault(s => s.Id == currentSelection.Id);
            if (matching != null)
            {
                // Field assigned directly so OnSelectedSupplierChanged does not fire and start
                // another search.
                _selectedSupplier = matching;
                OnPropertyChanged(nameof(SelectedSupplier));
            }
        }
    }

    protected override IQueryable<SupplierBankAccount> ApplyAdvancedFilters(IQueryable<SupplierBankAccount> query)
    {
        // An explicit supplier selection takes precedence over the supplier id received through
        // navigation.
        if (SelectedSupplier != null)
        {
            // Copied to a local so the query captures a plain value rather than the property.
            var supplierId = SelectedSupplier.Id;
            query = query.Where(a => a.SupplierId == supplierId);
        }
        else if (_navigationSupplierId.HasValue)
        {
            var supplierId = _navigationSupplierId.Value;
            query = query.Where(a => a.SupplierId == supplierId);
        }

        if (IsActiveFilter.HasValue)
            query = query.Where(a => a.IsActive == IsActiveFilter.Value);

        if (FilterPrimary.HasValue)
            query = query.Where(a => a.IsPrimary == FilterPrimary.Value);

        return query;
    }

    protected override async Task ClearFiltersAsync()
    {
        // Each assignment goes through the generated setter, so when SelectedSupplier,
        // IsActiveFilter or FilterPrimary actually change, their hooks start SearchAsync before
        // the base clear runs.
        SupplierSearchText = string.Empty;
        SelectedSupplier = null;
        IsActiveFilter = true;
        FilterPrimary = null;
        FilterSupplierName = null;
        HasNavigationFilter = false;
        // Both the id and the shared context are cleared so LoadDataAsync no longer reselects the
        // navigation supplier.
        _navigationSupplierId = null;
        _navigationContext.Clear();
        await base.ClearFiltersAsync();
    }

    protected override IQueryable<SupplierBankAccount> GetBaseQuery(CyriviaDbContext context)
    {
        // Supplier is included because the default order and the text search both read its company
        // name.
        return context.SupplierBankAccounts
            .Include(a => a.Supplier)
            .Include(a => a.Bank)
            .Include(a => a.Currency)
            .AsNoTracking();
    }

    protected override IQueryable<SupplierBankAccount> ApplySearchFilter(IQueryable<SupplierBankAccount> query, string searchText)
    {
        // Text is trimmed and lowered, e.g. " TR12 " becomes "tr12"; supplier name, bank name and
        // IBAN are lowered before comparison, while account number is compared as stored.
        var text = searchText.Trim().ToLower();
        return query.Where(a => (a.Supplier != null && a.Supplier.CompanyName != null && a.Supplier.CompanyName.ToLower().Contains(text))
                                || (a.BankName != null && a.BankName.ToLower().Contains(text))
                                || (a.IBAN != null && a.IBAN.ToLower().Contains(text))
                                || (a.AccountNumber != null && a.AccountNumber.Contains(text)));
    }

    protected override System.Linq.Expressions.Expression<Func<SupplierBankAccount, object>> GetDefaultOrderExpression()
    {
        return a => a.Supplier.CompanyName;
    }

    protected override SupplierBankAccount CreateNewEntity()
    {
        // Currency defaults to the one marked default, else the first loaded, which is the lowest
        // code, else 0, which ValidateEntity rejects.
        var newEntity = new SupplierBankAccount
        {
            BankName = string.Empty,
            AccountNumber = string.Empty,
            CurrencyId = Currencies.FirstOrDefault(c => c.IsDefault)?.Id ?? Currencies.FirstOrDefault()?.Id ?? 0,
            IsPrimary = false,
            IsActive = true
        };

        // Eğer listede filtrelenmiş bir satıcı varsa, yeni kayda otomatik olarak ata
        if (SelectedSupplier != null)
        {
            // Without a selected supplier the id stays as constructed, and ValidateEntity rejects
            // a zero id.
            newEntity.SupplierId = SelectedSupplier.Id;
        }

        return newEntity;
    }

    protected override SupplierBankAccount CloneEntity(SupplierBankAccount source)
    {
        // Copies scalar fields only, so the copy shares no Supplier, Bank or Currency objects with
        // the source.
        return new SupplierBankAccount
        {
            Id = source.Id,
            SupplierId = source.SupplierId,
            BankId = source.BankId,
            BankName = source.BankName,
            BranchName = source.BranchName,
            BranchCode = source.BranchCode,
            AccountNumber = source.AccountNumber,
            IBAN = source.IBAN,
            SwiftCode = source.SwiftCode,
            CurrencyId = source.CurrencyId,
            IsPrimary = source.IsPrimary,
            IsActive = source.IsActive
        };
    }

    /// <summary>
    /// Checks run in order and the first failure sets the error message and stops; a picked bank or
    /// a typed bank name is enough for the bank check.
    /// </summary>
    protected override bool ValidateEntity(SupplierBankAccount entity)
    {
        if (entity.SupplierId == 0)
        {
            SetError("Satıcı seçilmelidir!");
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

        if (entity.CurrencyId == 0)
        {
            SetError("Para birimi seçilmelidir!");
            return false;
        }

        return true;
    }

    protected override async Task SaveAsync()
    {
        try
        {
            // Validation runs before IsLoading is set; the early return still passes through the
            // finally block.
            if (!ValidateEntity(EditingItem))
                return;

            IsLoading = true;
            ClearError();

            using var context = await _contextFactory.CreateDbContextAsync();

            // BankId varsa BankName'i otomatik doldur
            if (EditingItem.BankId.HasValue)
            {
                var selectedBank = await context.Banks.FindAsync(EditingItem.BankId.Value);
                if (selectedBank != null)
                {
                    // A picked bank overwrites any typed name, preferring its short name over its
                    // full name.
                    EditingItem.BankName = selectedBank.ShortName ?? selectedBank.Name;
                }
            }

            // Eğer bu hesap birincil olarak işaretlendiyse, diğer hesapları birincil olmaktan çıkar
            if (EditingItem.IsPrimary)
            {
                // These accounts are tracked by this context, so their cleared flags are written
                // by the single SaveChangesAsync below; an IBAN conflict that returns early leaves
                // them unchanged in the database.
                var otherAccounts = await context.SupplierBankAccounts
                    .Where(a => a.SupplierId == EditingItem.SupplierId
                        && a.IsPrimary
                        && a.Id != EditingItem.Id)
                    .ToListAsync();

                foreach (var account in otherAccounts)
                {
                    account.IsPrimary = false;
                }
            }

            if (IsNewRecord)
            {
                if (!string.IsNullOrWhiteSpace(EditingItem.IBAN))
                {
                    // Exact IBAN match against all stored accounts, for every supplier.
                    var existingIBAN = await context.SupplierBankAccounts
                        .AnyAsync(a => a.IBAN == EditingItem.IBAN);
                    if (existingIBAN)
                    {
                        SetError("Bu IBAN zaten kayıtlı!");
                        return;
                    }
                }

                context.SupplierBankAccounts.Add(EditingItem);
                SuccessMessage = "Satıcı banka hesabı başarıyla oluşturuldu.";
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(EditingItem.IBAN))
                {
                    // Same check but excluding the record being edited, so saving an unchanged
                    // IBAN passes.
                    var existingIBAN = await context.SupplierBankAccounts
                        .AnyAsync(a => a.IBAN == EditingItem.IBAN && a.Id != EditingItem.Id);
                    if (existingIBAN)
                    {
                        SetError("Bu IBAN başka bir kayıt tarafından kullanılmaktadır!");
                        return;
                    }
                }

                context.SupplierBankAccounts.Update(EditingItem);
                SuccessMessage = "Satıcı banka hesabı başarıyla güncellendi.";
            }

            // One save writes the new or updated account together with any primary flags cleared
            // above.
            await context.SaveChangesAsync();

            // The editor is closed and the list reloaded only after a successful save.
            IsEditing = false;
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

    protected override async Task DeleteSelectedAsync()
    {
        if (SelectedItem == null) return;

        // A modal confirmation runs before any database work; any answer other than Yes returns
        // without changes.
        var result = MessageBox.Show(
            $"'{SelectedItem.BankName} - {SelectedItem.AccountNumber}' hesabını silmek istediğinizden emin misiniz?",
            "Silme Onayı",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
            return;

        try
        {
            IsLoading = true;
            using var context = await _contextFactory.CreateDbContextAsync();

            // Reloaded by key in a fresh context; if the row is already gone nothing is removed
            // and no success message is set, but the list still reloads.
            var accountToDelete = await context.SupplierBankAccounts.FindAsync(SelectedItem.Id);
            if (accountToDelete != null)
            {
                context.SupplierBankAccounts.Remove(accountToDelete);
                await context.SaveChangesAsync();
                SuccessMessage = "Satıcı banka hesabı başarıyla silindi.";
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

    [RelayCommand]
    private async Task SetPrimaryAsync()
    {
        if (SelectedItem == null) return;

        try
        {
            IsLoading = true;
            using var context = await _contextFactory.CreateDbContextAsync();

            // Loads every account of the selected row's supplier, active or not.
            var allAccounts = await context.SupplierBankAccounts
                .Where(a => a.SupplierId == SelectedItem.SupplierId)
                .ToListAsync();

            foreach (var account in allAccounts)
            {
                // Leaves exactly one primary account for the supplier, e.g. accounts 4, 7 and 9
                // with 7 selected end as false, true and false.
                account.IsPrimary = account.Id == SelectedItem.Id;
            }

            await context.SaveChangesAsync();
            SuccessMessage = $"'{SelectedItem.BankName}' birincil hesap olarak ayarlandı.";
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

    [RelayCommand]
    private async Task ToggleActiveAsync()
    {
        if (SelectedItem == null) return;

        try
        {
            IsLoading = true;
            using var context = await _contextFactory.CreateDbContextAsync();

            // Flag is flipped on the freshly loaded row, not on the list copy, which LoadDataAsync
            // then refreshes.
            var account = await context.SupplierBankAccounts.FindAsync(SelectedItem.Id);
            if (account != null)
            {
                account.IsActive = !account.IsActive;
                await context.SaveChangesAsync();
                SuccessMessage = account.IsActive ? "Hesap aktif edildi." : "Hesap pasif edildi.";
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

    protected override async Task LoadDataAsync()
    {
        // Navigasyondan gelen satıcı filtresini SelectedSupplier'a uygula
        if (_navigationSupplierId.HasValue && SelectedSupplier == null)
        {
            // Looks only in FilteredSuppliers, so a supplier hidden by the search text or not
            // loaded as an active supplier is not selected, though ApplyAdvancedFilters still
            // filters by the navigation id.
            var supplier = FilteredSuppliers.FirstOrDefault(s => s.Id == _navigationSupplierId.Value);
            if (supplier != null)
            {
                // Field assigned directly so the change hook does not start a second search before
                // the base load.
                _selectedSupplier = supplier;
                OnPropertyChanged(nameof(SelectedSupplier));
            }
        }

        await base.LoadDataAsync();
    }

    /// <summary>
    /// Seçili satıcıyı belirler (header'dan veya bir kayıttan)
    /// </summary>
    private int? GetSelectedSupplierId()
    {
        // A selected row's supplier wins over the header supplier filter.
        return SelectedItem?.SupplierId ?? SelectedSupplier?.Id;
    }

    private string? GetSelectedSupplierName()
    {
        // Falls back to the header supplier when the row has no loaded Supplier.
        return SelectedItem?.Supplier?.CompanyName ?? SelectedSupplier?.CompanyName;
    }

    [RelayCommand]
    private void NavigateToContacts()
    {
        var supplierId = GetSelectedSupplierId();
        var supplierName = GetSelectedSupplierName();

        if (!supplierId.HasValue)
        {
            SetError("Lütfen bir satıcı seçin!");
            return;
        }

        // The context is filled first because NavigateToPage reads SupplierName from it for the
        // breadcrumb.
        _navigationContext.SetSupplierFilter(supplierId.Value, supplierName);
        NavigateToPage<SupplierContactsViewModel>();
    }

    [RelayCommand]
    private void NavigateToAddresses()
    {
        var supplierId = GetSelectedSupplierId();
        var supplierName = GetSelectedSupplierName();

        if (!supplierId.HasValue)
        {
            SetError("Lütfen bir satıcı seçin!");
            return;
        }

        _navigationContext.SetSupplierFilter(supplierId.Value, supplierName);
        NavigateToPage<SupplierAddressesViewModel>();
    }

    private void NavigateToPage<T>() where T : BaseViewModel
    {
        // Records this page as the return target; the constructor reads the same property into its
        // own source type.
        _navigationContext.SourcePageType = this.GetType();
        _navigationContext.SourcePageTitle = PageTitle;

        // An empty name still yields a breadcrumb ending in the separator.
        var supplierName = _navigationContext.SupplierName ?? "";

        var mainViewModel = _serviceProvider.GetService(typeof(MainViewModel)) as MainViewModel;
        if (mainViewModel != null)
        {
            mainViewModel.NavigateTo(typeof(T), $"Ana Sayfa / Satıcılar / {supplierName}", isSubPage: true);
        }
    }

    partial void OnSelectedSupplierChanged(BusinessPartner? value)
    {
        // Skipped while loading, so selections changed during a load don't start an overlapping
        // search.
        if (!IsLoading)
            _ = SearchAsync();
    }

    partial void OnSupplierSearchTextChanged(string value)
    {
        // Only rebuilds the dropdown list; the account list is not reloaded until the selection
        // itself changes.
        UpdateFilteredSuppliers();
    }

    partial void OnIsActiveFilterChanged(bool? value)
    {
        // Reloads at once with the new active filter, with null meaning active and inactive
        // accounts alike.
        _ = SearchAsync();
    }

    partial void OnFilterPrimaryChanged(bool? value)
    {
        // Reloads at once with the new primary filter.
        _ = SearchAsync();
    }
}
