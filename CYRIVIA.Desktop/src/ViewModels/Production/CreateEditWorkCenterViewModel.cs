/*
 * Drives a standalone page for creating or editing one work center. InitializeAsync loads the
 * production lines that are not stopped, fills the form with either a copy of a stored work center
 * or a new one with defaults, and then records a fingerprint of the form. SaveAsync checks the
 * code and name, rejects a code that another row already uses, then either inserts the record or
 * copies its fields onto the tracked row, saves, and goes back to the list. Leaving goes through
 * RequestLeave, which compares the current fingerprint with the recorded one and, when they
 * differ, opens a confirmation whose commands discard, save or stay.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>
/// İş Merkezi Oluştur / Düzenle ViewModel'i (standalone sayfa).
/// </summary>
public partial class CreateEditWorkCenterViewModel : PageViewModel, INavigationGuard
{
    /// <summary>
    /// Each load and each save creates its own short-lived context from this factory, so no entity
    /// stays tracked between calls.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Optional; when it is null, NavigateBackToList does nothing and the page stays open after
    /// saving or cancelling.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;

    public override string RequiredPermissionCode => "PROD.WORKCENTERS.MANAGE";

    /// <summary>
    /// The bound form model. During an update it is a separate object from the row the context
    /// tracks; its values are copied across in SaveAsync.
    /// </summary>
    [ObservableProperty] private WorkCenter _editingEntity = new();

    // Dropdown için Enum Listeleri
    public System.Collections.Generic.List<EnumDisplayItem<WorkCenterType>> TypeOptions => EnumHelper.GetDisplayItems<WorkCenterType>();
    /// <summary>
    /// Each of these getters calls EnumHelper again on every read, so each read builds a new list.
    /// </summary>
    public System.Collections.Generic.List<EnumDisplayItem<WorkCenterStatus>> StatusOptions => EnumHelper.GetDisplayItems<WorkCenterStatus>();
    public System.Collections.Generic.List<EnumDisplayItem<CapacityUnit>> CapacityUnitOptions => EnumHelper.GetDisplayItems<CapacityUnit>();
    /// <summary>
    /// Replaced as a whole in InitializeAsync rather than refilled, so bindings get a single
    /// property change.
    /// </summary>
    [ObservableProperty] private ObservableCollection<ProductionLine> _productionLines = new();
    [ObservableProperty] private bool _isEditMode;

    public CreateEditWorkCenterViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider? serviceProvider = null) : base("Yeni İş Merkezi", "Makine / hat / istasyon tanımı", "Cogs")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// DB'den dropdown listeleri alır; id<=0 yeni/0 / bulunamazsa hata.
    /// </summary>
    public async Task InitializeAsync(int id = 0)
    {
        try
        {
            // IsLoading is reset in the finally block, so it drops on success, on the not-found
            // return and on any exception.
            IsLoading = true;
            ClearError();

            // The context is disposed when the method ends, after both queries have finished.
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // Hat listesi (durdurulmamış hatlar)
            var lines = await ctx.ProductionLines
                .AsNoTracking()
                .Where(pl => pl.Status != "STOPPED")
                .OrderBy(pl => pl.LineCode)
                .ToListAsync();
            ProductionLines = new ObservableCollection<ProductionLine>(lines);

            // Any id of zero or below takes the new-record branch.
            if (id > 0)
            {
                var existing = await ctx.WorkCenters
                    .AsNoTracking()
                    .FirstOrDefaultAsync(wc => wc.Id == id);

                // On a missing row the method returns before CaptureSnapshot, so the snapshot
                // stays null and HasUnsavedWork reports false for this page.
                if (existing == null)
                {
                    SetError($"İş merkezi bulunamadı (Id {id}).");
                    return;
                }

                // Copies field by field into a new WorkCenter; fields not listed here, such as
                // CreatedDate, keep their defaults. This list, the update block in SaveAsync and
                // Fingerprint all name the same fields, so a new field must be added to all three
                // to be loaded, saved and watched for changes.
                EditingEntity = new WorkCenter
                {
                    Id = existing.Id,
                    Code = existing.Code,
                    Name = existing.Name,
                    Description = existing.Description,
                    Type = existing.Type,
                    Status = existing.Status,
                    Location = existing.Location,
                    DailyCapacity = existing.DailyCapacity,
                    CapacityUnit = existing.CapacityUnit,
                    EfficiencyRate = existing.EfficiencyRate,
                    UtilizationRate = existing.UtilizationRate,
                    ShiftStartTime = existing.ShiftStartTime,
                    ShiftEndTime = existing.ShiftEndTime,
                    WorkingDaysPerWeek = existing.WorkingDaysPerWeek,
                    HourlyCost = existing.HourlyCost,
                    SetupCost = existing.SetupCost,
                    CostCenter = existing.CostCenter,
                    MinOperators = existing.MinOperators,
                    MaxOperators = existing.MaxOperators,
                    ProductionLineId = existing.ProductionLineId,
                    LastMaintenanceDate = existing.LastMaintenanceDate,
                    NextMaintenanceDate = existing.NextMaintenanceDate,
                    MaintenanceIntervalDays = existing.MaintenanceIntervalDays,
                    Notes = existing.Notes,
                    IsActive = existing.IsActive
                };
                IsEditMode = true;
                PageTitle = $"{existing.Code} — {existing.Name}";
            }
            else
            {
                // The default code is "WC-" followed by a 14-digit local timestamp to the second.
                // Two records started in the same second get the same code, and the duplicate
                // check in SaveAsync then rejects the second one.
                EditingEntity = new WorkCenter
                {
                    Code = $"WC-{DateTime.Now:yyyyMMddHHmmss}",
                    Name = string.Empty,
                    Type = WorkCenterType.Machine,
                    Status = WorkCenterStatus.Available,
                    DailyCapacity = 8,
                    CapacityUnit = CapacityUnit.Hour,
                    EfficiencyRate = 100,
                    MinOperators = 1,
                    MaxOperators = 1,
                    WorkingDaysPerWeek = 5,
                    ShiftStartTime = new TimeSpan(8, 0, 0),
                    ShiftEndTime = new TimeSpan(17, 0, 0),
                    IsActive = true
                };
                IsEditMode = false;
                PageTitle = "Yeni İş Merkezi";
            }

            // The snapshot is taken only after EditingEntity is fully set, so freshly loaded or
            // default values count as unchanged.
            CaptureSnapshot();
        }
        catch (Exception ex)
        {
            // An exception also skips CaptureSnapshot, which leaves the guard with no snapshot.
            SetError($"Sayfa hazırlanırken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Kaydeder (INSERT/UPDATE), liste sayfasına döner.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            // These checks run before IsLoading is raised; the finally block still sets it to
            // false on these early returns.
            if (string.IsNullOrWhiteSpace(EditingEntity.Code))
            {
                SetError("İş merkezi kodu zorunludur!");
                return;
            }
            if (string.IsNullOrWhiteSpace(EditingEntity.Name))
            {
                SetError("İş merkezi adı zorunludur!");
                return;
            }

            IsLoading = true;
            ClearError();

            await using var ctx = await _contextFactory.CreateDbContextAsync();

            // Benzersiz kod kontrolü (başka bir İş Merkezi aynı kodu taşıyamaz, kendi hariç)
            var duplicateCode = await ctx.WorkCenters
                .AnyAsync(wc => wc.Code == EditingEntity.Code && wc.Id != EditingEntity.Id);
            // For a new record Id is 0, so every row is compared; for an edit the record's own row
            // is excluded, so keeping the same code is allowed.
            if (duplicateCode)
            {
                SetError("Bu kod ile başka bir iş merkezi mevcut!");
                return;
            }

            // An Id of 0 means insert; any other Id means update.
            var isNew = EditingEntity.Id == 0;
            if (isNew)
            {
                EditingEntity.CreatedDate = DateTime.Now;
                // The bound object itself is added, so once SaveChangesAsync runs, EF Core writes
                // the generated key back onto EditingEntity.
                ctx.WorkCenters.Add(EditingEntity);
            }
            else
            {
                // The update loads a tracked row and writes the fields onto it, so CreatedDate
                // keeps its stored value and only values that differ are marked modified.
                var existing = await ctx.WorkCenters.FirstOrDefaultAsync(wc => wc.Id == EditingEntity.Id);
                if (existing == null)
                {
                    // Covers a row that was removed between page load and save.
                    SetError("Kayıt bulunamadı (silinmiş olabilir).");
                    return;
                }
                existing.Code = EditingEntity.Code;
                existing.Name = EditingEntity.Name;
                existing.Description = EditingEntity.Description;
                existing.Type = EditingEntity.Type;
                existing.Status = EditingEntity.Status;
                existing.Location = EditingEntity.Location;
                existing.DailyCapacity = EditingEntity.DailyCapacity;
                existing.CapacityUnit = EditingEntity.CapacityUnit;
                existing.EfficiencyRate = EditingEntity.EfficiencyRate;
                existing.UtilizationRate = EditingEntity.UtilizationRate;
                existing.ShiftStartTime = EditingEntity.ShiftStartTime;
                existing.ShiftEndTime = EditingEntity.ShiftEndTime;
                existing.WorkingDaysPerWeek = EditingEntity.WorkingDaysPerWeek;
                existing.HourlyCost = EditingEntity.HourlyCost;
                existing.SetupCost = EditingEntity.SetupCost;
                existing.CostCenter = EditingEntity.CostCenter;
                existing.MinOperators = EditingEntity.MinOperators;
                existing.MaxOperators = EditingEntity.MaxOperators;
                existing.ProductionLineId = EditingEntity.ProductionLineId;
                existing.LastMaintenanceDate = EditingEntity.LastMaintenanceDate;
                existing.NextMaintenanceDate = EditingEntity.NextMaintenanceDate;
                existing.MaintenanceIntervalDays = EditingEntity.MaintenanceIntervalDays;
                existing.Notes = EditingEntity.Notes;
                existing.IsActive = EditingEntity.IsActive;
                existing.ModifiedDate = DateTime.Now;
            }

            await ctx.SaveChangesAsync();
            // Clearing the snapshot makes HasUnsavedWork false, so any leave check after this
            // point passes straight through.
            _snapshot = null;
            SetSuccess(isNew ? "İş merkezi oluşturuldu." : "İş merkezi güncellendi.");
            // Navigation happens only after a successful save; every failure either returns early
            // or lands in catch and stays on the page with the error shown.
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

    /// <summary>
    /// Cancel goes through the leave guard, so unsaved edits open the confirmation instead of
    /// leaving at once.
    /// </summary>
    [RelayCommand]
    private void Cancel() => RequestLeave(NavigateBackToList);

    private void NavigateBackToList()
    {
        // Looks up the shell view model at call time; if the provider or the service is missing,
        // the navigation does nothing.
        var main = _serviceProvider?.GetService(typeof(MainViewModel)) as MainViewModel;
        main?.GoBackToOrNavigate(typeof(WorkCentersViewModel));
    }

    #region leave guard

    /// <summary>
    /// Kaydedilmemiş alan var mı?
    /// </summary>
    public bool HasUnsavedWork => _snapshot != null && Fingerprint() != _snapshot;

    /// <summary>
    /// HasUnsavedWork is true only when a snapshot exists and the current fingerprint differs from
    /// it. A null snapshot means no unsaved work, whether it was never captured or was cleared
    /// after a save or discard.
    /// </summary>
    private void CaptureSnapshot() => _snapshot = Fingerprint();

    /// <summary>
    /// INPUT değerlerinin imzasını çıkarır.
    /// </summary>
    private string Fingerprint()
    {
        // Joins the fields in a fixed order. Null strings and null nullable values become empty
        // text, so null and empty compare equal. Numbers and times use their default ToString, and
        // dates use the round-trip "O" format.
        var sep = "||";
        return string.Join(sep,
            EditingEntity.Code ?? "",
            EditingEntity.Name ?? "",
            EditingEntity.Description ?? "",
            EditingEntity.Type.ToString(),
            EditingEntity.Status.ToString(),
            EditingEntity.Location ?? "",
            EditingEntity.DailyCapacity.ToString(),
            EditingEntity.CapacityUnit.ToString(),
            EditingEntity.EfficiencyRate.ToString(),
            EditingEntity.UtilizationRate.ToString(),
            EditingEntity.ShiftStartTime?.ToString() ?? "",
            EditingEntity.ShiftEndTime?.ToString() ?? "",
            EditingEntity.WorkingDaysPerWeek.ToString(),
            EditingEntity.HourlyCost.ToString(),
            EditingEntity.SetupCost.ToString(),
            EditingEntity.CostCenter ?? "",
            EditingEntity.MinOperators.ToString(),
            EditingEntity.MaxOperators.ToString(),
            EditingEntity.ProductionLineId?.ToString() ?? "",
            EditingEntity.LastMaintenanceDate?.ToString("O") ?? "",
            EditingEntity.NextMaintenanceDate?.ToString("O") ?? "",
            EditingEntity.MaintenanceIntervalDays?.ToString() ?? "",
            EditingEntity.Notes ?? "",
            EditingEntity.IsActive.ToString());
    }

    /// <summary>
    /// Sayfadan çıkış isteği; kaydedilmemiş değişiklik varsa onay ister.
    /// </summary>
    public void RequestLeave(Action onConfirmLeave)
    {
        // When nothing has changed, the action runs at once and no dialog opens.
        if (!HasUnsavedWork)
        {
            onConfirmLeave();
            return;
        }
        // Only one pending action is kept; a second request before the dialog is answered replaces
        // the first.
        _pendingLeaveAction = onConfirmLeave;
        IsLeaveConfirmOpen = true;
    }

    /// <summary>
    /// "Kaydetmeden Çık" butonu.
    /// </summary>
    [RelayCommand]
    private void LeaveWithoutSave()
    {
        // The snapshot is cleared before the action is invoked, so if that action asks the guard
        // again it passes straight through.
        IsLeaveConfirmOpen = false;
        _snapshot = null;
        var action = _pendingLeaveAction;
        _pendingLeaveAction = null;
        action?.Invoke();
    }

    /// <summary>
    /// "Kaydet ve Çık" butonu.
    /// </summary>
    [RelayCommand]
    private async Task LeaveWithSaveAsync()
    {
        // The pending action is dropped. On success SaveAsync itself navigates to the list; on
        // failure the page stays with the error shown. The caller's original destination is never
        // used.
        IsLeaveConfirmOpen = false;
        _pendingLeaveAction = null;
        await SaveAsync();
    }

    /// <summary>
    /// "Vazgeç" (İptal) butonu.
    /// </summary>
    [RelayCommand]
    private void CancelLeave()
    {
        // Keeps the snapshot, so the edits still count as unsaved.
        IsLeaveConfirmOpen = false;
        _pendingLeaveAction = null;
    }

    /// <summary>
    /// Controls the confirmation dialog's visibility; only RequestLeave opens it, and the three
    /// leave commands close it.
    /// </summary>
    [ObservableProperty] private bool _isLeaveConfirmOpen;

    /// <summary>
    /// Form fingerprint taken at load time; null means there is nothing to guard.
    /// </summary>
    private string? _snapshot;
    /// <summary>
    /// The exit action waiting for the user's answer in the confirmation dialog.
    /// </summary>
    private Action? _pendingLeaveAction;

    #endregion
}
