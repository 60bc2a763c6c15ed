/*
 * Supplies the unit-of-measure list page by overriding the hooks of its list-page base: the query,
 * free-text search, a unit-type filter, the defaults for new rows, copying and validation for Unit
 * entities. Lookups offer only units that have no base unit, and choosing one while editing writes
 * its Id into the edited unit. Changing the type filter reruns the search. Statistics are counted
 * in memory from every unit row.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Desktop.ViewModels.Base;

namespace CYRIVIA.Desktop.ViewModels.MDM;

public partial class UnitsViewModel : ModernListPageViewModel<Unit>
{
    public override string RequiredPermissionCode => "MDM.UNITS.VIEW";

    [ObservableProperty]
    private ObservableCollection<Unit> _baseUnits = new();

    [ObservableProperty]
    private Unit? _selectedBaseUnit;

    [ObservableProperty]
    private string? _selectedUnitType;

    /// <summary>
    /// These strings must match the stored UnitType values exactly, because the filter and the
    /// weight and volume counts compare them by equality.
    /// </summary>
    public string[] UnitTypes => new[] { "Miktar", "Agirlik", "Hacim", "Uzunluk", "Alan", "Zaman" };

    [ObservableProperty]
    private int _activeCount;

    [ObservableProperty]
    private int _weightCount;

    [ObservableProperty]
    private int _volumeCount;

    public UnitsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Birimler", "Olcu birimi tanimlari ve donusum oranlari", "ScaleBalance")
    {
        // Initialization starts without being awaited, so the constructor returns before any data
        // has loaded.
        _ = InitializeAsync();
    }

    partial void OnSelectedBaseUnitChanged(Unit? value)
    {
        // The selection is copied only during an edit, and a null selection clears BaseUnitId.
        if (IsEditing && EditingItem != null)
            EditingItem.BaseUnitId = value?.Id;
    }

    partial void OnSelectedUnitTypeChanged(string? value)
    {
        // Each change of type starts a new search without awaiting it.
        _ = SearchAsync();
    }

    protected override async Task LoadLookupsAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Only root units, those with a null BaseUnitId, are offered as base units, sorted by
            // name.
            var baseUnits = await context.Units
                .Where(u => u.BaseUnitId == null)
                .OrderBy(u => u.UnitName)
                .ToListAsync();

            // Assigning a new collection replaces the bound list in one property change instead of
            // many item changes.
            BaseUnits = new ObservableCollection<Unit>(baseUnits);
        }
        catch (Exception ex)
        {
            SetError($"Ana birimler yuklenirken hata: {ex.Message}");
        }
    }

    protected override async Task LoadStatisticsAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Every unit is loaded and counted in memory, and a failure leaves the previous counts
            // unchanged.
            var allUnits = await context.Units.AsNoTracking().ToListAsync();

            ActiveCount = allUnits.Count(u => u.IsActive);
            // The count uses an exact string match, so "Agirlik" counts but "agirlik" does not.
            WeightCount = allUnits.Count(u => u.UnitType == "Agirlik");
            VolumeCount = allUnits.Count(u => u.UnitType == "Hacim");
        }
        catch
        {
        }
    }

    protected override IQueryable<Unit> ApplyAdvancedFilters(IQueryable<Unit> query)
    {
        if (!string.IsNullOrEmpty(SelectedUnitType))
            query = query.Where(u => u.UnitType == SelectedUnitType);

        return query;
    }

    protected override async Task ClearFiltersAsync()
    {
        // Setting the type to null fires OnSelectedUnitTypeChanged, which starts its own search
        // before the base clear runs.
        SelectedUnitType = null;
        await base.ClearFiltersAsync();
    }

    protected override IQueryable<Unit> GetBaseQuery(CyriviaDbContext context)
    {
        // Include loads the BaseUnit navigation for the list rows, and AsNoTracking keeps these
        // rows out of change tracking.
        return context.Units
            .Include(u => u.BaseUnit)
            .AsNoTracking();
    }

    protected override IQueryable<Unit> ApplySearchFilter(IQueryable<Unit> query, string searchText)

    {

        // The term and each column are lowercased, so "KG" matches "kg". Null columns are skipped
        // rather than compared.
        var arama = searchText.ToLower();

        return query.Where(u =>

            (u.UnitCode != null && u.UnitCode.ToLower().Contains(arama)) ||

            (u.UnitName != null && u.UnitName.ToLower().Contains(arama)) ||

            (u.Symbol != null && u.Symbol.ToLower().Contains(arama)));

    }


    protected override System.Linq.Expressions.Expression<Func<Unit, object>> GetDefaultOrderExpression()
        => u => u.UnitType;

    protected override Unit CreateNewEntity()
    {
        // A new unit is active with type "Miktar", and its empty code and name fail validation
        // until they are filled.
        return new Unit
        {
            UnitCode = string.Empty,
            UnitName = string.Empty,
            UnitType = "Miktar",
            IsActive = true
        };
    }

    protected override Unit CloneEntity(Unit source)
    {
        // Only scalar fields are copied: the BaseUnit navigation stays null and BaseUnitId carries
        // the link.
        return new Unit
        {
            Id = source.Id,
            UnitCode = source.UnitCode,
            UnitName = source.UnitName,
            UnitType = source.UnitType,
            BaseUnitId = source.BaseUnitId,
            ConversionFactor = source.ConversionFactor,
            Symbol = source.Symbol,
            IsActive = source.IsActive
        };
    }

    protected override bool ValidateEntity(Unit entity)
    {
        if (string.IsNullOrWhiteSpace(entity.UnitCode))
        { SetError("Birim kodu bos olamaz!"); return false; }

        if (string.IsNullOrWhiteSpace(entity.UnitName))
        { SetError("Birim adi bos olamaz!"); return false; }

        if (string.IsNullOrWhiteSpace(entity.UnitType))
        { SetError("Birim tipi secilmelidir!"); return false; }

        // A derived unit needs a positive factor, so BaseUnitId with a factor of 0 or null fails,
        // while a root unit may leave the factor null.
        if (entity.BaseUnitId.HasValue && (entity.ConversionFactor == null || entity.ConversionFactor <= 0))
        { SetError("Ana birim secildiginde donusum orani girilmelidir!"); return false; }

        return true;
    }

    public override bool HasDetailsPage => false;
    public override bool SupportsDuplicate => true;
    public override bool HasReports => false;
}
