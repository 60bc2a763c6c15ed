/*
 * Runs the allergen page, listing allergens not flagged IsDeleted ordered by SortOrder and then
 * name. NewRecord or EditRecordAsync loads one allergen into EditingEntity and snapshots it.
 * SaveAsync writes it back through a new context and reloads. GetChangeDetails reports differences
 * from the snapshot until a successful save or CancelEdit clears it, and deletion sets IsDeleted
 * on the stored row after the user confirms.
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
/// Alerjen tanimlari: liste, ekleme, duzenleme ve silme (soft delete).
/// </summary>
public partial class AllergensViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private Dictionary<string, object?>? _originalSnapshot;

    public AllergensViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Alerjenler", "Alerjen tanimlari ve etiket uyarilari", "Allergen")
    {
        _contextFactory = contextFactory;
    }

    public override string RequiredPermissionCode => "MDM.PRODUCTS.VIEW";

    [ObservableProperty] private ObservableCollection<Allergen> _items = new();
    [ObservableProperty] private Allergen? _selectedItem;
    [ObservableProperty] private Allergen _editingEntity = new();
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isNewRecord;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private int _totalCount;

    private static IEnumerable<System.Reflection.PropertyInfo> TrackedProperties()
        => typeof(Allergen).GetProperties().Where(p => p.CanRead && p.CanWrite && !p.GetMethod!.IsVirtual);

    /// <summary>
    /// This must run only after EditingEntity holds its starting values, so defaults such as
    /// SortOrder and IsActive are not later reported as changes.
    /// </summary>
    private void CaptureSnapshot()
        => _originalSnapshot = TrackedProperties().ToDictionary(p => p.Name, p => p.GetValue(EditingEntity));

    /// <summary>
    /// Any differing tracked property makes this true; with no snapshot it is always false.
    /// </summary>
    public bool HasUnsavedChanges() => GetChangeDetails().Count > 0;

    public List<ChangeDetail> GetChangeDetails()
    {
        var changes = new List<ChangeDetail>();
        if (_originalSnapshot == null) return changes;
        foreach (var prop in TrackedProperties())
        {
            var current = prop.GetValue(EditingEntity);
            _originalSnapshot.TryGetValue(prop.Name, out var original);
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
            var query = ctx.Allergens.AsNoTracking().Where(a => !a.IsDeleted);
            if (!string.IsNullOrWhiteSpace(SearchText))
                query = query.Where(a => a.AllergenCode.Contains(SearchText) || a.AllergenName.Contains(SearchText));
            // Allergens with equal SortOrder fall back to alphabetical order by name, so two
            // entries with SortOrder 1 named "B" and "A" are listed as "A", then "B".
            var list = await query.OrderBy(a => a.SortOrder).ThenBy(a => a.AllergenName).ToListAsync();
            Items = new ObservableCollection<Allergen>(list);
            TotalCount = list.Count;
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError($"Alerjenler yuklenemedi: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand] private Task Search() => LoadDataAsync();
    /// <summary>
    /// The search text is emptied before the reload, so the reload lists every allergen not flagged
    /// IsDeleted.
    /// </summary>
    [RelayCommand] private Task ClearFilters() { SearchText = string.Empty; return LoadDataAsync(); }

    [RelayCommand]
    private void NewRecord()
    {
        // SortOrder proposes the position after the loaded list, so with 7 allergens in Items the
        // new one gets 8. Items holds only what the current search returned, so a filtered list
        // yields a smaller number.
        EditingEntity = new Allergen { IsActive = true, SortOrder = Items.Count + 1 };
        IsNewRecord = true;
        IsEditing = true;
        CaptureSnapshot();
    }

    [RelayCommand]
    private async Task EditRecordAsync(Allergen? item)
    {
        // An explicit command parameter wins over SelectedItem, and with neither the command does
        // nothing.
        var target = item ?? SelectedItem;
        if (target == null) return;
        await using var ctx = await _contextFactory.CreateDbContextAsync();
        // The row is re-read untracked, so edits never touch the instance held in Items.
        var entity = await ctx.Allergens.AsNoTracking().FirstOrDefaultAsync(a => a.Id == target.Id);
        if (entity == null) { SetError("Alerjen bulunamadi!"); return; }
        EditingEntity = entity;
        IsNewRecord = false;
        IsEditing = true;
        CaptureSnapshot();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Both code and name need non-whitespace text, and this is checked before any context is
        // opened.
        if (string.IsNullOrWhiteSpace(EditingEntity.AllergenCode) || string.IsNullOrWhiteSpace(EditingEntity.AllergenName))
        { SetError("Alerjen kodu ve adi girilmelidir!"); return; }
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            if (IsNewRecord) ctx.Allergens.Add(EditingEntity);
            else
            {
                EditingEntity.ModifiedDate = DateTime.UtcNow;
                // Update attaches the detached entity and marks every property modified, so the
                // whole row is written together with the ModifiedDate set just before.
                ctx.Allergens.Update(EditingEntity);
            }
            await ctx.SaveChangesAsync();
            // IsNewRecord is read after SaveChangesAsync and still holds this save's mode, because
            // only NewRecord and EditRecordAsync set it.
            SuccessMessage = IsNewRecord ? "Alerjen olusturuldu!" : "Alerjen guncellendi!";
            IsEditing = false;
            // Dropping the snapshot makes HasUnsavedChanges false after the save.
            _originalSnapshot = null;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            // When saving fails, the edit form stays open and keeps its snapshot.
            SetError($"Kayit sirasinda hata: {ex.Message}");
        }
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        _originalSnapshot = null;
        // A blank Allergen replaces the edited one so the form shows no stale values.
        EditingEntity = new Allergen();
    }

    [RelayCommand]
    private async Task DeleteSelectedAsync()
    {
        var target = SelectedItem;
        if (target == null) return;
        var result = System.Windows.MessageBox.Show(
            $"'{target.AllergenCode} - {target.AllergenName}' alerjenini silmek istediginizden emin misiniz?",
            "Silme Onayi", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
        // Only a Yes answer continues to the delete.
        if (result != System.Windows.MessageBoxResult.Yes) return;
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // The row is loaded with tracking so SaveChangesAsync writes the IsDeleted flag. If
            // the row is already gone, nothing is reported.
            var entity = await ctx.Allergens.FirstOrDefaultAsync(a => a.Id == target.Id);
            if (entity == null) return;
            entity.IsDeleted = true;
            await ctx.SaveChangesAsync();
            SuccessMessage = "Alerjen silindi!";
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme sirasinda hata: {ex.Message}");
        }
    }
}
