/*
 * Loads the active partners whose type is Supplier or Both, the city list (once), and the
 * non-deleted addresses tied to those partners by entity type and id, pairing each address with
 * its supplier's code and name for the grid. A supplier id handed over by the navigation context
 * takes precedence over the supplier picked in the list. It also stops reloads when the selection
 * changes. Edits are made on a detached copy of the address, and a pipe-joined snapshot taken when
 * editing starts is compared with that copy to report unsaved changes. Saving clears the other
 * default flags of the same partner, adds or updates the copy, and reloads.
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

namespace CYRIVIA.Desktop.ViewModels.Supplier;

/// <summary>
/// Satıcı adresleri: the addresses of the suppliers (Address rows of EntityType "BusinessPartner"),
/// of the supplier handed over by the navigation context when there is one.
/// </summary>
public partial class SupplierAddressesViewModel : PageViewModel
{
    /// <summary>
    /// Written into Address.EntityType on new records and used to filter every address query, so
    /// partner addresses are kept apart from addresses of other entity kinds.
    /// </summary>
    private const string PartnerEntityType = "BusinessPartner";
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly INavigationContext _navigationContext;
    private readonly IServiceProvider _serviceProvider;
    private readonly Type? _sourcePageType;
    /// <summary>
    /// Set only in the constructor, and only when the navigation context carries a supplier id.
    /// When set, it wins over SelectedSupplier in both loading and creating addresses.
    /// </summary>
    private int? _navigationSupplierId;
    /// <summary>
    /// Snapshot built by Describe when editing starts; HasUnsavedChanges and GetChangeDetails
    /// compare against it.
    /// </summary>
    private string _originalText = string.Empty;

    [ObservableProperty] private ObservableCollection<SupplierAddressItem> _addresses = [];
    [ObservableProperty] private SupplierAddressItem? _selectedAddress;
    [ObservableProperty] private Address _editingEntity = new();
    [ObservableProperty] private ObservableCollection<BusinessPartner> _suppliers = [];
    [ObservableProperty] private BusinessPartner? _selectedSupplier;
    [ObservableProperty] private ObservableCollection<City> _cities = [];
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isNewRecord;
    [ObservableProperty] private string? _filterSupplierName;
    [ObservableProperty] private bool _hasNavigationFilter;

    public SupplierAddressesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, INavigationContext navigationContext, IServiceProvider serviceProvider)
        : base("Satıcı Adresleri", "Satıcıların fatura ve sevk adresleri", "MapMarker")
    {
        _contextFactory = contextFactory;
        _navigationContext = navigationContext;
        _serviceProvider = serviceProvider;
        // The backing fields are written directly, so no property-changed notifications are raised
        // during construction.
        if (navigationContext.SupplierId.HasValue)
        {
            _navigationSupplierId = navigationContext.SupplierId;
            _filterSupplierName = navigationContext.SupplierName;
            _hasNavigationFilter = true;
        }
        _sourcePageType = navigationContext.SourcePageType;
    }

    /// <summary>What an address is for: billing, shipping, both or neither.</summary>
    public static string GetAddressPurposeText(Address address) => (address.IsBillingAddress, address.IsShippingAddress) switch
    {
        (true, true) => "Fatura + Sevk",
        (true, false) => "Fatura",
        (false, true) => "Sevk",
        _ => address.AddressType ?? "Diğer"
    };

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            var suppliers = await context.BusinessPartners.AsNoTracking()
                .Where(b => b.IsActive && (b.PartnerType == BusinessPartnerType.Supplier || b.PartnerType == BusinessPartnerType.Both))
                .OrderBy(b => b.CompanyName).ToListAsync();
            Suppliers = new ObservableCollection<BusinessPartner>(suppliers);
            // Cities are fetched only on the first load and reused afterwards.
            if (Cities.Count == 0)
                Cities = new ObservableCollection<City>(await context.Cities.AsNoTracking().OrderBy(c => c.CityName).ToListAsync());

            // Example: a navigation supplier 7 gives ids {7}. With no navigation supplier and no
            // selection, the ids of all listed suppliers are used.
            var supplierId = _navigationSupplierId ?? SelectedSupplier?.Id;
            var ids = supplierId.HasValue ? new List<int> { supplierId.Value } : suppliers.Select(s => s.Id).ToList();
            var addresses = await context.Addresses.AsNoTracking().Include(a => a.City)
                .Where(a => a.EntityType == PartnerEntityType && ids.Contains(a.EntityId) && !a.IsDeleted)
                .ToListAsync();
            // Addresses whose EntityId is not an active supplier are dropped. A navigation id
            // pointing at an inactive partner therefore yields an empty list.
            var byId = suppliers.ToDictionary(s => s.Id);
            // Grouped by supplier name, with each supplier's default address listed first.
            Addresses = new ObservableCollection<SupplierAddressItem>(addresses
                .Where(a => byId.ContainsKey(a.EntityId))
                .Select(a => new SupplierAddressItem { Address = a, SupplierCode = byId[a.EntityId].PartnerCode ?? string.Empty, SupplierName = byId[a.EntityId].CompanyName ?? string.Empty })
                .OrderBy(i => i.SupplierName).ThenByDescending(i => i.Address.IsDefault));
            IsDataInitialized = true;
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

    partial void OnSelectedSupplierChanged(BusinessPartner? value)
    {
        // Skipped while a load is running. It is also skipped when a navigation supplier is fixed,
        // because the query then ignores the selection. Failures are handled inside
        // LoadDataAsync's own catch.
        if (!IsLoading && !HasNavigationFilter) _ = LoadDataCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void NewAddress()
    {
        var supplierId = _navigationSupplierId ?? SelectedSupplier?.Id;
        if (supplierId is null)
        {
            SetError("Lütfen önce satıcı seçin!");
            return;
        }
        // A new record is owned by the resolved supplier and starts as an active billing address.
        StartEdit(new Address { EntityType = PartnerEntityType, EntityId = supplierId.Value, IsBillingAddress = true, IsActive = true, CountryId = 1 }, isNew: true);
    }

    [RelayCommand]
    private void EditAddress()
    {
        if (SelectedAddress == null) return;
        var a = SelectedAddress.Address;
        // A copy is edited so the grid row stays unchanged until a save and reload; CancelEdit
        // simply discards the copy.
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
        _originalText = Describe(address);
    }

    /// <summary>
    /// Only these fields count toward unsaved changes. Edits to, for example, DistrictId or the
    /// coordinates are not detected.
    /// </summary>
    private static string Describe(Address a) =>
        $"{a.AddressLine1}|{a.AddressLine2}|{a.Neighborhood}|{a.CityId}|{a.PostalCode}|{a.IsBillingAddress}|{a.IsShippingAddress}|{a.IsDefault}";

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
            // Keeps at most one default address per partner. The other defaults are loaded as
            // tracked entities, set to false, and written in the same SaveChangesAsync as the
            // edited record. Example: making address 5 default while address 3 is default unsets
            // 3.
            if (EditingEntity.IsDefault)
            {
                var others = await context.Addresses.Where(a => a.EntityType == PartnerEntityType && a.EntityId == EditingEntity.EntityId
                                                                && a.Id != EditingEntity.Id && a.IsDefault).ToListAsync();
                others.ForEach(a => a.IsDefault = false);
            }
            // Update marks every column of the copy as modified, so fields outside Describe are
            // written back too.
            if (IsNewRecord) context.Addresses.Add(EditingEntity);
            else context.Addresses.Update(EditingEntity);
            await context.SaveChangesAsync();
            SetSuccess(IsNewRecord ? "Adres eklendi." : "Adres güncellendi.");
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
        // IsEditing is still true after a failed save. The reload therefore runs only on success,
        // and the form keeps the user's input when saving fails.
        if (!IsEditing) await LoadDataAsync();
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        EditingEntity = new Address();
        ClearError();
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedAddress == null) return;
        if (MessageBox.Show("Bu adresi silmek istediğinize emin misiniz?", "Silme Onayı",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // If the row is already gone, nothing is removed, but the list is still reloaded.
            var entity = await context.Addresses.FindAsync(SelectedAddress.Address.Id);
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
    private void NavigateBack()
    {
        // Cleared so the next page does not inherit this supplier filter.
        _navigationContext.Clear();
        // Returns to the page recorded in the navigation context, or to the supplier list when
        // none was recorded.
        if (_serviceProvider.GetService(typeof(MainViewModel)) is MainViewModel main)
            main.GoBackToOrNavigate(_sourcePageType ?? typeof(SuppliersViewModel));
    }

    /// <summary>
    /// True only while editing and only when one of the Describe fields differs from the snapshot.
    /// </summary>
    public bool HasUnsavedChanges() => IsEditing && Describe(EditingEntity) != _originalText;

    /// <summary>
    /// The separators are turned into spaces so the before and after values read as plain text.
    /// </summary>
    public List<ChangeDetail> GetChangeDetails() =>
        HasUnsavedChanges() ? [new ChangeDetail("Adres", _originalText.Replace('|', ' '), Describe(EditingEntity).Replace('|', ' '))] : [];
}
