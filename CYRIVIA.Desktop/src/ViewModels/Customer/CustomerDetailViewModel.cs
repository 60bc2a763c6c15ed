/*
 * Loads one business partner with its currency, then reads its contacts, addresses, branches and
 * newest notes from the same context, all untracked, into collections bound to the tabs.
 * InitializeAsync must run with the customer id before the page is shown. EditAsync hands that
 * customer's id to the edit view model and shows it as a sub page through MainViewModel.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using CustomerContact = CYRIVIA.Domain.Entities.Customer.CustomerContact;

namespace CYRIVIA.Desktop.ViewModels.Customer;

/// <summary>
/// Müşteri detayı: one customer's card in tabs (general, contacts, addresses, branches, notes);
/// the selected tab is kept while the page lives. Edit opens the customer's edit page.
/// </summary>
public partial class CustomerDetailViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IServiceProvider _serviceProvider;

    [ObservableProperty] private BusinessPartner? _customer;
    [ObservableProperty] private string? _currencyCode;
    [ObservableProperty] private int _selectedTabIndex;
    [ObservableProperty] private ObservableCollection<CustomerContact> _contacts = [];
    [ObservableProperty] private ObservableCollection<Address> _addresses = [];
    [ObservableProperty] private ObservableCollection<BusinessPartner> _branches = [];
    [ObservableProperty] private ObservableCollection<CustomerNote> _notes = [];

    public CustomerDetailViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base("Müşteri Detayı", "Müşteri bilgileri", "AccountDetails")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
    }

    public async Task InitializeAsync(int customerId)
    {
        ClearError();
        await using var context = await _contextFactory.CreateDbContextAsync();
        // The currency is included so CurrencyCode needs no second query. When the id is missing,
        // the method stops after the error: the collections keep their earlier contents and
        // IsDataInitialized is not set.
        Customer = await context.BusinessPartners.AsNoTracking().Include(b => b.Currency).FirstOrDefaultAsync(b => b.Id == customerId);
        if (Customer == null)
        {
            SetError("Müşteri bulunamadı!");
            return;
        }
        // With a code, the title becomes "C001 — Acme". Without one, it falls back to the company
        // name, or keeps the current title when the name is null too.
        PageTitle = string.IsNullOrWhiteSpace(Customer.PartnerCode) ? Customer.CompanyName ?? PageTitle : $"{Customer.PartnerCode} — {Customer.CompanyName}";
        CurrencyCode = Customer.Currency?.CurrencyCode;
        // Primary contacts sort first, because true orders before false when descending.
        Contacts = new ObservableCollection<CustomerContact>(await context.CustomerContacts.AsNoTracking()
            .Where(c => c.CustomerId == customerId && !c.IsDeleted).OrderByDescending(c => c.IsPrimary).ToListAsync());
        // Addresses are linked by the string "BusinessPartner" in EntityType plus EntityId, not by
        // a foreign key. The city is included for display.
        Addresses = new ObservableCollection<Address>(await context.Addresses.AsNoTracking().Include(a => a.City)
            .Where(a => a.EntityType == "BusinessPartner" && a.EntityId == customerId && !a.IsDeleted).ToListAsync());
        // Branches are business partners whose ParentCustomerId points to this customer.
        Branches = new ObservableCollection<BusinessPartner>(await context.BusinessPartners.AsNoTracking()
            .Where(b => b.ParentCustomerId == customerId && !b.IsDeleted).OrderBy(b => b.CompanyName).ToListAsync());
        // Only the 20 newest notes are shown, ordered by creation date.
        Notes = new ObservableCollection<CustomerNote>(await context.CustomerNotes.AsNoTracking()
            .Where(n => n.CustomerId == customerId && !n.IsDeleted).OrderByDescending(n => n.CreatedDate).Take(20).ToListAsync());
        IsDataInitialized = true;
    }

    [RelayCommand]
    private async Task EditAsync()
    {
        if (Customer == null) return;
        // The edit view model is resolved and initialized with this customer's id before
        // ShowPageAsync displays it as a sub page.
        var vm = _serviceProvider.GetRequiredService<CustomerEditViewModel>();
        await vm.InitializeAsync(Customer.Id);
        await _serviceProvider.GetRequiredService<MainViewModel>().ShowPageAsync(vm, isSubPage: true);
    }

    [RelayCommand]
    private void GoBack() => _serviceProvider.GetRequiredService<MainViewModel>().GoBack();
}
