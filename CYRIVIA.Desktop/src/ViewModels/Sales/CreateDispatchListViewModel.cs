/*
 * Drives a step-by-step page (CurrentStep 1 to 4) that builds a dispatch from orders. The user
 * picks a vehicle, driver and warehouse, and can fix vehicle or driver data in small edit modals
 * that write straight to the database. Orders are filtered by city and zone, and whole zones can
 * be picked from suggestion cards. Computed properties report m³ and pallet fill for the current
 * selection. _allOrders is the unfiltered source: ApplyOrderFilters rebuilds AvailableOrders from
 * it and then calls RefreshSelectedOrders. RecalculateCapacity must run after selection or
 * capacity changes, because the capacity properties raise no change events of their own.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Domain.Entities.Accounts;
using CYRIVIA.Domain.Entities.Inventory;
using CYRIVIA.Domain.Entities.Logistics;
using CYRIVIA.Domain.Entities.Orders;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Sales
{
    /// <summary>
    /// ORDER'LARDAN DİREKT SEVKİYAT OLUŞTURMA
    /// </summary>
    public partial class CreateDispatchListViewModel : PageViewModel
    {
        /// <summary>
        /// Each save method creates and disposes its own context with await using, so no tracked
        /// entities carry over between operations.
        /// </summary>
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
        private readonly MainViewModel _mainViewModel;
        private readonly IGeocodingService _geocodingService;
        private readonly RouteOptimizationService _routeService;

        public override string RequiredPermissionCode => "SALES.DISPATCH.CREATE";

        // === ARAÇ/ŞOFÖR SEÇİMİ ===
        [ObservableProperty] private Vehicle? _selectedVehicle;
        /// <summary>
        /// Kept apart from SelectedVehicle.TrailerPlate; VehiclePlateDisplay reads this field, and
        /// SaveVehicleAsync copies the saved trailer plate back into it.
        /// </summary>
        [ObservableProperty] private string? _trailerPlate;
        [ObservableProperty] private Driver? _selectedDriver;
        [ObservableProperty] private WarehouseLookup? _selectedWarehouse;

        // === ARAÇ/ŞOFÖR HIZLI DÜZENLEME MODALI ===
        [ObservableProperty] private bool _isVehicleEditOpen;
        /// <summary>
        /// The EditV fields are the vehicle modal's working copy: OpenEditVehicle loads them from
        /// SelectedVehicle, and SaveVehicleAsync writes them to the database and then to the
        /// selection.
        /// </summary>
        [ObservableProperty] private decimal _editVCapacity;
        [ObservableProperty] private int? _editVCapacityPallets;
        [ObservableProperty] private bool _editVRefrigerated;
        [ObservableProperty] private bool _isDriverEditOpen;

        // === TARİH FİLTRESİ ===
        [ObservableProperty] private DateTime? _orderStartDate;
        [ObservableProperty] private DateTime? _orderEndDate;

        // === KAPASİTE ===
        [ObservableProperty] private decimal _selectedTotalVolumeM3;
        /// <summary>
        /// A capacity of zero or less switches the m³ properties to their no-vehicle form:
        /// FillPercentage 0, FillStatus "Araç seçilmedi", RemainingCapacityM3 0.
        /// </summary>
        [ObservableProperty] private decimal _vehicleCapacityM3;
        [ObservableProperty] private decimal _selectedTotalPallets;
        /// <summary>
        /// Null or non-positive turns off the pallet percentage and the over-capacity check, while
        /// PalletFillStatus still shows the selected pallet total.
        /// </summary>
        [ObservableProperty] private int? _vehicleCapacityPallets;

        // === ROTA ===
        [ObservableProperty] private double _totalRouteDistance;
        [ObservableProperty] private string? _rotaKaynagiUyarisi;
        [ObservableProperty] private bool _isGeocoding;

        // === NOT ===
        [ObservableProperty] private string? _notes;

        // === ADRES GİRME MODALI ===
        [ObservableProperty] private bool _isAddressModalOpen;
        [ObservableProperty] private SelectableOrder? _editingOrder;
        [ObservableProperty] private CityLookup? _editCity;
        [ObservableProperty] private DistrictLookup? _editDistrict;

        /// <summary>Adım 1: eksik araç/şoför/depo seçimleri için uyarılar</summary>
        public List<string> Step1Warnings
        {
            // The list is rebuilt on every read and raises no change event itself, so code that
            // changes the selection or the driver must raise Step1Warnings, HasStep1Warnings and
            // Step1WarningsText, as SaveDriverAsync does.
            get
            {
                var warnings = new List<string>();
                if (SelectedVehicle == null) warnings.Add("Araç seçilmedi");
                if (SelectedDriver == null)
                {
                    warnings.Add("Şoför seçilmedi");
                }
                else
                {
                    // These checks run only when a driver is selected, so a missing driver gives
                    // the single "Şoför seçilmedi" warning.
                    if (string.IsNullOrWhiteSpace(SelectedDriver.TcNo)) warnings.Add("Şoför TC Kimlik No eksik (e-İrsaliye zorunlu)");
                    if (string.IsNullOrWhiteSpace(SelectedDriver.Phone)) warnings.Add("Şoför telefon numarası eksik");
                }
                if (SelectedWarehouse == null) warnings.Add("Depo seçilmedi");
                return warnings;
            }
        }

        public bool HasStep1Warnings => Step1Warnings.Count > 0;
        /// <summary>
        /// Builds a fresh list on each read; with no vehicle and no warehouse it gives "• Araç
        /// seçilmedi" and "• Depo seçilmedi" joined by a newline.
        /// </summary>
        public string Step1WarningsText => string.Join("\n", Step1Warnings.Select(w => "• " + w));

        [RelayCommand]
        private void OpenEditVehicle()
        {
            if (SelectedVehicle == null) return;
            // Nulls become empty strings so the modal's text fields start blank.
            EditVPlate = SelectedVehicle.PlateNumber ?? "";
            EditVTrailerPlate = SelectedVehicle.TrailerPlate ?? "";
            EditVType = SelectedVehicle.VehicleType ?? "";
            // A missing capacity loads as 0, which the m³ properties treat as no capacity once
            // saved.
            EditVCapacity = SelectedVehicle.Capacity ?? 0;
            EditVCapacityPallets = SelectedVehicle.CapacityPallets;
            EditVRefrigerated = SelectedVehicle.IsRefrigerated;
            EditVNotes = SelectedVehicle.Notes ?? "";
            IsVehicleEditOpen = true;
        }

        [RelayCommand]
        private async Task SaveVehicleAsync()
        {
            if (SelectedVehicle == null) return;
            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync();
                // Loads a tracked copy by Id; SelectedVehicle is not attached to this context and
                // is updated by hand only after the save succeeds.
                var vehicle = await context.Vehicles.FirstOrDefaultAsync(v => v.Id == SelectedVehicle.Id);
                // If the row no longer exists, nothing is written and the modal still closes.
                if (vehicle != null)
                {
                    // Plakasız araçlar (template): plaka değişmez.
                    var yeniPlaka = (EditVPlate ?? "").Trim();
                    // Template vehicles skip plate checks and keep their stored plate whatever was
                    // typed.
                    if (!vehicle.IsTemplate)
                    {
                        // A blank plate is rejected with the modal left open.
                        if (yeniPlaka.Length == 0)
                        {
                            SetError("Plaka boş bırakılamaz. Plakasız (şablon) araç tanımı Araçlar sayfasından yapılır — burada yalnız mevcut aracın plakası düzeltilebilir.");
                            return;
                        }
                        // Ordinal comparison means a case-only change, e.g. "34abc" to "34ABC",
                        // counts as a new plate and goes through the uniqueness check.
                        if (!string.Equals(yeniPlaka, vehicle.PlateNumber, StringComparison.Ordinal))
                        {
                            // Plaka benzersiz indeksi pasif araçları da kapsar — önden kontrol et.
                            var vId = vehicle.Id;
                            // Excludes this vehicle, templates and deleted rows; projecting to
                            // int? makes "no match" null instead of 0.
                            var cakisan = await context.Vehicles.AsNoTracking()
                                .Where(v => v.Id != vId && !v.IsTemplate && !v.IsDeleted && v.PlateNumber == yeniPlaka)
                                .Select(v => (int?)v.Id).FirstOrDefaultAsync();
                            if (cakisan != null)
                            {
                                SetError($"\"{yeniPlaka}\" plakası zaten kayıtlı (kayıt no #{cakisan.Value}) — " +
                                         "plaka benzersiz olmalıdır. Pasif araçlar da plakayı tutar.");
                                return;
                            }
                            vehicle.PlateNumber = yeniPlaka;
                        }
                    }
                    // Blank trailer plates are stored as null.
                    vehicle.TrailerPlate = string.IsNullOrWhiteSpace(EditVTrailerPlate) ? null : EditVTrailerPlate;
                    vehicle.VehicleType = EditVType;
                    vehicle.Capacity = EditVCapacity;
                    vehicle.CapacityPallets = EditVCapacityPallets;
                    vehicle.IsRefrigerated = EditVRefrigerated;
                    vehicle.Notes = string.IsNullOrWhiteSpace(EditVNotes) ? null : EditVNotes;
                    vehicle.ModifiedDate = DateTime.Now;
                    // The database is written before the in-memory objects, so an exception here
                    // leaves SelectedVehicle unchanged.
                    await context.SaveChangesAsync();

                    // Mirrors the saved values onto the selection so the page shows them without
                    // reloading.
                    SelectedVehicle.PlateNumber = vehicle.PlateNumber;
                    SelectedVehicle.TrailerPlate = string.IsNullOrWhiteSpace(EditVTrailerPlate) ? null : EditVTrailerPlate;
                    TrailerPlate = SelectedVehicle.TrailerPlate;
                    SelectedVehicle.VehicleType = EditVType;
                    SelectedVehicle.Capacity = EditVCapacity;
                    SelectedVehicle.CapacityPallets = EditVCapacityPallets;
                    SelectedVehicle.IsRefrigerated = EditVRefrigerated;
                    SelectedVehicle.Notes = vehicle.Notes;
                    // Pushes the new capacities into the properties the capacity math reads; with
                    // capacity 0, FillStatus falls back to "Araç seçilmedi".
                    VehicleCapacityM3 = EditVCapacity;
                    VehicleCapacityPallets = EditVCapacityPallets;
                    RecalculateCapacity();
                    // VehiclePlateDisplay is computed, so it needs an explicit change event.
                    OnPropertyChanged(nameof(VehiclePlateDisplay));
                }
                IsVehicleEditOpen = false;
            }
            catch (Exception ex)
            {
                // The modal stays open so the user can correct and retry.
                SetError("Araç kaydetme hatası: " + ex.Message);
            }
        }

        [RelayCommand]
        private void CloseVehicleEdit()
        {
            // Hides without saving; the next OpenEditVehicle reloads the edit fields from
            // SelectedVehicle.
            IsVehicleEditOpen = false;
        }

        [RelayCommand]
        private void OpenEditDriver()
        {
            if (SelectedDriver == null) return;
            // Same empty-string loading as the vehicle modal.
            EditDTcNo = SelectedDriver.TcNo ?? "";
            EditDFirstName = SelectedDriver.FirstName ?? "";
            EditDLastName = SelectedDriver.LastName ?? "";
            EditDPhone = SelectedDriver.Phone ?? "";
            EditDLicenseClass = SelectedDriver.LicenseClass ?? "";
            IsDriverEditOpen = true;
        }

        [RelayCommand]
        private async Task SaveDriverAsync()
        {
            if (SelectedDriver == null) return;
            // Boş kimlikli şoför e-İrsaliye'yi bozar
            if (string.IsNullOrWhiteSpace(EditDTcNo) || EditDTcNo.Length != 11)
            {
                SetError("TC Kimlik No 11 haneli olmalıdır!");
                return;
            }
            // First and last name are required; no database work happens if either is blank.
            if (string.IsNullOrWhiteSpace(EditDFirstName) || string.IsNullOrWhiteSpace(EditDLastName))
            {
                SetError("Ad ve Soyad zorunludur!");
                return;
            }
            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync();
                // Loads a tracked copy by Id, the same pattern as SaveVehicleAsync.
                var driver = await context.Drivers.FirstOrDefaultAsync(d => d.Id == SelectedDriver.Id);
                if (driver != null)
                {
                    driver.TcNo = EditDTcNo;
                    driver.FirstName = EditDFirstName;
                    driver.LastName = EditDLastName;
                    // Blank phone and licence class are stored as null, both in the database and
                    // on the selection.
                    driver.Phone = string.IsNullOrWhiteSpace(EditDPhone) ? null : EditDPhone;
                    driver.LicenseClass = string.IsNullOrWhiteSpace(EditDLicenseClass) ? null : EditDLicenseClass;
                    driver.ModifiedDate = DateTime.Now;
                    await context.SaveChangesAsync();

                    SelectedDriver.TcNo = EditDTcNo;
                    SelectedDriver.FirstName = EditDFirstName;
                    SelectedDriver.LastName = EditDLastName;
                    SelectedDriver.Phone = string.IsNullOrWhiteSpace(EditDPhone) ? null : EditDPhone;
                    SelectedDriver.LicenseClass = string.IsNullOrWhiteSpace(EditDLicenseClass) ? null : EditDLicenseClass;
                    // These four are computed from SelectedDriver's fields, so they must be raised
                    // by hand after the copy.
                    OnPropertyChanged(nameof(DriverNameDisplay));
                    OnPropertyChanged(nameof(Step1Warnings));
                    OnPropertyChanged(nameof(HasStep1Warnings));
                    OnPropertyChanged(nameof(Step1WarningsText));
                }
                IsDriverEditOpen = false;
                // Clears any earlier validation error once the save succeeds, even when the row
                // was not found.
                ClearError();
            }
            catch (Exception ex)
            {
                // The modal stays open on failure.
                SetError("Şoför kaydetme hatası: " + ex.Message);
            }
        }

        [RelayCommand]
        private void CloseDriverEdit()
        {
            // Hides without saving; the next OpenEditDriver reloads the edit fields.
            IsDriverEditOpen = false;
        }



        // === ZONE SUGGESTION (Header Kartları) ===
        public bool HasZoneSuggestions => ZoneSuggestions.Count > 0;

        /// <summary>
        /// Starts again from _allOrders on every call, so filters never stack. "Tümü" means no
        /// filter on that axis, and "Bölgesiz" matches orders with a null or empty zone.
        /// </summary>
        private void ApplyOrderFilters()
        {
            // The cast lets the Where calls reassign the same variable.
            var filtered = (IEnumerable<SelectableOrder>)_allOrders;

            if (SelectedCity != "Tümü")
                filtered = filtered.Where(o => o.ShippingCity == SelectedCity);

            if (SelectedZone != "Tümü")
            {
                if (SelectedZone == "Bölgesiz")
                    filtered = filtered.Where(o => string.IsNullOrEmpty(o.ZoneName));
                else
                    filtered = filtered.Where(o => o.ZoneName == SelectedZone);
            }

            // AvailableOrders filtreli
            AvailableOrders = new ObservableCollection<SelectableOrder>(filtered);

            // Runs after AvailableOrders is replaced, on every filter change.
            RefreshSelectedOrders();
        }

        [RelayCommand]
        private void SelectZoneOrders(ZoneSuggestionItem zone)
        {
            // A null parameter from the view is ignored.
            if (zone == null) return;

            // Bu bölgedeki tüm order'ları seç (tüm müşteriler)
            var zoneOrders = _allOrders.Where(o => o.ZoneName == zone.ZoneName);
            // Selects every order in the zone, including those hidden by the current city filter.
            // Orders in other zones keep their state.
            foreach (var order in zoneOrders)
            {
                order.IsSelected = true;
            }

            // Filtreyi bu bölgeye ayarla
            SelectedCity = "Tümü";
            // City is reset to "Tümü" so orders from the zone in any city stay visible.
            SelectedZone = zone.ZoneName;
            ApplyOrderFilters();
        }

        /// <summary>
        /// Groups orders that have a zone, sums their counts and amounts, and sorts the cards by
        /// pallets, largest first. Example: pallets 1.24 + 2.13 = 3.37, which rounds to 3.4.
        /// </summary>
        private void BuildZoneSuggestions()
        {
            var suggestions = _allOrders
                .Where(o => !string.IsNullOrEmpty(o.ZoneName))
                .GroupBy(o => o.ZoneName)
                .Select(g => new ZoneSuggestionItem
                {
                    ZoneName = g.Key!,
                    OrderCount = g.Count(),
                    TotalCases = g.Sum(o => o.EstimatedCases),
                    TotalPallets = Math.Round(g.Sum(o => o.EstimatedPallets), 1),
                    TotalAmount = g.Sum(o => o.TotalAmount)
                })
                .OrderByDescending(z => z.TotalPallets)
                .ToList();

            ZoneSuggestions = new ObservableCollection<ZoneSuggestionItem>(suggestions);
            // HasZoneSuggestions is computed, so it is raised after the collection is swapped.
            OnPropertyChanged(nameof(HasZoneSuggestions));
        }

        // === KAPASİTE ===
        public double FillPercentage => VehicleCapacityM3 > 0
            ? Math.Min(100, (double)(SelectedTotalVolumeM3 / VehicleCapacityM3 * 100))
            : 0;

        public string FillStatus => VehicleCapacityM3 > 0
            ? $"{SelectedTotalVolumeM3:0.00} / {VehicleCapacityM3:0.00} m³"
            : "Araç seçilmedi";

        /// <summary>
        /// FillPercentage is capped at 100, so overflow shows only here. Example: 12 m³ on a 10 m³
        /// vehicle gives 100%, IsOverCapacity true and RemainingCapacityM3 -2.
        /// </summary>
        public bool IsOverCapacity => VehicleCapacityM3 > 0 && SelectedTotalVolumeM3 > VehicleCapacityM3;

        public decimal RemainingCapacityM3 => VehicleCapacityM3 > 0
            ? VehicleCapacityM3 - SelectedTotalVolumeM3
            : 0;

        // === PALET KAPASİTE ===
        public bool HasPalletCapacity => VehicleCapacityPallets is > 0;
        /// <summary>
        /// Example: 33 pallets on a 30-pallet vehicle gives 100% here and true for
        /// IsOverPalletCapacity.
        /// </summary>
        public double PalletFillPercentage => VehicleCapacityPallets is > 0
            ? Math.Min(100, (double)(SelectedTotalPallets / VehicleCapacityPallets.Value * 100))
            : 0;
        /// <summary>
        /// The "0.#" format shows at most one decimal, e.g. 12.5 or 12.
        /// </summary>
        public string PalletFillStatus => VehicleCapacityPallets is > 0
            ? $"{SelectedTotalPallets:0.#} / {VehicleCapacityPallets.Value} palet"
            : $"{SelectedTotalPallets:0.#} palet (araçta palet kapasitesi tanımsız)";
        public bool IsOverPalletCapacity => VehicleCapacityPallets is > 0 && SelectedTotalPallets > VehicleCapacityPallets.Value;
        public bool HasUnknownPalletLines => SelectedOrders.Any(o => o.HasUnknownPallet);

        /// <summary>
        /// Volume is summed unrounded, while pallets are rounded to one decimal; each dependent
        /// computed property is then raised by name.
        /// </summary>
        private void RecalculateCapacity()
        {
            SelectedTotalVolumeM3 = SelectedOrders.Sum(o => o.EstimatedVolumeM3);
            SelectedTotalPallets = Math.Round(SelectedOrders.Sum(o => o.EstimatedPallets), 1);
            OnPropertyChanged(nameof(FillPercentage));
            OnPropertyChanged(nameof(FillStatus));
            OnPropertyChanged(nameof(IsOverCapacity));
            OnPropertyChanged(nameof(RemainingCapacityM3));
            OnPropertyChanged(nameof(HasPalletCapacity));
            OnPropertyChanged(nameof(PalletFillPercentage));
            OnPropertyChanged(nameof(PalletFillStatus));
            OnPropertyChanged(nameof(IsOverPalletCapacity));
            OnPropertyChanged(nameof(HasUnknownPalletLines));
        }

        // === ADIM GÖSTERGESİ ===
        public bool IsStep1 => CurrentStep == 1;
        public bool IsStep2 => CurrentStep == 2;
        public bool IsStep3 => CurrentStep == 3;
        public bool IsStep4 => CurrentStep == 4;
        /// <summary>
        /// Step 2 needs at least one selected order, and every selected order must have a complete
        /// address. Step 4 and any other value return false.
        /// </summary>
        public bool CanGoNext => CurrentStep switch
        {
            1 => true,
            2 => SelectedOrders.Count > 0 && SelectedOrders.All(o => o.IsAddressComplete),
            3 => true, // Rota boş da olabilir
            _ => false
        };
        /// <summary>
        /// Steps go back down to step 1 only.
        /// </summary>
        public bool CanGoPrevious => CurrentStep > 1;

        /// <summary>
        /// Counts only selected orders; unselected orders with gaps do not block step 2.
        /// </summary>
        public int IncompleteAddressCount => SelectedOrders.Count(o => !o.IsAddressComplete);
        public bool HasIncompleteAddresses => IncompleteAddressCount > 0 && SelectedOrders.Count > 0;

        // === ÖZET BİLGİLERİ ===
        public string VehiclePlateDisplay => SelectedVehicle != null
            ? (string.IsNullOrWhiteSpace(TrailerPlate)
                ? SelectedVehicle.PlateNumber
                : $"{SelectedVehicle.PlateNumber} / D:{TrailerPlate}")
            : "-";
        /// <summary>
        /// First and last name joined by a space; a blank part leaves an extra space.
        /// </summary>
        public string DriverNameDisplay => SelectedDriver != null
            ? $"{SelectedDriver.FirstName} {SelectedDriver.LastName}"
            : "-";

        public event Action? RouteUpdated;
        /// <summary>
        /// Counts distinct customers, e.g. three orders from two customers gives 2, while
        /// SummaryOrderCount gives 3.
        /// </summary>
        public int SummaryCustomerCount => SelectedOrders.Select(o => o.CustomerId).Distinct().Count();
        public int SummaryOrderCount => SelectedOrders.Count;
    }
}
