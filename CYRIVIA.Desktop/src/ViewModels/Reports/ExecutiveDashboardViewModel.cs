/*
 * Builds an executive summary screen by reading sales, customer, receivable, production, stock,
 * expiry, staff and same-day figures from the database into bindable properties. LoadDataAsync
 * opens one short-lived context from the factory and derives the current and previous period
 * starts from SelectedPeriod. It then awaits each metric loader in turn on that context, and each
 * loader sets its own properties. Changing SelectedPeriod starts a reload without awaiting it,
 * while the refresh command awaits the same method. An exception stops the remaining loaders and
 * is reported through SetError, and IsLoading is reset in every case.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Desktop.ViewModels.Reports;

/// <summary>
/// Yönetici Dashboard ViewModel - Ana Yönetim Özet Ekranı
/// </summary>
public partial class ExecutiveDashboardViewModel : PageViewModel
{
    public override string? RequiredPermissionCode => "RPT.EXECUTIVE.VIEW";
    /// <summary>
    /// Used to create a fresh context for each load; that context is disposed when LoadDataAsync
    /// finishes.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    // === Dönem Seçimi ===
    [ObservableProperty]
    private string _selectedPeriod = "Bu Ay";

    /// <summary>
    /// Seçili dönemin, bir önceki eşdeğer dönemle kıyaslandığını belirten etiket
    /// (ör. "düne göre", "geçen haftaya göre").
    /// </summary>
    [ObservableProperty]
    private string _kiyasMetni = string.Empty;

    /// <summary>
    /// These strings must match the switch arms in GetStartDate, GetLastPeriodStart and
    /// KiyasEtiketi exactly. Any other value falls back to the monthly dates and the generic
    /// comparison label.
    /// </summary>
    public string[] Periods { get; } = ["Bugun", "Bu Hafta", "Bu Ay", "Bu Ceyrek", "Bu Yil"];

    // === KPI Metrikleri ===
    [ObservableProperty]
    private decimal _totalSales;

    /// <summary>
    /// Percentage change against the previous equal-length period, set to 0 when the previous
    /// period had no sales.
    /// </summary>
    [ObservableProperty]
    private decimal _salesGrowth;

    [ObservableProperty]
    private int _totalOrders;

    [ObservableProperty]
    private int _pendingOrders;

    [ObservableProperty]
    private int _activeCustomers;

    [ObservableProperty]
    private int _newCustomers;

    /// <summary>
    /// Percentage of positive receivable balances that is not overdue, set to 100 when there is
    /// nothing receivable.
    /// </summary>
    [ObservableProperty]
    private decimal _collectionRate;

    [ObservableProperty]
    private decimal _overdueAmount;

    [ObservableProperty]
    private decimal _productionQuantity;

    /// <summary>
    /// Unweighted average of actual-to-planned percentages per production order, falling back to 85
    /// when no order has a positive planned quantity.
    /// </summary>
    [ObservableProperty]
    private decimal _productionEfficiency;

    [ObservableProperty]
    private decimal _stockValue;

    /// <summary>
    /// Number of products whose summed positive-lot quantity is below 10. Products with no positive
    /// lot are not counted.
    /// </summary>
    [ObservableProperty]
    private int _lowStockItems;

    [ObservableProperty]
    private int _expiryAlertCount;

    [ObservableProperty]
    private int _expiredCount;

    [ObservableProperty]
    private int _activeEmployees;

    [ObservableProperty]
    private int _onLeaveCount;

    [ObservableProperty]
    private int _todayOrders;

    [ObservableProperty]
    private decimal _todaySales;

    [ObservableProperty]
    private int _todayDeliveries;

    [ObservableProperty]
    private decimal _todayProduction;

    [ObservableProperty]
    private decimal _todayCollection;

    // === Son Siparişler ===
    [ObservableProperty]
    private ObservableCollection<RecentOrderDto> _recentOrders = new();

    public ExecutiveDashboardViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Yonetici Ozet", "Isletme performans metrikleri", "ViewDashboard")
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// The reload is discarded rather than awaited. LoadDataAsync catches its own exceptions, so
    /// nothing escapes the setter.
    /// </summary>
    partial void OnSelectedPeriodChanged(string value)
    {
        _ = LoadDataAsync();
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            // await using keeps the context alive across all loaders below and disposes it
            // afterwards, even when one of them throws.
            await using var context = await _contextFactory.CreateDbContextAsync();

            var today = DateTime.Today;
            var startDate = GetStartDate(SelectedPeriod);
            var lastPeriodStart = GetLastPeriodStart(SelectedPeriod);

            // Metrikler
            await LoadSalesMetricsAsync(context, startDate, lastPeriodStart, today);
            // The loaders share one context and are awaited one at a time, because an EF Core
            // context does not support concurrent operations.
            await LoadCustomerMetricsAsync(context, startDate);
            // Receivables, stock, expiry and staff figures ignore the selected period and always
            // reflect current data.
            await LoadCollectionMetricsAsync(context);
            await LoadProductionMetricsAsync(context, startDate);
            await LoadStockMetricsAsync(context);
            await LoadExpiryMetricsAsync(context);
            await LoadEmployeeMetricsAsync(context);
            await LoadTodaySummaryAsync(context, today);
            await LoadRecentOrdersAsync(context);
        }
        catch (Exception ex)
        {
            // Properties already set by loaders that finished before the failure keep their new
            // values.
            SetError($"Veriler yuklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The quarter start rounds the month down to 1, 4, 7 or 10. For example, in August (8 - 1) / 3
    /// = 2, and 2 * 3 + 1 = 7, which gives 1 July.
    /// </summary>
    private DateTime GetStartDate(string period)
    {
        var today = DateTime.Today;
        return period switch
        {
            "Bugun" => today,
            "Bu Hafta" => Helpers.TarihAraligi.HaftaBasi(today),
            "Bu Ay" => new DateTime(today.Year, today.Month, 1),
            "Bu Ceyrek" => new DateTime(today.Year, ((today.Month - 1) / 3) * 3 + 1, 1),
            "Bu Yil" => new DateTime(today.Year, 1, 1),
            _ => new DateTime(today.Year, today.Month, 1)
        };
    }

    /// <summary>
    /// Seçili dönemle "aynı süre" önceki dönemin başlangıcı.
    /// Sadece başlangıç tarihi döner.
    /// </summary>
    private DateTime GetLastPeriodStart(string period)
    {
        // Each arm steps back one unit from the matching GetStartDate result. For example, on 15
        // March "Bu Ay" gives 1 February, and in August "Bu Ceyrek" gives 1 July minus three
        // months, which is 1 April.
        var today = DateTime.Today;
        return period switch
        {
            "Bugun" => today.AddDays(-1),
            "Bu Hafta" => Helpers.TarihAraligi.HaftaBasi(today).AddDays(-7),
            "Bu Ay" => new DateTime(today.Year, today.Month, 1).AddMonths(-1),
            "Bu Ceyrek" => new DateTime(today.Year, ((today.Month - 1) / 3) * 3 + 1, 1).AddMonths(-3),
            "Bu Yil" => new DateTime(today.Year - 1, 1, 1),
            _ => new DateTime(today.Year, today.Month, 1).AddMonths(-1)
        };
    }

    private async Task LoadSalesMetricsAsync(CyriviaDbContext context, DateTime startDate, DateTime lastPeriodStart, DateTime today)
    {
        var baseQuery = context.SalesOrders.Where(o => o.IsActive && !o.IsDeleted && o.Status != CYRIVIA.Domain.Enums.OrderStatus.Cancelled);
        // Used with < as an exclusive upper bound, so orders after the cut-off the helper computes
        // for today are excluded.
        var bitisHaric = Helpers.TarihAraligi.GunSonuHaricKesim(today);

        var totalSales = await baseQuery
            .Where(o => o.OrderDate >= startDate && o.OrderDate < bitisHaric)
            .SumAsync(o => o.TotalAmount);

        // Aynı süreli bir önceki dönem (gün sayısına kadar)
        var daysInPeriod = (today.Date - startDate.Date).Days;
        // The previous window runs as many days past its start as today is past the current start.
        // For "Bu Ay" on 15 March, 14 days give 1–15 February. On 31 March, 30 days would reach 3
        // March, so in a 28-day February the clamp below ends it at 28 February.
        var lastPeriodEnd = lastPeriodStart.AddDays(daysInPeriod);
        var sonGun = startDate.AddDays(-1);
        if (lastPeriodEnd > sonGun) lastPeriodEnd = sonGun; // dönemler örtüşmesin

        var lastPeriodSales = await baseQuery
            .Where(o => o.OrderDate >= lastPeriodStart && o.OrderDate < Helpers.TarihAraligi.GunSonuHaricKesim(lastPeriodEnd))
            .SumAsync(o => o.TotalAmount);

        TotalSales = totalSales;
        // For example, 120 this period against 100 before gives (120 - 100) / 100 * 100 = 20.
        SalesGrowth = lastPeriodSales > 0
            ? ((totalSales - lastPeriodSales) / lastPeriodSales) * 100
            : 0;

        // Kıyas metni
        KiyasMetni = $"{KiyasEtiketi(SelectedPeriod)} ({lastPeriodStart:dd.MM} – {lastPeriodEnd:dd.MM})";

        // Reuses baseQuery and the same date range as TotalSales, so counts and sums use one
        // filter for cancelled, inactive and deleted orders.
        TotalOrders = await baseQuery
            .Where(o => o.OrderDate >= startDate && o.OrderDate < bitisHaric)
            .CountAsync();

        // Pending means Draft or Confirmed among this period's non-cancelled orders.
        PendingOrders = await baseQuery
            .Where(o => o.OrderDate >= startDate && o.OrderDate < bitisHaric)
            .Where(o => o.Status == CYRIVIA.Domain.Enums.OrderStatus.Draft || o.Status == CYRIVIA.Domain.Enums.OrderStatus.Confirmed)
            .CountAsync();
    }

    /// <summary>Dönem adını, bir önceki eşdeğer döneme göre anlaşılır bir kıyas
    /// ifadesine çevirir.</summary>
    private static string KiyasEtiketi(string period) => period switch
    {
        "Bugun" => "düne göre",
        "Bu Hafta" => "geçen haftaya göre",
        "Bu Ay" => "geçen aya göre",
        "Bu Ceyrek" => "geçen çeyreğe göre",
        "Bu Yil" => "geçen yıla göre",
        _ => "geçen döneme göre"
    };

    private async Task LoadCustomerMetricsAsync(CyriviaDbContext context, DateTime startDate)
    {
        // Counts only top-level partners (no parent customer) that are not suppliers.
        ActiveCustomers = await context.BusinessPartners
            .Where(bp => bp.IsActive && !bp.IsDeleted && bp.ParentCustomerId == null && bp.PartnerType != BusinessPartnerType.Supplier)
            .CountAsync();

        // New customers have the same filters as above plus a creation date on or after the period
        // start, with no upper bound.
        NewCustomers = await context.BusinessPartners
            .Where(bp => bp.IsActive && !bp.IsDeleted && bp.ParentCustomerId == null && bp.PartnerType != BusinessPartnerType.Supplier && bp.CreatedDate >= startDate)
            .CountAsync();
    }

    private async Task LoadCollectionMetricsAsync(CyriviaDbContext context)
    {
        // "Vadesi Geçmiş" tutarı, Alacak Yaslandırma hesabıyla aynı yöntemle,
        // dönemden bağımsız olarak tüm bakiye üzerinden hesaplanır.
        var receivables = await CYRIVIA.Desktop.Services.Accounting.AlacakYaslandirmaHesabi.HesaplaAsync(context, false);

        // Negative balances are clamped to zero so they cannot offset other customers' debt. For
        // example, balances of 100 and -40 give 100, not 60.
        var totalReceivable = receivables.Sum(r => Math.Max(r.Total, 0m));
        OverdueAmount = receivables.Sum(r => Math.Max(r.Overdue, 0m));

        // For example, 1000 receivable with 250 overdue gives (1000 - 250) / 1000 * 100 = 75.
        CollectionRate = totalReceivable > 0
            ? ((totalReceivable - OverdueAmount) / totalReceivable) * 100
            : 100;
    }

    private async Task LoadProductionMetricsAsync(CyriviaDbContext context, DateTime startDate)
    {
        // Orders are selected only by planned start on or after startDate, and are loaded into
        // memory for the in-memory sums and averages below.
        var orders = await context.Set<ProductionOrder>()
            .Where(po => po.PlannedStartDate >= startDate)
            .ToListAsync();

        // The quantity is the planned total, not the actual total. In the efficiency average, a
        // missing actual quantity counts as 0. For example, 90 of 100 and none of 50 give (90 + 0)
        // / 2 = 45.
        ProductionQuantity = orders.Sum(po => po.PlannedQuantity);

        // Üretim verimliliği: gerçek çıkan / planlanan.
        ProductionEfficiency = orders.Any(po => po.PlannedQuantity > 0)
            ? orders.Where(po => po.PlannedQuantity > 0)
                    .Average(po => (po.ActualQuantity ?? 0) / po.PlannedQuantity * 100)
            : 85; // varsayılan
    }

    private async Task LoadStockMetricsAsync(CyriviaDbContext context)
    {
        // Only lots with positive quantity are loaded, so empty or negative lots affect neither
        // value nor low-stock counts.
        var lots = await context.Set<CYRIVIA.Domain.Entities.Warehouse.InventoryLot>()
            .Where(l => l.Quantity > 0)
            .ToListAsync();

        // A lot without a unit cost contributes zero value but still counts toward its product's
        // quantity.
        StockValue = lots.Sum(l => l.Quantity * (l.UnitCost ?? 0));

        var stockCounts = lots
            .GroupBy(l => l.ProductId)
            .Select(g => new { ProductId = g.Key, TotalQty = g.Sum(l => l.Quantity) })
            .ToList();

        LowStockItems = stockCounts.Count(ps => ps.TotalQty < 10);
    }

    private async Task LoadExpiryMetricsAsync(CyriviaDbContext context)
    {
        // Son kullanma tarihi 30 gün içinde dolacak lotlar = uyarı; tarihi geçmiş olanlar = süresi dolmuş.
        var today = DateTime.Today;
        // The warning window ends 30 days after today, inclusive.
        var warningDate = today.AddDays(30);
        var lots = await context.Set<CYRIVIA.Domain.Entities.Warehouse.InventoryLot>()
            .Where(l => l.Quantity > 0 && l.ExpiryDate.HasValue)
            .ToListAsync();

        // An alert is a date strictly after today and up to the warning date. Expired is today or
        // earlier, so the two counts never share a lot.
        ExpiryAlertCount = lots.Count(l => l.ExpiryDate.HasValue && l.ExpiryDate.Value <= warningDate && l.ExpiryDate.Value > today);
        ExpiredCount = lots.Count(l => l.ExpiryDate.HasValue && l.ExpiryDate.Value <= today);
    }

    private async Task LoadEmployeeMetricsAsync(CyriviaDbContext context)
    {
        ActiveEmployees = await context.Employees
            .Where(e => e.IsActive)
            .CountAsync();

        // Counts approved leave covering today. Distinct employee ids ensure that overlapping
        // requests for one person count once.
        OnLeaveCount = await context.Set<CYRIVIA.Domain.Entities.HR.LeaveRequest>()
            .Where(l => l.StartDate <= DateTime.Today && l.EndDate >= DateTime.Today && l.Status == CYRIVIA.Domain.Entities.HR.LeaveStatus.Approved)
            .Select(l => l.EmployeeId)
            .Distinct()
            .CountAsync();
    }

    private async Task LoadTodaySummaryAsync(CyriviaDbContext context, DateTime today)
    {
        // Bugün
        var tomorrow = today.AddDays(1);
        
        // Uses the same order filter as the period metrics, but with a plain [today, tomorrow)
        // range instead of the cut-off helper.
        TodayOrders = await context.Set<CYRIVIA.Domain.Entities.Sales.SalesOrder>()
            .Where(o => o.IsActive && !o.IsDeleted && o.Status != CYRIVIA.Domain.Enums.OrderStatus.Cancelled && o.OrderDate >= today && o.OrderDate < tomorrow)
            .CountAsync();

        TodaySales = await context.Set<CYRIVIA.Domain.Entities.Sales.SalesOrder>()
            .Where(o => o.IsActive && !o.IsDeleted && o.Status != CYRIVIA.Domain.Enums.OrderStatus.Cancelled && o.OrderDate >= today && o.OrderDate < tomorrow)
            .SumAsync(o => o.TotalAmount);

        TodayDeliveries = await context.Set<CYRIVIA.Domain.Entities.Sales.DeliveryNote>()
            .Where(d => d.DeliveryDate >= today && d.DeliveryDate < tomorrow)
            .CountAsync();

        // Sums actual output of orders planned to start today, with a missing actual quantity
        // treated as 0.
        TodayProduction = await context.Set<ProductionOrder>()
            .Where(po => po.PlannedStartDate >= today && po.PlannedStartDate < tomorrow)
            .SumAsync(po => po.ActualQuantity ?? 0);

        // Only confirmed, non-deleted collection receipts count. The ?? 0 turns a null sum into
        // zero.
        TodayCollection = await context.Set<CYRIVIA.Domain.Entities.Finance.PaymentReceipt>()
            .Where(p => !p.IsDeleted && p.ReceiptType == CYRIVIA.Domain.Entities.Finance.PaymentReceiptType.Collection && p.Status == CYRIVIA.Domain.Entities.Finance.PaymentReceiptStatus.Confirmed && p.ReceiptDate >= today && p.ReceiptDate < tomorrow)
            .SumAsync(p => p.AmountInLocalCurrency) ?? 0;
    }

    private async Task LoadRecentOrdersAsync(CyriviaDbContext context)
    {
        // Takes the ten latest orders by date with no status or deletion filter, so cancelled
        // orders can appear here. No tracking is needed because the results are only read.
        var orders = await context.Set<CYRIVIA.Domain.Entities.Sales.SalesOrder>()
            .Include(o => o.Customer)
            .OrderByDescending(o => o.OrderDate)
            .Take(10)
            .AsNoTracking()
            .ToListAsync();

        // An order with no loaded customer shows "Bilinmiyor".
        var dtos = orders.Select(o => new RecentOrderDto
        {
            OrderNumber = o.OrderNumber,
            CustomerName = o.Customer?.CompanyName ?? "Bilinmiyor",
            TotalAmount = o.TotalAmount,
            OrderDate = o.OrderDate,
            Status = GetStatusText(o.Status)
        }).ToList();

        // The existing collection is cleared and refilled rather than replaced, so bound views
        // receive change notifications from it.
        RecentOrders.Clear();
        foreach (var dto in dtos)
            RecentOrders.Add(dto);
        OnPropertyChanged(nameof(RecentOrders));
    }

    private static string GetStatusText(CYRIVIA.Domain.Enums.OrderStatus status)
        => CYRIVIA.Domain.Terminology.SalesOrderStatusText.Coz(status);

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Unlike the period setter, this command awaits the load.
        await LoadDataAsync();
    }

    [RelayCommand]
    private void QuickNewOrder()
    {
    }

    [RelayCommand]
    private void QuickNewCustomer()
    {
    }

    [RelayCommand]
    private void QuickStock()
    {
    }

    [RelayCommand]
    private void QuickProduction()
    {
    }

    [RelayCommand]
    private void QuickReports()
    {
    }

    [RelayCommand]
    private void QuickSettings()
    {
    }
}

/// <summary>Son siparişler listesinin satırı.</summary>
public class RecentOrderDto
{
    /// <summary>
    /// Rows are filled only by LoadRecentOrdersAsync. Status holds display text produced by
    /// GetStatusText, not the enum value.
    /// </summary>
    public string OrderNumber { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public decimal TotalAmount { get; set; }
    public DateTime OrderDate { get; set; }
    public string Status { get; set; } = string.Empty;
}
