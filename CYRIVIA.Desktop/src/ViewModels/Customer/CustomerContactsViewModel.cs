/*
 * Manages the contact persons of customers, filtered by a navigation-supplied or selected customer
 * and a search text. Unlike the other customer pages, every load reloads the customer list and a
 * CustomerNames map used by the grid. Each save keeps at most one primary contact per customer by
 * clearing the flag on the others in the same save. Edits work on a detached copy with a Describe
 * snapshot for change detection. NavigateBack returns to the page recorded in the navigation
 * context.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using CustomerContact = CYRIVIA.Domain.Entities.Customer.CustomerContact;

namespace CYRIVIA.Desktop.ViewModels.Customer;

/// <summary>
/// Müşteri kontakları: the contact persons of the customers (of the one handed over by the
/// navigation context, when there is one), added, changed and deleted in a modal form.
/// </summary>
public partial class CustomerContactsViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly INavigationContext _navigationContext;
    /// <summary>
    /// Used only to resolve MainViewModel when navigating back.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// The page to return to. It is captured at construction, because NavigateBack and
    /// ClearFiltersAsync clear the navigation context.
    /// </summary>
    private readonly Type? _sourcePageType;
    private int? _navigationCustomerId;
    private string _original = string.Empty;

    [ObservableProperty] private ObservableCollection<CustomerContact> _contacts = [];
    [ObservableProperty] private CustomerContact? _selectedContact;
    [ObservableProperty] private CustomerContact _editingEntity = new();
    [ObservableProperty] private ObservableCollection<BusinessPartner> _customers = [];
    [ObservableProperty] private BusinessPartner? _selectedCustomer;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isNewRecord;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string? _filterCustomerName;
    [ObservableProperty] private bool _hasNavigationFilter;

    /// <summary>Customer names by id, for the grid.</summary>
    public Dictionary<int, string> CustomerNames { get; private set; } = new();

    public CustomerContactsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, INavigationContext navigationContext, IServiceProvider serviceProvider)
        : base("Müşteri Kontakları", "Müşterilerin yetkili kişileri", "AccountMultiple")
    {
        _contextFactory = contextFactory;
        _navigationContext = navigationContext;
        _serviceProvider = serviceProvider;
        if (navigationContext.CustomerId.HasValue)
        {
            _navigationCustomerId = navigationContext.CustomerId;
            _filterCustomerName = navigationContext.CustomerName;
            _hasNavigationFilter = true;
        }
        _sourcePageType = navigationContext.SourcePageType;
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Every load reads active customer and dual-type partners, branches included, so
            // branch contacts also get a name in the grid.
            var customers = await context.BusinessPartners.AsNoTracking()
                .Where(b => b.IsActive && (b.PartnerType == BusinessPartnerType.Customer || b.PartnerType == BusinessPartnerType.Both))
                .OrderBy(b => b.CompanyName).ToListAsync();
            Customers = new ObservableCollection<BusinessPartner>(customers);
            // Ids are unique, so ToDictionary cannot fail on duplicates.
            CustomerNames = customers.ToDictionary(b => b.Id, b => b.CompanyName ?? string.Empty);
            // The property's setter is private and raises no notification, so the change is
            // announced by hand.
            OnPropertyChanged(nameof(CustomerNames));

            var customerId = _navigationCustomerId ?? SelectedCustomer?.Id;
            var query = context.CustomerContacts.AsNoTracking().Where(c => !c.IsDeleted);
            // With no customer chosen, contacts of all customers are listed.
            if (customerId.HasValue) query = query.Where(c => c.CustomerId == customerId.Value);
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var text = SearchText.Trim().ToLower();
                // Name and email match case-insensitively. The phone is matched as typed.
                query = query.Where(c => c.FirstName.ToLower().Contains(text) || (c.LastName != null && c.LastName.ToLower().Contains(text))
                                         || (c.Email != null && c.Email.ToLower().Contains(text)) || (c.Phone != null && c.Phone.Contains(text)));
            }
            // Contacts are grouped by customer, with the primary contact first in each group, then
            // sorted by first name.
            Contacts = new ObservableCollection<CustomerContact>(
                await query.OrderBy(c => c.CustomerId).ThenByDescending(c => c.IsPrimary).ThenBy(c => c.FirstName).ToListAsync());
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError("Kontaklar yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    partial void OnSelectedCustomerChanged(BusinessPartner? value)
    {
        // The dropdown drives the list only when no navigation customer holds, since that one
        // would win in LoadDataAsync.
        if (!IsLoading && !HasNavigationFilter) _ = LoadDataCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Only these fields count toward unsaved changes.
    /// </summary>
    private static string Describe(CustomerContact c) =>
        $"{c.CustomerId}|{c.FirstName}|{c.LastName}|{c.Title}|{c.Phone}|{c.Mobile}|{c.Email}|{c.IsPrimary}|{c.IsDecisionMaker}";

    [RelayCommand]
    private void NewContact()
    {
        // New contacts belong to the navigation customer or, failing that, the selected one.
        var customerId = _navigationCustomerId ?? SelectedCustomer?.Id;
        if (customerId is null)
        {
            SetError("Lütfen önce müşteri seçin!");
            return;
        }
        StartEdit(new CustomerContact { CustomerId = customerId.Value, IsActive = true }, isNew: true);
    }

    [RelayCommand]
    private void EditContact()
    {
        if (SelectedContact == null) return;
        var c = SelectedContact;
        // A copy with the same Id, so the grid row is untouched until SaveAsync updates the stored
        // contact.
        StartEdit(new CustomerContact
        {
            Id = c.Id, CustomerId = c.CustomerId, FirstName = c.FirstName, LastName = c.LastName, Title = c.Title, Phone = c.Phone,
            Mobile = c.Mobile, Email = c.Email, IsPrimary = c.IsPrimary, IsDecisionMaker = c.IsDecisionMaker, IsActive = c.IsActive
        }, isNew: false);
    }

    private void StartEdit(CustomerContact entity, bool isNew)
    {
        EditingEntity = entity;
        IsNewRecord = isNew;
        IsEditing = true;
        _original = Describe(entity);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (string.IsNullOrWhiteSpace(EditingEntity.FirstName))
        {
            SetError("Ad boş olamaz!");
            return;
        }
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            // The other primary contacts are loaded tracked and their flag is cleared, so the
            // change saves together with this contact in one SaveChangesAsync.
            if (EditingEntity.IsPrimary)
            {
                // One primary contact per customer.
                var others = await context.CustomerContacts
                    .Where(c => c.CustomerId == EditingEntity.CustomerId && c.Id != EditingEntity.Id && c.IsPrimary).ToListAsync();
                others.ForEach(c => c.IsPrimary = false);
            }
            // Update attaches the detached copy and marks every property as modified.
            if (IsNewRecord) context.CustomerContacts.Add(EditingEntity);
            else context.CustomerContacts.Update(EditingEntity);
            await context.SaveChangesAsync();
            SetSuccess(IsNewRecord ? "Kontak eklendi." : "Kontak güncellendi.");
            // The form closes only on success, and that gates the reload below.
            IsEditing = false;
        }
        catch (Exception ex)
        {
            SetError("Kayıt sırasında hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
        if (!IsEditing) await LoadDataAsync();
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        // A fresh instance stops stale values from showing in the next form.
        EditingEntity = new CustomerContact();
        ClearError();
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedContact == null) return;
        if (MessageBox.Show("Bu kontağı silmek istediğinize emin misiniz?", "Silme Onayı",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var entity = await context.CustomerContacts.FindAsync(SelectedContact.Id);
            if (entity != null)
            {
                // Contacts are removed outright, not marked deleted.
                context.CustomerContacts.Remove(entity);
                await context.SaveChangesAsync();
            }
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError("Silme sırasında hata: " + ex.Message);
        }
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // The navigation filter is dropped both in the shared context and here before reloading
        // all contacts.
        _navigationContext.Clear();
        _navigationCustomerId = null;
        HasNavigationFilter = false;
        FilterCustomerName = null;
        SearchText = string.Empty;
        SelectedCustomer = null;
        await LoadDataAsync();
    }

    [RelayCommand]
    private void NavigateBack()
    {
        // The shared context is cleared first, so the page returned to does not keep this customer
        // filter.
        _navigationContext.Clear();
        // If MainViewModel cannot be resolved, nothing happens. Without a recorded source page,
        // navigation falls back to CustomersViewModel.
        if (_serviceProvider.GetService(typeof(MainViewModel)) is MainViewModel main)
            main.GoBackToOrNavigate(_sourcePageType ?? typeof(CustomersViewModel));
    }

    /// <summary>
    /// There are unsaved changes only while the form is open and its snapshot differs.
    /// </summary>
    public bool HasUnsavedChanges() => IsEditing && Describe(EditingEntity) != _original;

    public List<ChangeDetail> GetChangeDetails() =>
        HasUnsavedChanges() ? [new ChangeDetail("Kontak", _original.Replace('|', ' '), Describe(EditingEntity).Replace('|', ' '))] : [];
}
