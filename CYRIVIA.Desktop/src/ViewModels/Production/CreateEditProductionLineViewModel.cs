/*
 * Edits one production line, and checks that no one leaves the form with unsaved changes.
 * InitializeAsync fills the active warehouses and a detached copy of the line (or a blank one),
 * then records a fingerprint of the form fields. SaveAsync validates the required fields and
 * checks that the line code is unique. It then inserts the copy or writes its fields onto a
 * tracked row, clears the fingerprint and goes back to the list. RequestLeave compares the current
 * fields with the fingerprint. If they differ, it holds the leave action until one of the three
 * dialog commands decides.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Converters;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Production;

using Warehouse = CYRIVIA.Domain.Entities.MDM.Warehouse;

/// <summary>
/// Üretim hattı Ekle/Düzenle ViewModel.
/// Hat kodu benzersizlik kontrolü (Id != EditingEntity.Id); depolar ComboBox için WarehouseCode'a göre sıralı.
/// Kapasite (saatlik) opsiyonel — boş bırakılırsa NULL yazılır.
/// </summary>
public partial class CreateEditProductionLineViewModel : PageViewModel, INavigationGuard
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Optional; when null, NavigateBackToList finds no MainViewModel and does nothing.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;

    [ObservableProperty]
    private ProductionLine _editingEntity = new();

    [ObservableProperty]
    private bool _isEditMode;

    [ObservableProperty]
    private ObservableCollection<Warehouse> _warehouses = new();

    public override string RequiredPermissionCode => "PROD.LINES.MANAGE";

    public StatusDisplayItem[] StatusOptions => ProductionStatusOptions.LineStatuses;

    public CreateEditProductionLineViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IServiceProvider? serviceProvider = null)
        : base("Yeni Üretim Hattı", "Üretim hattı tanımı", "ProductionLine")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
    }

    public async Task InitializeAsync(int id = 0)
    {
        try
        {
            IsLoading = true;
            ClearError();

            using var ctx = await _contextFactory.CreateDbContextAsync();
            var warehouses = await ctx.Warehouses
                .AsNoTracking()
                .Where(w => w.IsActive)
                .OrderBy(w => w.WarehouseCode)
                .ToListAsync();
            // Replaces the whole collection, so the generated Warehouses property raises its
            // change notification for the bound ComboBox.
            Warehouses = new ObservableCollection<Warehouse>(warehouses);

            if (id > 0)
            {
                var entity = await ctx.ProductionLines
                    .AsNoTracking()
                    .FirstOrDefaultAsync(pl => pl.Id == id);

                if (entity == null)
                {
                    SetError($"Üretim hattı bulunamadı (Id {id}).");
                    // Returns before CaptureSnapshot, so _snapshot stays null and the leave guard
                    // reports no unsaved work for this failed page.
                    return;
                }

                // Copies the fields into a fresh object, so the form edits a detached instance. In
                // edit mode, SaveAsync copies these values back onto a row it loads again.
                EditingEntity = new ProductionLine
                {
                    Id = entity.Id,
                    LineCode = entity.LineCode,
                    LineName = entity.LineName,
                    WarehouseId = entity.WarehouseId,
                    CapacityPerHour = entity.CapacityPerHour,
                    Status = entity.Status,
                };
                IsEditMode = true;
                PageTitle = $"{entity.LineCode} — {entity.LineName}";
            }
            else
            {
                // Id stays 0, which SaveAsync reads as an insert; new lines start with status
                // IDLE.
                EditingEntity = new ProductionLine { Status = "IDLE" };
                IsEditMode = false;
                PageTitle = "Yeni Üretim Hattı";
            }

            // Must run after EditingEntity is set, because the fingerprint is taken from its
            // current values.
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

    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(EditingEntity.LineCode))
            {
                SetError("Hat kodu boş olamaz!");
                return;
            }
            if (string.IsNullOrWhiteSpace(EditingEntity.LineName))
            {
                SetError("Hat adı boş olamaz!");
                return;
            }
            if (EditingEntity.WarehouseId <= 0)
            {
                SetError("Depo seçilmelidir!");
                return;
            }

            IsLoading = true;
            ClearError();

            using var ctx = await _contextFactory.CreateDbContextAsync();

            // Hat kodu benzersizliği (kendi hariç)
            var exists = await ctx.ProductionLines.AnyAsync(pl =>
                pl.LineCode == EditingEntity.LineCode && pl.Id != EditingEntity.Id);
            if (exists)
            {
                SetError("Bu hat kodu zaten kullanılmaktadır!");
                return;
            }

            var isNew = EditingEntity.Id == 0;
            if (isNew)
            {
                ctx.ProductionLines.Add(EditingEntity);
            }
            else
            {
                // Loads a tracked row so that SaveChangesAsync writes only the five form fields.
                var existing = await ctx.ProductionLines.FirstOrDefaultAsync(pl => pl.Id == EditingEntity.Id);
                if (existing == null)
                {
                    SetError("Kayıt bulunamadı (silinmiş olabilir).");
                    return;
                }

                existing.LineCode = EditingEntity.LineCode;
                existing.LineName = EditingEntity.LineName;
                existing.WarehouseId = EditingEntity.WarehouseId;
                existing.CapacityPerHour = EditingEntity.CapacityPerHour;
                existing.Status = EditingEntity.Status;
            }

            await ctx.SaveChangesAsync();

            // With the fingerprint cleared, HasUnsavedWork is false, so leaving after a save does
            // not open the confirm dialog.
            _snapshot = null;
            SetSuccess(isNew ? "Üretim hattı oluşturuldu." : "Üretim hattı güncellendi.");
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
        RequestLeave(NavigateBackToList);
    }

    private void NavigateBackToList()
    {
        (_serviceProvider?.GetService(typeof(MainViewModel)) as MainViewModel)
            ?.GoBackToOrNavigate(typeof(ProductionLinesViewModel));
    }

    #region Kaydedilmemiş form korumasi (INavigationGuard)
    private string? _snapshot;

    /// <summary>
    /// A null snapshot means the form has nothing to protect, either after a save, after leaving
    /// without saving, or after a failed load.
    /// </summary>
    public bool HasUnsavedWork => _snapshot != null && Fingerprint() != _snapshot;

    private void CaptureSnapshot() => _snapshot = Fingerprint();

    /// <summary>
    /// Joins the editable fields into one string, for example "L1||Pres||3||40||IDLE". Any change
    /// to a field changes the string; null texts become empty.
    /// </summary>
    private string Fingerprint()
    {
        const string sep = "||";
        string[] parts =
        [
            EditingEntity.LineCode ?? "",
            EditingEntity.LineName ?? "",
            EditingEntity.WarehouseId.ToString(),
            EditingEntity.CapacityPerHour.ToString(),
            EditingEntity.Status ?? "",
        ];
        return string.Join(sep, parts);
    }

    [ObservableProperty]
    private bool _isLeaveConfirmOpen;
    private System.Action? _pendingLeaveAction;

    /// <summary>
    /// With no unsaved work, the action runs at once. Otherwise it is held, and the confirm dialog
    /// opens.
    /// </summary>
    public void RequestLeave(System.Action onConfirmLeave)
    {
        if (!HasUnsavedWork) { onConfirmLeave(); return; }
        _pendingLeaveAction = onConfirmLeave;
        IsLeaveConfirmOpen = true;
    }

    [RelayCommand]
    private void LeaveWithoutSave()
    {
        IsLeaveConfirmOpen = false;
        // Clears the snapshot before running the action, so a guard check during that navigation
        // sees no unsaved work.
        _snapshot = null;
        var action = _pendingLeaveAction;
        _pendingLeaveAction = null;
        action?.Invoke();
    }

    [RelayCommand]
    private async Task LeaveWithSaveAsync()
    {
        IsLeaveConfirmOpen = false;
        _pendingLeaveAction = null; // kaydet-sonrasi-geri zaten SaveAsync -> NavigateBackToList ile yapiyor
        // If validation or the save fails, the form stays open with the error and nothing is left
        // pending. The user must choose to leave again.
        await SaveAsync();
    }

    [RelayCommand]
    private void CancelLeave()
    {
        IsLeaveConfirmOpen = false;
        // The snapshot is kept, so a later leave request asks again.
        _pendingLeaveAction = null;
    }
    #endregion
}
