/*
 * Backs a wizard for building a dispatch list. It holds the pending orders, active vehicles,
 * drivers and warehouses, and a form for editing an order's shipping address. LoadDataAsync fills
 * these lists from one short-lived database context. OpenEditAddressAsync copies a stored address
 * into the Edit* fields. SaveAddressAsync checks those fields and writes them back. It either
 * changes the address in place or gives the order its own new address when other active orders
 * share the old one. It then updates the in-memory order row and reapplies the filters without
 * losing the user's selection. PasteCoordinates and ApplyAddressFields read coordinates the same
 * way: a "lat, lng" pair in invariant culture.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Domain.Entities.Logistics;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services;
using System.Collections.ObjectModel;
using System;
using System.Linq;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateDispatchListViewModel : PageViewModel
{
    /// <summary>
    /// Each method creates and disposes its own context from this factory, so no context or tracked
    /// entity lives between calls.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly MainViewModel _mainViewModel;
    private readonly IGeocodingService _geocodingService;
    private readonly RouteOptimizationService _routeService;

    // Sihirbaz adımları
    [ObservableProperty] private int _currentStep = 1; // 1: Siparişler, 2: Araç, 3: Özet
    
    // Araçlar listesi
    [ObservableProperty] private ObservableCollection<Vehicle> _vehicles = new();
    
    // Şoförler listesi
    [ObservableProperty] private ObservableCollection<Driver> _drivers = new();
    
    // Ambarlar listesi
    [ObservableProperty] private ObservableCollection<WarehouseLookup> _warehouses = new();
    
    // Araç Bilgileri Edit Alanları (Sevkiyat sekmesinden düzenlenebilir)
    [ObservableProperty] private string _editVPlate = "";
    [ObservableProperty] private string _editVTrailerPlate = "";
    [ObservableProperty] private string _editVType = "";
    [ObservableProperty] private string _editVNotes = "";
    
    // Sürücü Bilgileri Edit Alanları (Sevkiyat sekmesinden düzenlenebilir)
    [ObservableProperty] private string _editDTcNo = "";
    [ObservableProperty] private string _editDFirstName = "";
    [ObservableProperty] private string _editDLastName = "";
    [ObservableProperty] private string _editDPhone = "";
    [ObservableProperty] private string _editDLicenseClass = "";
    
    // Bekleyen siparişler
    [ObservableProperty] private ObservableCollection<SelectableOrder> _availableOrders = new();
    
    // Seçili siparişler
    [ObservableProperty] private ObservableCollection<SelectableOrder> _selectedOrders = new();

    // Filtreleme
    [ObservableProperty] private string _orderSearchText = string.Empty;
    [ObservableProperty] private bool _consolidateSameCustomer = true;

    // Bölge ve Şehir Bazlı Filtreleme
    [ObservableProperty] private ObservableCollection<string> _availableCities = new();
    /// <summary>
    /// The city and zone filters both start at the same literal "Tümü" value.
    /// </summary>
    [ObservableProperty] private string _selectedCity = "Tümü";
    [ObservableProperty] private ObservableCollection<string> _availableZones = new();
    [ObservableProperty] private string _selectedZone = "Tümü";
    [ObservableProperty] private ObservableCollection<ZoneSuggestionItem> _zoneSuggestions = new();

    // Tüm siparişlerin master listesi (filtreleme için)
    private List<SelectableOrder> _allOrders = new();

    /// <summary>
    /// Seçili siparişlerin toplam satır sayısı (Sihirbaz adımı 3 özeti için)
    /// </summary>
    public int SummaryLineCount => SelectedOrders.Sum(o => o.LineCount);

    /// <summary>
    /// Seçili siparişlerin toplam tutarı (Sihirbaz adımı 3 özeti için)
    /// </summary>
    public decimal SummaryTotalAmount => SelectedOrders.Sum(o => o.TotalAmount);

    // Güzergah müşteri listesi (Grid DataSource)
    [ObservableProperty] private ObservableCollection<RouteCustomerItem> _routeCustomers = new();

    // Tahmini süre (DetailHeader'da gösterilir)
    [ObservableProperty] private string _estimatedDuration = "";

    // Depoya dön
    [ObservableProperty] private bool _returnToDepot = true;

    // Adres düzenleme alanları
    [ObservableProperty] private string _editAddressLine = "";
    [ObservableProperty] private string _editAddressLine2 = "";
    [ObservableProperty] private string _editNeighborhood = "";
    [ObservableProperty] private string _editStreetName = "";
    [ObservableProperty] private string _editBuildingName = "";
    [ObservableProperty] private string _editBuildingNumber = "";
    [ObservableProperty] private string _editPostalCode = "";
    [ObservableProperty] private ObservableCollection<CityLookup> _allCities = new();
    [ObservableProperty] private ObservableCollection<DistrictLookup> _editDistricts = new();
    [ObservableProperty] private string _editCoordinates = "";

    /// <summary>
    /// The title, subtitle and icon name go to PageViewModel. The dependencies are only stored
    /// here; no data is loaded until LoadDataAsync runs.
    /// </summary>
    public CreateDispatchListViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory, 
        MainViewModel mainViewModel,
        IGeocodingService geocodingService,
        RouteOptimizationService routeService)
        : base("Çıkış Listesi Oluştur", "Sipariş seçimi ve araç atama", "ClipboardPlus")
    {
        _contextFactory = contextFactory;
        _mainViewModel = mainViewModel;
        _geocodingService = geocodingService;
        _routeService = routeService;
        
        // Varsayılan tarih aralığı (Son 30 gün)
        OrderStartDate = DateTime.Today.AddDays(-30);
        OrderEndDate = DateTime.Today;
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            // A single context serves the order, vehicle, driver and warehouse queries and is
            // disposed when the try block ends.
            using var context = await _contextFactory.CreateDbContextAsync();

            // Siparişleri yükle
            await LoadOrdersAsync(context);

            // Araçları yükle
            var vehicles = await context.Vehicles
                .AsNoTracking()
                .Where(v => v.IsActive && !v.IsTemplate)
                .OrderBy(v => v.PlateNumber)
                .ToListAsync();
            // Each list is replaced with a new collection rather than cleared and refilled, so
            // bindings get a single property change.
            Vehicles = new ObservableCollection<Vehicle>(vehicles);

            // Şoförleri yükle
            var drivers = await context.Drivers
                .AsNoTracking()
                .Where(d => d.IsActive)
                .OrderBy(d => d.FirstName)
                .ToListAsync();
            Drivers = new ObservableCollection<Driver>(drivers);

            // Ambarları yükle
            var warehouses = await context.Warehouses
                .AsNoTracking()
                .Where(w => w.IsActive)
                .OrderBy(w => w.WarehouseName)
                .Select(w => new WarehouseLookup
                {
                    Id = w.Id,
                    Name = w.WarehouseName,
                    IsMain = w.IsMainWarehouse
                })
                .ToListAsync();
            Warehouses = new ObservableCollection<WarehouseLookup>(warehouses);

            // Varsayılan ambar seç
            if (Warehouses.Count > 0 && SelectedWarehouse == null)
            {
                // The main warehouse is preferred. If none is flagged, the first one by name is
                // used.
                SelectedWarehouse = Warehouses.FirstOrDefault(w => w.IsMain) ?? Warehouses.First();
            }
        }
        catch (Exception ex)
        {
            // Any failure in the queries ends up here as a message, and the lists not yet reached
            // keep their previous contents.
            SetError($"Yükleme hatası: {ex.Message}");
        }
        finally
        {
            // IsLoading is reset in finally, so the busy state clears on both success and error.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Adresin eksik alanlarını listeler
    /// </summary>
    private static System.Collections.Generic.List<string> GetMissingAddressFields(Address? addr)
    {
        // A null address yields only "Adres yok" and no other entries. An address with no line and
        // no city yields at least "Adres" and "İl".
        var missing = new System.Collections.Generic.List<string>();
        if (addr == null)
        {
            missing.Add("Adres yok");
            return missing;
        }

        if (string.IsNullOrWhiteSpace(addr.AddressLine1)) missing.Add("Adres");
        // A CityId or DistrictId of 0 counts as missing, the same as null.
        if (addr.CityId == null || addr.CityId == 0) missing.Add("İl");
        if (addr.DistrictId == null || addr.DistrictId == 0) missing.Add("İlçe");
        if (string.IsNullOrWhiteSpace(addr.Neighborhood)) missing.Add("Mahalle");
        if (string.IsNullOrWhiteSpace(addr.PostalCode)) missing.Add("Posta Kodu");
        return missing;
    }

    [RelayCommand]
    private void ToggleOrderSelection(SelectableOrder order)
    {
        // Hands off to RefreshSelectedOrders after a row's IsSelected flag changes.
        RefreshSelectedOrders();
    }

    [RelayCommand]
    private void SelectAllOrders()
    {
        // Only the currently visible (filtered) orders are selected. Orders hidden by the city,
        // zone or search filters keep their flags.
        foreach (var o in AvailableOrders)
            o.IsSelected = true;
        RefreshSelectedOrders();
    }

    [RelayCommand]
    private void DeselectAllOrders()
    {
        // Unlike SelectAllOrders, this clears every order in the master list, including the ones
        // the filters hide.
        foreach (var o in _allOrders)
            o.IsSelected = false;
        RefreshSelectedOrders();
    }

    /// <summary>
    /// Seçili ilin ilçe listesini yükler (cityId 0 ise listeyi temizler)
    /// </summary>
    private async Task LoadDistrictsAsync(int cityId)
    {
        // A cityId of 0 clears both the district list and the chosen district without querying the
        // database.
        if (cityId == 0)
        {
            EditDistricts = new ObservableCollection<DistrictLookup>();
            EditDistrict = null;
            return;
        }

        using var context = await _contextFactory.CreateDbContextAsync();
        // Returns only active districts of the given city, sorted by name for the dropdown.
        var districts = await context.Districts
            .AsNoTracking()
            .Where(d => d.CityId == cityId && d.IsActive)
            .OrderBy(d => d.DistrictName)
            .Select(d => new DistrictLookup { Id = d.Id, Name = d.DistrictName })
            .ToListAsync();

        EditDistricts = new ObservableCollection<DistrictLookup>(districts);
    }

    /// <summary>
    /// Adres düzenleme modalını açar
    /// </summary>
    [RelayCommand]
    private async Task OpenEditAddressAsync(SelectableOrder order)
    {
        // EditingOrder is set first, because SaveAddressAsync reads it to find the order and
        // customer.
        EditingOrder = order;

        // Cities are queried once and cached in AllCities. Later openings reuse the list, so
        // cities activated after that stay out until this view model is recreated.
        if (AllCities.Count == 0)
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            var cities = await context.Cities
                .AsNoTracking()
                .Where(c => c.IsActive)
                .OrderBy(c => c.CityName)
                .Select(c => new CityLookup { Id = c.Id, Name = c.CityName })
                .ToListAsync();
            AllCities = new ObservableCollection<CityLookup>(cities);
        }

        // Every form field is reset before loading, so an order with no address, or one whose
        // address is not found, never shows the previous order's values.
        EditAddressLine = "";
        EditAddressLine2 = "";
        EditNeighborhood = "";
        EditStreetName = "";
        EditBuildingName = "";
        EditBuildingNumber = "";
        EditPostalCode = "";
        EditCoordinates = "";
        EditCity = null;
        // Passing 0 clears the district list and the selected district.
        await LoadDistrictsAsync(0);

        if (order.ShippingAddressId != null)
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            var addr = await context.Addresses
                .AsNoTracking()
                .FirstOrDefaultAsync(a => a.Id == order.ShippingAddressId.Value);
            if (addr != null)
            {
                EditAddressLine = addr.AddressLine1 ?? "";
                EditAddressLine2 = addr.AddressLine2 ?? "";
                EditNeighborhood = addr.Neighborhood ?? "";
                EditStreetName = addr.StreetName ?? "";
                EditBuildingName = addr.BuildingName ?? "";
                EditBuildingNumber = addr.BuildingNumber ?? "";
                EditPostalCode = addr.PostalCode ?? "";
                // Invariant culture keeps a dot as the decimal mark, so a stored 40.5 / 29.25
                // appears as "40.5, 29.25". ApplyAddressFields parses this same format back.
                EditCoordinates = (addr.Latitude.HasValue && addr.Longitude.HasValue)
                    ? string.Create(CultureInfo.InvariantCulture, $"{addr.Latitude.Value}, {addr.Longitude.Value}")
                    : "";

                if (addr.CityId != null)
                {
                    var addrCityId = addr.CityId.Value;
                    // EditCity stays null if the address's city is inactive or not in the cached
                    // list.
                    EditCity = AllCities.FirstOrDefault(c => c.Id == addrCityId);
                }
                else
                {
                    EditCity = null;
                }

                // A district is restored only when the city is also known, because the district
                // list must first be loaded for that city before the matching entry can be found.
                if (addr.DistrictId != null && addr.CityId != null)
                {
                    await LoadDistrictsAsync(addr.CityId.Value);
                    EditDistrict = EditDistricts.FirstOrDefault(d => d.Id == addr.DistrictId.Value);
                }
                else
                {
                    EditDistrict = null;
                }
            }
        }

        // The modal opens only after every field is filled, so it never shows a half-loaded form.
        IsAddressModalOpen = true;
    }

    /// <summary>
    /// Adres düzenleme kaydet — Ortak adres kontrolü dahil
    /// </summary>
    [RelayCommand]
    private async Task SaveAddressAsync()
    {
        // Without an order opened through OpenEditAddressAsync there is nothing to save.
        if (EditingOrder == null) return;

        // Only the address line and the city are required. District, neighbourhood and postal code
        // may be empty and are then reported as missing after the save.
        if (string.IsNullOrWhiteSpace(EditAddressLine))
        {
            SetError("Adres satırı zorunludur!");
            return;
        }

        if (EditCity == null)
        {
            SetError("İl zorunludur!");
            return;
        }

        try
        {
            using var context = await _contextFactory.CreateDbContextAsync();

            var oldAddressId = EditingOrder.ShippingAddressId;
            // Counts the active orders that point at the current shipping address. An order
            // without an address counts as 0.
            var sharedCount = oldAddressId != null
                ? await context.SalesOrders.CountAsync(o => o.ShippingAddressId == oldAddressId.Value && o.IsActive)
                : 0;

            int newAddressId;

            // When the address is used by at most this one order, it is edited in place. With 3
            // active orders sharing it, the else branch runs instead, so the other two keep the
            // old address unchanged.
            if (sharedCount <= 1 && oldAddressId != null)
            {
                var addr = await context.Addresses.FirstOrDefaultAsync(a => a.Id == oldAddressId.Value);
                if (addr != null)
                {
                    ApplyAddressFields(addr);
                    addr.ModifiedDate = DateTime.Now;
                }
                newAddressId = oldAddressId.Value;
            }
            else
            {
                // The new record belongs to the customer as a shipping address, with the fixed
                // CountryId of 1, and is not made the default.
                var newAddr = new Address
                {
                    EntityType = "BusinessPartner",
                    EntityId = EditingOrder.CustomerId,
                    AddressType = "SEVKIYAT",
                    IsShippingAddress = true,
                    CountryId = 1,
                    IsDefault = false,
                    IsActive = true,
                    CreatedDate = DateTime.Now
                };
                ApplyAddressFields(newAddr);
                context.Addresses.Add(newAddr);
                // This first save assigns the new address its Id, which the order needs before it
                // can point at it.
                await context.SaveChangesAsync();

                // The order is loaded through the same context, so the reassignment below is
                // tracked and written by the next save.
                var order = await context.SalesOrders.FirstOrDefaultAsync(o => o.Id == EditingOrder.OrderId);
                if (order != null)
                {
                    order.ShippingAddressId = newAddr.Id;
                    order.ModifiedDate = DateTime.Now;
                }
                newAddressId = newAddr.Id;
            }

            // The second save writes either the in-place edit or the order's new
            // ShippingAddressId.
            await context.SaveChangesAsync();

            IsAddressModalOpen = false;
            ClearError();

            var cityName = EditCity?.Name ?? "";

            // Eksik alanları yeniden hesapla
            var missing = new System.Collections.Generic.List<string>();
            if (string.IsNullOrWhiteSpace(EditAddressLine)) missing.Add("Adres");
            if (EditCity == null) missing.Add("İl");
            if (EditDistrict == null) missing.Add("İlçe");
            if (string.IsNullOrWhiteSpace(EditNeighborhood)) missing.Add("Mahalle");
            if (string.IsNullOrWhiteSpace(EditPostalCode)) missing.Add("Posta Kodu");

            // The in-memory row is patched directly, so the grid updates without reloading all
            // orders.
            var updatedOrder = _allOrders.FirstOrDefault(o => o.OrderId == EditingOrder.OrderId);
            if (updatedOrder != null)
            {
                updatedOrder.ShippingAddressId = newAddressId;
                updatedOrder.ShippingAddressDisplay = EditAddressLine;
                updatedOrder.ShippingCity = cityName;
                updatedOrder.HasCity = EditCity != null;
                updatedOrder.HasDistrict = EditDistrict != null;
                updatedOrder.HasAddress = !string.IsNullOrWhiteSpace(EditAddressLine);
                updatedOrder.MissingFields = new System.Collections.Generic.List<string>(missing);
            }

            // O anki seçimleri koru
            var previouslySelected = _allOrders
                .Where(o => o.IsSelected)
                .Select(o => o.OrderId)
                .ToHashSet();

            ApplyOrderFilters();

            foreach (var order in _allOrders)
            {
                order.IsSelected = previouslySelected.Contains(order.OrderId);
            }

            // Runs last so the selected-order list reflects the restored flags.
            RefreshSelectedOrders();
        }
        catch (Exception ex)
        {
            // Errors from either save appear as a message. The modal then stays open because the
            // close step was never reached.
            SetError($"Adres kaydetme hatası: {ex.Message}");
        }
    }

    [RelayCommand]
    private void PasteCoordinates()
    {
        var clipboardText = System.Windows.Clipboard.GetText()?.Trim();
        if (string.IsNullOrWhiteSpace(clipboardText)) return;

        // Exactly two comma-separated numbers are required. "40.5, 29.25" parses, but
        // comma-decimal text such as "40,5, 29,25" splits into four parts and is ignored.
        var parts = clipboardText.Split(',').Select(p => p.Trim()).ToArray();
        if (parts.Length == 2
            && decimal.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var lat)
            && decimal.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var lng))
        {
            // The pasted pair is rewritten in invariant format. If parsing fails, EditCoordinates
            // is left as it was.
            EditCoordinates = string.Create(CultureInfo.InvariantCulture, $"{lat}, {lng}");
        }
    }

    /// <summary>
    /// EditAddress* alanlarındaki verileri Address entity'sine uygular
    /// </summary>
    private void ApplyAddressFields(Address addr)
    {
        // The required address line is stored as typed. Blank optional fields below become null
        // instead of empty strings.
        addr.AddressLine1 = EditAddressLine;
        addr.AddressLine2 = string.IsNullOrWhiteSpace(EditAddressLine2) ? null : EditAddressLine2;
        addr.Neighborhood = string.IsNullOrWhiteSpace(EditNeighborhood) ? null : EditNeighborhood;
        addr.StreetName = string.IsNullOrWhiteSpace(EditStreetName) ? null : EditStreetName;
        addr.BuildingName = string.IsNullOrWhiteSpace(EditBuildingName) ? null : EditBuildingName;
        addr.BuildingNumber = string.IsNullOrWhiteSpace(EditBuildingNumber) ? null : EditBuildingNumber;
        addr.PostalCode = string.IsNullOrWhiteSpace(EditPostalCode) ? null : EditPostalCode;

        // The city is overwritten only when one is chosen. The district is always assigned, so a
        // cleared district is stored as null.
        if (EditCity != null)
            addr.CityId = EditCity.Id;

        addr.DistrictId = EditDistrict?.Id;

        // Latitude and longitude change only when the field holds a valid "lat, lng" pair. A blank
        // or unparsable value leaves the stored coordinates unchanged.
        if (!string.IsNullOrWhiteSpace(EditCoordinates))
        {
            var parts = EditCoordinates.Split(',').Select(p => p.Trim()).ToArray();
            if (parts.Length == 2
                && decimal.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var lat)
                && decimal.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var lng))
            {
                addr.Latitude = lat;
                addr.Longitude = lng;
            }
        }
    }
}
