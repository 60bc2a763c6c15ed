/*
 * Runs the brand page. LoadDataAsync lists brands not flagged IsDeleted ordered by BrandName, and
 * NewRecord or EditRecordAsync places one brand in EditingEntity and snapshots its plain
 * properties. SaveAsync validates, inserts or updates through a fresh context, then reloads.
 * GetChangeDetails compares the live entity with the snapshot so unsaved edits can be listed,
 * until a save succeeds or CancelEdit drops it. DeleteSelectedAsync asks for confirmation and then
 * only sets IsDeleted.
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
/// Marka tanimlari: liste, ekleme, duzenleme ve silme (soft delete).
/// </summary>
public partial class BrandsViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Holds property values rather than the entity itself, so later edits to EditingEntity leave
    /// the stored value-typed and string values unchanged.
    /// </summary>
    private Dictionary<string, object?>? _originalSnapshot;

    public BrandsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Markalar", "Marka tanimlari", "Brand")
    {
        _contextFactory = contextFactory;
    }

    public override string RequiredPermissionCode => "MDM.BRANDS.VIEW";

    [ObservableProperty] private ObservableCollection<Brand> _items = new();
    [ObservableProperty] private Brand? _selectedItem;
    [ObservableProperty] private Brand _editingEntity = new();
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isNewRecord;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private int _totalCount;

    /// <summary>
    /// Reflection runs on every call, keeping properties that are readable and writable and whose
    /// getter is not virtual.
    /// </summary>
    private static IEnumerable<System.Reflection.PropertyInfo> TrackedProperties()
        => typeof(Brand).GetProperties().Where(p => p.CanRead && p.CanWrite && !p.GetMethod!.IsVirtual);

    private void CaptureSnapshot()
        => _originalSnapshot = TrackedProperties().ToDictionary(p => p.Name, p => p.GetValue(EditingEntity));

    public bool HasUnsavedChanges() => GetChangeDetails().Count > 0;

    public List<ChangeDetail> GetChangeDetails()
    {
        var changes = new List<ChangeDetail>();
        // Without a snapshot, for example after CancelEdit or a successful save, there is nothing
        // to compare and the list is empty.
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
            var query = ctx.Brands.AsNoTracking().Where(a => !a.IsDeleted);
            if (!string.IsNullOrWhiteSpace(SearchText))
                query = query.Where(a => (a.BrandCode != null && a.BrandCode.Contains(SearchText)) || (a.BrandName != null && a.BrandName.Contains(SearchText)));
            var list = await query.OrderBy(a => a.BrandName).ToListAsync();
            Items = new ObservableCollection<Brand>(list);
            TotalCount = list.Count;
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError($"Markalar yuklenemedi: {ex.Message}");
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
        // New brands start active. The snapshot is taken after this, so IsActive = true is not
        // counted as a change.
        EditingEntity = new Brand { IsActive = true };
        IsNewRecord = true;
        IsEditing = true;
        CaptureSnapshot();
    }

    [RelayCommand]
    private async Task EditRecordAsync(Brand? item)
    {
        // The command parameter wins over SelectedItem; with neither, the command returns at once.
        var target = item ?? SelectedItem;
        if (target == null) return;
        await using var ctx = await _contextFactory.CreateDbContextAsync();
        // The row is re-read untracked, so editing does not alter the instance displayed in Items
        // until the reload after saving.
        var entity = await ctx.Brands.AsNoTracking().FirstOrDefaultAsync(a => a.Id == target.Id);
        // A brand removed since the list loaded gives the "Marka bulunamadi!" error, and the form
        // is not opened.
        if (entity == null) { SetError("Marka bulunamadi!"); return; }
        EditingEntity = entity;
        IsNewRecord = false;
        IsEditing = true;
        CaptureSnapshot();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Code and name must both contain non-whitespace text before a context is opened.
        if (string.IsNullOrWhiteSpace(EditingEntity.BrandCode) || string.IsNullOrWhiteSpace(EditingEntity.BrandName))
        { SetError("Marka kodu ve adi girilmelidir!"); return; }
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            if (IsNewRecord) ctx.Brands.Add(EditingEntity);
            else
            {
                EditingEntity.ModifiedDate = DateTime.UtcNow;
                // Update marks every column modified on the detached entity, so the ModifiedDate
                // set just above is saved with the rest.
                ctx.Brands.Update(EditingEntity);
            }
            await ctx.SaveChangesAsync();
            SuccessMessage = IsNewRecord ? "Marka olusturuldu!" : "Marka guncellendi!";
            IsEditing = false;
            _originalSnapshot = null;
            // The reload replaces Items, bringing the stored values into the list.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            // A failure keeps IsEditing and the snapshot, so the pending edits remain.
            SetError($"Kayit sirasinda hata: {ex.Message}");
        }
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        _originalSnapshot = null;
        EditingEntity = new Brand();
    }

    [RelayCommand]
    private async Task DeleteSelectedAsync()
    {
        var target = SelectedItem;
        if (target == null) return;
        var result = System.Windows.MessageBox.Show(
            $"'{target.BrandCode} - {target.BrandName}' markasini silmek istediginizden emin misiniz?",
            "Silme Onayi", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
        if (result != System.Windows.MessageBoxResult.Yes) return;
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // The row is read with tracking so IsDeleted is written; a missing row ends the
            // command silently.
            var entity = await ctx.Brands.FirstOrDefaultAsync(a => a.Id == target.Id);
            if (entity == null) return;
            entity.IsDeleted = true;
            await ctx.SaveChangesAsync();
            SuccessMessage = "Marka silindi!";
            // After the reload the brand is absent from Items because of the IsDeleted filter.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme sirasinda hata: {ex.Message}");
        }
    }
}
