/*
 * Loads top-level customers that are not deleted and have no parent, computes the counters over
 * all of them, then builds the visible list from the passive switch, the city of the default
 * address, the search text and the chosen sort. The earlier selection is kept by Id. Edit and
 * detail open other pages through MainViewModel, while sub pages get the selected customer through
 * the shared navigation context. OnNavigatedBack reloads and sets _geriDonusTazelemesi, which
 * GeriDonusTazelemesiniTuket reads once.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Customer;

/// <summary>
/// Müşteriler: the customer list (business partners of type Customer or Both), filtered by text
/// and city, with the counts shown above it, new, edit, detail, delete and the customer's sub pages.
/// </summary>
public partial class CustomersViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly INavigationContext _navigationContext;
    private readonly IServiceProvider _serviceProvider;

    /// <summary>Set when a return from a sub page has already reloaded the list, so the view's load skips it once.</summary>
    private bool _geriDonusTazelemesi;

    /// <summary>Asks the view to scroll the selected row into sight.</summary>
    public event Action? SatiriGorunurYapIstendi;

    [ObservableProperty] private ObservableCollection<BusinessPartner> _customers = [];
    [ObservableProperty] private BusinessPartner? _selectedCustomer;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _showPassive;

    public override string? RequiredPermissionCode => "CUST.CUSTOMERS.VIEW";

    public CustomersViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, INavigationContext navigationContext, IServiceProvider serviceProvider)
        : base("Müşteriler", "Müşteri listesi ve bilgileri", "AccountGroup")
    {
        _contextFactory = contextFactory;
        _navigationContext = navigationContext;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Resolved from the service provider on every use instead of being stored.
    /// </summary>
    private MainViewModel Main => _serviceProvider.GetRequiredService<MainViewModel>();

    /// <summary>Reads and clears the return-refresh flag.</summary>
    public bool GeriDonusTazelemesiniTuket()
    {
        // Reads the flag and then resets it, so a second call returns false until the next
        // OnNavigatedBack.
        var value = _geriDonusTazelemesi;
        _geriDonusTazelemesi = false;
        return value;
    }

    public override void OnNavigatedBack()
    {
        base.OnNavigatedBack();
        _geriDonusTazelemesi = true;
        // The reload runs through the generated command and is not awaited. Its errors are
        // reported by LoadDataAsync's own catch.
        _ = LoadDataCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            // The id is saved before the list is replaced, because the reload creates new
            // instances and the old reference would match none of them.
            var selectedId = SelectedCustomer?.Id;
            await using var context = await _contextFactory.CreateDbContextAsync();
            // This shared base query excludes branches, which are rows with ParentCustomerId set.
            // The counters and the visible list are both built from it.
            var all = context.BusinessPartners.AsNoTracking()
                .Where(b => !b.IsDeleted && b.ParentCustomerId == null
                            && (b.PartnerType == BusinessPartnerType.Customer || b.PartnerType == BusinessPartnerType.Both));

            // Each counter is a separate query over every top-level customer, ignoring the passive
            // switch, the city and the search text. Passive is total minus active: 120 total and
            // 95 active gives 25.
            TotalCustomers = await all.CountAsync();
            ActiveCustomers = await all.CountAsync(b => b.IsActive);
            PassiveCustomers = TotalCustomers - ActiveCustomers;
            TotalCreditLimit = await all.SumAsync(b => b.CreditLimit ?? 0);
            EInvoiceUsers = await all.CountAsync(b => b.IsEInvoiceUser);
            // Null due days means no term, 0 means cash (PesinCount) and more than 0 means credit
            // terms (VadeliCount). A negative value is counted in none of them.
            NoPaymentTermCount = await all.CountAsync(b => b.PaymentDueDays == null);
            PesinCount = await all.CountAsync(b => b.PaymentDueDays == 0);
            VadeliCount = await all.CountAsync(b => b.PaymentDueDays > 0);
            // CustomerType is matched against exact strings. Any other value, or null, is counted
            // in none of these three counters.
            PerakendeCount = await all.CountAsync(b => b.CustomerType == "PERAKENDE");
            ToptanCount = await all.CountAsync(b => b.CustomerType == "TOPTAN");
            DistributorCount = await all.CountAsync(b => b.CustomerType == "DISTRIBUTOR");

            // A query over the default addresses of business partners that have a city. It is not
            // run here: it feeds both the city list and the city filter below.
            var cityIds = context.Addresses.Where(a => a.EntityType == "BusinessPartner" && a.IsDefault && a.City != null);
            // The city list is filled only once, on the first load.
            if (CityList.Count == 0)
                CityList = new ObservableCollection<string>(await cityIds.Select(a => a.City!.CityName!).Distinct().OrderBy(n => n).ToListAsync());

            var query = ShowPassive ? all : all.Where(b => b.IsActive);
            if (!string.IsNullOrWhiteSpace(FilterCityName))
            {
                // This subquery becomes part of the same SQL. With a city filter, a customer
                // without a default address in that city drops out.
                var ids = cityIds.Where(a => a.City!.CityName == FilterCityName).Select(a => a.EntityId);
                query = query.Where(b => ids.Contains(b.Id));
            }
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var text = SearchText.Trim().ToLower();
                // Tax numbers are compared without lowering. The lowered text still matches
                // digits.
                query = query.Where(b => (b.PartnerCode != null && b.PartnerCode.ToLower().Contains(text))
                                         || (b.CompanyName != null && b.CompanyName.ToLower().Contains(text))
                                         || (b.TaxNumber != null && b.TaxNumber.Contains(text)));
            }
            // Any unrecognized SelectedSortField falls back to company name. SortDescending flips
            // the direction of every option.
            query = SelectedSortField switch
            {
                "Code" => SortDescending ? query.OrderByDescending(b => b.PartnerCode) : query.OrderBy(b => b.PartnerCode),
                "CreditLimit" => SortDescending ? query.OrderByDescending(b => b.CreditLimit) : query.OrderBy(b => b.CreditLimit),
                _ => SortDescending ? query.OrderByDescending(b => b.CompanyName) : query.OrderBy(b => b.CompanyName)
            };
            var list = await query.ToListAsync();
            Customers = new ObservableCollection<BusinessPartner>(list);
            // The same customer is selected again by Id in the new list. If the filters removed
            // it, the selection becomes null.
            SelectedCustomer = selectedId is null ? null : list.FirstOrDefault(b => b.Id == selectedId);
            IsDataInitialized = true;
            // The scroll request is raised only when a selected row is still in the list.
            if (SelectedCustomer != null) SatiriGorunurYapIstendi?.Invoke();
        }
        catch (Exception ex)
        {
            SetError("Müşteriler yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        SearchText = string.Empty;
        // ShowPassive and the sort are not reset. Only the text and city filters are cleared.
        FilterCityName = null;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task AddCustomerAsync() => await OpenEditAsync(0);

    [RelayCommand]
    private async Task EditCustomerAsync()
    {
        if (SelectedCustomer != null) await OpenEditAsync(SelectedCustomer.Id);
    }

    private async Task OpenEditAsync(int id)
    {
        var vm = _serviceProvider.GetRequiredService<CustomerEditViewModel>();
        await vm.InitializeAsync(id);
        await Main.ShowPageAsync(vm, isSubPage: true);
    }

    [RelayCommand]
    private async Task ShowDetailAsync()
    {
        if (SelectedCustomer != null) await Main.NavigateToCustomerDetail(SelectedCustomer.Id);
    }

    [RelayCommand]
    private async Task DeleteCustomerAsync()
    {
        if (SelectedCustomer == null) return;
        if (MessageBox.Show($"{SelectedCustomer.CompanyName} silinsin mi?", "Silme Onayı",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var entity = await context.BusinessPartners.FindAsync(SelectedCustomer.Id);
            if (entity != null)
            {
                // Documents keep pointing at the customer, so it is only marked deleted.
                entity.IsDeleted = true;
                // The row also becomes inactive. The !IsDeleted filter hides it from the list and
                // from every counter.
                entity.IsActive = false;
                await context.SaveChangesAsync();
            }
            // The selection is cleared before the reload, so LoadDataAsync does not try to restore
            // the deleted customer.
            SelectedCustomer = null;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError("Silme sırasında hata: " + ex.Message);
        }
    }

    [RelayCommand]
    private void OpenContacts() => OpenSubPage(typeof(CustomerContactsViewModel));

    [RelayCommand]
    private void OpenBranches() => OpenSubPage(typeof(CustomerBranchesViewModel));

    [RelayCommand]
    private void OpenNotes() => OpenSubPage(typeof(CustomerNotesViewModel));

    [RelayCommand]
    private void OpenCredit() => OpenSubPage(typeof(CustomerCreditViewModel));

    private void OpenSubPage(Type pageType)
    {
        if (SelectedCustomer == null)
        {
            SetError("Lütfen bir müşteri seçin!");
            return;
        }
        // The sub page receives the customer through the navigation context; the credit and
        // payment-terms pages shown here read its CustomerId in their constructors. The source
        // page type and title are recorded next to it. The company name also goes into the
        // breadcrumb text passed to NavigateTo.
        _navigationContext.SetCustomerFilter(SelectedCustomer.Id, SelectedCustomer.CompanyName ?? string.Empty);
        _navigationContext.SourcePageType = GetType();
        _navigationContext.SourcePageTitle = PageTitle;
        Main.NavigateTo(pageType, $"Ana Sayfa / Müşteriler / {SelectedCustomer.CompanyName}", true);
    }
}

/// <summary>One customer's row in the bulk taxpayer analysis.</summary>
public class CustomerAnalysisItem
{
    public int CustomerId { get; set; }
    public string? PartnerCode { get; set; }
    public string? CompanyName { get; set; }
    public string? TaxNumber { get; set; }
    public bool IsEInvoiceUser { get; set; }
    public string? Result { get; set; }
}
