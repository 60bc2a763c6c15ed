/*
 * Lists production batches with text, status and manufacturing-date filters, and offers create,
 * edit, soft delete and export. LoadDataAsync builds one untracked query from the current filter
 * values, keeps at most the 1000 newest rows, and reselects the previous selection if it is still
 * there. Create and edit open CreateEditProductionBatchViewModel through SubPageOpener, and
 * OnNavigatedBack reloads the list when the user returns. Export only raises
 * ExportToExcelRequested and leaves the actual export to the view.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>Üretim partileri (ProductionBatch): emirden oluşan partiler, filtre, ekle/düzenle/sil.</summary>
public partial class ProductionBatchesViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IServiceProvider? _serviceProvider;

    public override string RequiredPermissionCode => "PROD.BATCHES.VIEW";

    [ObservableProperty] private ObservableCollection<ProductionBatch> _batches = new();
    [ObservableProperty] private ProductionBatch? _selectedBatch;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string? _selectedStatus;
    /// <summary>
    /// The list starts limited to the last month; ClearFiltersAsync sets this to null, which
    /// removes the lower bound.
    /// </summary>
    [ObservableProperty] private DateTime? _filterStartDate = DateTime.Today.AddMonths(-1);
    [ObservableProperty] private DateTime? _filterEndDate;
    [ObservableProperty] private int _totalCount;

    /// <summary>
    /// These values are compared as plain strings with ProductionBatch.Status.
    /// </summary>
    public IReadOnlyList<string> Statuses { get; } = new[] { "PLANNED", "IN_PROGRESS", "COMPLETED", "CANCELLED" };

    /// <summary>The view exports its grid when this is raised.</summary>
    public event Action? ExportToExcelRequested;

    public ProductionBatchesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider? serviceProvider = null)
        : base("Üretim Partileri", "Üretim parti / batch takibi", "Layers")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// The task is not awaited; LoadDataAsync catches its own errors and shows them.
    /// </summary>
    public override void OnNavigatedBack() => _ = LoadDataAsync();

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            var query = context.ProductionBatches.AsNoTracking()
                .Include(b => b.ProductionOrder).Include(b => b.Product).Include(b => b.Unit)
                .Where(b => !b.IsDeleted);
            // The trimmed text is matched as a substring of the batch number, the production order
            // number or the product name; blank text adds no condition.
            var search = SearchText.Trim();
            if (search.Length > 0)
                query = query.Where(b => b.BatchNumber.Contains(search) || b.ProductionOrder.OrderNumber.Contains(search)
                                         || (b.Product != null && b.Product.ProductName != null && b.Product.ProductName.Contains(search)));
            if (!string.IsNullOrEmpty(SelectedStatus)) { var st = SelectedStatus; query = query.Where(b => b.Status == st); }
            if (FilterStartDate.HasValue) { var s = FilterStartDate.Value.Date; query = query.Where(b => b.ManufacturingDate >= s); }
            // The end date becomes midnight of the next day and is used as an exclusive bound, so
            // the whole end day is included. For example, an end of 10 March keeps dates before 11
            // March 00:00.
            if (FilterEndDate.HasValue) { var e = FilterEndDate.Value.Date.AddDays(1); query = query.Where(b => b.ManufacturingDate < e); }
            // Taken before Batches is replaced. The reload creates new instances, so the selection
            // is matched again by Id and becomes null if the batch is now filtered out.
            var selectedId = SelectedBatch?.Id;
            // At most 1000 rows are kept, so TotalCount is the number shown and not the number
            // matching.
            Batches = new ObservableCollection<ProductionBatch>(await query.OrderByDescending(b => b.ManufacturingDate).ThenByDescending(b => b.Id).Take(1000).ToListAsync());
            TotalCount = Batches.Count;
            SelectedBatch = Batches.FirstOrDefault(b => b.Id == selectedId);
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError($"Partiler yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        SearchText = string.Empty;
        SelectedStatus = null;
        FilterStartDate = null;
        FilterEndDate = null;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task NewBatchAsync()
    {
        // Passes 0 as the id, unlike EditBatchAsync, which passes an existing one; a false result
        // from OpenAsync means the page could not be opened.
        if (!await SubPageOpener.OpenAsync<CreateEditProductionBatchViewModel>(_serviceProvider, vm => vm.InitializeAsync(0)))
            SetError("Sayfa açılamadı (servis kaydı eksik).");
    }

    [RelayCommand]
    private async Task EditBatchAsync(ProductionBatch? batch)
    {
        // A row passed by the grid wins over the current selection.
        var id = (batch ?? SelectedBatch)?.Id;
        if (id == null) return;
        if (!await SubPageOpener.OpenAsync<CreateEditProductionBatchViewModel>(_serviceProvider, vm => vm.InitializeAsync(id.Value)))
            SetError("Sayfa açılamadı (servis kaydı eksik).");
    }

    [RelayCommand]
    private async Task DeleteBatchAsync()
    {
        if (SelectedBatch == null) return;
        // Uses the loaded snapshot's flag, so a batch posted to inventory after the last load is
        // not caught here.
        if (SelectedBatch.IsInventoryCreated) { SetError("Stoğa işlenmiş parti silinemez."); return; }
        if (System.Windows.MessageBox.Show($"'{SelectedBatch.BatchNumber}' partisi silinsin mi?", "Silme Onayı",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Soft delete: the row stays in the table with IsDeleted set. If the batch is already
            // gone, the list is only reloaded.
            var batch = await context.ProductionBatches.FindAsync(SelectedBatch.Id);
            if (batch != null)
            {
                batch.IsDeleted = true;
                batch.ModifiedDate = DateTime.Now;
                await context.SaveChangesAsync();
            }
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme sırasında hata: {ex.Message}");
        }
    }

    [RelayCommand]
    private void ExportToExcel()
    {
        // An empty grid never raises the event.
        if (Batches.Count == 0) { SetError("Dışa aktarılacak kayıt yok."); return; }
        ExportToExcelRequested?.Invoke();
    }
}
