/*
 * Lists, creates, edits and soft-deletes pallet types, and tracks unsaved changes in the edit
 * form. LoadDataAsync fills Items with non-deleted rows filtered by SearchText. NewRecord or
 * EditRecordAsync sets EditingEntity, and CaptureSnapshot then records its property values.
 * GetChangeDetails compares the current values against that snapshot. SaveAsync adds or updates
 * depending on IsNewRecord; it and CancelEdit both drop the snapshot, so HasUnsavedChanges is
 * false whenever no edit is open. Each database call uses its own short-lived context.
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
/// Palet tipi tanimlari: liste, ekleme, duzenleme ve silme (soft delete).
/// </summary>
public partial class PalletTypesViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Property name to value at the moment editing began. Null means no edit is in progress, and
    /// in that state no changes are reported.
    /// </summary>
    private Dictionary<string, object?>? _originalSnapshot;

    public PalletTypesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Palet Tipleri", "Palet olculeri, dara ve yuk sinirlari", "PalletType")
    {
        _contextFactory = contextFactory;
    }

    public override string RequiredPermissionCode => "MDM.PRODUCTS.VIEW";

    [ObservableProperty] private ObservableCollection<PalletType> _items = new();
    [ObservableProperty] private PalletType? _selectedItem;
    [ObservableProperty] private PalletType _editingEntity = new();
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isNewRecord;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private int _totalCount;

    /// <summary>
    /// Compares only properties that can be both read and written and whose getter is not virtual.
    /// Virtual properties never appear in the snapshot or in the change list.
    /// </summary>
    private static IEnumerable<System.Reflection.PropertyInfo> TrackedProperties()
        => typeof(PalletType).GetProperties().Where(p => p.CanRead && p.CanWrite && !p.GetMethod!.IsVirtual);

    /// <summary>
    /// Must run after EditingEntity has been assigned, because it reads the values of the entity
    /// being edited at that moment.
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
            // object.Equals compares boxed values by value. An unchanged name "EUR" is therefore
            // not reported, while a width changed from 800 to 1200 gives an entry from "800" to
            // "1200". A null on either side is shown as "(Bos)".
            if (!Equals(current, original))
                changes.Add(new ChangeDetail(prop.Name, original?.ToString() ?? "(Bos)", current?.ToString() ?? "(Bos)"));
        }
        return changes;
    }

    public Task InitializeAsync() => LoadDataAsync();

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // Soft-deleted rows are excluded here, and this is how DeleteSelectedAsync makes a row
            // disappear from the list.
            var query = ctx.PalletTypes.AsNoTracking().Where(a => !a.IsDeleted);
            if (!string.IsNullOrWhiteSpace(SearchText))
                query = query.Where(a => a.PalletTypeCode.Contains(SearchText) || a.PalletTypeName.Contains(SearchText));
            var list = await query.OrderBy(a => a.PalletTypeCode).ToListAsync();
            Items = new ObservableCollection<PalletType>(list);
            TotalCount = list.Count;
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError($"Palet tipleri yuklenemedi: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand] private Task Search() => LoadDataAsync();
    /// <summary>
    /// The search text is cleared before reloading, so the reload returns every non-deleted row.
    /// </summary>
    [RelayCommand] private Task ClearFilters() { SearchText = string.Empty; return LoadDataAsync(); }

    [RelayCommand]
    private void NewRecord()
    {
        // A new pallet type starts active. IsNewRecord later decides between Add and Update in
        // SaveAsync.
        EditingEntity = new PalletType { IsActive = true };
        IsNewRecord = true;
        IsEditing = true;
        CaptureSnapshot();
    }

    [RelayCommand]
    private async Task EditRecordAsync(PalletType? item)
    {
        // The command parameter, such as a clicked row, takes priority over SelectedItem. If both
        // are null, nothing happens.
        var target = item ?? SelectedItem;
        if (target == null) return;
        await using var ctx = await _contextFactory.CreateDbContextAsync();
        // Re-reading the row in an untracked context gives the form a separate instance, so typing
        // does not change the object shown in Items.
        var entity = await ctx.PalletTypes.AsNoTracking().FirstOrDefaultAsync(a => a.Id == target.Id);
        if (entity == null) { SetError("Palet tipi bulunamadi!"); return; }
        EditingEntity = entity;
        IsNewRecord = false;
        IsEditing = true;
        CaptureSnapshot();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (string.IsNullOrWhiteSpace(EditingEntity.PalletTypeCode) || string.IsNullOrWhiteSpace(EditingEntity.PalletTypeName))
        { SetError("Palet tipi kodu ve adi girilmelidir!"); return; }
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // Update attaches the detached entity as modified, so all of its columns are written.
            // ModifiedDate is stamped in UTC first, so it is saved with them.
            if (IsNewRecord) ctx.PalletTypes.Add(EditingEntity);
            else
            {
                EditingEntity.ModifiedDate = DateTime.UtcNow;
                ctx.PalletTypes.Update(EditingEntity);
            }
            await ctx.SaveChangesAsync();
            // IsNewRecord still holds the mode that the edit was started with, which selects the
            // matching message.
            SuccessMessage = IsNewRecord ? "Palet tipi olusturuldu!" : "Palet tipi guncellendi!";
            IsEditing = false;
            // Dropping the snapshot makes HasUnsavedChanges return false once the save has
            // succeeded.
            _originalSnapshot = null;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Kayit sirasinda hata: {ex.Message}");
        }
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        _originalSnapshot = null;
        // A blank entity replaces the edited one, so the form does not keep values from the
        // cancelled edit.
        EditingEntity = new PalletType();
    }

    [RelayCommand]
    private async Task DeleteSelectedAsync()
    {
        var target = SelectedItem;
        if (target == null) return;
        var result = System.Windows.MessageBox.Show(
            $"'{target.PalletTypeCode} - {target.PalletTypeName}' palet tipini silmek istediginizden emin misiniz?",
            "Silme Onayi", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
        if (result != System.Windows.MessageBoxResult.Yes) return;
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var entity = await ctx.PalletTypes.FirstOrDefaultAsync(a => a.Id == target.Id);
            // A row that no longer exists is skipped silently, with no message and no reload.
            if (entity == null) return;
            // Soft delete: the tracked entity's flag is saved as an update. The row then drops out
            // of the list because LoadDataAsync filters on IsDeleted.
            entity.IsDeleted = true;
            await ctx.SaveChangesAsync();
            SuccessMessage = "Palet tipi silindi!";
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme sirasinda hata: {ex.Message}");
        }
    }
}
