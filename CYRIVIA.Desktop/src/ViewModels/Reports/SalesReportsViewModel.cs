/*
 * Backs a sales report page. It loads customer and product lists for the filter pickers, then a
 * grid of sales orders and summary figures, all through one database context created per load.
 * LoadDataAsync drives every refresh, and the apply and clear commands both end by calling it. The
 * grid and the totals build on the same filtered order query. Export only raises an event for the
 * view to handle, and only after checking that the grid has rows.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.Reports;

public partial class SalesReportsViewModel : PageViewModel
{
    /// <summary>
    /// Each load creates its own context from this factory rather than keeping one alive between
    /// refreshes.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    [ObservableProperty]
    private ObservableCollection<SalesReportItem> _reportData = new();

    [ObservableProperty]
    private SalesReportItem? _selectedItem;

    [ObservableProperty]
    private DateTime _startDate = Helpers.TarihAraligi.MaliYilBasi();

    [ObservableProperty]
    private DateTime _endDate = Helpers.TarihAraligi.Bugun();

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Null means no customer filter.
    /// </summary>
    [ObservableProperty]
    private int? _selectedCustomerId;

    /// <summary>
    /// Null means no product filter. When set, an order is kept if at least one of its detail lines
    /// has this product.
    /// </summary>
    [ObservableProperty]
    private int? _selectedProductId;

    [ObservableProperty]
    private ObservableCollection<CustomerLookup> _customers = new();

    [ObservableProperty]
    private ObservableCollection<ProductLookup> _products = new();

    [ObservableProperty]
    private decimal _totalSalesAmount;

    [ObservableProperty]
    private int _orderCount;

    [ObservableProperty]
    private decimal _averageOrderValue;

    [ObservableProperty]
    private int _customerCount;

    public SalesReportsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Satis Raporlari", "Satis performansi ve analizi", "ChartAreaspline")
    {
        _contextFactory = contextFactory;
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            // IsLoading is reset in the finally block, so it is cleared even when a query throws.
            IsLoading = true;
            ClearError();

            // One context serves the lookup, report and statistics queries. It is disposed when
            // the method exits, including on error.
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Load customers and products for filters
            var customers = await context.BusinessPartners
                .Where(c => c.IsActive && c.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Customer)
                .Select(c => new
                {
                    c.Id, c.CompanyName, c.PartnerCode,
                    AnaAd = c.ParentCustomer != null ? c.ParentCustomer.CompanyName : null,
                    AnaKod = c.ParentCustomer != null ? c.ParentCustomer.PartnerCode : null
                })
                .AsNoTracking()
                .ToListAsync();
            // A throwaway BusinessPartner is built only to reuse its CariGosterimi text, which
            // combines name, code and parent fields. Sorting happens in memory with the current
            // culture because that text is computed on the client.
            var customerItems = customers
                .Select(c => new CustomerLookup
                {
                    Id = c.Id,
                    Name = new BusinessPartner
                    {
                        CompanyName = c.CompanyName,
                        PartnerCode = c.PartnerCode,
                        SearchParentName = c.AnaAd,
                        SearchParentCode = c.AnaKod,
                    }.CariGosterimi,
                })
                .OrderBy(c => c.Name, StringComparer.CurrentCulture)
                .ToList();
            Helpers.AcilirListe.Tazele(Customers, customerItems, x => x.Id, k => Customers = k);

            var productLookups = await context.Products
                .Where(p => p.IsActive)
                .OrderBy(p => p.ProductCode)
                .Select(p => new CYRIVIA.Desktop.ViewModels.Reports.ProductLookup
                {
                    Id = p.Id,
                    Code = p.ProductCode,
                    Name = p.ProductName
                })
                .AsNoTracking()
                .ToListAsync();
            Helpers.AcilirListe.Tazele(Products, productLookups, x => x.Id, k => Products = k);

            // Load sales data
            await LoadReportDataAsync(context);

            // Calculate statistics
            await LoadStatisticsAsync(context);
        }
        catch (Exception ex)
        {
            // Lists replaced before the failing step keep their new contents. For example, the
            // customer list may already be refreshed when the product query throws.
            SetError($"Veriler yuklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadReportDataAsync(CyriviaDbContext context)
    {
        var query = FiltreliSatisSiparisleri(context);

        // Newest orders come first. ItemCount counts detail lines, not quantities, and Status is
        // the enum member's name.
        var orders = await query
            .OrderByDescending(s => s.OrderDate)
            .Select(s => new SalesReportItem
            {
                OrderDate = s.OrderDate,
                OrderNumber = s.OrderNumber,
                CustomerCode = s.Customer!.PartnerCode ?? "",
                CustomerName = s.Customer.CompanyName ?? "",
                ParentName = s.Customer.ParentCustomer != null ? s.Customer.ParentCustomer.CompanyName : null,
                ParentCode = s.Customer.ParentCustomer != null ? s.Customer.ParentCustomer.PartnerCode : null,
                TotalAmount = s.TotalAmount,
                ItemCount = s.Details.Count,
                Status = s.Status.ToString()
            })
            .ToListAsync();

        // The grid collection is replaced as a whole, not edited in place.
        ReportData = new ObservableCollection<SalesReportItem>(orders);
    }

    private async Task LoadStatisticsAsync(CyriviaDbContext context)
    {
        // The totals use the report list's date, customer, product and search filters, so they
        // cover the same orders the grid shows.
        var query = FiltreliSatisSiparisleri(context);

        // Each figure is a separate database query over the same filtered set.
        TotalSalesAmount = await query.SumAsync(s => s.TotalAmount);
        OrderCount = await query.CountAsync();
        // For example, a total of 1500 over 4 orders gives 375. Zero orders gives 0 instead of a
        // division by zero.
        AverageOrderValue = OrderCount > 0 ? TotalSalesAmount / OrderCount : 0;

        // Counts distinct customers among the matching orders, not all active customers.
        CustomerCount = await query
            .Select(s => s.CustomerId)
            .Distinct()
            .CountAsync();
    }

    [RelayCommand]
    public async Task ApplyFiltersAsync()
    {
        // Rerunning the full load also refreshes the customer and product lists.
        await LoadDataAsync();
    }

    [RelayCommand]
    public async Task ClearFiltersAsync()
    {
        // Filters are reset to the same defaults the fields start with, then the data is reloaded.
        StartDate = Helpers.TarihAraligi.MaliYilBasi();
        EndDate = Helpers.TarihAraligi.Bugun();
        SelectedCustomerId = null;
        SelectedProductId = null;
        SearchText = string.Empty;
        await LoadDataAsync();
    }

    /// <summary>
    /// The view subscribes and writes the file; the view model only signals the request.
    /// </summary>
    public event Action? ExportToExcelRequested;

    [RelayCommand]
    public async Task ExportToExcelAsync()
    {
        // An empty grid produces an error message instead of an export.
        if (ReportData.Count == 0)
        {
            SetError("Dışa aktarılacak veri yok — önce raporu listeleyin.");
            return;
        }
        ExportToExcelRequested?.Invoke();
        // Completes synchronously; the await only keeps the async Task signature.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Code the base page uses to check access to this report.
    /// </summary>
    public override string RequiredPermissionCode => "RPT.SALES.VIEW";

    /// <summary>Raporun kaynağı: silinmemiş, iptal edilmemiş satış siparişleri.</summary>
    private IQueryable<SalesOrder> FiltreliSatisSiparisleri(CyriviaDbContext context)
    {
        // The upper bound is EndDate plus one day, exclusive, so orders at any time on the end
        // date are kept; an order stamped exactly midnight of the following day is excluded.
        var query = BaglamyaGoreSatisSiparisleri(context)
            .Where(s => s.OrderDate >= StartDate && s.OrderDate < EndDate.AddDays(1));

        // Each optional filter narrows the query further, so all active filters must match.
        if (SelectedCustomerId.HasValue)
        {
            query = query.Where(s => s.CustomerId == SelectedCustomerId.Value);
        }

        if (SelectedProductId.HasValue)
        {
            query = query.Where(s => s.Details.Any(i => i.ProductId == SelectedProductId.Value));
        }

        // Whitespace-only text counts as no search.
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // Matches on order number or customer company name. Orders whose customer has a null
            // company name can match only by order number.
            query = query.Where(s =>
                s.OrderNumber.Contains(SearchText) ||
                (s.Customer!.CompanyName != null && s.Customer.CompanyName.Contains(SearchText)));
        }

        return query;
    }

    /// <summary>
    /// Base set for every report query: excludes soft-deleted and cancelled orders, read without
    /// change tracking.
    /// </summary>
    private static IQueryable<SalesOrder> BaglamyaGoreSatisSiparisleri(CyriviaDbContext context)
        => context.SalesOrders.AsNoTracking().Where(s => !s.IsDeleted && s.Status != CYRIVIA.Domain.Enums.OrderStatus.Cancelled);
}
