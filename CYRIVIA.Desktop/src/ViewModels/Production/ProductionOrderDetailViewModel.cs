/*
 * Shows one production order with its lines, batches, routing steps, outputs and linked packaging
 * orders, and runs its state changes. InitializeAsync loads the header, lines and batches in one
 * query, and the steps, outputs and packaging orders in separate queries on the same context.
 * Release, start and cancel go to IProductionOrderService, and completion goes to
 * IProductionCompletionService with default locations from TamamlamaOntanimlariAsync. All four
 * pass through RunAsync, which reports the Result and reloads the page on success.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Helpers;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>Üretim emri detayı: başlık, satırlar, partiler, adımlar, çıktılar; durum işlemleri.</summary>
public partial class ProductionOrderDetailViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IProductionOrderService _orderService;
    /// <summary>
    /// May be null; then completion reports a missing service, and edit, lines and back navigation
    /// depend on how SubPageOpener and the MainViewModel lookup treat a null provider.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;

    public override string RequiredPermissionCode => "PROD.ORDERS.VIEW";

    [ObservableProperty] private ProductionOrder? _order;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private ObservableCollection<ProductionOrderLine> _lines = new();
    [ObservableProperty] private ObservableCollection<ProductionBatch> _batches = new();
    [ObservableProperty] private ObservableCollection<UretimAdimVM> _steps = new();
    [ObservableProperty] private ObservableCollection<ProductionOrderOutput> _outputs = new();
    [ObservableProperty] private ObservableCollection<PackagingOrder> _packagingOrders = new();

    public ProductionOrderDetailViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IProductionOrderService orderService, IServiceProvider? serviceProvider = null)
        : base("Üretim Emri Detayı", "Üretim emri bilgileri", "Factory")
    {
        _contextFactory = contextFactory;
        _orderService = orderService;
        _serviceProvider = serviceProvider;
    }

    public async Task InitializeAsync(int productionOrderId)
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            Order = await ctx.ProductionOrders.AsNoTracking()
                .Include(o => o.Product).Include(o => o.Unit).Include(o => o.BOM).Include(o => o.ProductionLine)
                .Include(o => o.Routing).Include(o => o.ProductionGroup)
                .Include(o => o.Lines).ThenInclude(l => l.Product)
                .Include(o => o.Lines).ThenInclude(l => l.Unit)
                .Include(o => o.Batches)
                .FirstOrDefaultAsync(o => o.Id == productionOrderId);
            // If the order is not found, the collections keep what an earlier load put there.
            if (Order == null) { SetError("Üretim emri bulunamadı."); return; }
            PageTitle = $"Üretim Emri {Order.OrderNumber}";
            StatusText = EnumHelper.GetDescription(Order.Status);
            // Soft-deleted lines and batches are hidden; lines are sorted by LineNumber and
            // batches by manufacturing date.
            Lines = new ObservableCollection<ProductionOrderLine>(Order.Lines.Where(l => !l.IsDeleted).OrderBy(l => l.LineNumber));
            Batches = new ObservableCollection<ProductionBatch>(Order.Batches.Where(b => !b.IsDeleted).OrderBy(b => b.ManufacturingDate));
            // Steps are sorted by Sequence and each one is wrapped in an UretimAdimVM for display.
            Steps = new ObservableCollection<UretimAdimVM>((await ctx.ProductionOrderSteps.AsNoTracking()
                .Where(s => s.ProductionOrderId == productionOrderId && !s.IsDeleted).OrderBy(s => s.Sequence).ToListAsync())
                .Select(s => new UretimAdimVM(s)));
            Outputs = new ObservableCollection<ProductionOrderOutput>(await ctx.ProductionOrderOutputs.AsNoTracking()
                .Include(o => o.Product).Include(o => o.Unit).Where(o => o.ProductionOrderId == productionOrderId).ToListAsync());
            // Packaging orders created from this order, without soft-deleted ones, sorted by order
            // number.
            PackagingOrders = new ObservableCollection<PackagingOrder>(await ctx.PackagingOrders.AsNoTracking()
                .Where(p => p.ProductionOrderId == productionOrderId && !p.IsDeleted).OrderBy(p => p.OrderNumber).ToListAsync());
        }
        catch (Exception ex)
        {
            SetError($"Emir yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private Task ReleaseAsync() => RunAsync(id => _orderService.ReleaseOrderAsync(id), "Emir serbest bırakıldı.");

    [RelayCommand]
    private Task StartAsync() => RunAsync(id => _orderService.StartOrderAsync(id), "Emir başlatıldı.");

    /// <summary>
    /// Listedeki tamamlama penceresinin yolu (IProductionCompletionService), onun öntanımlarıyla:
    /// hammadde ana depodan düşer, mamul üretim ara deposunun ilk lokasyonuna girer.
    /// </summary>
    [RelayCommand]
    private async Task CompleteAsync()
    {
        if (Order == null) return;
        // The check uses the loaded snapshot's status; only an order in progress gets past it.
        if (Order.Status != ProductionStatus.InProgress) { SetError("Sadece devam eden emirler tamamlanabilir!"); return; }
        // The completion service is resolved when needed; a missing provider and a missing
        // registration give the same error.
        if (_serviceProvider?.GetService(typeof(IProductionCompletionService)) is not IProductionCompletionService tamamla) { SetError("Tamamlama servisi kayıtlı değil."); return; }
        var (kaynak, hedef) = await TamamlamaOntanimlariAsync(_contextFactory, Order.ProductionLineId);
        // Completion is blocked if either default is missing. The source is missing when no
        // warehouse is active, and the target when the resolved warehouse has no active location.
        if (kaynak == null || hedef == null) { SetError("Tanımlı üretim ara deposu yok. Önce Depolar'dan sanal/üretim ara deposu (örn. URT-ARA) oluşturun."); return; }
        // The actual quantity is used when recorded, otherwise the planned one. For example,
        // planned 500 with actual null gives 500; with actual 480 it gives 480.
        var miktar = Order.ActualQuantity ?? Order.PlannedQuantity;
        await RunAsync(async id => await tamamla.CompleteOrderAsync(id, miktar, kaynak.Value, hedef.Value), "Emir tamamlandı.");
    }

    /// <summary>Tamamlamanın öntanımlı kaynak deposu (ana depo önce) ve hedef lokasyonu (üretim ara deposunun ilki).</summary>
    internal static async Task<(int? Kaynak, int? Hedef)> TamamlamaOntanimlariAsync(IDbContextFactory<CyriviaDbContext> contextFactory, int? productionLineId)
    {
        await using var ctx = await contextFactory.CreateDbContextAsync();
        // Active warehouses are taken with main ones first, then by code, and the first id is
        // used; the result is null when none is active.
        var kaynak = await ctx.Warehouses.Where(w => w.IsActive).OrderByDescending(w => w.IsMainWarehouse).ThenBy(w => w.WarehouseCode).Select(w => (int?)w.Id).FirstOrDefaultAsync();
        var hedefDepo = await ProductionWarehouseResolver.ResolveTargetAsync(ctx, productionLineId);
        // The first active location of the target warehouse, by location code.
        var hedef = await ctx.WarehouseLocations.Where(l => l.IsActive && l.WarehouseId == hedefDepo).OrderBy(l => l.LocationCode).Select(l => (int?)l.Id).FirstOrDefaultAsync();
        return (kaynak, hedef);
    }

    [RelayCommand]
    private Task CancelOrderAsync() => RunAsync(id => _orderService.CancelOrderAsync(id), "Emir iptal edildi.");

    /// <summary>
    /// A failed Result shows its message, or a generic one when that is null, and skips the reload;
    /// a success shows the text and reloads the whole page.
    /// </summary>
    private async Task RunAsync(Func<int, Task<CYRIVIA.Application.Common.Result>> action, string success)
    {
        if (Order == null) return;
        var result = await action(Order.Id);
        if (!result.IsSuccess) { SetError(result.ErrorMessage ?? "İşlem yapılamadı."); return; }
        SetSuccess(success);
        await InitializeAsync(Order.Id);
    }

    [RelayCommand]
    private async Task EditAsync()
    {
        if (Order == null) return;
        // Copied to a local so the sub-page starts with this id even if Order is replaced before
        // its initializer runs.
        var id = Order.Id;
        await SubPageOpener.OpenAsync<CreateEditProductionOrderViewModel>(_serviceProvider, vm => vm.InitializeAsync(id));
    }

    [RelayCommand]
    private async Task OpenLinesAsync()
    {
        if (Order == null) return;
        var id = Order.Id;
        await SubPageOpener.OpenAsync<ProductionOrderLinesViewModel>(_serviceProvider, vm => vm.LoadForOrderAsync(id));
    }

    [RelayCommand]
    private void GoBack() => (_serviceProvider?.GetService(typeof(MainViewModel)) as MainViewModel)?.GoBackToOrNavigate(typeof(ProductionOrdersViewModel));
}
