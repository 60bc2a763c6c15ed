/*
 * Drives a page for entering or editing one daily OEE record. InitializeAsync loads the selectable
 * production lines and shifts, then either copies an existing record into the form fields or
 * resets them to defaults. It then computes the OEE figures and stores a fingerprint of the form.
 * Changes to the numeric fields re-run CalculateOEE through the toolkit's generated change hooks.
 * SaveAsync inserts or updates through a fresh DbContext and returns to the list, while
 * RequestLeave compares the current fingerprint with the stored one and opens a confirmation when
 * they differ.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Infrastructure.Data;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace CYRIVIA.Desktop.ViewModels.Production
{
    /// <summary>
    /// Günlük OEE veri girişi — ayrı sayfa.
    /// Kaydet + geri (list).
    /// OEE hesaplama: Availability × Performance × Quality (anlık hesaplanır).
    /// </summary>
    public partial class CreateEditOEERecordViewModel : PageViewModel, CYRIVIA.Desktop.ViewModels.INavigationGuard
    {
        public override string? RequiredPermissionCode => "PROD.OEE.MANAGE";

        /// <summary>
        /// Each load or save creates its own context and disposes it at the end of that method, so
        /// no tracked entities live between loading and saving.
        /// </summary>
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
        /// <summary>
        /// When this is null, NavigateBackToList does nothing because of the null-conditional
        /// calls.
        /// </summary>
        private readonly IServiceProvider? _serviceProvider;

        [ObservableProperty] private bool _isEditMode;
        /// <summary>
        /// Zero means a new record; SaveAsync uses this to choose between Add and FindAsync.
        /// </summary>
        private int _editingId;

        // ---- Form alanları ----
        [ObservableProperty] private ObservableCollection<ProductionLine> _productionLines = new();
        [ObservableProperty] private ObservableCollection<ShiftDefinition> _shifts = new();
        [ObservableProperty] private int _editingProductionLineId;
        [ObservableProperty] private DateTime _editingRecordDate = DateTime.Today;
        [ObservableProperty] private int? _editingShiftId;
        /// <summary>
        /// Planned time in minutes, defaulting to 480; the new-record branch of InitializeAsync
        /// resets it to the same value.
        /// </summary>
        [ObservableProperty] private int _editingPlannedProductionTime = 480;
        [ObservableProperty] private int _editingDowntimeMinutes;
        [ObservableProperty] private string _editingDowntimeReason = string.Empty;
        [ObservableProperty] private int _editingTheoreticalOutput;
        [ObservableProperty] private int _editingActualProducedCount;
        [ObservableProperty] private int _editingGoodCount;
        [ObservableProperty] private int _editingDefectCount;
        [ObservableProperty] private string _editingNotes = string.Empty;

        // ---- Hesaplanan değerler (salt okunur) ----
        [ObservableProperty] private decimal _calculatedAvailability;
        [ObservableProperty] private decimal _calculatedPerformance;
        [ObservableProperty] private decimal _calculatedQuality;
        /// <summary>
        /// Example: planned 480 and downtime 48 give availability 90; theoretical 1000 and actual
        /// 950 give performance 95; good 931 gives quality 98. OEE is then 90 × 95 × 98 / 10000 =
        /// 83.79, which the switch labels "İyi". Performance can exceed 100, and downtime above
        /// planned time makes availability negative.
        /// </summary>
        [ObservableProperty] private decimal _calculatedOEE;
        /// <summary>
        /// The label shown before CalculateOEE first runs; any OEE of zero or below later gets the
        /// switch's default label.
        /// </summary>
        [ObservableProperty] private string _oeeClass = "Hesaplanmadı";

        // ---- Kaydedilmemiş değişiklik koruması + confirm-first ----
        private string? _snapshot;
        /// <summary>
        /// Bound to the leave confirmation; _pendingLeaveAction holds the navigation to run if the
        /// user leaves anyway.
        /// </summary>
        [ObservableProperty] private bool _isLeaveConfirmOpen;
        private Action? _pendingLeaveAction;

        public CreateEditOEERecordViewModel(
            IDbContextFactory<CyriviaDbContext> contextFactory,
            IServiceProvider? serviceProvider = null)
            : base("Yeni OEE Kaydı", "Günlük OEE veri girişi", "ChartMultiple")
        {
            _contextFactory = contextFactory;
            _serviceProvider = serviceProvider;
        }

        // ---- Sayfa açılışı ----

        public async Task InitializeAsync(int id = 0)
        {
            try
            {
                // IsLoading is reset in the finally block even when the method returns early or
                // throws.
                IsLoading = true;
                ClearError();

                await using var ctx = await _contextFactory.CreateDbContextAsync();

                // Üretim hatları ve vardiyaları yükle
                var lines = await ctx.ProductionLines
                    .AsNoTracking()
                    .Where(pl => pl.Status != "STOPPED")
                    .OrderBy(pl => pl.LineCode)
                    .ToListAsync();
                // Only lines whose status is not "STOPPED" are offered, ordered by line code;
                // replacing the whole collection raises the property change for the bound list.
                ProductionLines = new ObservableCollection<ProductionLine>(lines);

                var shifts = await ctx.ShiftDefinitions
                    .AsNoTracking()
                    .Where(s => s.IsActive)
                    .OrderBy(s => s.SortOrder)
                    .ToListAsync();
                Shifts = new ObservableCollection<ShiftDefinition>(shifts);

                // An id of zero or below takes the new-record branch.
                if (id > 0)
                {
                    var record = await ctx.OEERecords
                        .AsNoTracking()
                        .FirstOrDefaultAsync(r => r.Id == id);
                    // Returning here skips CalculateOEE and CaptureSnapshot, so no fingerprint is
                    // taken for this load.
                    if (record is null)
                    {
                        SetError($"OEE kaydı bulunamadı (Id {id}).");
                        return;
                    }

                    _editingId = record.Id;
                    // IsEditMode is set before the fields so that the defect hook, fired when
                    // EditingDefectCount is assigned, keeps the stored good count.
                    IsEditMode = true;
                    EditingProductionLineId = record.ProductionLineId;
                    EditingRecordDate = record.RecordDate;
                    EditingShiftId = record.ShiftId;
                    EditingPlannedProductionTime = record.PlannedProductionTime;
                    EditingDowntimeMinutes = record.DowntimeMinutes;
                    EditingDowntimeReason = record.DowntimeReason ?? string.Empty;
                    EditingTheoreticalOutput = record.TheoreticalOutput;
                    EditingActualProducedCount = record.ActualProducedCount;
                    // GoodCount is assigned before DefectCount, so the defect hook sees the stored
                    // value. It only replaces it when that value is 0, using actual minus defect.
                    EditingGoodCount = record.GoodCount;
                    EditingDefectCount = record.DefectCount;
                    EditingNotes = record.Notes ?? string.Empty;

                    PageTitle = $"OEE Kaydı — {record.RecordDate:dd.MM.yyyy}";
                }
                else
                {
                    _editingId = 0;
                    // If no line was loaded this stays 0, which SaveAsync rejects.
                    EditingProductionLineId = ProductionLines.FirstOrDefault()?.Id ?? 0;
                    EditingRecordDate = DateTime.Today;
                    EditingShiftId = null;
                    EditingPlannedProductionTime = 480;
                    EditingDowntimeMinutes = 0;
                    EditingDowntimeReason = string.Empty;
                    EditingTheoreticalOutput = 0;
                    EditingActualProducedCount = 0;
                    EditingGoodCount = 0;
                    // GoodCount is already 0 here, so if the defect hook fires it computes max(0,
                    // 0 − 0) = 0 whatever IsEditMode still holds.
                    EditingDefectCount = 0;
                    EditingNotes = string.Empty;
                    IsEditMode = false;

                    PageTitle = "Yeni OEE Kaydı";
                }

                // OEE Hesapla
                CalculateOEE();

                // Snapshot al
                CaptureSnapshot();
            }
            catch (Exception ex)
            {
                // Any failure during loading is only reported; the fields keep whatever was
                // assigned before it.
                SetError($"Sayfa hazırlanırken hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        // ---- Kaydet ----

        [RelayCommand]
        private async Task SaveAsync()
        {
            try
            {
                // Validasyon
                if (EditingProductionLineId <= 0)
                {
                    // Only the line selection is validated; the counts and times are saved as
                    // entered.
                    SetError("Lütfen üretim hattı seçin.");
                    return;
                }

                IsLoading = true;
                ClearError();

                await using var ctx = await _contextFactory.CreateDbContextAsync();

                OEERecord entity;
                if (_editingId == 0)
                {
                    entity = new OEERecord();
                    ctx.OEERecords.Add(entity);
                }
                else
                {
                    // FindAsync returns a tracked entity, so the assignments below become an
                    // update; a missing row throws and is reported by the catch below.
                    entity = await ctx.OEERecords.FindAsync(_editingId)
                        ?? throw new Exception("Kayıt bulunamadı (silinmiş olabilir).");
                }

                entity.ProductionLineId = EditingProductionLineId;
                entity.RecordDate = EditingRecordDate;
                entity.ShiftId = EditingShiftId;
                entity.PlannedProductionTime = EditingPlannedProductionTime;
                entity.DowntimeMinutes = EditingDowntimeMinutes;
                // Blank or whitespace-only text is stored as null, matching how InitializeAsync
                // maps null back to an empty string.
                entity.DowntimeReason = string.IsNullOrWhiteSpace(EditingDowntimeReason) ? null : EditingDowntimeReason;
                entity.TheoreticalOutput = EditingTheoreticalOutput;
                entity.ActualProducedCount = EditingActualProducedCount;
                entity.GoodCount = EditingGoodCount;
                entity.DefectCount = EditingDefectCount;
                entity.Notes = string.IsNullOrWhiteSpace(EditingNotes) ? null : EditingNotes;

                await ctx.SaveChangesAsync();

                // Clearing the snapshot makes HasUnsavedWork false before the page navigates away.
                _snapshot = null;
                // _editingId is not updated after an insert, so it still selects the "created"
                // message here.
                SetSuccess(_editingId == 0 ? "OEE kaydı oluşturuldu." : "OEE kaydı güncellendi.");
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

        // ---- Vazgeç ----

        [RelayCommand]
        private void Cancel() => RequestLeave(NavigateBackToList);

        /// <summary>
        /// Geri-gezinti: OEERecordsViewModel'a dön.
        /// </summary>
        private void NavigateBackToList()
        {
            (_serviceProvider?.GetService(typeof(MainViewModel)) as MainViewModel)?
                .GoBackToOrNavigate(typeof(OEERecordsViewModel));
        }

        // ---- OEE Hesapla ----

        private void CalculateOEE()
        {
            // Availability = ((PlannedProductionTime - DowntimeMinutes) / PlannedProductionTime) * 100
            CalculatedAvailability = EditingPlannedProductionTime > 0
                ? (decimal)(EditingPlannedProductionTime - EditingDowntimeMinutes) * 100m / EditingPlannedProductionTime
                : 0m;

            // Performance = (ActualProducedCount / TheoreticalOutput) * 100
            CalculatedPerformance = EditingTheoreticalOutput > 0
                ? (decimal)EditingActualProducedCount * 100m / EditingTheoreticalOutput
                : 0m;

            // Quality = (GoodCount / ActualProducedCount) * 100
            CalculatedQuality = EditingActualProducedCount > 0
                ? (decimal)EditingGoodCount * 100m / EditingActualProducedCount
                : 0m;

            // OEE = (Availability × Performance × Quality) / 10000
            CalculatedOEE = (CalculatedAvailability * CalculatedPerformance * CalculatedQuality) / 10000m;

            // OEE Sınıfı
            OeeClass = CalculatedOEE switch
            {
                >= 85m => "World Class (>=85%)",
                >= 77m => "İyi (77-84%)",
                >= 60m => "Orta (60-76%)",
                > 0m => "Düşük (<60%)",
                _ => "Hesaplanamadı",
            };
        }

        // ---- Kaydedilmemiş değişiklik koruması + confirm-first ----

        public bool HasUnsavedWork => _snapshot != null && Fingerprint() != _snapshot;
        /// <summary>
        /// Called only after the fields are loaded, so the baseline reflects the record as opened.
        /// </summary>
        private void CaptureSnapshot() => _snapshot = Fingerprint();
        /// <summary>
        /// Joins every editable field with "||". The date uses the round-trip "O" format, and a
        /// null shift becomes an empty string. The calculated values are left out because they
        /// derive from these fields.
        /// </summary>
        private string Fingerprint() =>
            string.Join("||",
                EditingProductionLineId.ToString(),
                EditingRecordDate.ToString("O"),
                EditingShiftId?.ToString() ?? "",
                EditingPlannedProductionTime.ToString(),
                EditingDowntimeMinutes.ToString(),
                EditingDowntimeReason ?? "",
                EditingTheoreticalOutput.ToString(),
                EditingActualProducedCount.ToString(),
                EditingGoodCount.ToString(),
                EditingDefectCount.ToString(),
                EditingNotes ?? "");

        /// <summary>
        /// With no unsaved work the action runs at once; otherwise it is stored and the dialog
        /// opens. A second call while the dialog is open replaces the stored action.
        /// </summary>
        public void RequestLeave(Action onConfirmLeave)
        {
            if (!HasUnsavedWork) { onConfirmLeave(); return; }
            _pendingLeaveAction = onConfirmLeave;
            IsLeaveConfirmOpen = true;
        }

        [RelayCommand]
        private void LeaveWithoutSave()
        {
            // The snapshot is cleared before the action runs, so the navigation does not find
            // unsaved work again. The field is read and cleared first so the action runs at most
            // once.
            IsLeaveConfirmOpen = false;
            _snapshot = null;
            var pending = _pendingLeaveAction;
            _pendingLeaveAction = null;
            pending?.Invoke();
        }

        [RelayCommand]
        private async Task LeaveWithSaveAsync()
        {
            // The stored action is dropped because SaveAsync navigates back on its own success. On
            // a validation or save error the page stays open with the dialog closed.
            IsLeaveConfirmOpen = false;
            _pendingLeaveAction = null;
            await SaveAsync();
        }

        [RelayCommand]
        private void CancelLeave()
        {
            // Closes the dialog and forgets the action, leaving the form and its snapshot as they
            // were.
            IsLeaveConfirmOpen = false;
            _pendingLeaveAction = null;
        }

        // ---- OEE değerlerinde değişiklik → otomatik hesapla ----

        partial void OnEditingPlannedProductionTimeChanged(int value) => CalculateOEE();
        /// <summary>
        /// The toolkit's generated setters call these hooks only when the value actually changes,
        /// so each real edit recomputes the figures.
        /// </summary>
        partial void OnEditingDowntimeMinutesChanged(int value) => CalculateOEE();
        partial void OnEditingTheoreticalOutputChanged(int value) => CalculateOEE();
        partial void OnEditingActualProducedCountChanged(int value) => CalculateOEE();
        partial void OnEditingGoodCountChanged(int value) => CalculateOEE();
        /// <summary>
        /// On a new record, or when GoodCount is 0, good is derived as actual minus defect, floored
        /// at 0. For example, actual 500 and defect 20 give good 480. That assignment triggers the
        /// GoodCount hook as well.
        /// </summary>
        partial void OnEditingDefectCountChanged(int value)
        {
            // İyi adet hesaplanmadıysa varsay: ActualProducedCount - DefectCount
            if (!IsEditMode || EditingGoodCount == 0)
            {
                EditingGoodCount = Math.Max(0, EditingActualProducedCount - value);
            }
            // Recomputes even when GoodCount was left unchanged, since DefectCount itself does not
            // enter the formulas but the hook must still refresh after edits.
            CalculateOEE();
        }
    }
}
