/*
 * Runs the page that links brands to barcode prefixes. LoadDataAsync fills two lookups, Brands
 * (not deleted) and Prefixes (not deleted and active). It then lists configs not flagged IsDeleted
 * with their Brand and BarcodePrefix loaded, sorted by brand name and then Purpose. NewRecord
 * seeds a config from the first entry of each lookup, so LoadDataAsync must have run first.
 * EditRecordAsync reads one row, and both entry points snapshot it for GetChangeDetails. SaveAsync
 * writes through a new context and reloads lookups and list together.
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
/// Marka barkod ayarlari: liste, ekleme, duzenleme ve silme (soft delete).
/// </summary>
public partial class BrandBarcodeConfigViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private Dictionary<string, object?>? _originalSnapshot;

    public BrandBarcodeConfigViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Marka Barkod Ayarlari", "Marka - GS1 prefix eslestirmeleri ve sira numaralari", "Barcode")
    {
        _contextFactory = contextFactory;
    }

    public override string RequiredPermissionCode => "MDM.GS1.MANAGE";

    [ObservableProperty] private ObservableCollection<BrandBarcodeConfig> _items = new();
    [ObservableProperty] private BrandBarcodeConfig? _selectedItem;
    [ObservableProperty] private BrandBarcodeConfig _editingEntity = new();
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isNewRecord;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private int _totalCount;
    /// <summary>
    /// Refilled on every LoadDataAsync, in the same context as the list, for the editor's brand
    /// choices and for the default used by NewRecord.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Brand> _brands = new();
    /// <summary>
    /// Only active prefixes are loaded, so the default prefix NewRecord picks is an active one
    /// whenever any exist.
    /// </summary>
    [ObservableProperty] private ObservableCollection<BarcodePrefix> _prefixes = new();

    private static IEnumerable<System.Reflection.PropertyInfo> TrackedProperties()
        => typeof(BrandBarcodeConfig).GetProperties().Where(p => p.CanRead && p.CanWrite && !p.GetMethod!.IsVirtual);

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
            // Ids compare by value, so switching BrandId from 3 to 5 reports ("BrandId", "3",
            // "5").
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
            Brands = new ObservableCollection<Brand>(await ctx.Brands.AsNoTracking().Where(b => !b.IsDeleted).OrderBy(b => b.BrandName).ToListAsync());
            Prefixes = new ObservableCollection<BarcodePrefix>(await ctx.BarcodePrefixes.AsNoTracking().Where(p => !p.IsDeleted && p.IsActive).OrderBy(p => p.PrefixCode).ToListAsync());
            // The two Includes load Brand and BarcodePrefix, which the search filter, the sort and
            // the delete prompt read.
            var query = ctx.BrandBarcodeConfigs.AsNoTracking().Include(a => a.Brand).Include(a => a.BarcodePrefix).Where(a => !a.IsDeleted);
            if (!string.IsNullOrWhiteSpace(SearchText))
                query = query.Where(a => a.Brand != null && a.Brand.BrandName != null && a.Brand.BrandName.Contains(SearchText));
            // The ! only silences the nullable warning and has no effect on the query. Configs of
            // the same brand are ordered by Purpose.
            var list = await query.OrderBy(a => a.Brand!.BrandName).ThenBy(a => a.Purpose).ToListAsync();
            Items = new ObservableCollection<BrandBarcodeConfig>(list);
            TotalCount = list.Count;
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError($"Barkod ayarlari yuklenemedi: {ex.Message}");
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
        // With no brands or no active prefixes, the matching Id falls back to 0, which SaveAsync
        // refuses. For example, an empty Prefixes list gives BarcodePrefixId 0 and the save shows
        // "Marka ve prefix secilmelidir!".
        EditingEntity = new BrandBarcodeConfig { IsActive = true, BrandId = Brands.FirstOrDefault()?.Id ?? 0, BarcodePrefixId = Prefixes.FirstOrDefault()?.Id ?? 0 };
        IsNewRecord = true;
        IsEditing = true;
        CaptureSnapshot();
    }

    [RelayCommand]
    private async Task EditRecordAsync(BrandBarcodeConfig? item)
    {
        var target = item ?? SelectedItem;
        if (target == null) return;
        await using var ctx = await _contextFactory.CreateDbContextAsync();
        // No Include is used here, so the edited copy carries BrandId and BarcodePrefixId but not
        // the navigation objects.
        var entity = await ctx.BrandBarcodeConfigs.AsNoTracking().FirstOrDefaultAsync(a => a.Id == target.Id);
        if (entity == null) { SetError("Barkod ayari bulunamadi!"); return; }
        EditingEntity = entity;
        IsNewRecord = false;
        IsEditing = true;
        CaptureSnapshot();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Zero is the "nothing chosen" value that NewRecord falls back to, so it is checked before
        // any context opens.
        if (EditingEntity.BrandId == 0 || EditingEntity.BarcodePrefixId == 0)
        { SetError("Marka ve prefix secilmelidir!"); return; }
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // A new config is inserted as it is. An existing one is attached with Update so all
            // its columns are written, after ModifiedDate is stamped.
            if (IsNewRecord) ctx.BrandBarcodeConfigs.Add(EditingEntity);
            else
            {
                EditingEntity.ModifiedDate = DateTime.UtcNow;
                ctx.BrandBarcodeConfigs.Update(EditingEntity);
            }
            await ctx.SaveChangesAsync();
            SuccessMessage = IsNewRecord ? "Barkod ayari olusturuldu!" : "Barkod ayari guncellendi!";
            IsEditing = false;
            // A successful save clears the snapshot, so HasUnsavedChanges returns false
            // afterwards.
            _originalSnapshot = null;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            // On failure the editor stays open with its snapshot.
            SetError($"Kayit sirasinda hata: {ex.Message}");
        }
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        _originalSnapshot = null;
        EditingEntity = new BrandBarcodeConfig();
    }

    [RelayCommand]
    private async Task DeleteSelectedAsync()
    {
        var target = SelectedItem;
        if (target == null) return;
        var result = System.Windows.MessageBox.Show(
            $"'{target.Brand?.BrandName} - {target.BarcodePrefix?.FullPrefix}' barkod ayarini silmek istediginizden emin misiniz?",
            "Silme Onayi", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
        if (result != System.Windows.MessageBoxResult.Yes) return;
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // The row is loaded with tracking so setting IsDeleted is saved. A row that is already
            // gone ends the command without a message.
            var entity = await ctx.BrandBarcodeConfigs.FirstOrDefaultAsync(a => a.Id == target.Id);
            if (entity == null) return;
            entity.IsDeleted = true;
            await ctx.SaveChangesAsync();
            SuccessMessage = "Barkod ayari silindi!";
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme sirasinda hata: {ex.Message}");
        }
    }
}
