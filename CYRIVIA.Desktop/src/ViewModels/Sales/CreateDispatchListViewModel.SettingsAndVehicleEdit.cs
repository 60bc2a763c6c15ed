/*
 * Holds step 1 settings and step 2 order-selection state for the dispatch-list wizard, plus a
 * quick vehicle-edit dialog. Change hooks push each edit on to dependent values: a step change
 * refreshes the step flags, a vehicle change copies its trailer plate and capacities and then
 * recalculates, and a city or zone change re-filters the orders. Vehicle editing runs in order:
 * OpenEditVehicle copies the selected vehicle into the edit fields and opens the modal,
 * SaveVehicleAsync writes those fields through the vehicle service and reloads, and
 * CloseVehicleEdit dismisses without saving.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Logistics;
using CYRIVIA.Shared.Services;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Yolculuk oluşturma 4 adımlı asistanı ViewModel'ı.
/// Adım 1: Temel Ayarlar | Adım 2: Sipariş Seçimi | Adım 3: Önizleme | Adım 4: Sürücü Pini
/// </summary>
public partial class CreateDispatchListViewModel : PageViewModel
{
    // ═══════════════════════════════════════════════════════
    // ADIM 1: TEMEL AYARLAR
    // ═══════════════════════════════════════════════════════

    [ObservableProperty]
    private string _selectedCity = "Tümü";

    /// <summary>
    /// The zone list starts with just the default entry that SelectedCity and SelectedZone also
    /// use, so the initial selection matches an item in the list.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _availableZones = new(["Tümü"]);

    [ObservableProperty]
    private string _selectedZone = "Tümü";

    /// <summary>
    /// The step flags and navigation flags are not stored fields, so these notifications are what
    /// make the bindings re-read them when the step changes.
    /// </summary>
    partial void OnCurrentStepChanged(int value)
    {
        OnPropertyChanged(nameof(IsStep1));
        OnPropertyChanged(nameof(IsStep2));
        OnPropertyChanged(nameof(IsStep3));
        OnPropertyChanged(nameof(IsStep4));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(CanGoPrevious));
    }

    partial void OnSelectedVehicleChanged(Vehicle? value)
    {
        // The plate is copied only when a vehicle is chosen, so clearing the vehicle leaves the
        // last trailer plate in place.
        if (value != null)
            TrailerPlate = value.TrailerPlate;
        OnPropertyChanged(nameof(VehiclePlateDisplay));
        // Capacity falls back to 0 when there is no vehicle or its Capacity is null, which matches
        // the "0 = no vehicle selected" rule on VehicleCapacityM3.
        VehicleCapacityM3 = value?.Capacity ?? 0;
        VehicleCapacityPallets = value?.CapacityPallets;
        // Runs after both capacity fields are set, so the recalculation sees the new vehicle's
        // limits rather than the old ones.
        RecalculateCapacity();
        OnPropertyChanged(nameof(Step1Warnings));
        OnPropertyChanged(nameof(HasStep1Warnings));
        OnPropertyChanged(nameof(Step1WarningsText));
    }

    partial void OnTrailerPlateChanged(string value)
        => OnPropertyChanged(nameof(VehiclePlateDisplay));

    partial void OnSelectedDriverChanged(Driver? value)
    {
        OnPropertyChanged(nameof(DriverNameDisplay));
        OnPropertyChanged(nameof(Step1Warnings));
        OnPropertyChanged(nameof(HasStep1Warnings));
        OnPropertyChanged(nameof(Step1WarningsText));
    }

    partial void OnSelectedWarehouseChanged(WarehouseLookup? value)
    {
        OnPropertyChanged(nameof(Step1Warnings));
        OnPropertyChanged(nameof(HasStep1Warnings));
        OnPropertyChanged(nameof(Step1WarningsText));
    }

    /// <summary>
    /// Changing either the city or the zone re-runs the same order filtering.
    /// </summary>
    partial void OnSelectedCityChanged(string value) => ApplyOrderFilters();

    partial void OnSelectedZoneChanged(string value) => ApplyOrderFilters();

    // ═══════════════════════════════════════════════════════
    // ADIM 2: SİPARİŞ SEÇİMİ
    // ═══════════════════════════════════════════════════════

    [ObservableProperty]
    private ObservableCollection<ZoneSuggestionItem> _zoneSuggestions = new();

    // ── Kapasite Göstergeleri ────────────────────────────────────────────────

    /// <summary>Mevcut seçimle toplam m³ hacmi (CanSelect && IsSelected siparişler).</summary>
    [ObservableProperty]
    private decimal _selectedTotalVolumeM3;

    /// <summary>Seçili araca ait maksimum m³ kapasitesi (0 = araç seçilmemiş).</summary>
    [ObservableProperty]
    private decimal _vehicleCapacityM3;

    [ObservableProperty]
    private decimal _selectedTotalPallets;

    /// <summary>
    /// Nullable, because a vehicle may have no pallet capacity; it becomes null when the vehicle is
    /// cleared.
    /// </summary>
    [ObservableProperty]
    private int? _vehicleCapacityPallets;

    [ObservableProperty]
    private ObservableCollection<RouteCustomerItem> _routeCustomers = new();

    [ObservableProperty]
    private double _totalRouteDistance;

    /// <summary>
    /// Display text for the route duration, starting at zero minutes before any route is built.
    /// </summary>
    [ObservableProperty]
    private string _estimatedDuration = "0 dk";

    [ObservableProperty]
    private string _rotaKaynagiUyarisi = string.Empty;

    [ObservableProperty]
    private bool _isGeocoding;

    /// <summary>
    /// Defaults to true; toggling it rebuilds the route display via OnReturnToDepotChanged.
    /// </summary>
    [ObservableProperty]
    private bool _returnToDepot = true;

    [ObservableProperty]
    private string _notes = string.Empty;

    partial void OnReturnToDepotChanged(bool value)
    {
        UpdateRouteDisplay();
    }

    // ── Adres Düzenleme Modal Durumu ─────────────────────────────────────────
    [ObservableProperty] private bool _isAddressModalOpen;
    [ObservableProperty] private SelectableOrder? _editingOrder;
    [ObservableProperty]
    private string _editAddressLine = string.Empty;
    [ObservableProperty]
    private string _editAddressLine2 = string.Empty;
    [ObservableProperty]
    private string _editNeighborhood = string.Empty;
    [ObservableProperty]
    private string _editStreetName = string.Empty;
    [ObservableProperty]
    private string _editBuildingName = string.Empty;
    [ObservableProperty]
    private string _editBuildingNumber = string.Empty;
    [ObservableProperty]
    private string _editPostalCode = string.Empty;

    /// <summary>Adres düzenleme — İl listesi (Step 1 SelectedCity ile aynı kaynak).</summary>
    [ObservableProperty]
    private ObservableCollection<CityLookup> _allCities = new();

    /// <summary>Adres düzenleme — Seçili İl.</summary>
    [ObservableProperty] private CityLookup? _editCity;

    /// <summary>Adres düzenleme — Seçili İl'e ait İlçe listesi.</summary>
    [ObservableProperty]
    private ObservableCollection<DistrictLookup> _editDistricts = new();

    /// <summary>Adres düzenleme — Seçili İlçe.</summary>
    [ObservableProperty] private DistrictLookup? _editDistrict;
    [ObservableProperty]
    private string _editCoordinates = string.Empty;

    /// <summary>
    /// Selecting a city starts loading its districts; clearing the city passes id 0.
    /// </summary>
    partial void OnEditCityChanged(CityLookup? value) => LoadDistrictsAsync(value?.Id ?? 0);

    // ── Araç Hızlı Düzenleme ─────────────────────────────────────────────────

    [RelayCommand]
    private void OpenEditVehicle()
    {
        // Does nothing when no vehicle is selected, so the modal never opens without a vehicle
        // behind it.
        if (SelectedVehicle == null) return;
        // Null text values become empty strings and a null capacity becomes 0, so the edit fields
        // always hold a usable value.
        EditVehiclePlate = SelectedVehicle.TrailerPlate ?? string.Empty;
        EditVehicleCapacity = SelectedVehicle.Capacity ?? 0;
        EditVehicleCapacityPallets = SelectedVehicle.CapacityPallets;
        EditVehicleDriver = SelectedVehicle.Driver;
        EditVehicleBrand = SelectedVehicle.Brand ?? string.Empty;
        EditVehicleModel = SelectedVehicle.Model ?? string.Empty;
        EditVehicleYear = SelectedVehicle.Year;
        EditVehicleAxles = SelectedVehicle.Axles;
        EditVehicleMaxWeightKg = SelectedVehicle.MaxWeightKg;
        EditVehicleMaxDims = SelectedVehicle.MaxDims;
        // Clears any pending phone lookup and any error left from an earlier edit session.
        PendingDriverPhoneNormalized = string.Empty;
        PendingDriverPhoneNotFound = false;
        VehicleEditError = string.Empty;
        IsVehicleEditModalOpen = true;
    }

    [RelayCommand]
    private async Task SaveVehicleAsync()
    {
        if (SelectedVehicle == null) return;
        IsVehicleEditSaving = true;
        VehicleEditError = string.Empty;
        try
        {
            // Each save uses its own short-lived context, which is disposed asynchronously when
            // the method ends.
            await using var ctx = await _contextFactory.CreateDbContextAsync();

            // Telefon ile bulunmuş ama henüz kaydedilmemiş şoför varsa bunu kullan
            Driver? driverToSave = EditVehicleDriver;
            // Applies only to a driver that is not saved yet (Id 0) and whose phone matches the
            // pending phone lookup; a null driver fails the Id check and is passed through
            // unchanged.
            if (driverToSave?.Id == 0 && driverToSave.PhoneNormalized == PendingDriverPhoneNormalized)
            {
                // Yeni ama telefonla bulunmuş — DB'de aynı normalize phone var mı?
                var existing = await ctx.Drivers
                    .FirstOrDefaultAsync(d => d.PhoneNormalized == driverToSave.PhoneNormalized);
                // An existing driver with the same normalized phone takes the place of the new
                // one, so saving does not create a second driver record for that phone.
                driverToSave = existing ?? driverToSave; // yoksa yeni kaydı kullan
            }

            // Sends every edit field, together with the selected vehicle's id, to the vehicle
            // service in a single update.
            await _vehicleService.UpdateVehicleDetailsAsync(
                SelectedVehicle.Id,
                EditVehiclePlate,
                EditVehicleCapacity,
                EditVehicleCapacityPallets,
                driverToSave,
                EditVehicleBrand,
                EditVehicleModel,
                EditVehicleYear,
                EditVehicleAxles,
                EditVehicleMaxWeightKg,
                EditVehicleMaxDims);

            // The modal closes only after a successful update; if anything throws, the error
            // message is shown and the modal stays open for another try.
            IsVehicleEditModalOpen = false;
            // Reloads vehicles and drivers so the lists show the saved values.
            await LoadVehiclesAndDriversAsync();
            ToastService.Success("Araç bilgileri güncellendi.");
        }
        catch (Exception ex)
        {
            VehicleEditError = ex.Message;
        }
        finally { IsVehicleEditSaving = false; }
    }

    [RelayCommand]
    private void CloseVehicleEdit()
    {
        // Only the error is cleared here; the edit fields are left as they are and get overwritten
        // the next time OpenEditVehicle runs.
        IsVehicleEditModalOpen = false;
        VehicleEditError = string.Empty;
    }
}
