/*
 * Backs a warehouse list page: it loads a filtered, paged list of warehouses, edits one warehouse
 * at a time in a form, and keeps each warehouse's structured address in a separate Address row
 * linked by EntityType "Warehouse" and EntityId. Every database operation opens its own
 * short-lived context from the factory, so no entity stays tracked between commands. Filter
 * changes reset the page to 1 and reload. Edit commands fill EditingEntity plus the Edit* address
 * fields, and SaveAsync writes both back. The navigation commands record the warehouse they open
 * in _sonAcilanDepoId so that OnNavigatedBack can reload the list and reselect that row.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Enums;
using System.Windows;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace CYRIVIA.Desktop.ViewModels.Warehouse
{
    public partial class WarehousesViewModel : PageViewModel
    {
        /// <summary>
        /// Declared nullable but set by the only constructor and dereferenced with "!" at every
        /// use, so each command relies on the constructor having received a non-null factory.
        /// </summary>
        private readonly IDbContextFactory<CyriviaDbContext>? _contextFactory;
        /// <summary>
        /// Used only to navigate to the detail, location, inventory and transfer pages of a
        /// warehouse.
        /// </summary>
        private readonly MainViewModel _mainViewModel;
        /// <summary>
        /// Set by each navigation command just before it leaves this page. GeriDonusTazeleAsync
        /// reads it afterwards to select the same row again; null or 0 means no row is reselected.
        /// </summary>
        private int? _sonAcilanDepoId;
        /// <summary>
        /// Raised at the end of GeriDonusTazeleAsync whether or not a row was reselected. It
        /// carries no data, so subscribers must read SelectedItem themselves.
        /// </summary>
        public event Action? SatiriGorunurYapIstendi;

        public WarehousesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, MainViewModel mainViewModel) : base("Depolar", "Depo ve lokasyon yonetimi", "Warehouse")
        {
            _contextFactory = contextFactory;
            _mainViewModel = mainViewModel;
        }

        /// <summary>
        /// Permission code the base page checks before this page may be shown.
        /// </summary>
        public override string RequiredPermissionCode => "WH.WAREHOUSES.VIEW";

        /// <summary>
        /// Replaced as a whole collection on each load rather than edited in place, so bindings see
        /// one property change per reload.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Domain.Entities.MDM.Warehouse> _items = new();

        [ObservableProperty]
        private Domain.Entities.MDM.Warehouse? _selectedItem;

        /// <summary>
        /// A detached copy that the form edits. The list items are not touched until a save
        /// succeeds and the list is reloaded.
        /// </summary>
        [ObservableProperty]
        private Domain.Entities.MDM.Warehouse _editingEntity = new();

        [ObservableProperty]
        private bool _isEditing;

        [ObservableProperty]
        private bool _isNewRecord;

        [ObservableProperty]
        private string _searchText = string.Empty;

        [ObservableProperty]
        private int _totalCount;

        [ObservableProperty]
        private int _activeCount;

        [ObservableProperty]
        private int _temperatureControlledCount;
        
        [ObservableProperty]
        private int _totalLocationCount;

        /// <summary>
        /// One-based page number. LoadDataAsync skips (CurrentPage - 1) * PageSize rows: for
        /// example, page 3 with size 50 skips 100 rows and shows rows 101 to 150.
        /// </summary>
        [ObservableProperty]
        private int _currentPage = 1;

        [ObservableProperty]
        private int _pageSize = 50;

        [ObservableProperty]
        private string? _successMessage;

        /// <summary>
        /// Compared against the literal strings in TemperatureControlOptions. "Tumu", or any other
        /// value, adds no temperature filter.
        /// </summary>
        [ObservableProperty]
        private string _selectedTemperatureControlText = "Tumu";

        [ObservableProperty]
        private WarehouseType? _selectedWarehouseType;

        [ObservableProperty]
        private bool? _selectedTemperatureControlled;

        [ObservableProperty]
        private ObservableCollection<WarehouseLocation> _selectedWarehouseLocations = new();

        [ObservableProperty]
        private string _editAddress = "";

        [ObservableProperty]
        private string _editNeighborhood = "";

        [ObservableProperty]
        private string _editStreetName = "";

        [ObservableProperty]
        private string _editBuildingNumber = "";

        [ObservableProperty]
        private string _editPostalCode = "";

        [ObservableProperty]
        private ObservableCollection<City> _editCities = new();

        [ObservableProperty]
        private ObservableCollection<District> _editDistricts = new();

        [ObservableProperty]
        private City? _editSelectedCity;

        [ObservableProperty]
        private District? _editSelectedDistrict;

        /// <summary>
        /// Id of the active Address row found by EditRecordAsync. When it is null, SaveAsync
        /// inserts a new address row, but only if EditAddress is not blank.
        /// </summary>
        private int? _editingAddressId;

        /// <summary>
        /// Builds a new list on every read, so a binding should read it once rather than compare
        /// instances.
        /// </summary>
        public List<EnumDisplayItem<WarehouseType>> WarehouseTypeOptions => EnumHelper.GetDisplayItems<WarehouseType>();

        public string[] TemperatureControlOptions => new[] { "Tumu", "Sicaklik Kontrollu", "Normal" };

        /// <summary>
        /// Shows the locations the selected entity already carries. When Locations is null, the
        /// grid gets an empty collection instead.
        /// </summary>
        partial void OnSelectedItemChanged(Domain.Entities.MDM.Warehouse? value)
        {
            if (value != null)
            {
                SelectedWarehouseLocations = new ObservableCollection<WarehouseLocation>(value.Locations ?? new List<WarehouseLocation>());
            }
            else
            {
                SelectedWarehouseLocations.Clear();
            }
        }

        /// <summary>
        /// Any type change returns to page 1, because the old page number may lie beyond the new
        /// filtered total. The reload is not awaited; LoadDataAsync catches and reports its own
        /// errors.
        /// </summary>
        partial void OnSelectedWarehouseTypeChanged(WarehouseType? value)
        {
            CurrentPage = 1;
            _ = LoadDataAsync();
        }

        /// <summary>
        /// Same reset and reload as the type filter. SearchText has no such handler, so text
        /// searches need SearchCommand.
        /// </summary>
        partial void OnSelectedTemperatureControlTextChanged(string value)
        {
            CurrentPage = 1;
            _ = LoadDataAsync();
        }

        partial void OnEditSelectedCityChanged(City? value)
        {
            // A null city becomes 0, which LoadEditDistrictsAsync treats as "clear the district
            // list". Callers that need the districts before going on also await
            // LoadEditDistrictsAsync themselves.
            _ = LoadEditDistrictsAsync(value?.Id ?? 0);
        }

        public override void OnNavigatedBack()
        {
            _ = GeriDonusTazeleAsync();
        }

        /// <summary>
        /// The reload runs first so that the reselection searches the fresh Items. Only the current
        /// page is searched, so a warehouse now on another page leaves SelectedItem null.
        /// </summary>
        private async Task GeriDonusTazeleAsync()
        {
            try
            {
                await LoadDataAsync();
                if (_sonAcilanDepoId.HasValue && _sonAcilanDepoId.Value > 0 && Items != null)
                {
                    SelectedItem = Items.FirstOrDefault(w => w.Id == _sonAcilanDepoId.Value);
                }
                SatiriGorunurYapIstendi?.Invoke();
            }
            catch (Exception ex)
            {
                SetError($"Liste tazelenirken hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task LoadDataAsync()
        {
            try
            {
                IsLoading = true;
                ClearError();

                // Benzersiz context
                await using var context = await _contextFactory!.CreateDbContextAsync();

                IQueryable<Domain.Entities.MDM.Warehouse> query = context.Warehouses;

                // Search filter
                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    // The filter matches either the name or a non-null code. It is translated into
                    // the database query, so case sensitivity follows the database collation.
                    query = query.Where(w =>
                        w.WarehouseName.Contains(SearchText) ||
                        (w.WarehouseCode != null && w.WarehouseCode.Contains(SearchText))
                        );
                }

                // Temperature controlled filter
                if (SelectedTemperatureControlText == "Sicaklik Kontrollu")
                {
                    query = query.Where(w => w.IsTemperatureControlled == true);
                }
                else if (SelectedTemperatureControlText == "Normal")
                {
                    query = query.Where(w => w.IsTemperatureControlled == false);
                }

                // Warehouse type filter
                if (SelectedWarehouseType.HasValue)
                {
                    // Copied into a local so that the query expression captures a plain value
                    // rather than the nullable property.
                    var selectedType = SelectedWarehouseType.Value;
                    query = query.Where(w => w.WarehouseType == selectedType);
                }

                // All three counts use the filtered query, so they follow the search, type and
                // temperature filters. Under "Normal", TemperatureControlledCount is always 0.
                TotalCount = await query.CountAsync();
                ActiveCount = await query.CountAsync(w => w.IsActive == true);
                TemperatureControlledCount = await query.CountAsync(w => w.IsTemperatureControlled == true);

                // Counts locations of all warehouses, so it ignores every filter above.
                TotalLocationCount = await context.WarehouseLocations.CountAsync();

                // Active warehouses come first because true sorts above false under descending
                // order; name then orders each group. The fixed order keeps Skip/Take pages
                // consistent between loads.
                var warehouses = await query
                    .OrderByDescending(w => w.IsActive == true)
                    .ThenBy(w => w.WarehouseName)
                    .Skip((CurrentPage - 1) * PageSize)
                    .Take(PageSize)
                    .ToListAsync();

                Items = new ObservableCollection<Domain.Entities.MDM.Warehouse>(warehouses);
            }
            catch (Exception ex)
            {
                SetError($"Veri yukleme hatasi: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task SearchAsync()
        {
            CurrentPage = 1;
            await LoadDataAsync();
        }

        [RelayCommand]
        private async Task FilterAsync()
        {
            CurrentPage = 1;
            await LoadDataAsync();
        }

        [RelayCommand]
        private async Task ClearFiltersAsync()
        {
            SearchText = string.Empty;
            SelectedWarehouseType = null;
            SelectedTemperatureControlText = "Tumu";
            CurrentPage = 1;
            await LoadDataAsync();
        }

        [RelayCommand]
        private async Task NewRecordAsync()
        {
            // Fresh entity with empty code and name, which SaveAsync rejects until the user fills
            // them, and RawMaterial as the default type.
            EditingEntity = new Domain.Entities.MDM.Warehouse
            {
                WarehouseCode = string.Empty,
                WarehouseName = string.Empty,
                WarehouseType = Domain.Enums.WarehouseType.RawMaterial,
                IsTemperatureControlled = false
            };
            // Clears the address form left from any earlier edit. A null _editingAddressId makes
            // SaveAsync insert a new address row.
            _editingAddressId = null;
            EditAddress = "";
            EditNeighborhood = "";
            EditStreetName = "";
            EditBuildingNumber = "";
            EditPostalCode = "";
            EditSelectedCity = null;
            EditSelectedDistrict = null;
            EditDistricts = new ObservableCollection<District>();

            // Active cities are loaded only once and then reused for the life of this view model;
            // CancelEdit does not clear them.
            if (EditCities.Count == 0)
            {
                await using var context = await _contextFactory!.CreateDbContextAsync();
                var cities = await context.Cities.AsNoTracking().Where(c => c.IsActive).OrderBy(c => c.CityName).ToListAsync();
                EditCities = new ObservableCollection<City>(cities);
            }

            IsNewRecord = true;
            IsEditing = true;
        }

        [RelayCommand]
        private async Task EditRecordAsync()
        {
            if (SelectedItem == null)
                return;

            // Only the fields shown in the form are copied. Other columns such as IsActive or
            // IsMainWarehouse stay at their defaults here, and SaveAsync never marks them
            // modified, so the database keeps their values.
            EditingEntity = new Domain.Entities.MDM.Warehouse
            {
                Id = SelectedItem.Id,
                WarehouseCode = SelectedItem.WarehouseCode,
                WarehouseName = SelectedItem.WarehouseName,
                WarehouseType = SelectedItem.WarehouseType,
                IsTemperatureControlled = SelectedItem.IsTemperatureControlled,
                Address = SelectedItem.Address,
                District = SelectedItem.District,
                City = SelectedItem.City,
                Description = SelectedItem.Description
            };

            await using var context = await _contextFactory!.CreateDbContextAsync();

            // Cities must be loaded before an address city can be matched against EditCities
            // below.
            if (EditCities.Count == 0)
            {
                var cities = await context.Cities.AsNoTracking().Where(c => c.IsActive).OrderBy(c => c.CityName).ToListAsync();
                EditCities = new ObservableCollection<City>(cities);
            }

            // Takes the warehouse's active address row. The query has no ordering, so if several
            // rows match, the one returned is not defined by this code.
            var addr = await context.Addresses.AsNoTracking()
                .FirstOrDefaultAsync(a => a.EntityType == "Warehouse" && a.EntityId == SelectedItem.Id && a.IsActive);

            if (addr != null)
            {
                _editingAddressId = addr.Id;
                EditAddress = addr.AddressLine1 ?? "";
                EditNeighborhood = addr.Neighborhood ?? "";
                EditStreetName = addr.StreetName ?? "";
                EditBuildingNumber = addr.BuildingNumber ?? "";
                EditPostalCode = addr.PostalCode ?? "";

                // Copied to a local so that the lambda compares against a plain value.
                var addrCityId = addr.CityId;
                EditSelectedCity = EditCities.FirstOrDefault(c => c.Id == addrCityId);

                // Districts are loaded and awaited here, before matching, because the city change
                // handler above starts its own load without waiting for it.
                if (addr.DistrictId.HasValue && addr.CityId.HasValue)
                {
                    await LoadEditDistrictsAsync(addr.CityId.Value);
                    EditSelectedDistrict = EditDistricts.FirstOrDefault(d => d.Id == addr.DistrictId.Value);
                }
            }
            else
            {
                _editingAddressId = null;
                // With no address row, the form falls back to the warehouse's own Address text and
                // matches City by its name. The district stays empty.
                EditAddress = EditingEntity.Address ?? "";
                EditNeighborhood = "";
                EditStreetName = "";
                EditBuildingNumber = "";
                EditPostalCode = "";
                EditSelectedCity = EditCities.FirstOrDefault(c => c.CityName == EditingEntity.City);
                EditSelectedDistrict = null;
            }

            IsNewRecord = false;
            IsEditing = true;
        }

        [RelayCommand]
        private async Task SaveAsync()
        {
            try
            {
                // Validation runs before IsLoading is set. The early returns still pass through
                // the finally block.
                if (string.IsNullOrWhiteSpace(EditingEntity.WarehouseCode))
                {
                    SetError("Depo kodu bos olamaz!");
                    return;
                }
                if (string.IsNullOrWhiteSpace(EditingEntity.WarehouseName))
                {
                    SetError("Depo adi bos olamaz!");
                    return;
                }

                IsLoading = true;
                ClearError();

                await using var context = await _contextFactory!.CreateDbContextAsync();

                // The warehouse's own Address, City and District text columns are overwritten from
                // the form on every save, with the city and district names becoming "" when
                // nothing is selected.
                EditingEntity.Address = EditAddress;
                EditingEntity.City = EditSelectedCity?.CityName ?? "";
                EditingEntity.District = EditSelectedDistrict?.DistrictName ?? "";

                if (IsNewRecord)
                {
                    // On insert, any existing row with the same code blocks the save.
                    var codeExists = await context.Warehouses.AnyAsync(w => w.WarehouseCode == EditingEntity.WarehouseCode);
                    if (codeExists)
                    {
                        SetError("Bu depo kodu zaten kullanilmaktadir!");
                        return;
                    }

                    context.Warehouses.Add(EditingEntity);
                    // Saved first so that the database assigns EditingEntity.Id, which the address
                    // row needs as EntityId. If the second save fails, the warehouse stays saved
                    // without an address.
                    await context.SaveChangesAsync();

                    if (!string.IsNullOrWhiteSpace(EditAddress))
                    {
                        // Blank optional fields are stored as null rather than "". CountryId comes
                        // from the selected city, or 1 when no city is chosen.
                        context.Addresses.Add(new Domain.Entities.MDM.Address
                        {
                            EntityType = "Warehouse",
                            EntityId = EditingEntity.Id,
                            AddressType = "DEPO",
                            IsBillingAddress = true,
                            IsShippingAddress = true,
                            AddressLine1 = EditAddress,
                            Neighborhood = string.IsNullOrWhiteSpace(EditNeighborhood) ? null : EditNeighborhood,
                            StreetName = string.IsNullOrWhiteSpace(EditStreetName) ? null : EditStreetName,
                            BuildingNumber = string.IsNullOrWhiteSpace(EditBuildingNumber) ? null : EditBuildingNumber,
                            PostalCode = string.IsNullOrWhiteSpace(EditPostalCode) ? null : EditPostalCode,
                            CityId = EditSelectedCity?.Id,
                            DistrictId = EditSelectedDistrict?.Id,
                            CountryId = EditSelectedCity?.CountryId ?? 1,
                            IsDefault = true,
                            IsActive = true,
                            CreatedDate = DateTime.Now
                        });
                        await context.SaveChangesAsync();
                    }

                    SuccessMessage = "Depo basariyla olusturuldu.";
                }
                else
                {
                    // On update, the warehouse's own row is excluded so that keeping an unchanged
                    // code does not count as a duplicate.
                    var codeExists = await context.Warehouses.AnyAsync(w => w.WarehouseCode == EditingEntity.WarehouseCode && w.Id != EditingEntity.Id);
                    if (codeExists)
                    {
                        SetError("Bu depo kodu baska bir kayit tarafindan kullanilmaktadir!");
                        return;
                    }

                    // The detached copy is attached and only the form's fields are marked modified.
                    // It is written together with any address change by the single SaveChangesAsync below.
                    context.Warehouses.Attach(EditingEntity);
                    var warehouseEntry = context.Entry(EditingEntity);
                    warehouseEntry.Property(w => w.WarehouseCode).IsModified = true;
                    warehouseEntry.Property(w => w.WarehouseName).IsModified = true;
                    warehouseEntry.Property(w => w.WarehouseType).IsModified = true;
                    warehouseEntry.Property(w => w.IsTemperatureControlled).IsModified = true;
                    warehouseEntry.Property(w => w.Address).IsModified = true;
                    warehouseEntry.Property(w => w.District).IsModified = true;
                    warehouseEntry.Property(w => w.City).IsModified = true;
                    warehouseEntry.Property(w => w.Description).IsModified = true;

                    // The existing address row is loaded tracked, so setting its properties is
                    // enough for the shared SaveChangesAsync to update it. If the row has been
                    // removed since the form opened, nothing is written for the address. CountryId
                    // is not changed here.
                    if (_editingAddressId.HasValue)
                    {
                        var existingAddr = await context.Addresses.FirstOrDefaultAsync(a => a.Id == _editingAddressId.Value);
                        if (existingAddr != null)
                        {
                            existingAddr.AddressLine1 = EditAddress;
                            existingAddr.Neighborhood = string.IsNullOrWhiteSpace(EditNeighborhood) ? null : EditNeighborhood;
                            existingAddr.StreetName = string.IsNullOrWhiteSpace(EditStreetName) ? null : EditStreetName;
                            existingAddr.BuildingNumber = string.IsNullOrWhiteSpace(EditBuildingNumber) ? null : EditBuildingNumber;
                            existingAddr.PostalCode = string.IsNullOrWhiteSpace(EditPostalCode) ? null : EditPostalCode;
                            existingAddr.CityId = EditSelectedCity?.Id;
                            existingAddr.DistrictId = EditSelectedDistrict?.Id;
                            existingAddr.ModifiedDate = DateTime.Now;
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(EditAddress))
                    {
                        context.Addresses.Add(new Domain.Entities.MDM.Address
                        {
                            EntityType = "Warehouse",
                            EntityId = EditingEntity.Id,
                            AddressType = "DEPO",
                            IsBillingAddress = true,
                            IsShippingAddress = true,
                            AddressLine1 = EditAddress,
                            Neighborhood = string.IsNullOrWhiteSpace(EditNeighborhood) ? null : EditNeighborhood,
                            StreetName = string.IsNullOrWhiteSpace(EditStreetName) ? null : EditStreetName,
                            BuildingNumber = string.IsNullOrWhiteSpace(EditBuildingNumber) ? null : EditBuildingNumber,
                            PostalCode = string.IsNullOrWhiteSpace(EditPostalCode) ? null : EditPostalCode,
                            CityId = EditSelectedCity?.Id,
                            DistrictId = EditSelectedDistrict?.Id,
                            CountryId = EditSelectedCity?.CountryId ?? 1,
                            IsDefault = true,
                            IsActive = true,
                            CreatedDate = DateTime.Now
                        });
                    }

                    await context.SaveChangesAsync();
                    SuccessMessage = "Depo basariyla guncellendi.";
                }

                // The editor closes before the reload, so the list shows saved values, and the
                // success message stays set afterwards.
                IsEditing = false;
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError($"Kayit sirasinda hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private void CancelEdit()
        {
            // Resets the form to the same empty state NewRecordAsync starts from. The cached
            // EditCities are kept.
            IsEditing = false;
            EditingEntity = new Domain.Entities.MDM.Warehouse();
            _editingAddressId = null;
            EditAddress = "";
            EditNeighborhood = "";
            EditStreetName = "";
            EditBuildingNumber = "";
            EditPostalCode = "";
            EditSelectedCity = null;
            EditSelectedDistrict = null;
            EditDistricts = new ObservableCollection<District>();
            ClearError();
        }

        [RelayCommand]
        private void SearchGoogleMaps()
        {
            // The search text joins the warehouse name and the address line, skipping blank parts,
            // so the map search can work from either one alone.
            var parts = new System.Collections.Generic.List<string>();

            if (!string.IsNullOrWhiteSpace(EditingEntity?.WarehouseName))
                parts.Add(EditingEntity.WarehouseName!);

            if (!string.IsNullOrWhiteSpace(EditAddress))
                parts.Add(EditAddress);

            var query = string.Join(" ", parts);
            if (string.IsNullOrWhiteSpace(query))
                return;

            try
            {
                // The query is escaped so that spaces, commas and slashes survive in the URL path.
                // UseShellExecute hands the URL to the system's default handler.
                var url = "https://www.google.com/maps/search/" + Uri.EscapeDataString(query);
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                // ignore
            }
        }

        [RelayCommand]
        private async Task PasteAddressFromClipboardAsync()
        {
            if (EditingEntity == null)
                return;

            var clipboardText = System.Windows.Clipboard.GetText();
            if (string.IsNullOrWhiteSpace(clipboardText))
                return;

            // Trailing text after the last comma is removed only when the string ends with the
            // country name. A string with no comma, or with its only comma at index 0, keeps the
            // country.
            var cleaned = clipboardText.Trim();

            if (cleaned.EndsWith("Türkiye", StringComparison.OrdinalIgnoreCase) ||
                cleaned.EndsWith("Turkey", StringComparison.OrdinalIgnoreCase))
            {
                var lastCommaIdx = cleaned.LastIndexOf(',');
                if (lastCommaIdx > 0)
                    cleaned = cleaned.Substring(0, lastCommaIdx).Trim();
            }

            // The whole cleaned string, including the district and city text, becomes the address
            // line. The steps below only pick list values from it.
            EditAddress = cleaned;

            var parts = cleaned.Split(',')
                .Select(p => p.Trim())
                .Where(p => !string.IsNullOrEmpty(p))
                .ToList();

            if (parts.Count == 0)
                return;

            // Only the last comma part is parsed. Example: "X, 12345 D/C" gives the last part
            // "12345 D/C", which splits on '/' into "12345 D" and "C"; the city is "C", and
            // because "12345" is all digits it becomes the postal code, leaving the district "D".
            var lastPart = parts.Last();
            string? parsedCity = null;
            string? parsedDistrict = null;
            string? parsedPostalCode = null;

            if (lastPart.Contains('/'))
            {
                var cityDistrict = lastPart.Split('/').Select(s => s.Trim()).ToArray();
                if (cityDistrict.Length >= 2)
                {
                    parsedCity = cityDistrict.Last();
                    var districtPart = cityDistrict[cityDistrict.Length - 2];
                    var spaceIdx = districtPart.IndexOf(' ');
                    // The text before the first space counts as a postal code only if it is
                    // non-empty and all digits. Otherwise the whole part is taken as the district
                    // name.
                    if (spaceIdx > 0 && districtPart.Substring(0, spaceIdx).All(char.IsDigit))
                    {
                        parsedPostalCode = districtPart.Substring(0, spaceIdx);
                        parsedDistrict = districtPart.Substring(spaceIdx + 1).Trim();
                    }
                    else
                    {
                        parsedDistrict = districtPart;
                    }
                }
            }

            // The postal code is overwritten only when one was parsed. Otherwise the value already
            // in the form stays.
            if (!string.IsNullOrWhiteSpace(parsedPostalCode))
            {
                EditPostalCode = parsedPostalCode;
            }

            if (!string.IsNullOrWhiteSpace(parsedCity))
            {
                // When no city name matches, this sets the selection to null and clears any
                // earlier city. Matching ignores case, and the list holds active cities only.
                EditSelectedCity = EditCities.FirstOrDefault(c =>
                    string.Equals(c.CityName, parsedCity, StringComparison.OrdinalIgnoreCase));
            }

            // The district is matched only after its city is found and that city's districts are
            // loaded and awaited.
            if (!string.IsNullOrWhiteSpace(parsedDistrict) && EditSelectedCity != null)
            {
                await LoadEditDistrictsAsync(EditSelectedCity.Id);
                EditSelectedDistrict = EditDistricts.FirstOrDefault(d =>
                    string.Equals(d.DistrictName, parsedDistrict, StringComparison.OrdinalIgnoreCase));
            }
        }

        [RelayCommand]
        private async Task SetMainWarehouseAsync(object? targetParam)
        {
            // The command parameter wins when it is a Warehouse. Otherwise the grid selection is
            // used.
            var warehouse = targetParam as Domain.Entities.MDM.Warehouse ?? SelectedItem;
            if (warehouse == null)
            {
                SetError("Varsayılan yapılacak depo seçilmedi.");
                return;
            }

            try
            {
                await using var context = await _contextFactory!.CreateDbContextAsync();

                // 1) DB'den bu depoyu yeniden yükle (garantili DB state)
                var allActiveWarehouses = await context.Warehouses
                    .Where(w => w.IsActive)
                    .ToListAsync();

                var targetInDb = allActiveWarehouses.FirstOrDefault(w => w.Id == warehouse.Id);
                if (targetInDb == null)
                {
                    SetError($"Depo veritabanında bulunamadı (Id={warehouse.Id}).");
                    return;
                }

                // 2) Diğer tüm aktif depoların varsayılanlığını kaldır
                var otherMain = allActiveWarehouses
                    .Where(w => w.IsMainWarehouse && w.Id != warehouse.Id)
                    .ToList();

                // Other main warehouses are cleared and saved before the target is set, in a
                // separate save. If the second save fails, no active warehouse is left marked as
                // main.
                if (otherMain.Count > 0)
                {
                    foreach (var w in otherMain)
                        w.IsMainWarehouse = false;

                    await context.SaveChangesAsync();
                }

                // 3) Hedef depoyu set et
                if (!targetInDb.IsMainWarehouse)
                {
                    targetInDb.IsMainWarehouse = true;
                    await context.SaveChangesAsync();
                }

                SuccessMessage = $"'{warehouse.WarehouseName}' varsayılan depo olarak ayarlandı.";
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                // The inner exception message is preferred because database errors often carry
                // their real cause there.
                var inner = ex.InnerException?.Message ?? ex.Message;
                SetError($"Varsayılan depo ayarlama hatası: {inner}");
            }
        }

        [RelayCommand]
        private async Task DeleteAsync()
        {
            if (SelectedItem == null)
                return;

            var result = MessageBox.Show(
                $"'{SelectedItem.WarehouseName}' deposunu silmek istediginizden emin misiniz?",
                "Silme Onayi",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Anything other than Yes, including closing the dialog, cancels the delete.
            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                IsLoading = true;
                ClearError();

                await using var context = await _contextFactory!.CreateDbContextAsync();

                // A warehouse with any location row is refused before any delete is attempted.
                var hasLocations = await context.WarehouseLocations
                    .AnyAsync(l => l.WarehouseId == SelectedItem.Id);

                if (hasLocations)
                {
                    SetError("Bu depoya bagli lokasyonlar var. Once lokasyonlari siliniz!");
                    return;
                }

                // The row is loaded again in this context. If it is already gone, no message is
                // shown, but the list still reloads.
                var warehouse = await context.Warehouses.FindAsync(SelectedItem.Id);
                if (warehouse != null)
                {
                    context.Warehouses.Remove(warehouse);
                    await context.SaveChangesAsync();
                    SuccessMessage = "Depo basariyla silindi.";
                }

                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError($"Silme sirasinda hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task RefreshAsync()
        {
            await LoadDataAsync();
        }

        /// <summary>
        /// The export itself is left to whatever subscribes to this event; the command below only
        /// checks that there is data.
        /// </summary>
        public event Action? ExportToExcelRequested;

        [RelayCommand]
        private void ExportToExcel()
        {
            // Only the current page is checked, so an empty page blocks the export even when other
            // pages have rows.
            if (Items.Count == 0)
            {
                SetError("Dışa aktarılacak veri bulunamadı!");
                return;
            }
            ExportToExcelRequested?.Invoke();
        }

        [RelayCommand]
        private async Task NextPageAsync()
        {
            // Moves on only while rows remain past this page. With size 50 and TotalCount 120,
            // page 2 gives 100 < 120, so page 3 shows rows 101 to 120; with TotalCount 100, page 2
            // stays.
            if (CurrentPage * PageSize < TotalCount)
            {
                CurrentPage++;
                await LoadDataAsync();
            }
        }

        [RelayCommand]
        private async Task PreviousPageAsync()
        {
            if (CurrentPage > 1)
            {
                CurrentPage--;
                await LoadDataAsync();
            }
        }

        private async Task LoadEditDistrictsAsync(int cityId)
        {
            // 0 stands for "no city" and clears both the list and the district selection, with no
            // database call.
            if (cityId == 0)
            {
                EditDistricts = new ObservableCollection<Domain.Entities.MDM.District>();
                EditSelectedDistrict = null;
                return;
            }

            await using var context = await _contextFactory!.CreateDbContextAsync();
            var districts = await context.Districts.AsNoTracking()
                .Where(d => d.CityId == cityId && d.IsActive)
                .OrderBy(d => d.DistrictName)
                .ToListAsync();
            // A new collection replaces the old one, and EditSelectedDistrict is left as it was;
            // callers that need a match set it afterwards.
            EditDistricts = new ObservableCollection<Domain.Entities.MDM.District>(districts);
        }

        /// <summary>
        /// Static so that views or converters can get the display text of a type without an
        /// instance.
        /// </summary>
        public static string GetWarehouseTypeText(WarehouseType type)
        {
            return EnumHelper.GetDescription(type);
        }

        [RelayCommand]
        private async Task ViewDetailAsync(Domain.Entities.MDM.Warehouse? warehouse)
        {
            // A row passed as the parameter wins. Otherwise the current selection is used, and
            // with neither the command does nothing.
            if (warehouse == null && SelectedItem != null)
            {
                warehouse = SelectedItem;
            }

            if (warehouse == null)
                return;

            // Recorded before navigating so that OnNavigatedBack can reselect this row, even if
            // the navigation then fails.
            _sonAcilanDepoId = warehouse.Id;
            try
            {
                await _mainViewModel.NavigateToWarehouseDetail(warehouse.Id);
            }
            catch (Exception ex)
            {
                SetError($"Depo detayı açılırken hata: {ex.Message}");
            }
        }

        [RelayCommand]
        private async Task NavigateToLocationsAsync(Domain.Entities.MDM.Warehouse? warehouse)
        {
            if (warehouse == null && SelectedItem != null)
            {
                warehouse = SelectedItem;
            }

            if (warehouse == null)
                return;

            // Unlike ViewDetailAsync, this command does not catch navigation errors itself.
            _sonAcilanDepoId = warehouse.Id;
            await _mainViewModel.NavigateToWarehouseLocationsOf(warehouse);
        }

        [RelayCommand]
        private async Task ViewInventoryAsync(Domain.Entities.MDM.Warehouse? warehouse)
        {
            if (warehouse == null && SelectedItem != null)
            {
                warehouse = SelectedItem;
            }

            if (warehouse == null)
                return;

            // Same fallback and recording as the location command. Navigation errors are not
            // caught here.
            _sonAcilanDepoId = warehouse.Id;
            await _mainViewModel.NavigateToInventoryOf(warehouse);
        }

        [RelayCommand]
        private async Task ViewTransfersAsync(Domain.Entities.MDM.Warehouse? warehouse)
        {
            if (warehouse == null && SelectedItem != null)
            {
                warehouse = SelectedItem;
            }

            if (warehouse == null)
                return;

            // Same as the other navigation commands. Remembers the warehouse, then opens its stock
            // transfers without catching errors.
            _sonAcilanDepoId = warehouse.Id;
            await _mainViewModel.NavigateToStockTransfersOf(warehouse);
        }
    }
}
