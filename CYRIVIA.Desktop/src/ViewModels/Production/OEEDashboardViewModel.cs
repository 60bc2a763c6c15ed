/*
 * Backs an OEE dashboard page by reading OEE records, production lines, shifts and production
 * orders through a context factory and turning them into bindable figures, per-line and per-day
 * series, a ranked downtime list and a weekly order summary. LoadDataAsync is the entry point: it
 * opens one context, refreshes the line and shift lists, then runs five loaders one after another
 * on that context. The metric, per-line, trend and downtime loaders all build their queries
 * through ApplyFilters, so they share the date range and the optional line and shift selection.
 * The weekly summary ignores those filters and uses the current Monday-to-Monday window. The date
 * preset commands set the range and reload, and ExportAsync writes whatever the last load left in
 * the properties to a semicolon-separated file.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.Production;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>
/// OEE Dashboard ViewModel
/// </summary>
public partial class OEEDashboardViewModel : PageViewModel
{
    /// <summary>
    /// Each load creates its own context from this factory and disposes it at the end of
    /// LoadDataAsync, so no context outlives a single refresh.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public override string RequiredPermissionCode => "PROD.OEE.VIEW";

    // Filters
    [ObservableProperty] private DateTime _startDate = DateTime.Today.AddDays(-30);
    /// <summary>
    /// With the start date default, a fresh page covers the last 30 days up to today, both ends
    /// inclusive in ApplyFilters.
    /// </summary>
    [ObservableProperty] private DateTime _endDate = DateTime.Today;
    /// <summary>
    /// A null line or shift id means no filter on that column; a value narrows every OEE query to
    /// that line or shift.
    /// </summary>
    [ObservableProperty] private int? _selectedProductionLineId;
    [ObservableProperty] private int? _selectedShiftId;
    [ObservableProperty] private ObservableCollection<ProductionLine> _productionLines = new();
    [ObservableProperty] private ObservableCollection<ShiftDefinition> _shifts = new();

    // OEE Metrikleri
    [ObservableProperty] private decimal _oEEScore;
    /// <summary>
    /// Availability, Performance, Quality and OEEScore are plain averages of the per-record
    /// percentages, not recomputed from counts or times.
    /// </summary>
    [ObservableProperty] private decimal _availability;
    [ObservableProperty] private decimal _performance;
    [ObservableProperty] private decimal _quality;
    [ObservableProperty] private decimal _targetOEE = 85;
    [ObservableProperty] private int _downtimeMinutes;
    [ObservableProperty] private int _totalProduced;
    [ObservableProperty] private int _defectCount;
    [ObservableProperty] private int _totalPlannedTime;
    [ObservableProperty] private int _actualProductionTime;
    [ObservableProperty] private int _goodCount;
    [ObservableProperty] private decimal _defectRate;
    [ObservableProperty] private ObservableCollection<OEEByLineItem> _oEEByLine = new();
    [ObservableProperty] private ObservableCollection<OEETrendItem> _oEETrend = new();
    [ObservableProperty] private ObservableCollection<DowntimeReasonItem> _downtimeReasons = new();
    
    // OEE Seviyesi (renklendirme için)
    public string OEELevel => OEEScore switch
    {
        >= 85 => "WorldClass",
        >= 60 => "Good",
        >= 40 => "Average",
        _ => "Poor"
    };
    
    /// <summary>
    /// The same thresholds drive both level properties, checked from the top down: for example, a
    /// score of 72 fails the 85 test and passes the 60 test, giving Good and İyi.
    /// </summary>
    public string OEELevelText => OEEScore switch
    {
        >= 85 => "Dünya Sınıfı",
        >= 60 => "İyi",
        >= 40 => "Ortalama",
        _ => "Zayıf"
    };
    
    /// <summary>
    /// The two level properties have no backing field, so they must be announced here whenever
    /// OEEScore changes, or bound colours and labels would stay on the old level.
    /// </summary>
    partial void OnOEEScoreChanged(decimal value)
    {
        OnPropertyChanged(nameof(OEELevel));
        OnPropertyChanged(nameof(OEELevelText));
    }

    // Production Plan Summary
    [ObservableProperty] private ObservableCollection<ProductionGroupSummaryItem> _productionGroupSummary = new();
    /// <summary>
    /// These weekly totals and the group summary come from production orders, not OEE records, so
    /// the date, line and shift filters do not affect them.
    /// </summary>
    [ObservableProperty] private int _weeklyPlannedOrders;
    [ObservableProperty] private int _weeklyActiveOrders;
    [ObservableProperty] private int _weeklyCompletedOrders;
    [ObservableProperty] private decimal _weeklyPlannedQuantity;
    [ObservableProperty] private decimal _weeklyCompletedQuantity;

    /// <summary>
    /// The three strings go straight to the base constructor; only the factory is kept.
    /// </summary>
    public OEEDashboardViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("OEE Dashboard", "Genel Ekipman Verimliliği Analizi", "ChartLine")
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Verileri yükle
    /// </summary>
    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            // IsLoading is reset in the finally block, so it clears on success and on error alike.
            IsLoading = true;
            ClearError();

            // All later steps share this one context; it is disposed when the method leaves the
            // try block.
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Üretim hatlarını yükle
            var lines = await context.ProductionLines
                .AsNoTracking()
                .Where(pl => pl.IsActive)
                .OrderBy(pl => pl.LineCode)
                .ToListAsync();
            
            // AcilirListe.Tazele receives the bound collection, the new rows, an Id key and a
            // setter that can replace the ProductionLines property.
            AcilirListe.Tazele(ProductionLines, lines, x => x.Id, k => ProductionLines = k);

            // Vardiyaları yükle
            var shifts = await context.ShiftDefinitions
                .AsNoTracking()
                .Where(s => s.IsActive)
                .OrderBy(s => s.ShiftCode)
                .ToListAsync();
            
            AcilirListe.Tazele(Shifts, shifts, x => x.Id, k => Shifts = k);

            // The loaders are awaited in turn because one EF Core context does not support
            // concurrent operations; running them in parallel on it would throw.
            await LoadOEEMetricsAsync(context);
            await LoadOEEByLineAsync(context);
            await LoadOEETrendAsync(context);
            await LoadDowntimeReasonsAsync(context);
            await LoadProductionPlanSummaryAsync(context);
        }
        catch (Exception ex)
        {
            // Any failure in the dropdown or loader queries stops the remaining loaders, so some
            // sections may keep values from the previous load.
            SetError($"Veriler yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private IQueryable<OEERecord> ApplyFilters(IQueryable<OEERecord> query)
    {
        // Both bounds are inclusive, and the filter values are read from the properties when the
        // caller executes the query.
        query = query.Where(r => r.RecordDate >= StartDate && r.RecordDate <= EndDate);

        if (SelectedProductionLineId.HasValue)
            query = query.Where(r => r.ProductionLineId == SelectedProductionLineId.Value);

        if (SelectedShiftId.HasValue)
            query = query.Where(r => r.ShiftId == SelectedShiftId.Value);

        return query;
    }

    private async Task LoadOEEMetricsAsync(CyriviaDbContext context)
    {
        var query = ApplyFilters(context.OEERecords);
        // Records are pulled into memory, and all averaging and summing below runs in LINQ to
        // Objects.
        var records = await query.ToListAsync();

        // Average on an empty sequence throws, so the empty case returns early with every figure
        // set to zero.
        if (records.Count == 0)
        {
            OEEScore = 0;
            Availability = 0;
            Performance = 0;
            Quality = 0;
            DowntimeMinutes = 0;
            TotalProduced = 0;
            DefectCount = 0;
            TotalPlannedTime = 0;
            ActualProductionTime = 0;
            GoodCount = 0;
            DefectRate = 0;
            return;
        }

        // Ortalamalar
        Availability = records.Average(r => r.Availability);
        // Setting OEEScore next raises OnOEEScoreChanged, which refreshes the level properties.
        Performance = records.Average(r => r.PerformanceRate);
        Quality = records.Average(r => r.QualityRate);
        OEEScore = records.Average(r => r.OEEPercentage);
        DowntimeMinutes = records.Sum(r => r.DowntimeMinutes);
        TotalProduced = records.Sum(r => r.ActualProducedCount);
        DefectCount = records.Sum(r => r.DefectCount);
        TotalPlannedTime = records.Sum(r => r.PlannedProductionTime);
        // Derived rather than read: for example, 960 planned minutes with 120 minutes of downtime
        // gives 840.
        ActualProductionTime = TotalPlannedTime - DowntimeMinutes;
        GoodCount = records.Sum(r => r.GoodCount);
        // The cast makes the division decimal, so 15 defects out of 600 produced gives 2.5 rather
        // than 0; the guard avoids dividing by zero.
        DefectRate = TotalProduced > 0 ? (decimal)DefectCount * 100 / TotalProduced : 0;
    }

    private async Task LoadOEEByLineAsync(CyriviaDbContext context)
    {
        // Include brings in the line so its name can be used as a group key; a missing line falls
        // back to Bilinmiyor.
        var query = ApplyFilters(context.OEERecords.Include(r => r.ProductionLine));
        var records = await query.ToListAsync();

        var byLine = records
            .GroupBy(r => new { r.ProductionLineId, LineName = r.ProductionLine?.LineName ?? "Bilinmiyor" })
            .Select(g => new OEEByLineItem
            {
                ProductionLineId = g.Key.ProductionLineId,
                ProductionLineName = g.Key.LineName,
                OEE = g.Average(r => r.OEEPercentage),
                Availability = g.Average(r => r.Availability),
                Performance = g.Average(r => r.PerformanceRate),
                Quality = g.Average(r => r.QualityRate),
                TotalProduced = g.Sum(r => r.ActualProducedCount)
            })
            .OrderByDescending(x => x.OEE)
            .ToList();

        // The existing collection is cleared and refilled instead of replaced, so views bound to
        // this instance see the new rows.
        OEEByLine.Clear();
        foreach (var item in byLine)
            OEEByLine.Add(item);
        
        OnPropertyChanged(nameof(OEEByLine));
    }

    private async Task LoadOEETrendAsync(CyriviaDbContext context)
    {
        var query = ApplyFilters(context.OEERecords);
        var records = await query.ToListAsync();

        // Records are grouped by calendar day, so several records on one day become one point,
        // averaged without weighting, ordered oldest first.
        var trend = records
            .GroupBy(r => r.RecordDate.Date)
            .Select(g => new OEETrendItem
            {
                Date = g.Key,
                OEE = g.Average(r => r.OEEPercentage),
                Availability = g.Average(r => r.Availability),
                Performance = g.Average(r => r.PerformanceRate),
                Quality = g.Average(r => r.QualityRate)
            })
            .OrderBy(x => x.Date)
            .ToList();

        OEETrend.Clear();
        foreach (var item in trend)
            OEETrend.Add(item);
        
        OnPropertyChanged(nameof(OEETrend));
    }

    private async Task LoadDowntimeReasonsAsync(CyriviaDbContext context)
    {
        // Only records that carry a reason are counted, so totalDowntime and each percentage cover
        // reasoned downtime only.
        var query = ApplyFilters(context.OEERecords).Where(r => r.DowntimeReason != null);
        var records = await query.ToListAsync();

        var totalDowntime = records.Sum(r => r.DowntimeMinutes);
        // Percentages are taken against the total of all reasons before Take(10), so when more
        // than ten reasons exist the listed ones sum to less than 100. Example: 120, 60 and 20
        // minutes give a total of 200 and 60%, 30% and 10%.
        var grouped = records
            .GroupBy(r => r.DowntimeReason ?? "Diğer")
            .Select(g => new DowntimeReasonItem
            {
                Reason = g.Key,
                TotalMinutes = g.Sum(r => r.DowntimeMinutes),
                OccurrenceCount = g.Count(),
                Percentage = totalDowntime > 0 ? (decimal)g.Sum(r => r.DowntimeMinutes) * 100 / totalDowntime : 0
            })
            .OrderByDescending(x => x.TotalMinutes)
            .Take(10)
            .ToList();

        // BarWidth hesabını yap (max 300px)
        var maxMinutes = grouped.Count > 0 ? grouped.Max(r => r.TotalMinutes) : 0;
        // Rows arrive sorted by minutes descending, so the rank is the 1-based position, and the
        // first row gets the full 300 width.
        for (int i = 0; i < grouped.Count; i++)
        {
            // Multiplying before dividing keeps whole-minute precision: with a maximum of 120, a
            // 60-minute reason gets 60 * 300 / 120 = 150 and a 20-minute one gets 50.
            grouped[i].BarWidth = maxMinutes > 0 ? (grouped[i].TotalMinutes * 300 / maxMinutes) : 0;
            grouped[i].Rank = i + 1;
        }

        DowntimeReasons.Clear();
        foreach (var item in grouped)
            DowntimeReasons.Add(item);
        
        OnPropertyChanged(nameof(DowntimeReasons));
    }

    private async Task LoadProductionPlanSummaryAsync(CyriviaDbContext context)
    {
        // Haftalık planlı işler
        var today = DateTime.Today;
        // Sunday is 0 and Monday 1 in DayOfWeek, so this lands on Monday: a Wednesday (3) moves
        // back 2 days, but a Sunday moves forward 1.
        var weekStart = today.AddDays(-(int)today.DayOfWeek + 1);
        // The Sunday result is the following Monday, so it is pulled back a week to the Monday
        // that began the current week.
        if (today.DayOfWeek == DayOfWeek.Sunday) weekStart = weekStart.AddDays(-7);
        // weekEnd is the next Monday and is used as an exclusive bound, so the window covers
        // exactly seven days.
        var weekEnd = weekStart.AddDays(7);

        var weeklyOrders = await context.ProductionOrders
            .AsNoTracking()
            .Where(po => po.PlannedStartDate >= weekStart && po.PlannedStartDate < weekEnd)
            .ToListAsync();

        WeeklyPlannedOrders = weeklyOrders.Count(po => po.Status == Domain.Enums.ProductionStatus.Planned);
        // Released and InProgress orders both count as active; statuses outside the three checked
        // here appear only in the quantity totals.
        WeeklyActiveOrders = weeklyOrders.Count(po => po.Status == Domain.Enums.ProductionStatus.InProgress || po.Status == Domain.Enums.ProductionStatus.Released);
        WeeklyCompletedOrders = weeklyOrders.Count(po => po.Status == Domain.Enums.ProductionStatus.Completed);
        WeeklyPlannedQuantity = weeklyOrders.Sum(po => po.PlannedQuantity);
        // Orders without an actual quantity are left out of the completed sum rather than counted
        // as zero.
        WeeklyCompletedQuantity = weeklyOrders.Where(po => po.ActualQuantity.HasValue).Sum(po => po.ActualQuantity!.Value);

        // Üretim grubu bazlı özet
        var byGroup = await context.ProductionOrders
            .AsNoTracking()
            .Where(po => po.PlannedStartDate >= weekStart && po.PlannedStartDate < weekEnd && po.ProductionGroupId.HasValue)
            .Include(po => po.ProductionGroup)
            .GroupBy(po => new { po.ProductionGroupId, GroupName = po.ProductionGroup!.GroupName })
            .Select(g => new ProductionGroupSummaryItem
            {
                GroupName = g.Key.GroupName,
                TotalOrders = g.Count(),
                PlannedOrders = g.Count(po => po.Status == Domain.Enums.ProductionStatus.Planned),
                ActiveOrders = g.Count(po => po.Status == Domain.Enums.ProductionStatus.InProgress || po.Status == Domain.Enums.ProductionStatus.Released),
                CompletedOrders = g.Count(po => po.Status == Domain.Enums.ProductionStatus.Completed),
                TotalPlannedQty = g.Sum(po => po.PlannedQuantity)
            })
            .OrderByDescending(g => g.TotalOrders)
            .ToListAsync();

        // byGroup is grouped and counted in the database by a second query over the same week
        // window, skipping orders without a production group, largest group first.
        ProductionGroupSummary.Clear();
        foreach (var item in byGroup)
            ProductionGroupSummary.Add(item);
        
        OnPropertyChanged(nameof(ProductionGroupSummary));
    }

    [RelayCommand]
    public async Task ApplyFiltersAsync()
    {
        // Filter changes take effect only through this reload, which also refreshes the line and
        // shift lists.
        await LoadDataAsync();
    }

    [RelayCommand]
    public async Task SetTodayAsync()
    {
        StartDate = DateTime.Today;
        EndDate = DateTime.Today;
        await LoadDataAsync();
    }

    [RelayCommand]
    public async Task SetThisWeekAsync()
    {
        var today = DateTime.Today;
        // Counts days since Monday: Monday gives 0, Wednesday 2, and Sunday (7 + 0 - 1) % 7 = 6,
        // matching the Monday-based week of the summary.
        var diff = (7 + (int)today.DayOfWeek - 1) % 7;
        StartDate = today.AddDays(-diff);
        EndDate = today;
        await LoadDataAsync();
    }

    [RelayCommand]
    public async Task SetThisMonthAsync()
    {
        // The range runs from the first of the current month through today.
        StartDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        EndDate = DateTime.Today;
        await LoadDataAsync();
    }

    [RelayCommand]
    public async Task SetLast3MonthsAsync()
    {
        // AddMonths clamps to the last valid day, so from 31 May the start becomes the end of
        // February.
        StartDate = DateTime.Today.AddMonths(-3);
        EndDate = DateTime.Today;
        await LoadDataAsync();
    }

    /// <summary>
    /// OEE raporunu CSV/Excel olarak dışa aktar
    /// </summary>
    [RelayCommand]
    public async Task ExportAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel CSV (*.csv)|*.csv|Tüm Dosyalar (*.*)|*.*",
                DefaultExt = ".csv",
                FileName = $"OEE_Rapor_{StartDate:yyyyMMdd}_{EndDate:yyyyMMdd}"
            };

            // Cancelling returns here; the finally block still resets IsLoading.
            if (saveDialog.ShowDialog() != true)
                return;

            // The report holds the values of the last load, with no new query, so it matches what
            // the page shows.
            var csvContent = new System.Text.StringBuilder();
            
            // Başlık bilgisi
            csvContent.AppendLine($"OEE RAPORU");
            csvContent.AppendLine($"Tarih Aralığı;{StartDate:dd.MM.yyyy};{EndDate:dd.MM.yyyy}");
            csvContent.AppendLine();
            
            // Genel metrikler
            csvContent.AppendLine("GENEL METRİKLER");
            // Fields are separated by semicolons, and the N2 values use the current culture's
            // number format.
            csvContent.AppendLine($"Metrik;Değer");
            csvContent.AppendLine($"OEE Skoru;{OEEScore:N2}%");
            csvContent.AppendLine($"Kullanılabilirlik;{Availability:N2}%");
            csvContent.AppendLine($"Performans;{Performance:N2}%");
            csvContent.AppendLine($"Kalite;{Quality:N2}%");
            csvContent.AppendLine($"Hedef OEE;{TargetOEE:N2}%");
            csvContent.AppendLine($"Toplam Duruş (dk);{DowntimeMinutes}");
            csvContent.AppendLine($"Toplam Üretim;{TotalProduced}");
            csvContent.AppendLine($"Hatalı Ürün;{DefectCount}");
            csvContent.AppendLine($"Planlı Süre (dk);{TotalPlannedTime}");
            csvContent.AppendLine($"Fiili Süre (dk);{ActualProductionTime}");
            csvContent.AppendLine($"İyi Ürün;{GoodCount}");
            csvContent.AppendLine($"Fire Oranı;{DefectRate:N2}%");
            csvContent.AppendLine();
            
            // Hat bazlı OEE
            csvContent.AppendLine("ÜRETİM HATTI BAZLI OEE");
            csvContent.AppendLine("Hat Adı;OEE %;Seviye;Kullanılabilirlik %;Performans %;Kalite %;Üretim Adedi");
            foreach (var item in OEEByLine)
            {
                // The level text is read from each line item itself.
                csvContent.AppendLine($"{item.ProductionLineName};{item.OEE:N2};{item.OEELevelText};{item.Availability:N2};{item.Performance:N2};{item.Quality:N2};{item.TotalProduced}");
            }
            csvContent.AppendLine();
            
            // OEE Trendi
            csvContent.AppendLine("OEE TRENDİ");
            csvContent.AppendLine("Tarih;OEE %;Kullanılabilirlik %;Performans %;Kalite %");
            foreach (var item in OEETrend)
            {
                csvContent.AppendLine($"{item.Date:dd.MM.yyyy};{item.OEE:N2};{item.Availability:N2};{item.Performance:N2};{item.Quality:N2}");
            }
            csvContent.AppendLine();
            
            // Duruş Nedenleri
            csvContent.AppendLine("DURUŞ NEDENLERİ");
            csvContent.AppendLine("Neden;Toplam Süre (dk);Olay Sayısı;Yüzde %");
            foreach (var item in DowntimeReasons)
            {
                csvContent.AppendLine($"{item.Reason};{item.TotalMinutes};{item.OccurrenceCount};{item.Percentage:N2}");
            }

            // UTF-8 BOM ile kaydet (Excel Türkçe karakter desteği için)
            await System.IO.File.WriteAllTextAsync(saveDialog.FileName, csvContent.ToString(), new System.Text.UTF8Encoding(true));

            // The message box is shown only after the file was written without an exception.
            System.Windows.MessageBox.Show(
                $"Rapor başarıyla oluşturuldu:\n{saveDialog.FileName}",
                "Başarılı",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Dialog, formatting and write errors all end here, so nothing is reported as success
            // after a failure.
            SetError($"Dışa aktarma hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }
}
