/*
 * Lists recipes with a search, a type filter and an inactive toggle, and opens the create/edit,
 * detail and flow pages for a chosen recipe. LoadDataAsync is the only path that fills the grid.
 * It builds the query from the current filters, keeps the selected recipe selected if it is still
 * in the result, and asks the view to scroll to it. Changing the type or the inactive toggle
 * reloads at once, and so does returning after a first load. Copy and delete go through the recipe
 * service and reload on success.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>Reçeteler (BOM) listesi: filtre, yeni/düzenle, detay, akış, kopyala, sil.</summary>
public partial class BillOfMaterialsViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IBOMService _bomService;
    private readonly IServiceProvider? _serviceProvider;

    public override string RequiredPermissionCode => "PROD.BOM.VIEW";

    [ObservableProperty] private ObservableCollection<BillOfMaterials> _boms = new();
    [ObservableProperty] private BillOfMaterials? _selectedBOM;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string? _selectedBOMType;
    [ObservableProperty] private bool _showInactive;
    [ObservableProperty] private int _totalCount;

    /// <summary>
    /// The values the type filter offers; they are compared with BOMType as plain text.
    /// </summary>
    public IReadOnlyList<string> BOMTypes { get; } = new[] { "Production", "Packaging" };

    /// <summary>The view exports its grid when this is raised.</summary>
    public event Action? ExportToExcelRequested;

    /// <summary>The view scrolls the selected row into view when this is raised.</summary>
    public event Action? SatiriGorunurYapIstendi;

    public BillOfMaterialsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IBOMService bomService, IServiceProvider? serviceProvider = null)
        : base("Reçeteler", "Ürün reçeteleri (BOM) ve bileşenler", "FileTree")
    {
        _contextFactory = contextFactory;
        _bomService = bomService;
        _serviceProvider = serviceProvider;
    }

    public override void OnNavigatedBack()
    {
        // Reloads only a list that has been loaded before, so returning from a sub-page shows what
        // was saved there.
        if (IsDataInitialized) _ = LoadDataAsync();
    }

    /// <summary>
    /// Both hooks start a reload without awaiting it, and LoadDataAsync catches its own errors. The
    /// search text has no such hook and takes effect on the next load.
    /// </summary>
    partial void OnShowInactiveChanged(bool value) => _ = LoadDataAsync();
    partial void OnSelectedBOMTypeChanged(string? value) => _ = LoadDataAsync();

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            var query = context.BillOfMaterials.AsNoTracking()
                .Include(b => b.Product).Include(b => b.BatchSizeUnit)
                .Where(b => !b.IsDeleted && (ShowInactive || b.IsActive));
            // The search text is trimmed, and an empty search adds no filter. Product name and
            // code are checked for null before Contains.
            var search = SearchText.Trim();
            if (search.Length > 0)
                query = query.Where(b => b.BOMCode.Contains(search) || (b.Product != null &&
                    ((b.Product.ProductName != null && b.Product.ProductName.Contains(search)) || (b.Product.ProductCode != null && b.Product.ProductCode.Contains(search)))));
            // The type is copied into a local so the query holds its value. An empty or null type
            // means all types.
            if (!string.IsNullOrEmpty(SelectedBOMType)) { var t = SelectedBOMType; query = query.Where(b => b.BOMType == t); }
            // The selected id is taken before the list is replaced. Afterwards the row with that
            // id is selected again, or the selection is cleared if the row is gone.
            var selectedId = SelectedBOM?.Id;
            Boms = new ObservableCollection<BillOfMaterials>(await query.OrderBy(b => b.BOMCode).ThenBy(b => b.BOMVersion).ToListAsync());
            TotalCount = Boms.Count;
            SelectedBOM = Boms.FirstOrDefault(b => b.Id == selectedId);
            IsDataInitialized = true;
            // Raised after the selection is restored, so the view scrolls to the row that is
            // selected now.
            SatiriGorunurYapIstendi?.Invoke();
        }
        catch (Exception ex)
        {
            SetError($"Reçeteler yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task NewBOMAsync()
    {
        // Id 0 opens the editor for a new recipe. A false result from the opener is shown as an
        // error.
        if (!await SubPageOpener.OpenAsync<CreateEditBOMViewModel>(_serviceProvider, vm => vm.InitializeAsync(0)))
            SetError("Sayfa açılamadı (servis kaydı eksik).");
    }

    [RelayCommand]
    private async Task EditBOMAsync(BillOfMaterials? bom)
    {
        // A row passed in by the command takes precedence over the selection; with neither,
        // nothing opens.
        var id = (bom ?? SelectedBOM)?.Id;
        if (id == null) return;
        if (!await SubPageOpener.OpenAsync<CreateEditBOMViewModel>(_serviceProvider, vm => vm.InitializeAsync(id.Value)))
            SetError("Sayfa açılamadı (servis kaydı eksik).");
    }

    [RelayCommand]
    private async Task ViewDetailsAsync(BillOfMaterials? bom)
    {
        var id = (bom ?? SelectedBOM)?.Id;
        if (id == null) return;
        if (!await SubPageOpener.OpenAsync<BOMDetailViewModel>(_serviceProvider, vm => vm.InitializeAsync(id.Value)))
            SetError("Sayfa açılamadı (servis kaydı eksik).");
    }

    [RelayCommand]
    private async Task ViewFlowAsync(BillOfMaterials? bom)
    {
        var id = (bom ?? SelectedBOM)?.Id;
        if (id == null) return;
        if (!await SubPageOpener.OpenAsync<BOMFlowViewModel>(_serviceProvider, vm => vm.InitializeAsync(id.Value)))
            SetError("Sayfa açılamadı (servis kaydı eksik).");
    }

    /// <summary>Seçili reçeteyi yeni bir versiyon olarak kopyalar (reçete servisi).</summary>
    [RelayCommand]
    private async Task CopyBOMAsync()
    {
        if (SelectedBOM == null) return;
        // The new version is the old one, a dash and the time to the minute, so version 1.0
        // becomes "1.0-" followed by ten digits.
        var newVersion = $"{SelectedBOM.BOMVersion}-{DateTime.Now:yyMMddHHmm}";
        var result = await _bomService.CopyBOMAsync(SelectedBOM.Id, newVersion);
        if (!result.IsSuccess) { SetError(result.ErrorMessage ?? "Reçete kopyalanamadı."); return; }
        SetSuccess($"Reçete kopyalandı: {newVersion}");
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task DeleteBOMAsync()
    {
        if (SelectedBOM == null) return;
        // Only a Yes answer continues; any other answer leaves the recipe untouched.
        if (System.Windows.MessageBox.Show($"'{SelectedBOM.BOMCode}' reçetesi silinsin mi?", "Silme Onayı",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
        var result = await _bomService.DeleteBOMAsync(SelectedBOM.Id);
        if (!result.IsSuccess) { SetError(result.ErrorMessage ?? "Reçete silinemedi."); return; }
        await LoadDataAsync();
    }

    [RelayCommand]
    private void ExportToExcel()
    {
        // With no rows, an error is shown and the view is not asked to export.
        if (Boms.Count == 0) { SetError("Dışa aktarılacak kayıt yok."); return; }
        ExportToExcelRequested?.Invoke();
    }
}
