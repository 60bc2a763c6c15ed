using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Desktop.Services.AddressResolution;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Shared;

/// <summary>
/// Adres formu: one address of a business partner (city, district, neighborhood, street, building,
/// postal code and position), shared by the customer card and the dispatch workbench. The form
/// loads from an Address, checks itself and builds the Address to save; the postal code comes
/// from the postal code list and a code typed by the user is kept for later lookups.
/// </summary>
public partial class AddressFormViewModel : ObservableObject
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IPostalCodeService _postalCodeService;
    private int _addressId;
    private bool _suppressDistrictReload;

    public AddressFormViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IPostalCodeService postalCodeService)
    {
        _contextFactory = contextFactory;
        _postalCodeService = postalCodeService;
    }

    // Whose address this is (shown above the form).
    [ObservableProperty] private string? _vkn;
    [ObservableProperty] private string? _customerDisplayName;
    [ObservableProperty] private string? _branchName;
    [ObservableProperty] private string? _statusMessage;

    [ObservableProperty] private ObservableCollection<City> _cities = [];
    [ObservableProperty] private ObservableCollection<District> _districts = [];
    [ObservableProperty] private City? _selectedCity;
    [ObservableProperty] private District? _selectedDistrict;
    [ObservableProperty] private string? _neighborhood;
    [ObservableProperty] private string? _streetName;
    [ObservableProperty] private string? _buildingName;
    [ObservableProperty] private string? _buildingNumber;
    [ObservableProperty] private string? _addressLine1;
    [ObservableProperty] private string? _addressLine2;
    [ObservableProperty] private string? _postalCode;
    [ObservableProperty] private decimal? _latitude;
    [ObservableProperty] private decimal? _longitude;
    [ObservableProperty] private string? _addressType;
    [ObservableProperty] private bool _isBillingAddress;
    [ObservableProperty] private bool _isShippingAddress = true;
    [ObservableProperty] private bool _isDefault;

    private async Task EnsureCitiesAsync()
    {
        if (Cities.Count > 0) return;
        await using var context = await _contextFactory.CreateDbContextAsync();
        var cities = await context.Cities.AsNoTracking().Where(c => !c.IsDeleted).OrderBy(c => c.CityName).ToListAsync();
        Cities = new ObservableCollection<City>(cities);
    }

    private async Task LoadDistrictsAsync(int? cityId)
    {
        if (cityId == null) { Districts = []; return; }
        await using var context = await _contextFactory.CreateDbContextAsync();
        var districts = await context.Districts.AsNoTracking().Where(d => d.CityId == cityId && !d.IsDeleted)
            .OrderBy(d => d.DistrictName).ToListAsync();
        Districts = new ObservableCollection<District>(districts);
    }

    partial void OnSelectedCityChanged(City? value)
    {
        if (_suppressDistrictReload) return;
        SelectedDistrict = null;
        _ = LoadDistrictsAsync(value?.Id);
    }

    /// <summary>Fills the form from a stored address.</summary>
    public async Task LoadFromAsync(Address address)
    {
        await EnsureCitiesAsync();
        _addressId = address.Id;
        AddressType = address.AddressType;
        IsBillingAddress = address.IsBillingAddress;
        IsShippingAddress = address.IsShippingAddress;
        IsDefault = address.IsDefault;
        Neighborhood = address.Neighborhood;
        StreetName = address.StreetName;
        BuildingName = address.BuildingName;
        BuildingNumber = address.BuildingNumber;
        AddressLine1 = address.AddressLine1;
        AddressLine2 = address.AddressLine2;
        PostalCode = address.PostalCode;
        Latitude = address.Latitude;
        Longitude = address.Longitude;
        await SelectCityAndDistrictAsync(Cities.FirstOrDefault(c => c.Id == address.CityId), address.DistrictId, null);
    }

    /// <summary>Empties the form for a new address; the flags say which other parts go too.</summary>
    public async Task ResetForNewAsync(bool clearVkn, bool clearIdentity, bool clearGeometry)
    {
        await EnsureCitiesAsync();
        _addressId = 0;
        if (clearVkn) Vkn = null;
        if (clearIdentity)
        {
            CustomerDisplayName = null;
            BranchName = null;
        }
        if (clearGeometry)
        {
            Latitude = null;
            Longitude = null;
        }
        StatusMessage = null;
        AddressType = null;
        IsBillingAddress = false;
        IsShippingAddress = true;
        IsDefault = false;
        Neighborhood = StreetName = BuildingName = BuildingNumber = AddressLine1 = AddressLine2 = PostalCode = null;
        SelectedCity = null;
        SelectedDistrict = null;
    }

    /// <summary>Fills the form from an address read off a document (city and district by name).</summary>
    public async Task ApplyParsedAddressAsync(string? fullAddress, string? neighborhood, string? street, string? buildingName,
        string? doorNumber, string? city, string? district)
    {
        await EnsureCitiesAsync();
        AddressLine1 = fullAddress;
        Neighborhood = neighborhood;
        StreetName = street;
        BuildingName = buildingName;
        BuildingNumber = doorNumber;
        var cityKey = AdresKatalogu.Katla(city);
        var matchedCity = string.IsNullOrEmpty(cityKey) ? null : Cities.FirstOrDefault(c => AdresKatalogu.Katla(c.CityName) == cityKey);
        await SelectCityAndDistrictAsync(matchedCity, null, district);
    }

    private async Task SelectCityAndDistrictAsync(City? city, int? districtId, string? districtName)
    {
        _suppressDistrictReload = true;
        try { SelectedCity = city; }
        finally { _suppressDistrictReload = false; }
        await LoadDistrictsAsync(city?.Id);
        var districtKey = AdresKatalogu.Katla(districtName);
        SelectedDistrict = districtId != null
            ? Districts.FirstOrDefault(d => d.Id == districtId)
            : string.IsNullOrEmpty(districtKey) ? null : Districts.FirstOrDefault(d => AdresKatalogu.Katla(d.DistrictName) == districtKey);
    }

    /// <summary>Finds the postal code of the city, district and neighborhood in the postal code list.</summary>
    public async Task LookupPostalCodeAsync()
    {
        if (SelectedCity == null || SelectedDistrict == null) return;
        var result = await _postalCodeService.LookupAsync(SelectedCity.CityName ?? "", SelectedDistrict.DistrictName ?? "",
            Neighborhood ?? "", SelectedCity.CityCode);
        if (result?.Code == null) return;
        PostalCode = result.Code;
        StatusMessage = result.IsExact ? null : "Posta kodu ilçe düzeyinde bulundu; mahalle kodunu kontrol edin.";
    }

    /// <summary>
    /// Keeps a postal code the user typed for this neighborhood when the list does not give the
    /// same code, so later lookups find it.
    /// </summary>
    public async Task LearnPostalCodeAsync()
    {
        var code = PostalCode?.Trim();
        if (string.IsNullOrEmpty(code) || SelectedCity == null || SelectedDistrict == null || string.IsNullOrWhiteSpace(Neighborhood)) return;
        var known = await _postalCodeService.LookupAsync(SelectedCity.CityName ?? "", SelectedDistrict.DistrictName ?? "",
            Neighborhood, SelectedCity.CityCode);
        if (known is { IsExact: true } && known.Code == code) return;
        await using var context = await _contextFactory.CreateDbContextAsync();
        context.Set<PostalCodeOverride>().Add(new PostalCodeOverride
        {
            City = SelectedCity.CityName,
            District = SelectedDistrict.DistrictName,
            Neighborhood = Neighborhood.Trim(),
            Code = code,
            CreatedDate = DateTime.Now
        });
        await context.SaveChangesAsync();
    }

    /// <summary>True when city, district and an address line are given; otherwise the message says what is missing.</summary>
    public bool Validate(out string message)
    {
        if (SelectedCity == null) { message = "İl seçiniz."; return false; }
        if (SelectedDistrict == null) { message = "İlçe seçiniz."; return false; }
        if (string.IsNullOrWhiteSpace(AddressLine1) && string.IsNullOrWhiteSpace(StreetName) && string.IsNullOrWhiteSpace(Neighborhood))
        {
            message = "Adres satırı, cadde/sokak veya mahalle giriniz.";
            return false;
        }
        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Puts the form's address on the given context for the owner: the loaded address takes the
    /// form's values; when none was loaded the address is added with the given type. The caller saves.
    /// </summary>
    public async Task StoreAsync(CyriviaDbContext context, string entityType, int entityId, string addressType)
    {
        var address = BuildAddress(entityType, entityId);
        var stored = _addressId == 0 ? null : await context.Addresses.FindAsync(_addressId);
        if (stored == null)
        {
            address.Id = 0;
            address.AddressType ??= addressType;
            context.Addresses.Add(address);
            return;
        }
        stored.CityId = address.CityId;
        stored.DistrictId = address.DistrictId;
        stored.CountryId = address.CountryId;
        stored.Neighborhood = address.Neighborhood;
        stored.StreetName = address.StreetName;
        stored.BuildingName = address.BuildingName;
        stored.BuildingNumber = address.BuildingNumber;
        stored.AddressLine1 = address.AddressLine1;
        stored.AddressLine2 = address.AddressLine2;
        stored.PostalCode = address.PostalCode;
        stored.Latitude = address.Latitude;
        stored.Longitude = address.Longitude;
    }

    /// <summary>The address to save for the given owner (the loaded address keeps its id).</summary>
    public Address BuildAddress(string entityType, int entityId) => new()
    {
        Id = _addressId,
        EntityType = entityType,
        EntityId = entityId,
        AddressType = AddressType,
        IsBillingAddress = IsBillingAddress,
        IsShippingAddress = IsShippingAddress,
        IsDefault = IsDefault,
        CityId = SelectedCity?.Id,
        DistrictId = SelectedDistrict?.Id,
        CountryId = SelectedCity?.CountryId ?? 0,
        Neighborhood = Neighborhood?.Trim(),
        StreetName = StreetName?.Trim(),
        BuildingName = BuildingName?.Trim(),
        BuildingNumber = BuildingNumber?.Trim(),
        AddressLine1 = AddressLine1?.Trim(),
        AddressLine2 = AddressLine2?.Trim(),
        PostalCode = PostalCode?.Trim(),
        Latitude = Latitude,
        Longitude = Longitude
    };
}
