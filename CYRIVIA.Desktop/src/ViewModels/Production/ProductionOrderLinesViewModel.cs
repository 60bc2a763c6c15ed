/*
 * Shows and edits the lines of one production order. LoadForOrderAsync reads the order with its
 * BOM, lines and batch outputs through a new database context, then splits the lines into
 * consumption and output collections and fills the counters. The calculated totals are plain
 * getters, so each code path that replaces or edits the collections must raise their change
 * notifications by hand. SaveActualsAsync writes actual and scrap quantities back only while the
 * order is InProgress. If a loaded order has no lines but its BOM has details,
 * CreateLinesFromBOMAsync inserts suggested lines and loads the order again.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>
/// Ürem Emri Satırları Yönetimi
/// </summary>
public partial class ProductionOrderLinesViewModel : PageViewModel
{
    /// <summary>
    /// Each operation opens its own short-lived context from this factory, so the entities held in
    /// the collections are not tracked by any context once a load returns.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    /// <summary>
    /// Assigning a new order runs OnProductionOrderChanged, which refreshes the editability flags.
    /// </summary>
    [ObservableProperty]
    private ProductionOrder? _productionOrder;

    [ObservableProperty]
    private ObservableCollection<ProductionOrderLine> _consumptionLines = new();

    [ObservableProperty]
    private ObservableCollection<ProductionOrderLine> _outputLines = new();

    [ObservableProperty]
    private ProductionOrderLine? _selectedLine;

    [ObservableProperty]
    private int _consumptionCount;

    [ObservableProperty]
    private int _outputCount;

    [ObservableProperty]
    private int _processedCount;

    [ObservableProperty]
    private int _pendingCount;

    // Success message for non-blocking save feedback
    [ObservableProperty]
    private string? _successMessage;

    // Üretim Kaydı Tab Properties (Batch Output)
    [ObservableProperty]
    private int _selectedTabIndex = 0;

    /// <summary>
    /// Filled from an AsNoTracking query and used only for display; nothing here writes it back.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ProductionOrderOutput> _productionOutputs = new();

    // BOM Summary for display
    [ObservableProperty]
    private string? _recipeSummary;

    // Calculated properties
    public decimal TotalPlannedConsumption => ConsumptionLines?.Sum(l => l.PlannedQuantity) ?? 0;
    /// <summary>
    /// A line whose ActualQuantity is null counts as 0, so a half-entered order shows a lower total
    /// rather than failing.
    /// </summary>
    public decimal TotalActualConsumption => ConsumptionLines?.Sum(l => l.ActualQuantity ?? 0) ?? 0;
    public decimal TotalPlannedOutput => OutputLines?.Sum(l => l.PlannedQuantity) ?? 0;
    public decimal TotalActualOutput => OutputLines?.Sum(l => l.ActualQuantity ?? 0) ?? 0;
    /// <summary>
    /// Counts processed consumption and output lines over all of them, so Scrap lines are left out.
    /// Example: 3 consumption lines and 1 output line with 2 processed give 2 / 4 * 100 = 50. With
    /// no lines the result is 0, which avoids dividing by zero.
    /// </summary>
    public double CompletionPercentage => (ConsumptionLines?.Count + OutputLines?.Count) > 0
        ? (double)(ConsumptionLines?.Count(l => l.IsInventoryProcessed) + OutputLines?.Count(l => l.IsInventoryProcessed))
            / (ConsumptionLines!.Count + OutputLines!.Count) * 100
        : 0;
    public decimal TotalScrap => OutputLines?.Sum(l => l.ScrapQuantity ?? 0) ?? 0;
    
    // BOM ve Üretim bilgileri
    public string BOMSummary => ProductionOrder?.BOM == null 
        ? "Reçete bilgisi yok" 
        : $"{ProductionOrder.BOM.BOMCode} (Batch: {ProductionOrder.BOM.BatchSize:N0})";
    
    /// <summary>
    /// True only when a BOM is loaded and has at least one detail row.
    /// </summary>
    public bool HasRecipe => ProductionOrder?.BOM?.Details?.Any() == true;
    
    /// <summary>
    /// This is a computed value, so adding items to ProductionOutputs does not notify the view;
    /// LoadForOrderAsync raises the change itself.
    /// </summary>
    public int ProductionOutputCount => ProductionOutputs.Count;
    
    public string ProductionLineInfo => ProductionOrder?.ProductionLine == null 
        ? "-" 
        : $"{ProductionOrder.ProductionLine.LineCode} - {ProductionOrder.ProductionLine.LineName}";
    
    /// <summary>
    /// With no order loaded, the default arm receives null and yields an empty string. Status
    /// values not listed fall back to their enum name.
    /// </summary>
    public string OrderStatusText => ProductionOrder?.Status switch
    {
        ProductionStatus.Planned => "Planlandı",
        ProductionStatus.Released => "Serbest",
        ProductionStatus.InProgress => "Devam Ediyor",
        ProductionStatus.Completed => "Tamamlandı",
        ProductionStatus.Cancelled => "İptal Edildi",
        _ => ProductionOrder?.Status.ToString() ?? ""
    };

    /// <summary>
    /// The constructor only stores the factory; nothing is read until LoadForOrderAsync is called.
    /// </summary>
    public ProductionOrderLinesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Üretim Emri Satırları", "Hammadde sarfı ve mamul çıkış yönetimi", "ProductionOrderLine")
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// The generated ObservableProperty setter calls this hook, so both flags are re-evaluated each
    /// time a load replaces the order.
    /// </summary>
    partial void OnProductionOrderChanged(ProductionOrder? value)
    {
        // Gerçekleşen girişi yalnız "InProgress" emirde açık
        OnPropertyChanged(nameof(SatirlarDuzenlenebilir));
        OnPropertyChanged(nameof(SatirlarKilitli));
    }

    /// <summary>
    /// A null order gives false, so the lines are locked until an InProgress order is loaded.
    /// </summary>
    public bool SatirlarDuzenlenebilir =>
        ProductionOrder?.Status == ProductionStatus.InProgress;
    public bool SatirlarKilitli => !SatirlarDuzenlenebilir;

    /// <summary>
    /// Satır gerçekleşen/fire değerlerini kaydeder (emir InProgress iken).
    /// </summary>
    [RelayCommand]
    private async Task SaveActualsAsync()
    {
        // The check uses the status read at the last load; it does not query the database again.
        if (!SatirlarDuzenlenebilir)
        {
            SetError("Yalnız DEVAM EDEN emirde gerçekleşen girilebilir.");
            return;
        }

        try
        {
            IsLoading = true;
            // The lines in the collections belong to no context, so each one is fetched again by
            // Id from this one before it is changed.
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            int yazilan = 0, atlanan = 0;

            // Sarf ve çıkış satırları
            foreach (var l in ConsumptionLines.Concat(OutputLines))
            {
                if (l.IsInventoryProcessed) { atlanan++; continue; } // zaten işlenmiş — elleme
                // The `is < 0` pattern is false for null, so empty quantities pass. When a line is
                // negative the method returns before SaveChangesAsync runs, so the changes already
                // copied to earlier rows are dropped along with the context.
                if ((l.ActualQuantity is < 0) || (l.ScrapQuantity is < 0))
                {
                    SetError($"Satır {l.LineNumber}: negatif miktar girilemez.");
                    return;
                }
                var fresh = await ctx.Set<ProductionOrderLine>()
                    .FirstOrDefaultAsync(x => x.Id == l.Id);
                // The processed flag is checked again against the database, so a row processed
                // elsewhere since the load, or a row that no longer exists, is skipped rather than
                // overwritten.
                if (fresh == null || fresh.IsInventoryProcessed) { atlanan++; continue; }
                fresh.ActualQuantity = l.ActualQuantity;
                fresh.ScrapQuantity = l.ScrapQuantity;
                yazilan++;
            }
            // All copied values are written together in one SaveChangesAsync call.
            await ctx.SaveChangesAsync();
            // Getter'lar (canlı UI) — backing field değil, koleksiyonlar aynı nesneler
            OnPropertyChanged(nameof(TotalActualConsumption));
            OnPropertyChanged(nameof(TotalActualOutput));
            OnPropertyChanged(nameof(TotalScrap));
            // Example: 5 rows written and 2 skipped give "(5 satır, 2 işlenmiş satır atlandı)".
            // ProcessedCount, PendingCount and CompletionPercentage are not recomputed here,
            // because saving does not change any processed flag.
            SuccessMessage = $"Gerçekleşen/fire değerleri kaydedildi ({yazilan} satır" +
                (atlanan > 0 ? $", {atlanan} işlenmiş satır atlandı" : "") +
                "). Tamamlama bu değerleri kullanır.";
        }
        catch (Exception ex)
        {
            // IsLoading is still reset by the finally block after an error.
            SetError("Gerçekleşenler kaydedilemedi: " + ex.Message);
        }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Üretim emrinin satırlarını ve ambar çıkış kaydını yükler.
    /// </summary>
    /// <param name="productionOrderId">Üretim emri ID</param>
    public async Task LoadForOrderAsync(int productionOrderId)
    {
        try
        {
            IsLoading = true;
            ClearError();
            // Each load clears earlier feedback. This is why CreateLinesFromBOMAsync sets its
            // message only after its own nested reload.
            SuccessMessage = null;

            await using var context = await _contextFactory.CreateDbContextAsync();

            // BOM Details are included twice so that both ComponentProduct and Unit get loaded;
            // BuildRecipeSummary and CreateLinesFromBOMAsync read these. The assignment also
            // triggers OnProductionOrderChanged.
            ProductionOrder = await context.ProductionOrders
                .Include(po => po.Product)
                .Include(po => po.BOM)
                    .ThenInclude(b => b!.Details)
                        .ThenInclude(d => d.ComponentProduct)
                .Include(po => po.BOM)
                    .ThenInclude(b => b!.Details)
                        .ThenInclude(d => d.Unit)
                .Include(po => po.Unit)
                .Include(po => po.ProductionLine)
                .Include(po => po.Lines)
                    .ThenInclude(l => l.Product)
                .Include(po => po.Lines)
                    .ThenInclude(l => l.Unit)
                .FirstOrDefaultAsync(po => po.Id == productionOrderId);

            // On a missing order only the error is set; the collections and counters keep whatever
            // they held before.
            if (ProductionOrder == null)
            {
                SetError($"Üretim emri bulunamadı. ID: {productionOrderId}");
                return;
            }

            // Scrap lines fall into neither list, so they are not shown here, not totalled
            // and not saved by SaveActualsAsync.
            ConsumptionLines = new ObservableCollection<ProductionOrderLine>(
                ProductionOrder.Lines
                    .Where(l => l.LineType == ProductionLineType.RawMaterialConsumption
                             || l.LineType == ProductionLineType.PackagingConsumption)
                    .OrderBy(l => l.LineNumber)
            );

            // Output lines hold both finished and semi-finished production, ordered by LineNumber
            // like the consumption list.
            OutputLines = new ObservableCollection<ProductionOrderLine>(
                ProductionOrder.Lines
                    .Where(l => l.LineType == ProductionLineType.FinishedProduction
                             || l.LineType == ProductionLineType.SemiFinished)
                    .OrderBy(l => l.LineNumber)
            );

            // Batch output records are read separately, filtered by the order Id and ordered by
            // Id.
            var outputs = await context.ProductionOrderOutputs
                .Include(o => o.Product)
                .Include(o => o.Unit)
                .Where(o => o.ProductionOrderId == productionOrderId)
                .OrderBy(o => o.Id)
                .AsNoTracking()
                .ToListAsync();
            ProductionOutputs = new ObservableCollection<ProductionOrderOutput>(outputs);

            ConsumptionCount = ConsumptionLines.Count;
            OutputCount = OutputLines.Count;
            // These two counts cover every line type, Scrap included, so together they can
            // be more than ConsumptionCount + OutputCount.
            ProcessedCount = ProductionOrder.Lines.Count(l => l.IsInventoryProcessed);
            PendingCount = ProductionOrder.Lines.Count(l => !l.IsInventoryProcessed);

            BuildRecipeSummary();

            // Notify calculated properties
            OnPropertyChanged(nameof(TotalPlannedConsumption));
            // The getters depend on collection instances that were just replaced, and the
            // generated notifications only cover the fields themselves, so each dependent name is
            // raised here.
            OnPropertyChanged(nameof(TotalActualConsumption));
            OnPropertyChanged(nameof(TotalPlannedOutput));
            OnPropertyChanged(nameof(TotalActualOutput));
            OnPropertyChanged(nameof(CompletionPercentage));
            OnPropertyChanged(nameof(TotalScrap));
            OnPropertyChanged(nameof(BOMSummary));
            OnPropertyChanged(nameof(ProductionLineInfo));
            OnPropertyChanged(nameof(OrderStatusText));
            OnPropertyChanged(nameof(HasRecipe));
            OnPropertyChanged(nameof(ProductionOutputCount));

            // Eğer satır yoksa ve BOM varsa, otomatik öneri oluştur
            if (!ProductionOrder.Lines.Any() && ProductionOrder.BOM?.Details?.Any() == true)
            {
                // The nested LoadForOrderAsync call in CreateLinesFromBOMAsync finds the new
                // lines, so this branch does not run a second time. That inner load's finally
                // block sets IsLoading to false before this outer call ends.
                await CreateLinesFromBOMAsync();
            }
        }
        catch (Exception ex)
        {
            SetError("Satırlar yüklenirken hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// BOM'a göre reçete özetini oluşturur (çarpanı formatlayarak)
    /// </summary>
    private void BuildRecipeSummary()
    {
        // A null or empty BOM detail list clears the summary.
        if (ProductionOrder?.BOM?.Details == null || !ProductionOrder.BOM.Details.Any())
        {
            RecipeSummary = null;
            return;
        }

        var bom = ProductionOrder.BOM;
        // Example: PlannedQuantity 500 with BatchSize 100 gives a ratio of 5. A BatchSize of 0 or
        // less falls back to 1.
        var ratio = bom.BatchSize > 0 ? ProductionOrder.PlannedQuantity / bom.BatchSize : 1;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Reçete: {bom.BOMCode}");
        sb.AppendLine($"Parti: {bom.BatchSize:N0} | Çarpan: {ratio:N2}x");
        sb.AppendLine("─────────────────────");

        // The displayed quantity is Quantity * ratio with no scrap percentage; for example 2 * 5
        // shows as 10.00. CreateLinesFromBOMAsync does add the scrap percentage.
        foreach (var d in bom.Details.OrderBy(d => d.ItemSequence))
        {
            var qty = d.Quantity * ratio;
            // When the component product was not loaded, its Id is shown instead.
            var productName = d.ComponentProduct?.ProductName ?? $"Ürün #{d.ComponentProductId}";
            var unitCode = d.Unit?.UnitCode ?? "";
            sb.AppendLine($"• {productName}");
            sb.AppendLine($"  {qty:N2} {unitCode}");
        }

        // TrimEnd removes the newline that the last AppendLine adds.
        RecipeSummary = sb.ToString().TrimEnd();
    }

    /// <summary>
    /// BOM'dan otomatik satır oluştur
    /// </summary>
    private async Task CreateLinesFromBOMAsync()
    {
        if (ProductionOrder?.BOM == null) return;

        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            var bom = ProductionOrder.BOM;
            // Uses the same ratio rule as BuildRecipeSummary.
            var ratio = bom.BatchSize > 0 ? ProductionOrder.PlannedQuantity / bom.BatchSize : 1;  // Çarpan hesaplama

            // Components are numbered from 1 in the order Details is enumerated, not by
            // ItemSequence. The output line takes the next free number.
            int lineNumber = 1;

            // 1. BOM'daki malzemeleri satırlara ekle
            foreach (var bomDetail in bom.Details)
            {
                // Example: Quantity 2, ratio 5 and ScrapPercentage 10 give 2 * 5 * 1.1 = 11, which
                // is then rounded to 3 decimals. Every component becomes a RawMaterialConsumption
                // line.
                var calculatedQty = bomDetail.Quantity * ratio * (1 + bomDetail.ScrapPercentage / 100);

                var line = new ProductionOrderLine
                {
                    ProductionOrderId = ProductionOrder.Id,
                    LineNumber = lineNumber++,
                    LineType = ProductionLineType.RawMaterialConsumption,
                    ProductId = bomDetail.ComponentProductId,
                    PlannedQuantity = Math.Round(calculatedQty, 3),
                    UnitId = bomDetail.UnitId,
                    IsInventoryProcessed = false,
                    CreatedDate = DateTime.Now
                };

                context.Set<ProductionOrderLine>().Add(line);
            }

            // 2. Çıkış satırını ekle (Ana Ürün)
            var outputLine = new ProductionOrderLine
            {
                ProductionOrderId = ProductionOrder.Id,
                LineNumber = lineNumber,
                LineType = ProductionLineType.SemiFinished,
                ProductId = ProductionOrder.ProductId,
                PlannedQuantity = ProductionOrder.PlannedQuantity,
                UnitId = ProductionOrder.UnitId,
                IsInventoryProcessed = false,
                CreatedDate = DateTime.Now
            };

            // The single output line is SemiFinished and carries the order's own product, unit and
            // full PlannedQuantity; with n components it is line n + 1.
            context.Set<ProductionOrderLine>().Add(outputLine);

            // All suggested lines are inserted in one save.
            await context.SaveChangesAsync();

            // Yeniden yükle
            await LoadForOrderAsync(ProductionOrder.Id);

            // Set after the reload, because LoadForOrderAsync clears SuccessMessage at its start.
            SuccessMessage = "Reçeteden satırlar oluşturuldu.";
        }
        catch (Exception ex)
        {
            // If the save fails, no reload runs and the view keeps the empty line lists.
            SetError("Satırlar oluşturulurken hata: " + ex.Message);
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Reloading builds new collections from the database, so any unsaved edits to actual or
        // scrap quantities are discarded.
        if (ProductionOrder != null)
            await LoadForOrderAsync(ProductionOrder.Id);
    }

    /// <summary>
    /// Satır tipinin görünen adını döndürür
    /// </summary>
    public static string GetLineTypeText(ProductionLineType type) => type switch
    {
        ProductionLineType.RawMaterialConsumption => "Hammadde Sarfı",
        ProductionLineType.PackagingConsumption => "Ambalaj Sarfı",
        ProductionLineType.FinishedProduction => "Mamul Üretimi",
        ProductionLineType.SemiFinished => "Yarı Mamul Üretimi",
        ProductionLineType.Scrap => "Fire",
        _ => type.ToString()
    };

    /// <summary>
    /// Satır tipine göre renk döndürür
    /// </summary>
    public static string GetLineTypeColor(ProductionLineType type) => type switch
    {
        ProductionLineType.RawMaterialConsumption => "#F59E0B", // Amber
        ProductionLineType.PackagingConsumption => "#8B5CF6",   // Violet
        ProductionLineType.FinishedProduction => "#10B981",          // Emerald
        ProductionLineType.SemiFinished => "#3B82F6",           // Blue
        ProductionLineType.Scrap => "#EF4444",            // Red
        _ => "#64748B"                                          // Slate
    };

}
