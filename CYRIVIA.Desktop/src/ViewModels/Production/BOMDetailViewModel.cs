/*
 * Shows one recipe read-only: its header, its non-deleted component lines scaled to a chosen
 * production quantity, and its outputs. It also shows up to fifty related production orders and a
 * total cost from the recipe service. InitializeAsync loads everything in one context and seeds
 * the production quantity with the batch size. Every later change to ProductionQuantity rebuilds
 * the component lines from the loaded recipe without another query.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>Reçete detayı: başlık, bileşenler (üretim miktarına göre hesaplanmış), çıktılar, maliyet.</summary>
public partial class BOMDetailViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IBOMService _bomService;
    /// <summary>
    /// When this is null, GoBack has no main view model to call and does nothing.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;

    public override string RequiredPermissionCode => "PROD.BOM.VIEW";

    [ObservableProperty] private BillOfMaterials? _bom;
    [ObservableProperty] private ObservableCollection<BomDetailDisplay> _details = new();
    [ObservableProperty] private ObservableCollection<BOMOutput> _outputs = new();
    [ObservableProperty] private ObservableCollection<RelatedProductionOrderItem> _relatedOrders = new();
    [ObservableProperty] private decimal _productionQuantity;
    [ObservableProperty] private decimal? _totalCost;

    public BOMDetailViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IBOMService bomService, IServiceProvider? serviceProvider = null)
        : base("Reçete Detayı", "Reçete bileşenleri ve çıktıları", "FileTree")
    {
        _contextFactory = contextFactory;
        _bomService = bomService;
        _serviceProvider = serviceProvider;
    }

    public async Task InitializeAsync(int bomId)
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            Bom = await context.BillOfMaterials.AsNoTracking()
                .Include(b => b.Product).Include(b => b.BatchSizeUnit)
                .Include(b => b.Details).ThenInclude(d => d.ComponentProduct)
                .Include(b => b.Details).ThenInclude(d => d.Unit)
                .Include(b => b.Outputs).ThenInclude(o => o.Product)
                .Include(b => b.Outputs).ThenInclude(o => o.Unit)
                .FirstOrDefaultAsync(b => b.Id == bomId);
            // An unknown id shows an error and leaves the other collections as they were.
            if (Bom == null) { SetError("Reçete bulunamadı."); return; }
            PageTitle = $"{Bom.BOMCode} — {Bom.Product?.ProductName}";
            Outputs = new ObservableCollection<BOMOutput>(Bom.Outputs.Where(o => !o.IsDeleted).OrderBy(o => o.SortOrder));
            // Takes the fifty orders for this recipe with the latest planned start and projects
            // them straight into display records.
            RelatedOrders = new ObservableCollection<RelatedProductionOrderItem>(await context.ProductionOrders.AsNoTracking()
                .Where(o => o.BOMId == bomId && !o.IsDeleted).OrderByDescending(o => o.PlannedStartDate).Take(50)
                .Select(o => new RelatedProductionOrderItem(o.Id, o.OrderNumber, o.PlannedStartDate, o.Status.ToString(), o.PlannedQuantity))
                .ToListAsync());
            ProductionQuantity = Bom.BatchSize;
            // The change hook fires only when the quantity really changes. RebuildDetails is
            // therefore also called directly; otherwise reopening with the same batch size, or a
            // batch size of 0 against the initial 0, would leave the lines unbuilt.
            RebuildDetails();
            var cost = await _bomService.CalculateBOMCostAsync(bomId);
            // A failed cost calculation shows no cost instead of an error.
            TotalCost = cost.IsSuccess ? cost.Data : null;
        }
        catch (Exception ex)
        {
            SetError($"Reçete yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Bileşen miktarları üretim miktarına göre yeniden hesaplanır (parti büyüklüğü oranı).</summary>
    partial void OnProductionQuantityChanged(decimal value) => RebuildDetails();

    private void RebuildDetails()
    {
        if (Bom == null) return;
        // The scale is production quantity divided by batch size. It is 1 when the batch size is
        // not positive, so such a recipe shows its quantities unscaled.
        var scale = Bom.BatchSize > 0 ? ProductionQuantity / Bom.BatchSize : 1m;
        // Each line is quantity × scale × (1 + scrap/100). For example, batch 100, production 250,
        // quantity 4 and 5% scrap give 4 × 2.5 × 1.05 = 10.5.
        Details = new ObservableCollection<BomDetailDisplay>(Bom.Details.Where(d => !d.IsDeleted).OrderBy(d => d.ItemSequence)
            .Select(d => new BomDetailDisplay { Detail = d, CalculatedQuantity = d.Quantity * scale * (1 + d.ScrapPercentage / 100m) }));
    }

    [RelayCommand]
    private async Task EditAsync()
    {
        if (Bom == null) return;
        // The id is copied first, so the editor is initialised with this recipe even if Bom
        // changes before the callback runs.
        var id = Bom.Id;
        await SubPageOpener.OpenAsync<CreateEditBOMViewModel>(_serviceProvider, vm => vm.InitializeAsync(id));
    }

    [RelayCommand]
    private void GoBack() => (_serviceProvider?.GetService(typeof(MainViewModel)) as MainViewModel)?.GoBackToOrNavigate(typeof(BillOfMaterialsViewModel));
}
