/*
 * Runs a form that creates or edits one production batch record in the EF Core database. Call
 * InitializeAsync (blank, or by id) or InitializeFromOrderAsync (prefilled from a production
 * order) first. Each opens a short-lived context, fills the lookup lists, builds a detached
 * EditingEntity and records a fingerprint snapshot. SaveAsync validates the entity and checks that
 * the batch number is unique. It then inserts the entity or copies its fields onto a freshly
 * loaded row, clears the snapshot and navigates back. RequestLeave compares the current
 * fingerprint with the snapshot and either leaves at once or opens a confirmation handled by three
 * commands.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>Üretim Partisi Formu (Modern & DB)</summary>
public partial class CreateEditProductionBatchViewModel : PageViewModel, INavigationGuard
{
    /// <summary>
    /// Every operation creates and disposes its own context, so no entity held by this view model
    /// is tracked between calls.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Used only to resolve MainViewModel for navigation. If it is null, NavigateBackToList does
    /// nothing.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public override string RequiredPermissionCode => "PROD.BATCHES.MANAGE";

    /// <summary>
    /// The form binds to this detached instance. No context tracks it, so SaveAsync loads the
    /// stored row again in edit mode.
    /// </summary>
    [ObservableProperty]
    private ProductionBatch _editingEntity = new();

    [ObservableProperty]
    private bool _isEditMode = false;

    [ObservableProperty]
    private ObservableCollection<ProductionOrder> _productionOrders = new();

    [ObservableProperty]
    private ObservableCollection<Product> _products = new();

    [ObservableProperty]
    private ObservableCollection<Unit> _units = new();

    /// <summary>
    /// Fingerprint taken after a successful load. Null turns the unsaved-work guard off: before
    /// initialization, after a failed load, after saving and after leaving without saving.
    /// </summary>
    private string? _snapshot;

    public CreateEditProductionBatchViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider = null)
        : base("Yeni Üretim Partisi", "Üretim partisi / lot kaydı", "ProductionBatch")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider!;
    }

    /// <summary>Düzenleme veya yeni kayıt için başlatır</summary>
    public async Task InitializeAsync(int id = 0)
    {
        try
        {
            IsLoading = true;
            ClearError();

            // The context is disposed when the method exits, whether it returns early, throws or
            // finishes normally.
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            await LoadLookupsAsync(ctx);

            if (id > 0)
            {
                // The row is read untracked and then copied field by field into a new instance, so
                // form edits never touch the loaded object.
                var entity = await ctx.ProductionBatches
                    .AsNoTracking()
                    .FirstOrDefaultAsync(pb => pb.Id == id);
                if (entity == null)
                {
                    // Returning here skips CaptureSnapshot, so on a first load the guard stays off
                    // for a batch that was not found.
                    SetError($"Üretim partisi bulunamadı (Id {id}).");
                    return;
                }

                EditingEntity = new ProductionBatch
                {
                    Id = entity.Id,
                    BatchNumber = entity.BatchNumber,
                    ProductionOrderId = entity.ProductionOrderId,
                    ProductId = entity.ProductId,
                    ManufacturingDate = entity.ManufacturingDate,
                    ExpiryDate = entity.ExpiryDate,
                    PlannedQuantity = entity.PlannedQuantity,
                    ProducedQuantity = entity.ProducedQuantity,
                    GoodQuantity = entity.GoodQuantity,
                    ScrapQuantity = entity.ScrapQuantity,
                    UnitId = entity.UnitId,
                    Status = entity.Status,
                    QualityStatus = entity.QualityStatus
                };
                IsEditMode = true;
                PageTitle = $"Parti {entity.BatchNumber}";
            }
            else
            {
                var now = DateTime.Now;
                // No shift id is passed, so the shift letter comes from the current time alone.
                // The batch number is built from the same `now` value, so both refer to one
                // instant.
                var shift = await Infrastructure.Helpers.ProductionLotHelper.ResolveShiftLetterAsync(ctx, null, now);
                var batchNo = await Infrastructure.Helpers.ProductionLotHelper.GenerateBatchNumberAsync(ctx, now, shift);
                EditingEntity = new ProductionBatch
                {
                    BatchNumber = batchNo,
                    ManufacturingDate = DateTime.Today,
                    Status = "IN_PROGRESS"
                };
                IsEditMode = false;
                PageTitle = "Yeni Üretim Partisi";
            }

            // Snapshot taken only after EditingEntity is fully set, so any later difference counts
            // as unsaved work.
            CaptureSnapshot();
        }
        catch (Exception ex)
        {
            SetError($"Sayfa hazırlanırken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Üretim emrinden parti oluşturmak için başlatır (ürün/miktar ön dolu)</summary>
    public async Task InitializeFromOrderAsync(int productionOrderId)
    {
        try
        {
            IsLoading = true;
            ClearError();

            await using var ctx = await _contextFactory.CreateDbContextAsync();
            await LoadLookupsAsync(ctx);

            var order = await ctx.ProductionOrders
                .AsNoTracking()
                .Include(po => po.Product)
                .FirstOrDefaultAsync(po => po.Id == productionOrderId);

            if (order == null)
            {
                SetError($"Üretim emri bulunamadı (Id {productionOrderId}).");
                return;
            }

            // Vardiya + tarih bazlı parti no.
            var startDate = order.ActualStartDate ?? order.PlannedStartDate;
            var shift = await Infrastructure.Helpers.ProductionLotHelper
                .ResolveShiftLetterAsync(ctx, order.ShiftId, startDate);
            var batchNo = await Infrastructure.Helpers.ProductionLotHelper
                .GenerateBatchNumberAsync(ctx, startDate, shift);

            EditingEntity = new ProductionBatch
            {
                BatchNumber = batchNo,
                ProductionOrderId = order.Id,
                ProductId = order.ProductId,
                ManufacturingDate = DateTime.Today,
                ExpiryDate = order.Product?.ShelfLifeDays is { } days ? DateTime.Today.AddDays(days) : null,
                // Miktar emirden alınır.
                PlannedQuantity = order.PlannedQuantity,
                UnitId = order.UnitId,
                Status = "IN_PROGRESS"
            };
            IsEditMode = false;
            PageTitle = $"Yeni Parti — {order.OrderNumber}";
            CaptureSnapshot();
        }
        catch (Exception ex)
        {
            SetError($"Sayfa hazırlanırken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadLookupsAsync(CyriviaDbContext ctx)
    {
        // Only the 100 orders with the latest planned start date are listed, so an older order
        // linked to an edited batch may not appear in the list.
        var productionOrders = await ctx.ProductionOrders
            .AsNoTracking()
            .Include(po => po.Product)
            .OrderByDescending(po => po.PlannedStartDate)
            .Take(100)
            .ToListAsync();
        ProductionOrders = new ObservableCollection<ProductionOrder>(productionOrders);

        // Parti/lot yalnızca mamul ve yarı mamul ürünler için açılır.
        var products = await ctx.Products
            .AsNoTracking()
            .Where(p => p.ProductType == "Mamul" || p.ProductType == "YariMamul")
            .OrderBy(p => p.ProductCode)
            .ToListAsync();
        Products = new ObservableCollection<Product>(products);

        var units = await ctx.Units
            .AsNoTracking()
            .OrderBy(u => u.UnitCode)
            .ToListAsync();
        Units = new ObservableCollection<Unit>(units);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            // These checks run before IsLoading is set, so a failed check returns with the loading
            // flag untouched and nothing written.
            if (string.IsNullOrWhiteSpace(EditingEntity.BatchNumber))
            {
                SetError("Parti numarası boş olamaz!");
                return;
            }
            if (EditingEntity.ProductionOrderId <= 0)
            {
                SetError("Üretim emri seçilmelidir!");
                return;
            }
            if (EditingEntity.ProductId <= 0)
            {
                SetError("Ürün seçilmelidir!");
                return;
            }
            if (EditingEntity.UnitId <= 0)
            {
                SetError("Birim seçilmelidir!");
                return;
            }

            IsLoading = true;
            ClearError();

            await using var ctx = await _contextFactory.CreateDbContextAsync();

            // The batch's own Id is excluded. A new batch has Id 0, so any existing row with the
            // same number counts as a clash.
            var exists = await ctx.ProductionBatches
                .AnyAsync(pb => pb.BatchNumber == EditingEntity.BatchNumber && pb.Id != EditingEntity.Id);
            if (exists)
            {
                SetError("Bu parti numarası zaten kullanılmaktadır!");
                return;
            }

            // Id 0 means the entity was never saved. After SaveChangesAsync, EF Core writes the
            // generated key back into EditingEntity.
            var isNew = EditingEntity.Id == 0;
            if (isNew)
            {
                ctx.ProductionBatches.Add(EditingEntity);
            }
            else
            {
                // The row is loaded tracked, so only properties whose values change are written by
                // SaveChangesAsync. A null result means the row was removed after the form loaded.
                var tracked = await ctx.ProductionBatches
                    .FirstOrDefaultAsync(pb => pb.Id == EditingEntity.Id);
                if (tracked == null)
                {
                    SetError("Kayıt bulunamadı (silinmiş olabilir).");
                    return;
                }

                // Only these fields are copied. Status and QualityStatus keep their stored values
                // on update.
                tracked.BatchNumber = EditingEntity.BatchNumber;
                tracked.ProductionOrderId = EditingEntity.ProductionOrderId;
                tracked.ProductId = EditingEntity.ProductId;
                tracked.ManufacturingDate = EditingEntity.ManufacturingDate;
                tracked.ExpiryDate = EditingEntity.ExpiryDate;
                tracked.PlannedQuantity = EditingEntity.PlannedQuantity;
                tracked.ProducedQuantity = EditingEntity.ProducedQuantity;
                tracked.GoodQuantity = EditingEntity.GoodQuantity;
                tracked.ScrapQuantity = EditingEntity.ScrapQuantity;
                tracked.UnitId = EditingEntity.UnitId;
            }

            await ctx.SaveChangesAsync();
            // Cleared before navigating, so the guard does not ask for confirmation on the way out
            // of a saved form.
            _snapshot = null;
            SetSuccess(isNew ? "Üretim partisi oluşturuldu." : "Üretim partisi güncellendi.");
            NavigateBackToList();
        }
        catch (Exception ex)
        {
            SetError($"Kayıt sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // Liste/detay — kaydedilmemiş değişiklik varsa dirty guard'dan geçer.
        RequestLeave(NavigateBackToList);
    }

    private void NavigateBackToList()
    {
        // MainViewModel is resolved on each call. If the provider or the service is missing,
        // nothing happens.
        var main = _serviceProvider?.GetService(typeof(MainViewModel)) as MainViewModel;
        main?.GoBackToOrNavigate(typeof(ProductionBatchesViewModel));
    }

    // ── Dirty-state guard (modal paterni) ─────────────────────────────────────

    public bool HasUnsavedWork => _snapshot != null && Fingerprint() != _snapshot;

    /// <summary>
    /// Called only after a successful initialization, so a page with a load error has no snapshot
    /// to compare against.
    /// </summary>
    private void CaptureSnapshot() => _snapshot = Fingerprint();

    /// <summary>
    /// Joins the editable fields with "||" into one comparable string. A null expiry becomes an
    /// empty segment. Dates use the round-trip "O" format, so a time-of-day change also counts.
    /// Status is not part of the fingerprint, so editing it alone never marks the form as dirty.
    /// </summary>
    private string Fingerprint()
    {
        const string s = "||";
        string[] values =
        {
            EditingEntity.BatchNumber ?? "",
            EditingEntity.ProductionOrderId.ToString(),
            EditingEntity.ProductId.ToString(),
            EditingEntity.ManufacturingDate.ToString("O"),
            EditingEntity.ExpiryDate?.ToString("O") ?? "",
            EditingEntity.PlannedQuantity.ToString(),
            EditingEntity.ProducedQuantity.ToString(),
            EditingEntity.GoodQuantity.ToString(),
            EditingEntity.ScrapQuantity.ToString(),
            EditingEntity.UnitId.ToString(),
        };
        return string.Join(s, values);
    }

    /// <summary>
    /// With no unsaved work, the action runs at once. Otherwise the action is kept and the
    /// confirmation opens; a second call before an answer replaces the kept action.
    /// </summary>
    public void RequestLeave(Action onConfirmLeave)
    {
        if (!HasUnsavedWork)
        {
            onConfirmLeave();
            return;
        }
        _pendingLeaveAction = onConfirmLeave;
        IsLeaveConfirmOpen = true;
    }

    [ObservableProperty]
    private bool _isLeaveConfirmOpen;

    private Action? _pendingLeaveAction;

    [RelayCommand]
    private void LeaveWithoutSave()
    {
        IsLeaveConfirmOpen = false;
        // The snapshot is cleared before the kept action runs, so if that action asks this guard
        // again it passes straight through.
        _snapshot = null;
        // The action is read into a local and the field is cleared first, so it runs at most once.
        var pending = _pendingLeaveAction;
        _pendingLeaveAction = null;
        pending?.Invoke();
    }

    [RelayCommand]
    private async Task LeaveWithSaveAsync()
    {
        IsLeaveConfirmOpen = false;
        // The kept action is dropped because SaveAsync navigates back to the list on success. If
        // saving fails, the page stays open and shows the error.
        _pendingLeaveAction = null;
        await SaveAsync();
    }

    [RelayCommand]
    private void CancelLeave()
    {
        // Closes the confirmation and drops the kept action; the snapshot stays, so the next leave
        // attempt asks again.
        IsLeaveConfirmOpen = false;
        _pendingLeaveAction = null;
    }
}
