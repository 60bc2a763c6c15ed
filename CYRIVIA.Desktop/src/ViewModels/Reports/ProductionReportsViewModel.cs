/*
 * Builds a production report page. LoadDataAsync opens one database context, refreshes the active
 * line and product drop-down lists, then fills the report rows and the summary figures from
 * production orders whose planned start falls in the chosen date range. The filter properties are
 * read at query time, so ApplyFiltersAsync and ClearFiltersAsync only set them and rerun the same
 * load. Load errors are shown through SetError instead of being thrown, and IsLoading is reset in
 * every case.
 */
using System.Collections.ObjectModel;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Domain.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Reporting;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Reports;

public partial class ProductionReportsViewModel : PageViewModel
{
    public override string RequiredPermissionCode => "RPT.PRODUCTION.VIEW";

    /// <summary>
    /// Each load asks the factory for a fresh context and disposes it when the load finishes.
    /// </summary>
    private readonly IDbContextFactory<Infrastructure.Data.CyriviaDbContext> _contextFactory;
    [ObservableProperty] private ObservableCollection<ProductionReportItem> _reportData = new();
    [ObservableProperty] private ProductionReportItem? _selectedItem;
    /// <summary>
    /// ClearFiltersAsync restores these same TarihAraligi defaults.
    /// </summary>
    [ObservableProperty] private DateTime _startDate = TarihAraligi.MaliYilBasi();
    [ObservableProperty] private DateTime _endDate = TarihAraligi.Bugun();
    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// Null means no line filter, and the report query then keeps orders on every line.
    /// </summary>
    [ObservableProperty] private int? _selectedLineId;
    [ObservableProperty] private int? _selectedProductId;
    [ObservableProperty] private ObservableCollection<ProductionLineLookup> _productionLines = new();
    [ObservableProperty] private ObservableCollection<ProductLookupProd> _products = new();

    /// <summary>
    /// The four summary figures are set by LoadStatisticsAsync and honour only the date range, not
    /// the line, product or search filters.
    /// </summary>
    [ObservableProperty] private decimal _totalProduction;
    [ObservableProperty] private int _lineCount;
    [ObservableProperty] private decimal _efficiencyRate;
    [ObservableProperty] private int _activeOrderCount;

    public ProductionReportsViewModel(IDbContextFactory<Infrastructure.Data.CyriviaDbContext> contextFactory)
        : base("Uretim Raporlari", "Uretim performansi ve analizi", "ChartGantt")
    {
        _contextFactory = contextFactory;
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            var lineList = await context.ProductionLines
                .Where(pl => pl.IsActive)
                .OrderBy(pl => pl.LineCode)
                .Select(pl => new ProductionLineLookup
                {
                    Id = pl.Id,
                    Code = pl.LineCode,
                    Name = pl.LineName
                })
                .AsNoTracking()
                .ToListAsync();

            AcilirListe.Tazele(ProductionLines, lineList, x => x.Id, k => ProductionLines = k);

            var productList = await context.Products
                .Where(p => p.IsActive)
                .OrderBy(p => p.ProductCode)
                .Select(p => new ProductLookupProd
                {
                    Id = p.Id,
                    Code = p.ProductCode,
                    Name = p.ProductName
                })
                .AsNoTracking()
                .ToListAsync();

            AcilirListe.Tazele(Products, productList, x => x.Id, k => Products = k);

            // The report query and the statistics run one after another on the same context, since
            // a DbContext does not allow concurrent operations.
            await LoadReportDataAsync(context);
            await LoadStatisticsAsync(context);
        }
        catch (Exception ex)
        {
            SetError($"Veriler yuklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadReportDataAsync(Infrastructure.Data.CyriviaDbContext context)
    {
        var start = StartDate.Date;
        // The end bound is exclusive midnight of the day after EndDate, so an EndDate of day D at
        // 15:30 still includes orders planned late on day D.
        var end = EndDate.Date.AddDays(1);
        // Trimming turns whitespace-only input into an empty string, which disables the text
        // filter below.
        var ara = SearchText?.Trim();

        var data = await (
            context.ProductionOrders
                .Include(po => po.Product)
                .Include(po => po.ProductionLine)
                .Where(po => po.IsActive && po.PlannedStartDate >= start && po.PlannedStartDate < end)
                .Where(po => SelectedLineId == null || po.ProductionLineId == SelectedLineId)
                .Where(po => SelectedProductId == null || po.ProductId == SelectedProductId)
                .Where(po => string.IsNullOrEmpty(ara) || po.OrderNumber.Contains(ara)
                    || (po.Product!.ProductCode != null && po.Product.ProductCode.Contains(ara))
                    || (po.Product!.ProductName != null && po.Product.ProductName.Contains(ara)))
                .OrderByDescending(po => po.PlannedStartDate)
                .Select(po => new ProductionReportItem
                {
                    Id = po.Id,
                    OrderNumber = po.OrderNumber,
                    ProductCode = po.Product!.ProductCode,
                    ProductName = po.Product.ProductName,
                    LineCode = po.ProductionLine != null ? po.ProductionLine.LineCode : "",
                    PlannedQuantity = po.PlannedQuantity,
                    ProducedQuantity = po.ActualQuantity ?? 0,
                    RejectedQuantity = po.Batches.Sum(b => b.ScrapQuantity ?? 0),
                    Status = po.Status,
                    PlannedStartDate = po.PlannedStartDate,
                    ActualStartDate = po.ActualStartDate,
                    ActualEndDate = po.ActualEndDate
                })
                .AsNoTracking()).ToListAsync();

        // The whole collection is replaced, so the generated setter raises a change notification
        // for the bound view.
        ReportData = new ObservableCollection<ProductionReportItem>(data);
    }

    private async Task LoadStatisticsAsync(Infrastructure.Data.CyriviaDbContext context)
    {
        var start = StartDate.Date;
        var end = EndDate.Date.AddDays(1);

        var query = context.ProductionOrders
            .Where(po => po.IsActive && po.PlannedStartDate >= start && po.PlannedStartDate < end);

        // Batches are matched by their own IsActive flag and their parent order's planned start;
        // the parent order's IsActive flag is not checked.
        var batchQuery = context.ProductionBatches
            .Where(b => b.IsActive && b.ProductionOrder.PlannedStartDate >= start && b.ProductionOrder.PlannedStartDate < end);

        TotalProduction = await batchQuery
            .SumAsync(b => b.ProducedQuantity ?? 0);

        // Counts the distinct lines that have orders in the range, not every defined line.
        LineCount = await query
            .Where(po => po.ProductionLineId.HasValue)
            .Select(po => po.ProductionLineId)
            .Distinct()
            .CountAsync();

        var totalPlanned = await query.SumAsync(po => po.PlannedQuantity);
        // Batch output over planned order quantity as a percentage: 450 produced against 500
        // planned gives 90. When nothing is planned, the rate is 0 instead of dividing by zero.
        EfficiencyRate = totalPlanned > 0 ? (TotalProduction / totalPlanned) * 100 : 0;

        ActiveOrderCount = await query
            .CountAsync(po => po.Status == Domain.Enums.ProductionStatus.InProgress);
    }

    [RelayCommand]
    public async Task ApplyFiltersAsync()
    {
        await LoadDataAsync();
    }

    [RelayCommand]
    public async Task ClearFiltersAsync()
    {
        StartDate = TarihAraligi.MaliYilBasi();
        EndDate = TarihAraligi.Bugun();
        SelectedLineId = null;
        SelectedProductId = null;
        SearchText = string.Empty;
        await LoadDataAsync();
    }

    /// <summary>
    /// Carries no data, so a subscriber must read ReportData itself to export it.
    /// </summary>
    public event Action? ExportToExcelRequested;

    [RelayCommand]
    public void ExportToExcel()
    {
        // With no rows, an error is shown and subscribers are not notified.
        if (ReportData.Count == 0)
        {
            SetError("Dışa aktarılacak veri bulunamadı!");
            return;
        }
        ExportToExcelRequested?.Invoke();
    }
}
