/*
 * A district list page that adds country and city filtering on top of the generic list base class.
 * Picking a country loads that country's active cities into the city filter, clears the chosen
 * city and reruns the search. ApplyAdvancedFilters then narrows the query by city, or by country
 * when no city is chosen. The edit and new-record modal has its own country selection, which
 * drives the city list shown in the modal. Each loader opens a short-lived context from the
 * factory and replaces the bound collection with a new one.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Services;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.MDM;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Infrastructure.Data;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace CYRIVIA.Desktop.ViewModels.MDM
{
    public partial class DistrictsViewModel : ModernListPageViewModel<District>
    {
        [ObservableProperty] private Country? _selectedCountry;
        [ObservableProperty] private ObservableCollection<Country> _countries = new();
        [ObservableProperty] private ObservableCollection<City> _filteredCities = new();
        [ObservableProperty] private City? _selectedCityFilter;
        [ObservableProperty] private int _activeCount;
        [ObservableProperty] private int _turkeyCount;
        [ObservableProperty] private int _otherCount;
        [ObservableProperty] private int? _selectedModalCountryId;
        [ObservableProperty] private ObservableCollection<City> _modalCities = new();
        public override string RequiredPermissionCode => "MDM.GEOGRAPHY.VIEW";

        public DistrictsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider) 
            : base(contextFactory, serviceProvider, "Ilceler", "Ilce tanimlari ve sehir iliskileri", "MapMarker")
        {
            // Started without being awaited, so the constructor returns before lookups and data
            // are loaded, and any exception stays on the discarded task.
            _ = InitializeAsync();
        }

        protected override async Task LoadLookupsAsync()
        {
            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync();
                var countries = await context.Countries.Where(c => c.IsActive).OrderBy(c => c.CountryName).ToListAsync();
                Countries = new ObservableCollection<Country>(countries);
                
                // Preselects the country with code "TR" if it is among the active countries.
                // Setting it fires OnSelectedCountryChanged, which loads that country's cities and
                // runs a search.
                SelectedCountry = Countries.FirstOrDefault(c => c.CountryCode == "TR");
            }
            catch (Exception ex)
            {
                SetError($"Ulkeler yuklenirken hata: {ex.Message}");
            }
        }

        private async Task LoadFilteredCitiesAsync()
        {
            // With no country selected, the existing city collection is emptied in place rather
            // than replaced.
            if (SelectedCountry is null) { FilteredCities.Clear(); return; }
            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync();
                var cities = await context.Cities.Where(c => c.IsActive && c.CountryId == SelectedCountry.Id).OrderBy(c => c.CityName).ToListAsync();
                FilteredCities = new ObservableCollection<City>(cities);
            }
            catch (Exception ex) { SetError($"Sehirler yuklenirken hata: {ex.Message}"); }
        }

        private async Task LoadModalCitiesAsync()
        {
            // A null, zero or negative id counts as no country, so the modal shows no cities.
            if (SelectedModalCountryId is null or <= 0)
            {
                ModalCities.Clear();
                return;
            }

            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync();
                var cities = await context.Cities
                    .Where(c => c.IsActive && c.CountryId == SelectedModalCountryId.Value)
                    .OrderBy(c => c.CityName)
                    .ToListAsync();
                ModalCities = new ObservableCollection<City>(cities);
            }
            catch (Exception ex)
            {
                SetError($"Sehirler yuklenirken hata: {ex.Message}");
            }
        }

        protected override async Task LoadStatisticsAsync()
        {
            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync();
                // Loads every district with its city and country into memory and counts there. The
                // city and country are included so the country-code checks below can see them.
                var districts = await context.Districts.AsNoTracking().Include(d => d.City).ThenInclude(c => c.Country).ToListAsync();
                ActiveCount = districts.Count(d => d.IsActive);
                TurkeyCount = districts.Count(d => d.City?.Country?.CountryCode == "TR");
                // Any district whose code is not "TR" is counted here, including one whose city or
                // country is null. That means TurkeyCount plus OtherCount always equals the total
                // number of districts.
                OtherCount = districts.Count(d => d.City?.Country?.CountryCode != "TR");
            }
            catch { }
        }

        protected override IQueryable<District> ApplyAdvancedFilters(IQueryable<District> query)
        {
            // A chosen city takes precedence. The country condition applies only when no city is
            // chosen.
            if (SelectedCityFilter is not null) query = query.Where(d => d.CityId == SelectedCityFilter.Id);
            else if (SelectedCountry is not null) query = query.Where(d => d.City.CountryId == SelectedCountry.Id);
            return query;
        }

        /// <summary>
        /// Setting SelectedCountry to null does not trigger a search, because the change handler
        /// ignores null. The search is left to the base implementation.
        /// </summary>
        protected override async Task ClearFiltersAsync() { SelectedCountry = null; SelectedCityFilter = null; await base.ClearFiltersAsync(); }
        protected override IQueryable<District> GetBaseQuery(CyriviaDbContext context) => context.Districts.AsNoTracking().Include(d => d.City).ThenInclude(c => c.Country);
        protected override IQueryable<District> ApplySearchFilter(IQueryable<District> query, string searchText)
        {
            // Both the search text and the column values are lowercased, so matching ignores case.
            // For example, "kad" matches a DistrictName of "Kadikoy".
            var arama = searchText.ToLower();
            return query.Where(d =>
                (d.DistrictName != null && d.DistrictName.ToLower().Contains(arama)) ||
                (d.PostalCode != null && d.PostalCode.ToLower().Contains(arama)));
        }

        protected override Expression<Func<District, object>> GetDefaultOrderExpression() => d => d.DistrictName;
        /// <summary>
        /// Without a city filter, CityId starts at 0, and ValidateEntity rejects the record until a
        /// city is chosen.
        /// </summary>
        protected override District CreateNewEntity() => new District { DistrictName = string.Empty, CityId = SelectedCityFilter?.Id ?? 0, IsActive = true };
        protected override District CloneEntity(District source) => new District { Id = source.Id, CityId = source.CityId, DistrictName = source.DistrictName, PostalCode = source.PostalCode, Population = source.Population, Area = source.Area, IsActive = source.IsActive };
        /// <summary>
        /// The city is checked first, so a record with no city and no name reports only the
        /// missing-city error.
        /// </summary>
        protected override bool ValidateEntity(District entity) { if (entity.CityId <= 0) { SetError("Sehir secilmelidir!"); return false; } if (string.IsNullOrWhiteSpace(entity.DistrictName)) { SetError("Ilce adi bos olamaz!"); return false; } ClearError(); return true; }
        protected override void NewRecord()
        {
            // Setting this triggers LoadModalCitiesAsync without awaiting it, so the modal cities
            // may still be loading when base.NewRecord runs.
            SelectedModalCountryId = SelectedCountry?.Id;
            base.NewRecord();
        }
        protected override void Edit(District item)
        {
            if (item is null)
                return;

            _ = SetModalCountryAndEdit(item);
        }

        /// <summary>
        /// Sets the modal country to the country of the district's city, so the modal city list
        /// contains the district's current city. If the city has no id, is not found or the query
        /// fails, it falls back to the page's selected country.
        /// </summary>
        private async Task SetModalCountryAndEdit(District item)
        {
            try
            {
                if (item.CityId > 0)
                {
                    await using var context = await _contextFactory.CreateDbContextAsync();
                    var selectedCity = await context.Cities
                        .Where(c => c.Id == item.CityId)
                        .Select(c => new { c.CountryId })
                        .FirstOrDefaultAsync();
                    SelectedModalCountryId = selectedCity?.CountryId ?? SelectedCountry?.Id;
                }
                else
                {
                    SelectedModalCountryId = SelectedCountry?.Id;
                }
            }
            catch
            {
                SelectedModalCountryId = SelectedCountry?.Id;
            }

            // Runs after the country lookup whether or not that lookup succeeded. The modal city
            // reload triggered by the assignment above is not awaited, though.
            base.Edit(item);
        }
        public override bool HasDetailsPage => false;
        public override bool SupportsDuplicate => true;
        public override bool HasReports => false;

        /// <summary>
        /// Clearing SelectedCityFilter raises OnSelectedCityFilterChanged only if a city was
        /// previously chosen, which starts a second search alongside the one started here.
        /// </summary>
        partial void OnSelectedCountryChanged(Country? value) { if (value is not null) { _ = LoadFilteredCitiesAsync(); SelectedCityFilter = null; _ = SearchAsync(); } }
        partial void OnSelectedCityFilterChanged(City? value) => _ = SearchAsync();
        partial void OnSelectedModalCountryIdChanged(int? value) => _ = LoadModalCitiesAsync();
    }
}
