/*
 * Shows customer and branch addresses as a list and as map pins, and edits one address at a time
 * in a form. LoadDataAsync reads all customer-type partners once, picks the addresses of the
 * chosen customer and its branches, and wraps each in a CustomerAddressItem that names the
 * top-level customer and, for branch addresses, the branch. The view redraws the map whenever
 * MapNeedsRefresh fires: after a load, on a selection change and after a search. Geocoding goes
 * through IGeocodingService, which stores the positions; this class reads them back from the
 * database. The form edits a detached copy, whose Describe snapshot taken at the start lets
 * HasUnsavedChanges detect edits.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Customer;

/// <summary>One address in the list: the customer (or branch) it belongs to and the address itself.</summary>
public class CustomerAddressItem
{
    /// <summary>
    /// A no-tracking entity from the load query, with City included.
    /// </summary>
    public Address Address { get; set; } = null!;
    /// <summary>
    /// This always holds the top-level customer's code and name, even for a branch's address.
    /// </summary>
    public string CustomerCode { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    /// <summary>Set when the address belongs to a branch of the customer.</summary>
    public string? BranchName { get; set; }
}

/// <summary>A point found for an address, shown as a red pin on the map.</summary>
public record AddressSearchResult(decimal Latitude, decimal Longitude, string FormattedAddress);

/// <summary>
/// Müşteri adresleri: the addresses of the customers and their branches (Address rows of
/// EntityType "BusinessPartner"), on a list and a map; edited in a modal form where a click on the
/// map sets the position; positions are found by the geocoding service.
/// </summary>
public partial class CustomerAddressesViewModel : PageViewModel
{
    /// <summary>
    /// The EntityType value that marks an address as owned by a business partner. Loading, new
    /// addresses and the default-clearing in SaveAsync all filter on it.
    /// </summary>
    private const string PartnerEntityType = "BusinessPartner";
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly INavigationContext _navigationContext;
    private readonly IGeocodingService _geocodingService;
    /// <summary>
    /// The customer handed over by navigation. While set, it overrides SelectedCustomer until
    /// ClearFiltersAsync drops it.
    /// </summary>
    private int? _navigationCustomerId;
    /// <summary>
    /// A Describe snapshot of the form taken when editing starts, compared against the form to
    /// detect unsaved changes.
    /// </summary>
    private string _original = string.Empty;

    /// <summary>Asks the view to redraw the pins.</summary>
    public event Action? MapNeedsRefresh;

    [ObservableProperty] private ObservableCollection<CustomerAddressItem> _items = [];
    [ObservableProperty] private CustomerAddressItem? _selectedItem;
    [ObservableProperty] private Address _editingEntity = new();
    [ObservableProperty] private ObservableCollection<BusinessPartner> _customers = [];
    [ObservableProperty] private BusinessPartner? _selectedCustomer;
    [ObservableProperty] private ObservableCollection<City> _cities = [];
    /// <summary>
    /// Result pins from the last GoogleSearchAsync. Each search replaces the whole list.
    /// </summary>
    [ObservableProperty] private ObservableCollection<AddressSearchResult> _googleResults = [];
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isNewRecord;
    [ObservableProperty] private bool _isMapVisible = true;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string? _filterCustomerName;
    [ObservableProperty] private bool _hasNavigationFilter;

    public CustomerAddressesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, INavigationContext navigationContext, IGeocodingService geocodingService)
        : base("Adresler", "Müşteri ve şube adresleri", "MapMarker")
    {
        _contextFactory = contextFactory;
        _navigationContext = navigationContext;
        _geocodingService = geocodingService;
        // The constructor writes backing fields rather than properties, so no change handlers such
        // as OnSelectedCustomerChanged run during construction.
        if (navigationContext.CustomerId.HasValue)
        {
            _navigationCustomerId = navigationContext.CustomerId;
            _filterCustomerName = navigationContext.CustomerName;
            _hasNavigationFilter = true;
        }
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            // The selected id is kept so the same address can be selected again after the list is
            // rebuilt.
            var selectedId = SelectedItem?.Address.Id;
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Reads every non-deleted customer or dual-type partner, active or not and branches
            // included, but only five columns. The same list feeds both the dropdown and the owner
            // and parent lookup below.
            var partners = await context.BusinessPartners.AsNoTracking()
                .Where(b => !b.IsDeleted && (b.PartnerType == BusinessPartnerType.Customer || b.PartnerType == BusinessPartnerType.Both))
                .Select(b => new { b.Id, b.PartnerCode, b.CompanyName, b.ParentCustomerId, b.IsActive }).ToListAsync();
            // The dropdown is filled only on the first load, with active top-level customers only,
            // so branches never appear as choices.
            if (Customers.Count == 0)
                Customers = new ObservableCollection<BusinessPartner>(partners.Where(p => p.ParentCustomerId == null && p.IsActive)
                    .OrderBy(p => p.CompanyName).Select(p => new BusinessPartner { Id = p.Id, PartnerCode = p.PartnerCode, CompanyName = p.CompanyName }));
            if (Cities.Count == 0)
                Cities = new ObservableCollection<City>(await context.Cities.AsNoTracking().OrderBy(c => c.CityName).ToListAsync());

            // The navigation customer wins over the dropdown. When neither is set, addresses of
            // all partners are listed.
            var customerId = _navigationCustomerId ?? SelectedCustomer?.Id;
            var byId = partners.ToDictionary(p => p.Id);
            // A customer matches itself and its direct children. For example, customer 5 with
            // branches 12 and 13 gives ids [5, 12, 13]. Branches of branches are not reached.
            var ids = partners.Where(p => customerId == null || p.Id == customerId || p.ParentCustomerId == customerId).Select(p => p.Id).ToList();
            var query = context.Addresses.AsNoTracking().Include(a => a.City)
                .Where(a => a.EntityType == PartnerEntityType && ids.Contains(a.EntityId) && !a.IsDeleted);
            // The search matches case-insensitively on both sides against the first address line
            // or the neighborhood.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var text = SearchText.Trim().ToLower();
                query = query.Where(a => (a.AddressLine1 != null && a.AddressLine1.ToLower().Contains(text)) || (a.Neighborhood != null && a.Neighborhood.ToLower().Contains(text)));
            }
            // The list is ordered by customer name, then branch name. The customer's own addresses
            // have a null BranchName and sort above its branches' addresses.
            var items = (await query.ToListAsync()).Select(a =>
            {
                // The lookup cannot miss, because every listed address's EntityId was taken from
                // the ids built out of this same partner list.
                var owner = byId[a.EntityId];
                // A parent is used only when it is itself in the partner list. Otherwise the owner
                // is shown as the customer, with no branch name.
                var parent = owner.ParentCustomerId is int pid && byId.TryGetValue(pid, out var p) ? p : null;
                return new CustomerAddressItem
                {
                    Address = a,
                    CustomerCode = (parent ?? owner).PartnerCode ?? string.Empty,
                    CustomerName = (parent ?? owner).CompanyName ?? string.Empty,
                    BranchName = parent == null ? null : owner.CompanyName
                };
            }).OrderBy(i => i.CustomerName).ThenBy(i => i.BranchName).ToList();
            Items = new ObservableCollection<CustomerAddressItem>(items);
            // Null when the previous address is gone. Setting it also fires OnSelectedItemChanged,
            // which asks for a map redraw.
            SelectedItem = items.FirstOrDefault(i => i.Address.Id == selectedId);
            IsDataInitialized = true;
            MapNeedsRefresh?.Invoke();
        }
        catch (Exception ex)
        {
            SetError("Adresler yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    partial void OnSelectedCustomerChanged(BusinessPartner? value)
    {
        // Changing the dropdown reloads only when no load is running and no navigation filter
        // holds, since the navigation id would win in LoadDataAsync anyway.
        if (!IsLoading && !HasNavigationFilter) _ = LoadDataCommand.ExecuteAsync(null);
    }

    partial void OnSelectedItemChanged(CustomerAddressItem? value) => MapNeedsRefresh?.Invoke();

    [RelayCommand]
    private void ToggleMap() => IsMapVisible = !IsMapVisible;

    /// <summary>Finds the position of every listed address that has none, through the geocoding service.</summary>
    [RelayCommand]
    private async Task AutoGeocodeAllAsync()
    {
        // An address counts as missing a position when either coordinate is null or exactly zero.
        // Only the currently listed addresses are considered.
        var missing = Items.Where(i => i.Address.Latitude is null or 0 || i.Address.Longitude is null or 0).Select(i => i.Address.Id).ToList();
        if (missing.Count == 0) return;
        try
        {
            // The service returns how many positions it found. The list is reloaded only when that
            // number is above zero.
            var found = await _geocodingService.GeocodeCustomerAddressesAsync(missing);
            if (found > 0) await LoadDataAsync();
            // A SonSaglayiciUyarisi value from the service is shown as an error even when the run
            // succeeded.
            if (_geocodingService.SonSaglayiciUyarisi is { } warning) SetError(warning);
        }
        catch (Exception ex)
        {
            SetError("Konum bulunamadı: " + ex.Message);
        }
    }

    /// <summary>Finds the position of the selected address anew and shows it as a result pin.</summary>
    [RelayCommand]
    private async Task GoogleSearchAsync()
    {
        if (SelectedItem == null)
        {
            SetError("Lütfen bir adres seçin!");
            return;
        }
        try
        {
            var id = SelectedItem.Address.Id;
            // This call's result is ignored. The position is read back from the stored row below.
            await _geocodingService.GeocodeCustomerAddressesAsync([id]);
            await using var context = await _contextFactory.CreateDbContextAsync();
            // FirstAsync throws if the address was removed meanwhile, and the catch turns that
            // into the error message.
            var address = await context.Addresses.AsNoTracking().FirstAsync(a => a.Id == id);
            // A result pin is made only when both coordinates are stored. Otherwise the results
            // become empty.
            GoogleResults = address.Latitude is decimal lat && address.Longitude is decimal lng
                ? [new AddressSearchResult(lat, lng, address.AddressLine1 ?? string.Empty)]
                : [];
            if (GoogleResults.Count == 0) SetError(_geocodingService.SonSaglayiciUyarisi ?? "Adresin konumu bulunamadı.");
            MapNeedsRefresh?.Invoke();
        }
        catch (Exception ex)
        {
            SetError("Konum bulunamadı: " + ex.Message);
        }
    }

    /// <summary>A click on the map while the form is open sets the address's position.</summary>
    public void OnMapClicked(decimal latitude, decimal longitude)
    {
        // Map clicks are ignored unless the form is open.
        if (!IsEditing) return;
        // Coordinates are rounded to 7 decimal places. For example, 41.012345678 becomes
        // 41.0123457.
        EditingEntity.Latitude = Math.Round(latitude, 7);
        EditingEntity.Longitude = Math.Round(longitude, 7);
        // The coordinates are set on the entity object itself, so the change is announced for
        // EditingEntity as a whole to make bindings read them again.
        OnPropertyChanged(nameof(EditingEntity));
    }

    /// <summary>
    /// The snapshot used for change detection. Fields left out of it, such as AddressType,
    /// DistrictId, CountryId and IsActive, never count as unsaved changes.
    /// </summary>
    private static string Describe(Address a) =>
        $"{a.EntityId}|{a.AddressLine1}|{a.AddressLine2}|{a.Neighborhood}|{a.CityId}|{a.PostalCode}|{a.IsBillingAddress}|{a.IsShippingAddress}|{a.IsDefault}|{a.Latitude}|{a.Longitude}";

    [RelayCommand]
    private void NewAddress()
    {
        // A new address always belongs to the top-level customer chosen, never to a branch.
        var customerId = _navigationCustomerId ?? SelectedCustomer?.Id;
        if (customerId is null)
        {
            SetError("Lütfen önce müşteri seçin!");
            return;
        }
        // New addresses start as active shipping addresses with CountryId 1.
        StartEdit(new Address { EntityType = PartnerEntityType, EntityId = customerId.Value, IsShippingAddress = true, IsActive = true, CountryId = 1 }, isNew: true);
    }

    [RelayCommand]
    private void EditAddress()
    {
        if (SelectedItem == null) return;
        var a = SelectedItem.Address;
        // The form edits a copy, so the listed no-tracking address stays unchanged until save. The
        // copy keeps Id, so SaveAsync can Update it.
        StartEdit(new Address
        {
            Id = a.Id, EntityType = a.EntityType, EntityId = a.EntityId, AddressType = a.AddressType, AddressLine1 = a.AddressLine1,
            AddressLine2 = a.AddressLine2, Neighborhood = a.Neighborhood, CityId = a.CityId, DistrictId = a.DistrictId, CountryId = a.CountryId,
            PostalCode = a.PostalCode, IsBillingAddress = a.IsBillingAddress, IsShippingAddress = a.IsShippingAddress, IsDefault = a.IsDefault,
            Latitude = a.Latitude, Longitude = a.Longitude, IsActive = a.IsActive
        }, isNew: false);
    }

    private void StartEdit(Address address, bool isNew)
    {
        EditingEntity = address;
        IsNewRecord = isNew;
        IsEditing = true;
        _original = Describe(address);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (string.IsNullOrWhiteSpace(EditingEntity.AddressLine1))
        {
            SetError("Adres boş olamaz!");
            return;
        }
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            // When this address is made the default, the owner's other default addresses are
            // loaded tracked and cleared, then saved in the same SaveChangesAsync. A new record
            // has Id 0, so the Id check excludes nothing for it.
            if (EditingEntity.IsDefault)
            {
                var others = await context.Addresses.Where(a => a.EntityType == PartnerEntityType && a.EntityId == EditingEntity.EntityId
                                                                && a.Id != EditingEntity.Id && a.IsDefault).ToListAsync();
                others.ForEach(a => a.IsDefault = false);
            }
            // Update attaches the detached copy and marks all its properties as modified.
            if (IsNewRecord) context.Addresses.Add(EditingEntity);
            else context.Addresses.Update(EditingEntity);
            await context.SaveChangesAsync();
            SetSuccess(IsNewRecord ? "Adres eklendi." : "Adres güncellendi.");
            // The form closes only on success. The check after the finally block depends on that,
            // so the list reloads only after a successful save.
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
        // A fresh instance stops the next edit from showing stale values.
        EditingEntity = new Address();
        ClearError();
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedItem == null) return;
        if (MessageBox.Show("Bu adresi silmek istediğinize emin misiniz?", "Silme Onayı",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // The address is removed for good. The list is reloaded even if the row was already
            // gone.
            var entity = await context.Addresses.FindAsync(SelectedItem.Address.Id);
            if (entity != null)
            {
                context.Addresses.Remove(entity);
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
        // The shared navigation context is cleared along with this page's copy of the filter.
        _navigationContext.Clear();
        _navigationCustomerId = null;
        HasNavigationFilter = false;
        FilterCustomerName = null;
        SearchText = string.Empty;
        // With HasNavigationFilter already false, this assignment can start a reload through
        // OnSelectedCustomerChanged, before the awaited reload below.
        SelectedCustomer = null;
        await LoadDataAsync();
    }

    public bool HasUnsavedChanges() => IsEditing && Describe(EditingEntity) != _original;

    /// <summary>
    /// The pipe separators are turned into spaces so the before and after text reads as plain
    /// words.
    /// </summary>
    public List<ChangeDetail> GetChangeDetails() =>
        HasUnsavedChanges() ? [new ChangeDetail("Adres", _original.Replace('|', ' '), Describe(EditingEntity).Replace('|', ' '))] : [];
}
