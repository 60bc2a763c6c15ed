/*
 * Gathers counts and money totals from the database context for a desktop dashboard and exposes
 * them as bindable properties. It also fills three short lists: lots nearing expiry, the latest
 * stock movements and upcoming tasks. The constructor starts LoadDashboardData without waiting for
 * it. That method runs each query in turn on the one shared context, then calls the three list
 * loaders in order. Each list loader replaces its whole collection at the end instead of editing
 * it, while the commands either navigate to fuller screens by route name or rerun the whole load.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.ViewModels;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels;

/// <summary>
/// Dashboard ViewModel with KPIs and recent activities
/// </summary>
public partial class DashboardViewModel : BaseViewModel
{
    /// <summary>
    /// Shared by every query in the class. The queries are awaited one at a time because an EF Core
    /// context does not allow overlapping operations on the same instance.
    /// </summary>
    private readonly CyriviaDbContext _context;
    private readonly INavigationService _navigationService;

    /// <summary>
    /// Each [ObservableProperty] field gets a generated public property that raises change
    /// notifications, and the view binds to those properties. Setting the property, not the field,
    /// is what updates the screen.
    /// </summary>
    [ObservableProperty]
    private int _totalProducts;

    [ObservableProperty]
    private int _totalCustomers;

    [ObservableProperty]
    private int _totalSuppliers;

    [ObservableProperty]
    private int _expiryAlertCount;

    [ObservableProperty]
    private int _lowStockCount;

    [ObservableProperty]
    private int _pendingOrdersCount;

    [ObservableProperty]
    private int _totalWarehouses;

    // Finance Dashboard
    [ObservableProperty]
    private int _pendingPosCount;

    [ObservableProperty]
    private int _overduePosCount;

    // Sales Dashboard
    [ObservableProperty]
    private int _todaySalesOrders;

    [ObservableProperty]
    private decimal _todaySalesTotal;

    // Production Dashboard
    [ObservableProperty]
    private int _activeProductionOrders;

    [ObservableProperty]
    private int _pendingPurchaseOrders;

    // HR Dashboard
    [ObservableProperty]
    private int _activeEmployees;

    [ObservableProperty]
    private int _pendingLeaveRequests;

    // Maintenance Dashboard
    [ObservableProperty]
    private int _openWorkOrders;

    // Quality Dashboard
    [ObservableProperty]
    private int _pendingQualityInspections;

    // Extended Stats
    [ObservableProperty]
    private decimal _monthlySalesTotal;

    [ObservableProperty]
    private int _monthlySalesCount;

    [ObservableProperty]
    private decimal _monthlyPurchaseTotal;

    /// <summary>
    /// The collections start empty so bindings have something to show before loading finishes. They
    /// are later swapped for new instances rather than cleared and refilled.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ExpiryAlertItem> _expiryAlerts = [];

    [ObservableProperty]
    private ObservableCollection<RecentTransactionItem> _recentTransactions = [];

    [ObservableProperty]
    private ObservableCollection<UpcomingTaskItem> _upcomingTasks = [];

    public DashboardViewModel(CyriviaDbContext context, INavigationService navigationService)
    {
        _context = context;
        _navigationService = navigationService;
        Title = "Dashboard";
        // Not awaited, so the constructor returns at once. The view first shows zeros and empty
        // lists, and the properties fill in as each query completes.
        LoadDashboardData();
    }

    /// <summary>
    /// Declared async void so the constructor and the refresh command can start it. Every exception
    /// is caught inside, since no caller can observe it. If one query throws, the later queries are
    /// skipped and values already set stay on screen.
    /// </summary>
    private async void LoadDashboardData()
    {
        try
        {
            IsLoading = true;

            // Load KPIs
            TotalProducts = await _context.Products.CountAsync(p => p.IsActive && !p.IsDeleted);
            // Only top-level customers are counted, so a partner with a ParentCustomerId is left
            // out. Suppliers on the next line have no such filter.
            TotalCustomers = await _context.BusinessPartners.CountAsync(bp => bp.IsActive && !bp.IsDeleted && bp.PartnerType == BusinessPartnerType.Customer && bp.ParentCustomerId == null);
            TotalSuppliers = await _context.BusinessPartners.CountAsync(bp => bp.IsActive && !bp.IsDeleted && bp.PartnerType == BusinessPartnerType.Supplier);
            TotalWarehouses = await _context.Warehouses.CountAsync(w => w.IsActive);

            // Load expiry alert count (lots expiring in 30 days)
            var thirtyDaysLater = DateTime.Today.AddDays(30);
            // The date has no lower bound, so lots already past expiry are counted as long as they
            // still have stock and are neither rejected nor quarantined. This count uses 30 days
            // while the alert list uses 60, so the list can show lots this count excludes.
            ExpiryAlertCount = await _context.InventoryLots
                .CountAsync(il => il.IsActive 
                    && il.AvailableQuantity > 0
                    && il.QualityStatus != QualityStatus.Rejected
                    && il.QualityStatus != QualityStatus.Quarantine
                    && il.ExpiryDate.HasValue 
                    && il.ExpiryDate.Value <= thirtyDaysLater);

            // Load real data
            var today = DateTime.Today;

            // Sales orders today
            var todayOrders = await _context.SalesOrders
                .Where(so => so.IsActive && so.OrderDate.Date == today)
                .ToListAsync();
            // Today's orders are loaded into memory and then counted and summed. With no orders
            // both values are zero.
            TodaySalesOrders = todayOrders.Count;
            TodaySalesTotal = todayOrders.Sum(so => so.TotalAmount);

            // Active production orders
            ActiveProductionOrders = await _context.ProductionOrders
                .CountAsync(po => po.IsActive);

            // Open purchase orders (not yet delivered or cancelled)
            PendingPurchaseOrders = await _context.PurchaseOrders
                .CountAsync(po => po.IsActive && po.Status != OrderStatus.Delivered && po.Status != OrderStatus.Cancelled);

            // Active employees
            ActiveEmployees = await _context.Employees
                .CountAsync(e => e.IsActive);

            // Pending leave requests
            PendingLeaveRequests = await _context.LeaveRequests
                .CountAsync(lr => lr.IsActive && lr.Status == Domain.Entities.HR.LeaveStatus.Pending);

            // Open work orders (maintenance)
            OpenWorkOrders = await _context.WorkOrders
                .CountAsync(wo => wo.IsActive && wo.Status != Domain.Entities.Maintenance.WorkOrderStatus.Completed && wo.Status != Domain.Entities.Maintenance.WorkOrderStatus.Cancelled);

            // Pending quality inspections
            PendingQualityInspections = await _context.QualityInspections
                .CountAsync(qi => qi.IsActive && qi.Status != "COMPLETED" && qi.Status != "CANCELLED");
            
            // PaymentReceipt created but not collected (PlannedValueDate set but IsReconciled false)
            // filter at DB level: Status=Draft, IsReconciled=false, PlannedValueDate!=null and has line with PaymentMethod=PaymentReceiptNote
            var posCandidates = await _context.PaymentReceipts
                .Where(r => r.Status == Domain.Entities.Finance.PaymentReceiptStatus.Draft
                         && r.IsReconciled == false
                         && r.PlannedValueDate != null
                         && r.Lines.Any(l => l.PaymentMethod == Domain.Entities.Finance.PaymentMethod.Pos))
                .Select(r => r.PlannedValueDate)
                .ToListAsync();
            // The pending count is every matching draft receipt. Overdue is the subset whose
            // planned value date is today or earlier: with today the 10th, a date of the 10th or
            // the 9th counts but the 11th does not.
            PendingPosCount = posCandidates.Count;
            OverduePosCount = posCandidates.Count(d => d.HasValue && d.Value.Date <= today);

            // Monthly sales
            var firstDayOfMonth = new DateTime(today.Year, today.Month, 1);
            // The range starts at midnight on the first of the current month and has no upper
            // bound. Any order dated on or after that day is included in the count and the total.
            var monthlyOrders = await _context.SalesOrders
                .Where(so => so.IsActive && so.OrderDate >= firstDayOfMonth)
                .ToListAsync();
            MonthlySalesCount = monthlyOrders.Count;
            MonthlySalesTotal = monthlyOrders.Sum(so => so.TotalAmount);

            // Monthly purchases
            var monthlyPurchases = await _context.PurchaseOrders
                .Where(po => po.IsActive && po.OrderDate >= firstDayOfMonth)
                .ToListAsync();
            // Purchases are summed the same way as sales, but no purchase count is kept.
            MonthlyPurchaseTotal = monthlyPurchases.Sum(po => po.TotalAmount);

            // Load expiry alerts (lots with ExpiryDate set, not rejected, has available stock)
            await LoadExpiryAlerts();

            // Load recent transactions
            await LoadRecentTransactions();

            // Load upcoming tasks
            await LoadUpcomingTasks();
        }
        catch (Exception ex)
        {
            // The error text carries the exception message. IsLoading is cleared in the finally
            // block whether loading succeeded or failed.
            SetError($"Dashboard yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Picks at most 10 lots with stock that expire within 60 days, earliest first. It uses the
    /// same quality filters as the expiry count.
    /// </summary>
    private async Task LoadExpiryAlerts()
    {
        var sixtyDaysLater = DateTime.Today.AddDays(60);
        
        // RemainingDays goes negative for lots already expired. An expiry 5 days from today gives
        // 5, and one 3 days ago gives -3.
        var lots = await _context.InventoryLots
            .Include(il => il.Product)
            .Include(il => il.Warehouse)
            .Where(il => il.IsActive 
                && il.AvailableQuantity > 0 
                && il.QualityStatus != QualityStatus.Rejected
                && il.QualityStatus != QualityStatus.Quarantine
                && il.ExpiryDate.HasValue 
                && il.ExpiryDate.Value <= sixtyDaysLater)
            .OrderBy(il => il.ExpiryDate)
            .Take(10)
            .Select(il => new ExpiryAlertItem
            {
                ProductCode = il.Product.ProductCode,
                ProductName = il.Product.ProductName,
                LotNumber = il.LotNumber,
                Quantity = il.AvailableQuantity,
                ExpiryDate = il.ExpiryDate!.Value,
                WarehouseName = il.Warehouse.WarehouseName,
                RemainingDays = (il.ExpiryDate.Value - DateTime.Today).Days
            })
            .ToListAsync();

        ExpiryAlerts = new ObservableCollection<ExpiryAlertItem>(lots);
    }

    /// <summary>
    /// Takes the 10 most recent inventory transactions of any type or warehouse, newest first.
    /// </summary>
    private async Task LoadRecentTransactions()
    {
        var transactions = await _context.InventoryTransactions
            .Include(it => it.Product)
            .Include(it => it.Warehouse)
            .Include(it => it.Unit)
            .OrderByDescending(it => it.TransactionDate)
            .Take(10)
            .Select(it => new RecentTransactionItem
            {
                TransactionDate = it.TransactionDate,
                ProductCode = it.Product.ProductCode,
                ProductName = it.Product.ProductName,
                TransactionType = GetTransactionTypeName(it.TransactionType),
                Quantity = it.Quantity,
                UnitCode = it.Unit.UnitCode,
                WarehouseName = it.Warehouse.WarehouseName
            })
            .ToListAsync();

        RecentTransactions = new ObservableCollection<RecentTransactionItem>(transactions);
    }

    /// <summary>
    /// Maps a transaction type to its display label and is called inside the final Select, which EF
    /// Core evaluates on the client. Types without a mapping show their enum name.
    /// </summary>
    private static string GetTransactionTypeName(InventoryTransactionType type)
    {
        return type switch
        {
            InventoryTransactionType.Receipt => "Giriş",
            InventoryTransactionType.Issue => "Çıkış",
            InventoryTransactionType.Transfer => "Transfer",
            InventoryTransactionType.Adjustment => "Düzeltme",
            InventoryTransactionType.Production => "Üretim",
            InventoryTransactionType.Consumption => "Tüketim",
            InventoryTransactionType.Return => "İade",
            InventoryTransactionType.Scrap => "Fire",
            _ => type.ToString()
        };
    }

    [RelayCommand]
    private void ViewAllExpiryAlerts()
    {
        // The result of NavigateTo is discarded, so the command returns without waiting for the
        // page to open.
        _ = _navigationService.NavigateTo("ShelfLifeManagement");
    }

    [RelayCommand]
    private void ViewAllTransactions()
    {
        _ = _navigationService.NavigateTo("InventoryTransactions");
    }

    [RelayCommand]
    private async Task RefreshDashboard()
    {
        // Not awaited, so the command finishes at once while loading carries on. IsLoading
        // reflects the progress instead.
        LoadDashboardData();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Builds up to 10 candidates, 5 sales orders and 5 production orders. It sorts them by due
    /// date and keeps the first 8.
    /// </summary>
    private async Task LoadUpcomingTasks()
    {
        var tasks = new List<UpcomingTaskItem>();
        var today = DateTime.Today;
        var nextWeek = today.AddDays(7);

        // Satış siparişleri - son 7 gün
        var salesOrders = await _context.SalesOrders
            .Include(so => so.Customer)
            .Where(so => so.IsActive && so.OrderDate >= today.AddDays(-7))
            .OrderByDescending(so => so.OrderDate)
            .Take(5)
            .ToListAsync();
        
        // A sales order is given a due date three days after its order date: ordered on the 3rd
        // means due on the 6th. Orders from the past week can therefore already be past due. The
        // description falls back to a fixed label when Customer is null.
        foreach (var so in salesOrders)
        {
            tasks.Add(new UpcomingTaskItem
            {
                TaskType = "Satis Siparisi",
                Title = $"#{so.OrderNumber}",
                Description = so.Customer?.CompanyName ?? "Musteri",
                DueDate = so.OrderDate.AddDays(3),
                Priority = "Normal",
                Icon = "CartOutline"
            });
        }

        // Üretim emirleri
        var productionOrders = await _context.ProductionOrders
            .Include(po => po.Product)
            .Where(po => po.IsActive && po.PlannedEndDate >= today && po.PlannedEndDate <= nextWeek)
            .OrderBy(po => po.PlannedEndDate)
            .Take(5)
            .ToListAsync();
        
        // Only production orders planned to end between today and seven days from now are
        // included. Priority is high when the planned end is within two days: with today the 10th,
        // an end on the 12th is high and the 13th is normal.
        foreach (var po in productionOrders)
        {
            tasks.Add(new UpcomingTaskItem
            {
                TaskType = "Uretim Emri",
                Title = $"#{po.OrderNumber}",
                Description = po.Product?.ProductName ?? "Ürün",
                DueDate = po.PlannedEndDate,
                Priority = po.PlannedEndDate <= today.AddDays(2) ? "Yuksek" : "Normal",
                Icon = "FactoryOutline"
            });
        }

        // Sorting merges both sources so the soonest items come first regardless of their type.
        // Anything beyond eight is dropped.
        UpcomingTasks = new ObservableCollection<UpcomingTaskItem>(
            tasks.OrderBy(t => t.DueDate).Take(8));
    }
}
