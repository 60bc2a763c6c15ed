/*
 * Loads one packaging order as a read-only snapshot and runs its release, start and cancel
 * actions. The snapshot includes the source product, unit and warehouse, the production order,
 * line, shift, BOM and order lines. Each action calls the packaging order service through RunAsync
 * with the loaded order's id, reports the returned Result, and on success reloads the whole order
 * so Order, StatusText and Lines show the new state. Navigation to the line editor and back to the
 * list goes through MainViewModel, taken from the optional service provider. InitializeAsync must
 * run first, because every command returns early while Order is null.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>Paketleme emri detayı: başlık, kaynak, satırlar, maliyet; serbest bırak/başlat/iptal.</summary>
public partial class PackagingOrderDetailViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IPackagingOrderService _packagingOrderService;
    /// <summary>
    /// May be null; then OpenLinesAsync and GoBack do nothing, without any message.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;

    public override string RequiredPermissionCode => "PROD.PACKAGING.VIEW";

    [ObservableProperty] private PackagingOrder? _order;
    [ObservableProperty] private ObservableCollection<PackagingOrderLine> _lines = new();
    [ObservableProperty] private string _statusText = string.Empty;

    public PackagingOrderDetailViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IPackagingOrderService packagingOrderService, IServiceProvider? serviceProvider = null)
        : base("Paketleme Emri Detayı", "Paketleme emri bilgileri ve satırları", "PackageVariant")
    {
        _contextFactory = contextFactory;
        _packagingOrderService = packagingOrderService;
        _serviceProvider = serviceProvider;
    }

    public async Task InitializeAsync(int packagingOrderId)
    {
        try
        {
            IsLoading = true;
            ClearError();
            // A new short-lived context is created for each load, and AsNoTracking leaves the
            // loaded entities detached, so nothing changed on them is saved from this page.
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            Order = await ctx.PackagingOrders.AsNoTracking()
                .Include(o => o.SourceProduct).Include(o => o.SourceUnit).Include(o => o.SourceWarehouse)
                .Include(o => o.ProductionOrder).Include(o => o.ProductionLine).Include(o => o.Shift).Include(o => o.BOM)
                .Include(o => o.Lines).ThenInclude(l => l.TargetProduct)
                .Include(o => o.Lines).ThenInclude(l => l.Unit)
                .FirstOrDefaultAsync(o => o.Id == packagingOrderId);
            // If the id is not found, Order stays null, so every later command is a no-op, while
            // Lines and StatusText keep what an earlier load put there.
            if (Order == null) { SetError("Paketleme emri bulunamadı."); return; }
            PageTitle = $"Paketleme Emri {Order.OrderNumber}";
            StatusText = EnumHelper.GetDescription(Order.Status);
            // Soft-deleted lines are hidden and the rest are sorted by LineNumber; the collection
            // is replaced rather than edited, so bindings get one change notification.
            Lines = new ObservableCollection<PackagingOrderLine>(Order.Lines.Where(l => !l.IsDeleted).OrderBy(l => l.LineNumber));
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
    private Task ReleaseAsync() => RunAsync(id => _packagingOrderService.ReleaseAsync(id), "Emir serbest bırakıldı.");

    [RelayCommand]
    private Task StartAsync() => RunAsync(id => _packagingOrderService.StartAsync(id), "Emir başlatıldı.");

    [RelayCommand]
    private Task CancelOrderAsync() => RunAsync(id => _packagingOrderService.CancelAsync(id), "Emir iptal edildi.");

    /// <summary>
    /// A failed Result shows its own message, or a generic one when that is null, and skips the
    /// reload; a successful one shows the success text and then reloads the order by its id.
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
    private async Task OpenLinesAsync()
    {
        // The pattern check covers both a missing provider and a provider with no MainViewModel
        // registered; in either case nothing happens.
        if (Order == null || _serviceProvider?.GetService(typeof(MainViewModel)) is not MainViewModel main) return;
        await main.NavigateToPackagingOrderLines(Order.Id);
    }

    [RelayCommand]
    private void GoBack() => (_serviceProvider?.GetService(typeof(MainViewModel)) as MainViewModel)?.GoBackToOrNavigate(typeof(PackagingOrdersViewModel));
}
