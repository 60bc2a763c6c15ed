/*
 * Runs the city page. LoadDataAsync first reloads the Countries lookup, then lists cities not
 * flagged IsDeleted with their Country, ordered by CityCode. NewRecord seeds a city with the first
 * loaded country, and EditRecordAsync reads one row. Both snapshot EditingEntity so
 * GetChangeDetails can list edits until SaveAsync succeeds or CancelEdit clears it. SaveAsync and
 * DeleteSelectedAsync each work through a new context and then call LoadDataAsync, which refreshes
 * lookup and list together.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>
/// Il tanimlari: liste, ekleme, duzenleme ve silme (soft delete).
/// </summary>
public partial class CitiesViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private Dictionary<string, object?>? _originalSnapshot;

    public CitiesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Iller", "Il tanimlari", "City")
    {
        _contextFactory = contextFactory;
    }

    public override string RequiredPermissionCode => "MDM.GEOGRAPHY.VIEW";

    [ObservableProperty] private ObservableCollection<City> _items = new();
    [ObservableProperty] private City? _selectedItem;
    [ObservableProperty] private City _editingEntity = new();
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isNewRecord;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private int _totalCount;
    /// <summary>
    /// Reloaded on every LoadDataAsync, including after each save or delete, so countries added
    /// elsewhere appear without reopening the page.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Country> _countries = new();

    private static IEnumerable<System.Reflection.PropertyInfo> TrackedProperties()
        => typeof(City).GetProperties().Where(p => p.CanRead && p.CanWrite && !p.GetMethod!.IsVirtual);

    /// <summary>
    /// Taken at the end of NewRecord and EditRecordAsync, so the starting CountryId and IsActive
    /// form the baseline.
    /// </summary>
    private void CaptureSnapshot()
        => _originalSnapshot = TrackedProperties().ToDictionary(p => p.Name, p => p.GetValue(EditingEntity));

    public bool HasUnsavedChanges() => GetChangeDetails().Count > 0;

    public List<ChangeDetail> GetChangeDetails()
    {
        var changes = new List<ChangeDetail>();
        if (_originalSnapshot == null) return changes;
        foreach (var prop in TrackedProperties())
        {
            var current = prop.GetValue(EditingEntity);
            _originalSnapshot.TryGetValue(prop.Name, out var original);
            // Changing CountryId from 1 to 2 is reported as ("CountryId", "1", "2"), while an
            // unchanged value adds nothing.
            if (!Equals(current, original))
                changes.Add(new ChangeDetail(prop.Name, original?.ToString() ?? "(Bos)", current?.ToString() ?? "(Bos)"));
        }
        return changes;
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            Countries = new ObservableCollection<Country>(await ctx.Countries.AsNoTracking().Where(c => !c.IsDeleted).OrderBy(c => c.CountryName).ToListAsync());
            // The Include brings Country along for display, and AsNoTracking keeps the listed
            // entities detached.
            var query = ctx.Cities.AsNoTracking().Include(a => a.Country).Where(a => !a.IsDeleted);
            if (!string.IsNullOrWhiteSpace(SearchText))
                query = query.Where(a => (a.CityCode != null && a.CityCode.Contains(SearchText)) || (a.CityName != null && a.CityName.Contains(SearchText)));
            // CityCode sorts as text, so codes "10" and "2" appear as "10" before "2".
            var list = await query.OrderBy(a => a.CityCode).ToListAsync();
            Items = new ObservableCollection<City>(list);
            TotalCount = list.Count;
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            // The previous Items stay on screen, since they are replaced only after a successful
            // query.
            SetError($"Iller yuklenemedi: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand] private Task Search() => LoadDataAsync();
    [RelayCommand] private Task ClearFilters() { SearchText = string.Empty; return LoadDataAsync(); }

    [RelayCommand]
    private void NewRecord()
    {
        // Takes the first entry of Countries, which is ordered by CountryName, or 0 when the
        // lookup is empty.
        EditingEntity = new City { IsActive = true, CountryId = Countries.FirstOrDefault()?.Id ?? 0 };
        IsNewRecord = true;
        IsEditing = true;
        CaptureSnapshot();
    }

    [RelayCommand]
    private async Task EditRecordAsync(City? item)
    {
        var target = item ?? SelectedItem;
        if (target == null) return;
        await using var ctx = await _contextFactory.CreateDbContextAsync();
        // The row is re-read untracked and without Country, so the editor works on CountryId
        // alone.
        var entity = await ctx.Cities.AsNoTracking().FirstOrDefaultAsync(a => a.Id == target.Id);
        if (entity == null) { SetError("Il bulunamadi!"); return; }
        EditingEntity = entity;
        IsNewRecord = false;
        IsEditing = true;
        CaptureSnapshot();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (string.IsNullOrWhiteSpace(EditingEntity.CityCode) || string.IsNullOrWhiteSpace(EditingEntity.CityName))
        { SetError("Il kodu ve adi girilmelidir!"); return; }
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // Add inserts the new city. Otherwise Update attaches the detached entity and marks
            // all columns modified, including the ModifiedDate stamped just before.
            if (IsNewRecord) ctx.Cities.Add(EditingEntity);
            else
            {
                EditingEntity.ModifiedDate = DateTime.UtcNow;
                ctx.Cities.Update(EditingEntity);
            }
            await ctx.SaveChangesAsync();
            // The message is chosen from IsNewRecord, which nothing in this method resets.
            SuccessMessage = IsNewRecord ? "Il olusturuldu!" : "Il guncellendi!";
            IsEditing = false;
            _originalSnapshot = null;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            // On failure the editor stays open and keeps its snapshot.
            SetError($"Kayit sirasinda hata: {ex.Message}");
        }
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        _originalSnapshot = null;
        // Unlike NewRecord, this replacement City is given no country or IsActive value.
        EditingEntity = new City();
    }

    [RelayCommand]
    private async Task DeleteSelectedAsync()
    {
        var target = SelectedItem;
        if (target == null) return;
        var result = System.Windows.MessageBox.Show(
            $"'{target.CityCode} - {target.CityName}' ilini silmek istediginizden emin misiniz?",
            "Silme Onayi", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
        if (result != System.Windows.MessageBoxResult.Yes) return;
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // The row is loaded with tracking so IsDeleted is saved; a row that has vanished ends
            // the command silently.
            var entity = await ctx.Cities.FirstOrDefaultAsync(a => a.Id == target.Id);
            if (entity == null) return;
            entity.IsDeleted = true;
            await ctx.SaveChangesAsync();
            SuccessMessage = "Il silindi!";
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme sirasinda hata: {ex.Message}");
        }
    }
}
