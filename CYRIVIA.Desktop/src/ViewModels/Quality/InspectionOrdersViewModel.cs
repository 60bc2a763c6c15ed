/*
 * Runs the quality inspection order page on CrudViewModel<InspectionOrder>, supplying the query,
 * search filter, default order, new-entity defaults, cloning and validation as overrides. Product
 * and unit lookups are loaded once before the first list load. Selecting an order loads its detail
 * rows into SelectedDetails. StartInspectionAsync hands the selected order to the quality gate
 * service and then reloads.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.Quality;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.ViewModels.MDM;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Quality;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Quality;

/// <summary>Kalite muayene emirleri: liste, ekle/düzenle, parametre sonuçları, başlatma.</summary>
public partial class InspectionOrdersViewModel : CrudViewModel<InspectionOrder>
{
    /// <summary>
    /// Both services are optional constructor arguments; without the quality gate service, starting
    /// an inspection does nothing.
    /// </summary>
    private readonly IQualityGateService? _qualityGateService;
    private readonly IAuthService? _authService;

    public override string RequiredPermissionCode => "QC.ORDERS.VIEW";

    public List<EnumDisplayItem<InspectionOrderType>> TypeOptions => EnumHelper.GetDisplayItems<InspectionOrderType>();
    public List<EnumDisplayItem<InspectionOrderStatus>> StatusOptions => EnumHelper.GetDisplayItems<InspectionOrderStatus>();

    [ObservableProperty] private ObservableCollection<Product> _products = new();
    [ObservableProperty] private ObservableCollection<Unit> _units = new();
    [ObservableProperty] private ObservableCollection<InspectionOrderDetail> _selectedDetails = new();

    public InspectionOrdersViewModel(IDbContextFactory<CyriviaDbContext> contextFactory,
        IQualityGateService? qualityGateService = null, IAuthService? authService = null)
        : base(contextFactory, "Muayene Emirleri", "Kalite muayene emirleri ve planlaması", "ClipboardList")
    {
        _qualityGateService = qualityGateService;
        _authService = authService;
    }

    protected override async Task LoadDataAsync()
    {
        // Lookups load only while Products is empty, so they are fetched once per view model;
        // Units is refreshed only together with Products.
        if (Products.Count == 0)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            Products = new ObservableCollection<Product>(await context.Products.AsNoTracking().Where(p => p.IsActive).OrderBy(p => p.ProductName).ToListAsync());
            Units = new ObservableCollection<Unit>(await context.Units.AsNoTracking().Where(u => u.IsActive).OrderBy(u => u.UnitCode).ToListAsync());
        }
        await base.LoadDataAsync();
        IsDataInitialized = true;
    }

    /// <summary>
    /// A null selection clears the details; otherwise the non-deleted detail rows of that order are
    /// read in Sequence order from a fresh context.
    /// </summary>
    protected override async void OnSelectedItemChangedVirtual(InspectionOrder? value)
    {
        if (value == null) { SelectedDetails = new(); return; }
        await using var context = await _contextFactory.CreateDbContextAsync();
        SelectedDetails = new ObservableCollection<InspectionOrderDetail>(await context.Set<InspectionOrderDetail>().AsNoTracking()
            .Where(d => d.InspectionOrderId == value.Id && !d.IsDeleted).OrderBy(d => d.Sequence).ToListAsync());
    }

    /// <summary>Seçili emri muayeneye alır (kalite kapısı servisi).</summary>
    [RelayCommand]
    private async Task StartInspectionAsync()
    {
        if (SelectedItem == null || _qualityGateService == null) return;
        // With no auth service or no current user, the user id passed is 0.
        var result = await _qualityGateService.StartInspectionAsync(SelectedItem.Id, _authService?.CurrentUser?.Id ?? 0);
        // A failed result leaves the list as it is and shows the service's message, or a fallback
        // when there is none.
        if (!result.IsSuccess) { SetError(result.ErrorMessage ?? "Muayene başlatılamadı."); return; }
        await LoadDataAsync();
    }

    /// <summary>
    /// Soft-deleted orders never appear; Product and Unit are included for display and for the
    /// product-name search.
    /// </summary>
    protected override IQueryable<InspectionOrder> GetBaseQuery(CyriviaDbContext context)
        => context.InspectionOrders.AsNoTracking().Include(o => o.Product).Include(o => o.Unit).Where(o => !o.IsDeleted);

    /// <summary>
    /// Matches the raw search text in the order number, the lot number or the product name; the
    /// null checks skip orders without a lot or a named product.
    /// </summary>
    protected override IQueryable<InspectionOrder> ApplySearchFilter(IQueryable<InspectionOrder> query, string searchText)
        => query.Where(o => o.OrderNumber.Contains(searchText) || (o.LotNumber != null && o.LotNumber.Contains(searchText))
                            || (o.Product != null && o.Product.ProductName != null && o.Product.ProductName.Contains(searchText)));

    protected override System.Linq.Expressions.Expression<Func<InspectionOrder, object>> GetDefaultOrderExpression() => o => o.OrderNumber;

    /// <summary>
    /// New orders default to an incoming inspection dated today, numbered from the local clock to
    /// the second.
    /// </summary>
    protected override InspectionOrder CreateNewEntity() => new()
    {
        OrderNumber = $"IO-{DateTime.Now:yyyyMMddHHmmss}",
        Type = InspectionOrderType.Incoming,
        OrderDate = DateTime.Today
    };

    protected override InspectionOrder CloneEntity(InspectionOrder source) => MdmLookups.ScalarCopy(source);

    protected override bool ValidateEntity(InspectionOrder entity)
    {
        // An id of 0 or less means no product or unit has been chosen.
        if (string.IsNullOrWhiteSpace(entity.OrderNumber) || entity.ProductId <= 0 || entity.UnitId <= 0)
        {
            SetError("Emir no, ürün ve birim zorunludur.");
            return false;
        }
        return true;
    }
}
