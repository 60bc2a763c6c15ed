/*
 * Runs the delivery zone list page by overriding hooks of its list-page base class. It loads
 * cities and active employees for pickers and counts zones for the statistics. It builds the list
 * query with city, district and responsible employee included, then applies the active, city and
 * text filters and orders by SortOrder. Start and end times are edited as text and parsed back
 * into the entity in ValidateEntity. For that reason, CreateNewEntity and CloneEntity fill that
 * text first. Each data method opens its own short-lived context from the factory.
 */
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Desktop.ViewModels.Base;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>
/// Teslimat Bölgeleri yönetim sayfası.
/// </summary>
public partial class DeliveryZonesViewModel : ModernListPageViewModel<DeliveryZone>
{
    #region Observable Properties

    /// <summary>
    /// Edit buffer for the start time as "hh:mm" text. It reaches the entity's DeliveryStartTime
    /// only when ValidateEntity parses it.
    /// </summary>
    [ObservableProperty]
    private string? _deliveryStartTimeText;

    [ObservableProperty]
    private string? _deliveryEndTimeText;

    [ObservableProperty]
    private int _activeCount;

    [ObservableProperty]
    private int _withCityCount;

    [ObservableProperty]
    private int _withResponsibleCount;

    [ObservableProperty]
    private int _tanimliBolgeSayisi;

    /// <summary>
    /// Starts as true, so inactive zones are hidden at first. Any change reruns the search through
    /// OnShowOnlyActiveChanged.
    /// </summary>
    [ObservableProperty]
    private bool _showOnlyActive = true;

    /// <summary>
    /// Null means no city restriction. Any change reruns the search through
    /// OnSelectedCityFilterChanged.
    /// </summary>
    [ObservableProperty]
    private City? _selectedCityFilter;

    [ObservableProperty]
    private ObservableCollection<City> _cities = new();

    /// <summary>
    /// Filled only by LoadDistrictsAsync, which runs when a zone that has a city is cloned.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<District> _districts = new();

    [ObservableProperty]
    private ObservableCollection<Employee> _employees = new();

    #endregion

    #region Constructor

    public DeliveryZonesViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider,
            title: "Teslimat Bolgeleri",
            description: "Teslimat bolgeleri ve rota tanimlama",
            icon: "MapMarker")
    {
        // Lookup verilerini yükle ve ilk veriyi çek
        _ = InitializeAsync();
    }

    #endregion

    #region Abstract Method Implementations

    protected override async Task LoadLookupsAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            var cities = await context.Cities.AsNoTracking().OrderBy(c => c.CityName).ToListAsync();
            Cities = new ObservableCollection<City>(cities);

            // Only active employees are offered as responsible persons, sorted by first name and
            // then last name.
            var employees = await context.Employees.AsNoTracking()
                .Where(e => e.IsActive).OrderBy(e => e.FirstName).ThenBy(e => e.LastName).ToListAsync();
            Employees = new ObservableCollection<Employee>(employees);
        }
        catch (Exception ex)
        {
            SetError($"Lookup verileri yuklenirken hata: {ex.Message}");
        }
    }

    protected override async Task LoadStatisticsAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Every zone is loaded into memory so that all four counters come from a single query.
            // The counts are then made in memory.
            var allZones = await context.DeliveryZones.AsNoTracking().ToListAsync();

            TanimliBolgeSayisi = allZones.Count;
            ActiveCount = allZones.Count(z => z.IsActive);
            WithCityCount = allZones.Count(z => z.CityId.HasValue);
            WithResponsibleCount = allZones.Count(z => z.ResponsibleEmployeeId.HasValue);
        }
        catch { }
    }

    protected override IQueryable<DeliveryZone> ApplyAdvancedFilters(IQueryable<DeliveryZone> query)
    {
        if (ShowOnlyActive)
        {
            query = query.Where(dz => dz.IsActive);
        }

        if (SelectedCityFilter is not null)
        {
            // When a city is selected, zones with no CityId are excluded, because null never
            // equals the selected Id.
            query = query.Where(dz => dz.CityId == SelectedCityFilter.Id);
        }

        return query;
    }

    protected override async Task ClearFiltersAsync()
    {
        // Setting the city filter to null also starts a search through
        // OnSelectedCityFilterChanged.
        SelectedCityFilter = null;
        await base.ClearFiltersAsync();
    }

    protected override IQueryable<DeliveryZone> GetBaseQuery(CyriviaDbContext context)
    {
        // The includes let the list show city, district and employee data from one query.
        return context.DeliveryZones
            .Include(dz => dz.City)
            .Include(dz => dz.District)
            .Include(dz => dz.ResponsibleEmployee)
            .AsNoTracking();
    }

    protected override IQueryable<DeliveryZone> ApplySearchFilter(IQueryable<DeliveryZone> query, string searchText)

    {

        // Both sides are lowercased, so matching ignores case. For example, "blg" matches the code
        // "BLG-004". The null checks skip zones that have no code, name or description.
        var arama = searchText.ToLower();

        return query.Where(dz =>

            (dz.ZoneCode != null && dz.ZoneCode.ToLower().Contains(arama)) ||

            (dz.ZoneName != null && dz.ZoneName.ToLower().Contains(arama)) ||

            (dz.Description != null && dz.Description.ToLower().Contains(arama)));

    }


    protected override Expression<Func<DeliveryZone, object>> GetDefaultOrderExpression()
    {
        return dz => dz.SortOrder;
    }

    protected override DeliveryZone CreateNewEntity()
    {
        // A new zone gets an 08:00–18:00 delivery window, but only through the text buffers.
        DeliveryStartTimeText = "08:00";
        DeliveryEndTimeText = "18:00";

        // The number comes from the count of loaded items. With 4 items, nextNumber is 5 and the
        // code becomes "BLG-005". SortOrder is set to the same 5.
        var nextNumber = Items.Count + 1;
        var zoneCode = $"BLG-{nextNumber:D3}";

        return new DeliveryZone
        {
            ZoneCode = zoneCode,
            ZoneName = string.Empty,
            SortOrder = Items.Count + 1,
            IsActive = true
        };
    }

    protected override DeliveryZone CloneEntity(DeliveryZone source)
    {
        // Copies the scalar fields, including Id. The City, District and ResponsibleEmployee
        // navigation objects are not copied.
        var cloned = new DeliveryZone
        {
            Id = source.Id,
            ZoneCode = source.ZoneCode,
            ZoneName = source.ZoneName,
            Description = source.Description,
            ResponsibleEmployeeId = source.ResponsibleEmployeeId,
            DefaultDeliveryDays = source.DefaultDeliveryDays,
            DeliveryStartTime = source.DeliveryStartTime,
            DeliveryEndTime = source.DeliveryEndTime,
            CityId = source.CityId,
            DistrictId = source.DistrictId,
            MinimumOrderAmount = source.MinimumOrderAmount,
            DeliveryFee = source.DeliveryFee,
            FreeDeliveryMinAmount = source.FreeDeliveryMinAmount,
            SortOrder = source.SortOrder,
            IsActive = source.IsActive
        };

        // The colon is escaped for TimeSpan formatting, so 08:30 becomes "08:30". A null time
        // leaves the text null.
        DeliveryStartTimeText = source.DeliveryStartTime?.ToString(@"hh\:mm");
        DeliveryEndTimeText = source.DeliveryEndTime?.ToString(@"hh\:mm");

        if (source.CityId.HasValue)
        {
            // Districts load in the background, so the district list may fill after the copy is
            // returned.
            _ = LoadDistrictsAsync(source.CityId.Value);
        }

        return cloned;
    }

    protected override bool ValidateEntity(DeliveryZone entity)
    {
        if (string.IsNullOrWhiteSpace(entity.ZoneCode))
        {
            SetError("Bolge kodu bos olamaz!");
            return false;
        }

        if (string.IsNullOrWhiteSpace(entity.ZoneName))
        {
            SetError("Bolge adi bos olamaz!");
            return false;
        }

        // Text that is blank or does not parse leaves the entity's time unchanged without an
        // error. Text that parses, such as "9:5", becomes 09:05.
        if (!string.IsNullOrWhiteSpace(DeliveryStartTimeText) &&
            TimeSpan.TryParse(DeliveryStartTimeText, out var startTime))
        {
            entity.DeliveryStartTime = startTime;
        }

        if (!string.IsNullOrWhiteSpace(DeliveryEndTimeText) &&
            TimeSpan.TryParse(DeliveryEndTimeText, out var endTime))
        {
            entity.DeliveryEndTime = endTime;
        }

        // Removes any message left by an earlier failed validation.
        ClearError();
        return true;
    }

    #endregion

    #region Page Configuration

    /// <summary>
    /// No details page and no reports; duplicating a zone is allowed.
    /// </summary>
    public override bool HasDetailsPage => false;
    public override bool SupportsDuplicate => true;
    public override bool HasReports => false;

    #endregion

    #region Private Methods

    /// <summary>
    /// Replaces the whole Districts collection with the given city's districts, sorted by name.
    /// </summary>
    private async Task LoadDistrictsAsync(int cityId)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var districts = await context.Districts.AsNoTracking()
                .Where(d => d.CityId == cityId).OrderBy(d => d.DistrictName).ToListAsync();
            Districts = new ObservableCollection<District>(districts);
        }
        catch (Exception ex)
        {
            SetError($"Ilceler yuklenirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Each filter change starts a new search without awaiting it.
    /// </summary>
    partial void OnShowOnlyActiveChanged(bool value) => _ = SearchAsync();
    partial void OnSelectedCityFilterChanged(City? value) => _ = SearchAsync();

    #endregion
}
