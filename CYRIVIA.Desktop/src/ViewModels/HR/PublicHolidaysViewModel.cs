/*
 * Manages the public holiday calendar by filling in the hooks of a generic CRUD base view model.
 * The constructor starts a load that refreshes the base list and then this class's statistics and
 * year filter list. The year filter and search text narrow the query built in GetBaseQuery and
 * ApplySearchFilter. Starting a new record or an edit stores a copy, which HasUnsavedChanges and
 * GetChangeDetails compare against. Saving sets the date to its day, derives the year from it and
 * rejects a second holiday on the same day before handing off to the base save.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Desktop.ViewModels.Base;

namespace CYRIVIA.Desktop.ViewModels.HR;

/// <summary>
/// Resmî tatil takvimi yönetimi — standart CrudViewModel üzerinden CRUD.
/// İstatistik bandı (bu yıl / sonraki yıl adet) ve yıl filtresi listesi
/// LoadDataAsync'ta güncellenir; SelectedYearFilter değişince arama yenilenir.
/// </summary>
public partial class PublicHolidaysViewModel : CrudViewModel<PublicHoliday>
{
    public override string RequiredPermissionCode => "HR.HOLIDAYS.MANAGE";

    [ObservableProperty] private int _currentYearCount;
    [ObservableProperty] private int _nextYearCount;
    [ObservableProperty] private ObservableCollection<int> _years = new();
    [ObservableProperty] private int? _selectedYearFilter;

    // Düzenleme başlarken alınan kopya; kaydedilmemiş değişiklik karşılaştırması için.
    private PublicHoliday? _originalSnapshot;

    public PublicHolidaysViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base(contextFactory, "Resmî Tatiller", "Resmî tatil takvimini yönetin (valör ve vardiya hesapları buradan beslenir)", "CalendarCheck")
    {
        // A constructor cannot await, so the load is started but not awaited, and the view model
        // is returned before the data arrives.
        _ = InitializeAsync();
    }

    public override async Task InitializeAsync()
    {
        await LoadDataAsync();
    }

    protected override async Task LoadDataAsync()
    {
        await base.LoadDataAsync();
        // Runs after the base load so the statistics band reflects the same refresh as the list.
        await UpdateStatisticsAsync();
    }

    partial void OnSelectedYearFilterChanged(int? value)
    {
        SearchAsync();
    }

    /// <summary>Bu/sonraki yıl aktif tatil adetleri (istatistik bandı) ve
    /// yıl filtresi listesi (kayıtlı yıllar + bu yıl ve sonraki yıl).</summary>
    private async Task UpdateStatisticsAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            int thisYear = DateTime.Today.Year;
            // Both counts skip soft-deleted and inactive rows and match on the stored Year, which
            // SaveAsync derives from Date.
            CurrentYearCount = await context.PublicHolidays.CountAsync(h => !h.IsDeleted && h.IsActive && h.Year == thisYear);
            NextYearCount = await context.PublicHolidays.CountAsync(h => !h.IsDeleted && h.IsActive && h.Year == thisYear + 1);

            var dbYears = await context.PublicHolidays
                .Where(h => !h.IsDeleted)
                .Select(h => h.Year).Distinct().ToListAsync();
            // The current and next year are always offered, even with no records. For example,
            // stored years 2022 and 2024 with today in 2025 give 2026, 2025, 2024, 2022.
            dbYears.Add(thisYear);
            dbYears.Add(thisYear + 1);
            var yearList = dbYears.Distinct().OrderByDescending(y => y).ToList();
            // The bound collection is rebuilt only when its contents or order differ, so an
            // unchanged list raises no change notifications.
            if (!Years.SequenceEqual(yearList))
            {
                Years.Clear();
                foreach (var y in yearList) Years.Add(y);
            }
        }
        catch { }
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // Clearing the filter fires OnSelectedYearFilterChanged if it held a year, so a search may
        // run in addition to the reload below.
        SelectedYearFilter = null;
        SearchText = string.Empty;
        CurrentPage = 1;
        await LoadDataAsync();
    }

    protected override void NewRecord()
    {
        base.NewRecord();
        // The copy is taken after the base call so that it holds the freshly prepared EditingItem.
        _originalSnapshot = CloneEntity(EditingItem!);
    }

    protected override void EditRecord()
    {
        base.EditRecord();
        _originalSnapshot = CloneEntity(EditingItem!);
    }

    public bool HasUnsavedChanges()
    {
        // Year and Id are not compared, and Date is compared by day only, so a change in time of
        // day alone is not counted.
        if (_originalSnapshot == null || EditingItem == null) return false;
        return EditingItem.Name != _originalSnapshot.Name
            || EditingItem.Date.Date != _originalSnapshot.Date.Date
            || EditingItem.IsRecurring != _originalSnapshot.IsRecurring
            || EditingItem.Description != _originalSnapshot.Description
            || EditingItem.IsActive != _originalSnapshot.IsActive;
    }

    public List<ChangeDetail> GetChangeDetails()
    {
        var changes = new List<ChangeDetail>();
        if (_originalSnapshot == null || EditingItem == null) return changes;
        // Records a field only when the values differ and shows null as an empty string. For
        // example, a Description going from null to "x" gives ("Aciklama", "", "x").
        void Add(string field, string? oldVal, string? newVal)
        {
            if (oldVal != newVal) changes.Add(new ChangeDetail(field, oldVal ?? "", newVal ?? ""));
        }
        Add("Ad", _originalSnapshot.Name, EditingItem.Name);
        Add("Tarih", _originalSnapshot.Date.ToString("dd.MM.yyyy"), EditingItem.Date.ToString("dd.MM.yyyy"));
        Add("Her Yil Tekrar", _originalSnapshot.IsRecurring.ToString(), EditingItem.IsRecurring.ToString());
        Add("Aciklama", _originalSnapshot.Description, EditingItem.Description);
        Add("Aktif", _originalSnapshot.IsActive.ToString(), EditingItem.IsActive.ToString());
        return changes;
    }

    protected override IQueryable<PublicHoliday> GetBaseQuery(CyriviaDbContext context)
    {
        var query = context.PublicHolidays.Where(h => !h.IsDeleted);
        // A null filter adds no year condition, so every year is listed.
        if (SelectedYearFilter is int year)
            query = query.Where(h => h.Year == year);
        return query;
    }

    protected override IQueryable<PublicHoliday> ApplySearchFilter(IQueryable<PublicHoliday> query, string searchText)
        => query.Where(h => h.Name.Contains(searchText) || (h.Description != null && h.Description.Contains(searchText)));

    protected override System.Linq.Expressions.Expression<Func<PublicHoliday, object>> GetDefaultOrderExpression()
        => h => h.Date;

    protected override PublicHoliday CreateNewEntity() => new()
    {
        Date = DateTime.Today,
        Year = DateTime.Today.Year,
        IsActive = true
    };

    protected override PublicHoliday CloneEntity(PublicHoliday source) => new()
    {
        Id = source.Id,
        Name = source.Name,
        Date = source.Date,
        Year = source.Year,
        IsRecurring = source.IsRecurring,
        Description = source.Description,
        IsActive = source.IsActive
    };

    protected override bool ValidateEntity(PublicHoliday entity)
    {
        if (string.IsNullOrWhiteSpace(entity.Name))
        {
            SetError("Tatil adı boş olamaz.");
            return false;
        }
        // Catches an unset DateTime, whose value is 01.01.0001.
        if (entity.Date == default)
        {
            SetError("Tarih seçilmelidir.");
            return false;
        }
        return true;
    }

    protected override async Task SaveAsync()
    {
        // For example, 23.04.2026 14:30 becomes 23.04.2026 00:00 with Year 2026. This lets the
        // exact-equality duplicate check below match on the day.
        EditingItem!.Date = EditingItem.Date.Date;
        EditingItem.Year = EditingItem.Date.Year;

        await using (var context = await _contextFactory.CreateDbContextAsync())
        {
            // The record's own Id is excluded so re-saving an existing holiday does not find
            // itself. Equality matches stored dates at midnight, which this method writes.
            var duplicate = await context.PublicHolidays.AsNoTracking()
                .AnyAsync(h => !h.IsDeleted && h.Date == EditingItem.Date && h.Id != EditingItem.Id);
            if (duplicate)
            {
                SetError($"{EditingItem.Date:dd.MM.yyyy} için zaten bir tatil kaydı var.");
                return;
            }
        }
        // Reached only when no duplicate exists. The check's context is already disposed by this
        // point.
        await base.SaveAsync();
    }
}
