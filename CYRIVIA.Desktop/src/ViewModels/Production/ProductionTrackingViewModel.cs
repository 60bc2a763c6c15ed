/*
 * Drives the production tracking page: it loads released and in-progress orders, and choosing one
 * loads that order's steps through a change hook. Step commands read the selected step again in
 * their own context, stamp the start or completion time and the current user, save, and reload the
 * steps. Starting and completing a whole order go through services, and each success reloads the
 * orders, which keeps the selection only while that order is still active. Every query opens a
 * short-lived context from the factory and reads without tracking, except the step update, which
 * must track the row to save it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>
/// Üretim takip ve devir: serbest bırakılmış / işlemdeki emirler, seçili emrin adımları; adım
/// başlat/bitir (zaman damgası ve kullanıcı), emri başlat (üretim emri servisi) / tamamla (tamamlama servisi).
/// </summary>
public partial class ProductionTrackingViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IProductionOrderService _orderService;
    /// <summary>
    /// Optional; without it StartedBy and CompletedBy are written as null.
    /// </summary>
    private readonly IAuthService? _authService;
    /// <summary>
    /// Optional; CompleteOrderAsync resolves the completion service from it on each call and
    /// reports an error when either is absent.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;

    public override string RequiredPermissionCode => "PROD.ORDERS.VIEW";

    [ObservableProperty] private ObservableCollection<ProductionOrder> _activeOrders = new();
    [ObservableProperty] private ProductionOrder? _selectedOrder;
    [ObservableProperty] private ObservableCollection<UretimAdimVM> _steps = new();
    [ObservableProperty] private UretimAdimVM? _selectedStep;
    [ObservableProperty] private int _releasedCount;
    [ObservableProperty] private int _inProgressCount;
    /// <summary>
    /// Quantity handed to the completion service; it is seeded from the selected order and can be
    /// edited before completing.
    /// </summary>
    [ObservableProperty] private decimal? _completedQuantity;

    public ProductionTrackingViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IProductionOrderService orderService, IAuthService? authService = null, IServiceProvider? serviceProvider = null)
        : base("Takip & Devir", "Üretim takip ve vardiya devir işlemleri", "ProgressCheck")
    {
        _contextFactory = contextFactory;
        _orderService = orderService;
        _authService = authService;
        _serviceProvider = serviceProvider;
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // Taken before ActiveOrders is replaced, so the same order can be selected again by id
            // after the reload.
            var selectedId = SelectedOrder?.Id;
            ActiveOrders = new ObservableCollection<ProductionOrder>(await ctx.ProductionOrders.AsNoTracking()
                .Include(o => o.Product).Include(o => o.Unit).Include(o => o.ProductionLine)
                .Where(o => !o.IsDeleted && (o.Status == ProductionStatus.Released || o.Status == ProductionStatus.InProgress))
                .OrderBy(o => o.PlannedStartDate).ThenBy(o => o.Priority).ToListAsync());
            ReleasedCount = ActiveOrders.Count(o => o.Status == ProductionStatus.Released);
            InProgressCount = ActiveOrders.Count(o => o.Status == ProductionStatus.InProgress);
            // If the order has left Released and InProgress, for example after completion, this
            // yields null, which clears the steps through OnSelectedOrderChanged.
            SelectedOrder = ActiveOrders.FirstOrDefault(o => o.Id == selectedId);
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError($"Emirler yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    partial void OnSelectedOrderChanged(ProductionOrder? value)
    {
        // Prefers the recorded actual quantity and falls back to the planned quantity; a cleared
        // selection leaves null.
        CompletedQuantity = value?.ActualQuantity ?? value?.PlannedQuantity;
        // Not awaited, so the steps fill in after the selection has changed; a null id empties the
        // list.
        _ = LoadStepsAsync(value?.Id);
    }

    private async Task LoadStepsAsync(int? orderId)
    {
        if (orderId == null) { Steps = new(); return; }
        await using var ctx = await _contextFactory.CreateDbContextAsync();
        Steps = new ObservableCollection<UretimAdimVM>((await ctx.ProductionOrderSteps.AsNoTracking()
            .Where(s => s.ProductionOrderId == orderId && !s.IsDeleted).OrderBy(s => s.Sequence).ToListAsync())
            .Select(s => new UretimAdimVM(s)));
    }

    /// <summary>
    /// Keeps an earlier StartedAt, so starting a step again only refreshes StartedBy and Status.
    /// </summary>
    [RelayCommand]
    private Task StartStepAsync() => UpdateStepAsync(s => { s.StartedAt ??= DateTime.Now; s.StartedBy = _authService?.CurrentUser?.Id; s.Status = 1; });

    /// <summary>
    /// Also sets StartedAt when the step was never started, so a step finished directly gets both
    /// stamps at the same moment.
    /// </summary>
    [RelayCommand]
    private Task CompleteStepAsync() => UpdateStepAsync(s => { s.StartedAt ??= DateTime.Now; s.CompletedAt = DateTime.Now; s.CompletedBy = _authService?.CurrentUser?.Id; s.Status = 2; });

    private async Task UpdateStepAsync(Action<ProductionOrderStep> apply)
    {
        // Both are needed, because the order id drives the reload after saving.
        if (SelectedStep == null || SelectedOrder == null) return;
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var step = await ctx.ProductionOrderSteps.FindAsync(SelectedStep.Id);
            // A missing row or a step that already has CompletedAt is left untouched, so neither
            // command can restart or complete it again.
            if (step == null || step.CompletedAt != null) return;
            apply(step);
            await ctx.SaveChangesAsync();
            // Rebuilds the list from the saved rows so the grid shows the new stamps.
            await LoadStepsAsync(SelectedOrder.Id);
        }
        catch (Exception ex)
        {
            SetError($"Adım güncellenemedi: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task StartOrderAsync()
    {
        if (SelectedOrder == null) return;
        var result = await _orderService.StartOrderAsync(SelectedOrder.Id);
        // On failure the orders are not reloaded, so the grid keeps its previous state.
        if (!result.IsSuccess) { SetError(result.ErrorMessage ?? "Emir başlatılamadı."); return; }
        await LoadDataAsync();
    }

    /// <summary>Detay sayfasının tamamlama yolu ve öntanımları; miktar girilen Tamamlanan.</summary>
    [RelayCommand]
    private async Task CompleteOrderAsync()
    {
        if (SelectedOrder == null) return;
        if (_serviceProvider?.GetService(typeof(IProductionCompletionService)) is not IProductionCompletionService tamamla) { SetError("Tamamlama servisi kayıtlı değil."); return; }
        // kaynak and hedef come from the detail page's defaults for this order's production line;
        // either one being null stops the completion.
        var (kaynak, hedef) = await ProductionOrderDetailViewModel.TamamlamaOntanimlariAsync(_contextFactory, SelectedOrder.ProductionLineId);
        if (kaynak == null || hedef == null) { SetError("Tanımlı üretim ara deposu yok. Önce Depolar'dan sanal/üretim ara deposu (örn. URT-ARA) oluşturun."); return; }
        // A null CompletedQuantity is sent as 0.
        var result = await tamamla.CompleteOrderAsync(SelectedOrder.Id, CompletedQuantity ?? 0, kaynak.Value, hedef.Value);
        if (!result.IsSuccess) { SetError(result.ErrorMessage ?? "Emir tamamlanamadı."); return; }
        SetSuccess($"{SelectedOrder.OrderNumber} tamamlandı.");
        await LoadDataAsync();
    }

    /// <summary>Devam eden adımların kalan/geçen süre metinlerini tazeler.</summary>
    [RelayCommand]
    private void RefreshTimes()
    {
        foreach (var s in Steps) s.SureleriTazele();
    }
}
