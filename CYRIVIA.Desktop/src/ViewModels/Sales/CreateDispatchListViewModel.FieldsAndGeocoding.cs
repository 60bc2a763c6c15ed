/*
 * Holds the bindable state of the dispatch-list wizard (current step, vehicle, driver, warehouse
 * and order selections, and buffers for inline vehicle and driver editing) plus three commands.
 * Geocoding sends the address ids of route customers without coordinates to the geocoding service.
 * It then rereads those addresses from a new database context, copies their coordinates onto the
 * customers and refreshes the route display. Order search opens its own context and passes it to
 * LoadOrdersAsync. Status messages, including success notes, go through SetError.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Logistics;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// ViewModel for creating dispatch lists
/// </summary>
public partial class CreateDispatchListViewModel : PageViewModel
{
    /// <summary>
    /// Starts at 1, so the wizard opens on its first step.
    /// </summary>
    [ObservableProperty]
    private int _currentStep = 1;

    [ObservableProperty]
    private ObservableCollection<Vehicle> _vehicles = new();

    [ObservableProperty]
    private Vehicle? _selectedVehicle;

    [ObservableProperty]
    private string? _trailerPlate;

    [ObservableProperty]
    private ObservableCollection<Driver> _drivers = new();

    [ObservableProperty]
    private Driver? _selectedDriver;

    [ObservableProperty]
    private ObservableCollection<WarehouseLookup> _warehouses = new();

    [ObservableProperty]
    private WarehouseLookup? _selectedWarehouse;

    // Inline Vehicle Edit
    [ObservableProperty]
    private bool _isVehicleEditOpen;

    [ObservableProperty]
    private string _editVPlate = "";

    [ObservableProperty]
    private string _editVTrailerPlate = "";

    [ObservableProperty]
    private string _editVType = "DryVan";

    [ObservableProperty]
    private decimal _editVCapacity;

    [ObservableProperty]
    private int? _editVCapacityPallets;

    [ObservableProperty]
    private bool _editVRefrigerated;

    [ObservableProperty]
    private string _editVNotes = "";

    // Inline Driver Edit
    [ObservableProperty]
    private bool _isDriverEditOpen;

    [ObservableProperty]
    private string _editDTcNo = "";

    [ObservableProperty]
    private string _editDFirstName = "";

    [ObservableProperty]
    private string _editDLastName = "";

    [ObservableProperty]
    private string _editDPhone = "";

    [ObservableProperty]
    private string _editDLicenseClass = "E";

    [ObservableProperty]
    private ObservableCollection<SelectableOrder> _availableOrders = new();

    [ObservableProperty]
    private ObservableCollection<SelectableOrder> _selectedOrders = new();

    [ObservableProperty]
    private string _orderSearchText = "";

    [ObservableProperty]
    private DateTime? _orderStartDate;

    [ObservableProperty]
    private DateTime? _orderEndDate;

    /// <summary>
    /// On by default, so orders of the same customer start out consolidated.
    /// </summary>
    [ObservableProperty]
    private bool _consolidateSameCustomer = true;

    [ObservableProperty]
    private ObservableCollection<string> _availableCities = new();

    [RelayCommand]
    private async Task GeocodeCustomersAsync()
    {
        // Only customers that have an address id can be geocoded; a customer without coordinates
        // and without an address is skipped silently.
        var missing = RouteCustomers.Where(c => !c.HasCoordinates && c.AddressId.HasValue).ToList();
        // Returns before the try block when nothing is missing, so IsGeocoding is never raised for
        // that case.
        if (missing.Count == 0) { SetError("Tüm müşterilerin koordinatları mevcut."); return; }
        try
        {
            IsGeocoding = true;
            ClearError();
            var addressIds = missing.Select(c => c.AddressId!.Value).ToList();
            // The service reports only how many addresses it geocoded, so the new coordinates must
            // be read back from the database below.
            var geocodedCount = await _geocodingService.GeocodeCustomerAddressesAsync(addressIds);
            // Refresh coordinates from DB
            await using var context = await _contextFactory.CreateDbContextAsync();
            // A no-tracking read keyed by Id lets each missing customer find its address directly
            // by AddressId.
            var addr = await context.Addresses.AsNoTracking()
                .Where(a => addressIds.Contains(a.Id))
                .ToDictionaryAsync(a => a.Id);
            foreach (var c in missing)
            {
                // A customer whose address is not returned keeps its old coordinate values.
                if (c.AddressId.HasValue && addr.TryGetValue(c.AddressId.Value, out var a))
                {
                    c.Latitude = a.Latitude;
                    c.Longitude = a.Longitude;
                    // Raises change notification so bindings show the new coordinates.
                    c.NotifyCoordinateChanged();
                }
            }
            UpdateRouteDisplay();
            // For example, 3 geocoded addresses show "3 adres geocode edildi."; with 0 no message
            // is set.
            if (geocodedCount > 0) SetError($"{geocodedCount} adres geocode edildi.");
        }
        catch (Exception ex) { SetError("Geocode hatası: " + ex.Message); }
        finally { IsGeocoding = false; }
    }

    [RelayCommand]
    private void Cancel()
    {
        // Goes back to, or navigates to, the dispatch lists page.
        _mainViewModel.GoBackToOrNavigate(typeof(DispatchListsViewModel));
    }

    [RelayCommand]
    private async Task SearchOrdersAsync()
    {
        try
        {
            IsLoading = true;
            // The context is disposed only after LoadOrdersAsync has finished using it.
            await using var context = await _contextFactory.CreateDbContextAsync();
            await LoadOrdersAsync(context);
        }
        catch (Exception ex)
        {
            SetError("Arama hatası: " + ex.Message);
        }
        finally
        {
            // Runs whether the query succeeds or throws, so the loading indicator never stays on.
            IsLoading = false;
        }
    }
}
