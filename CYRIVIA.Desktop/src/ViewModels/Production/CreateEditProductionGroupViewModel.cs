/*
 * Drives a create-or-edit form for a production group. InitializeAsync fills the BOM, production
 * line and work center dropdowns, then either loads a copy of an existing group or prepares a new
 * one with a suggested code and sort order, and finally records a fingerprint of the form.
 * SaveAsync validates, checks that the code is unique, inserts or updates through a fresh
 * DbContext and returns to the group list. The fingerprint backs the INavigationGuard:
 * RequestLeave compares it with the current fields and either leaves at once or opens a confirm
 * dialog whose commands continue, save or stay. Until a snapshot is captured, the guard reports no
 * unsaved work.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Production
{
    public partial class CreateEditProductionGroupViewModel : PageViewModel, INavigationGuard
    {
        public override string RequiredPermissionCode => "PROD.GROUPS.MANAGE";

        /// <summary>
        /// Each load or save opens its own short-lived context from this factory, so no entity
        /// stays tracked between calls.
        /// </summary>
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
        /// <summary>
        /// Used only to find MainViewModel for navigation; when it is null or MainViewModel can't
        /// be resolved, returning to the list does nothing.
        /// </summary>
        private readonly IServiceProvider? _serviceProvider;

        /// <summary>
        /// Form-bound object that InitializeAsync replaces as a whole; it is never an entity
        /// tracked by a live context.
        /// </summary>
        [ObservableProperty]
        private ProductionGroup _editingEntity = new();

        [ObservableProperty]
        private bool _isEditMode;

        /// <summary>
        /// Dropdown sources are swapped for new collections on each InitializeAsync rather than
        /// cleared and refilled.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<BillOfMaterials> _billOfMaterials = new();

        [ObservableProperty]
        private ObservableCollection<ProductionLine> _productionLines = new();

        [ObservableProperty]
        private ObservableCollection<WorkCenter> _workCenters = new();

        public CreateEditProductionGroupViewModel(
            IDbContextFactory<CyriviaDbContext> contextFactory,
            IServiceProvider? serviceProvider = null)
            : base("Yeni Üretim Grubu", "Ürün ailesi üretim grubu tanımı", "ProductionGroup")
        {
            _contextFactory = contextFactory;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// An id above 0 opens that group for editing; 0 or any negative id prepares a new group.
        /// </summary>
        public async Task InitializeAsync(int id = 0)
        {
            try
            {
                IsLoading = true;
                ClearError();

                // A single context serves every query below and is disposed when the method exits,
                // including on the early return.
                using var ctx = await _contextFactory.CreateDbContextAsync();
                var today = DateTime.Today;

                // Active BOMs for dropdown (validity window covers today; Include Product for display code+name).
                var bomList = await ctx.BillOfMaterials.AsNoTracking()
                   .Where(bom => bom.ValidFrom <= today && (bom.ValidTo == null || bom.ValidTo >= today))
                   .Include(bom => bom.Product)
                   .OrderBy(bom => bom.BOMCode)
                   .ToListAsync();
                BillOfMaterials = new ObservableCollection<BillOfMaterials>(bomList);

                // Active production lines for dropdown.
                var lineList = await ctx.ProductionLines.AsNoTracking()
                   .Where(pl => pl.Status != "STOPPED")
                   .OrderBy(pl => pl.LineCode)
                   .ToListAsync();
                ProductionLines = new ObservableCollection<ProductionLine>(lineList);

                // Active work centers for dropdown.
                var wcList = await ctx.WorkCenters.AsNoTracking()
                   .Where(wc => wc.IsActive)
                   .OrderBy(wc => wc.Code)
                   .ToListAsync();
                WorkCenters = new ObservableCollection<WorkCenter>(wcList);

                // Dropdowns load before this branch, so they are filled even when the requested
                // group turns out to be missing.
                if (id > 0)
                {
                    var group = await ctx.ProductionGroups.AsNoTracking().FirstOrDefaultAsync(pg => pg.Id == id);
                    if (group == null)
                    {
                        SetError($"Üretim grubu bulunamadı (Id {id}).");
                        // The snapshot is not captured on this path, so HasUnsavedWork stays false
                        // and leaving is never blocked.
                        return;
                    }
                    // Only the listed scalar fields are copied into a fresh object; navigation
                    // properties of the loaded row are not carried over.
                    EditingEntity = new ProductionGroup
                    {
                        Id = group.Id,
                        GroupCode = group.GroupCode,
                        GroupName = group.GroupName,
                        ShortCode = group.ShortCode,
                        Description = group.Description,
                        DefaultBOMId = group.DefaultBOMId,
                        DefaultWorkCenterId = group.DefaultWorkCenterId,
                        DefaultProductionLineId = group.DefaultProductionLineId,
                        SortOrder = group.SortOrder,
                        IsActive = group.IsActive
                    };
                    IsEditMode = true;
                    PageTitle = group.GroupCode + " — " + group.GroupName;
                }
                else
                {
                    // Auto-suggest the next 4-digit code (max existing + 1).
                    var lastGroup = await ctx.ProductionGroups
                       .OrderByDescending(pg => pg.GroupCode)
                       .FirstOrDefaultAsync();
                    string nextCode = "0001";
                    // If no group exists or the highest-sorting code doesn't parse as an integer,
                    // the suggestion stays "0001".
                    if (lastGroup != null && int.TryParse(lastGroup.GroupCode, out var n))
                        nextCode = (n + 1).ToString("D4");
                    // Based on the row count, not on existing SortOrder values: with 7 groups the
                    // new one gets 8.
                    var nextSortOrder = (await ctx.ProductionGroups.CountAsync()) + 1;

                    EditingEntity = new ProductionGroup
                    {
                        GroupCode = nextCode,
                        GroupName = string.Empty,
                        SortOrder = nextSortOrder,
                        IsActive = true
                    };
                    IsEditMode = false;
                    PageTitle = "Yeni Üretim Grubu";
                }

                // Taken after EditingEntity is set, so the freshly loaded or suggested values
                // count as unchanged.
                CaptureSnapshot();
            }
            catch (Exception ex)
            {
                SetError("Sayfa hazırlanırken hata: " + ex.Message);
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
                // Validation
                if (string.IsNullOrWhiteSpace(EditingEntity.GroupCode))
                {
                    SetError("Grup kodu boş olamaz!");
                    return;
                }
                if (string.IsNullOrWhiteSpace(EditingEntity.GroupName))
                {
                    SetError("Grup adı boş olamaz!");
                    return;
                }

                IsLoading = true;
                ClearError();

                using var ctx = await _contextFactory.CreateDbContextAsync();

                // Code uniqueness (exclude self)
                var exists = await ctx.ProductionGroups
                   .AnyAsync(pg => pg.GroupCode == EditingEntity.GroupCode && pg.Id != EditingEntity.Id);
                if (exists)
                {
                    SetError($"'{EditingEntity.GroupCode}' kodu zaten kullanımda!");
                    return;
                }

                // Id 0 marks a record that InitializeAsync prepared for creation; edit mode
                // carries the stored Id.
                var isNew = EditingEntity.Id == 0;
                if (isNew)
                {
                    ctx.ProductionGroups.Add(EditingEntity);
                }
                else
                {
                    // The row is re-read as a tracked entity so that assigning fields below lets
                    // SaveChangesAsync detect and write the changes.
                    var existing = await ctx.ProductionGroups.FirstOrDefaultAsync(pg => pg.Id == EditingEntity.Id);
                    if (existing == null)
                    {
                        SetError("Kayıt bulunamadı (silinmiş olabilir).");
                        return;
                    }
                    // Copy editable fields from the form-bound EditingEntity.
                    existing.GroupCode = EditingEntity.GroupCode;
                    existing.GroupName = EditingEntity.GroupName;
                    existing.ShortCode = EditingEntity.ShortCode;
                    existing.Description = EditingEntity.Description;
                    existing.DefaultBOMId = EditingEntity.DefaultBOMId;
                    existing.DefaultWorkCenterId = EditingEntity.DefaultWorkCenterId;
                    existing.DefaultProductionLineId = EditingEntity.DefaultProductionLineId;
                    existing.SortOrder = EditingEntity.SortOrder;
                    existing.IsActive = EditingEntity.IsActive;
                }

                await ctx.SaveChangesAsync();
                // Clearing the snapshot makes HasUnsavedWork false, so leaving after a successful
                // save raises no confirm dialog.
                _snapshot = null;
                SetSuccess(isNew ? "Üretim grubu oluşturuldu." : "Üretim grubu güncellendi.");

                // Reached only after a successful save; any validation or database failure keeps
                // the user on the form.
                NavigateBackToList();
            }
            catch (Exception ex)
            {
                SetError("Kayıt sırasında hata: " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Cancel goes through the guard, unlike the navigation after a successful save.
        /// </summary>
        [RelayCommand]
        private void Cancel()
        {
            // Back to the production groups list (guarded by RequestLeave).
            RequestLeave(NavigateBackToList);
        }

        private void NavigateBackToList()
        {
            // GoBackToOrNavigate receives the list page type; with no provider or no registered
            // MainViewModel the call is skipped silently.
            if (_serviceProvider?.GetService(typeof(MainViewModel)) is MainViewModel mvm)
                mvm.GoBackToOrNavigate(typeof(ProductionGroupsViewModel));
        }

        // ---------- Unsaved-changes guard (INavigationGuard) ----------

        /// <summary>True when a create/edit form holds edits that haven't been saved.</summary>
        public bool HasUnsavedWork => _snapshot != null && Fingerprint() != _snapshot;

        private string? _snapshot;

        private void CaptureSnapshot() => _snapshot = Fingerprint();

        /// <summary>
        /// Joins every editable field into one string: a new group with code 0042, empty name and
        /// other fields unset, sort order 8 and active gives "0042||||||||||||||8||True".
        /// </summary>
        private string Fingerprint()
        {
            const string FieldSep = "||";
            string[] fields = new[]
            {
                EditingEntity.GroupCode ?? "",
                EditingEntity.GroupName ?? "",
                EditingEntity.ShortCode ?? "",
                EditingEntity.Description ?? "",
                EditingEntity.DefaultBOMId.HasValue ? EditingEntity.DefaultBOMId.Value.ToString() : "",
                EditingEntity.DefaultWorkCenterId.HasValue ? EditingEntity.DefaultWorkCenterId.Value.ToString() : "",
                EditingEntity.DefaultProductionLineId.HasValue ? EditingEntity.DefaultProductionLineId.Value.ToString() : "",
                EditingEntity.SortOrder.ToString(),
                EditingEntity.IsActive.ToString()
            };
            return string.Join(FieldSep, fields);
        }

        [ObservableProperty]
        private bool _isLeaveConfirmOpen;

        /// <summary>
        /// Holds the navigation requested while the confirm dialog is open; each dialog command
        /// clears it.
        /// </summary>
        private Action? _pendingLeaveAction;

        /// <summary>
        /// Ask before leaving: if there are unsaved edits, stash the action and raise the modal;
        /// otherwise invoke it now.
        /// </summary>
        public void RequestLeave(Action onConfirmLeave)
        {
            // Also true before any snapshot exists, so the action runs immediately.
            if (!HasUnsavedWork)
            {
                onConfirmLeave();
                return;
            }
            _pendingLeaveAction = onConfirmLeave;
            IsLeaveConfirmOpen = true;
        }

        /// <summary>"Kaydetmeden Çık" — clear the guard and continue the stashed navigation.</summary>
        [RelayCommand]
        private void LeaveWithoutSave()
        {
            IsLeaveConfirmOpen = false;
            _snapshot = null; // discard any pending edits on this instance
            // The field is read and cleared before invoking, so a later confirm cannot replay a
            // stale action.
            var action = _pendingLeaveAction;
            _pendingLeaveAction = null;
            action?.Invoke();
        }

        /// <summary>"Kaydet ve Çık" — save; on success the list navigation follows inside
        /// SaveAsync, otherwise the user stays here to fix the record.</summary>
        [RelayCommand]
        private async Task LeaveWithSaveAsync()
        {
            IsLeaveConfirmOpen = false;
            // The stashed action is dropped; after a successful save, SaveAsync navigates to the
            // list instead.
            _pendingLeaveAction = null;
            await SaveAsync();
        }

        /// <summary>"Kal" — keep editing, drop the stashed navigation.</summary>
        [RelayCommand]
        private void CancelLeave()
        {
            IsLeaveConfirmOpen = false;
            _pendingLeaveAction = null;
        }
    }
}
