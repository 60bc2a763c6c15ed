/*
 * Backs an equipment management page: it loads active categories and departments as lookup lists,
 * plus equipment rows filtered by search text, category and status, and edits one record through a
 * detached copy. LoadDataAsync is the single refresh path; search, filter clearing, refresh, save
 * and delete all end by calling it, so the list and the four status counters always come from the
 * same query. New and Edit fill EditingEquipment and set IsEditing; Save validates that copy and
 * writes it through a fresh database context, while Cancel discards it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Maintenance;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;

namespace CYRIVIA.Desktop.ViewModels.Maintenance;

/// <summary>
/// Equipment Management ViewModel - Ekipman ve Makine Tanımları
/// </summary>
public partial class EquipmentViewModel : PageViewModel
{
    /// <summary>
    /// Each command creates and disposes its own context from this factory, so no tracked entities
    /// carry over between operations; entities in the lists are detached snapshots.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    /// <summary>
    /// Overrides the base page's permission code with the one for viewing equipment.
    /// </summary>
    public override string RequiredPermissionCode => "MNT.EQUIPMENT.VIEW";

    #region Observable Properties

    [ObservableProperty]
    private ObservableCollection<Equipment> _equipmentList = new();

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private Equipment? _selectedEquipment;

    /// <summary>
    /// Working copy bound to the edit form; never the same instance as an item in EquipmentList, so
    /// unsaved edits do not show in the grid.
    /// </summary>
    [ObservableProperty]
    private Equipment _editingEquipment = new();

    [ObservableProperty]
    private bool _isEditing;

    /// <summary>
    /// Chooses between insert and update in SaveEquipmentAsync; set by NewEquipment (true) and
    /// EditEquipment (false).
    /// </summary>
    [ObservableProperty]
    private bool _isNewRecord;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string? _successMessage;

    [ObservableProperty]
    private int? _selectedCategoryId;

    [ObservableProperty]
    private EquipmentStatus? _selectedStatus;

    /// <summary>
    /// The four counters are computed from the filtered result, not the whole table, so they change
    /// with the search and filters.
    /// </summary>
    [ObservableProperty]
    private int _totalEquipment;

    [ObservableProperty]
    private int _activeEquipment;

    [ObservableProperty]
    private int _underMaintenanceCount;

    [ObservableProperty]
    private int _outOfServiceCount;

    [ObservableProperty]
    private ObservableCollection<EquipmentCategory> _categories = new();

    [ObservableProperty]
    private ObservableCollection<CYRIVIA.Domain.Entities.HR.Department> _departments = new();

    #endregion

    #region Constructor

    public EquipmentViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Ekipman Yönetimi", "Ekipman ve makinelerin yönetimi", "Cogs")
    {
        _contextFactory = contextFactory;
    }

    #endregion

    #region Commands

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            StatusMessage = "Yükleniyor...";
            using var context = await _contextFactory.CreateDbContextAsync();

            // Kategorileri yükle
            var categories = await context.EquipmentCategories
                .Where(c => c.IsActive)
                .OrderBy(c => c.CategoryName)
                .ToListAsync();
            // Collections are replaced rather than cleared and refilled, so bindings see one
            // property change per reload.
            Categories = new ObservableCollection<EquipmentCategory>(categories);

            // Departmanları yükle
            var departments = await context.Departments
                .Where(d => d.IsActive)
                .OrderBy(d => d.DepartmentName)
                .ToListAsync();
            Departments = new ObservableCollection<CYRIVIA.Domain.Entities.HR.Department>(departments);

            // Ekipmanları yükle
            IQueryable<Equipment> query = context.Equipment
                .Include(e => e.Category)
                .Include(e => e.Department);

            // Filters combine with AND; an empty or whitespace search, a null category or a null
            // status adds no condition.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // SerialNumber is optional, so it is null-checked before Contains; a match on
                // code, name or serial is enough.
                query = query.Where(e => e.EquipmentCode.Contains(SearchText) ||
                                        e.EquipmentName.Contains(SearchText) ||
                                        (e.SerialNumber != null && e.SerialNumber.Contains(SearchText)));
            }

            if (SelectedCategoryId.HasValue)
            {
                query = query.Where(e => e.CategoryId == SelectedCategoryId.Value);
            }

            if (SelectedStatus.HasValue)
            {
                query = query.Where(e => e.Status == SelectedStatus.Value);
            }

            var equipment = await query.OrderBy(e => e.EquipmentCode).ToListAsync();
            EquipmentList = new ObservableCollection<Equipment>(equipment);

            // İstatistikleri hesapla
            TotalEquipment = equipment.Count;
            // Worked example: if the filtered query returns 10 rows with 6 Active, 3
            // UnderMaintenance and 1 Inactive, the counters read 10, 6, 3 and 0; Inactive rows
            // count only toward the total.
            ActiveEquipment = equipment.Count(e => e.Status == EquipmentStatus.Active);
            UnderMaintenanceCount = equipment.Count(e => e.Status == EquipmentStatus.UnderMaintenance);
            OutOfServiceCount = equipment.Count(e => e.Status == EquipmentStatus.OutOfService);

            StatusMessage = $"Toplam {EquipmentList.Count} ekipman listelendi.";
        }
        catch (Exception ex)
        {
            // Failures are reported through the base error state and not rethrown, so callers such
            // as Save and Delete continue normally after a failed reload.
            SetError($"Veriler yüklenirken hata: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // Filters are reset before reloading; otherwise LoadDataAsync would still apply the old
        // values.
        SearchText = string.Empty;
        SelectedCategoryId = null;
        SelectedStatus = null;
        await LoadDataAsync();
    }

    [RelayCommand]
    private void NewEquipment()
    {
        // Builds a code of "EQ" and a 14-digit local timestamp down to the second; two new records
        // started within the same second get the same code, which the duplicate check in
        // SaveEquipmentAsync rejects against stored rows.
        var code = $"EQ{DateTime.Now:yyyyMMddHHmmss}";
        
        EditingEquipment = new Equipment
        {
            EquipmentCode = code,
            Status = EquipmentStatus.Active,
            IsActive = true
        };
        IsNewRecord = true;
        IsEditing = true;
    }

    [RelayCommand]
    private void EditEquipment()
    {
        if (SelectedEquipment == null) return;

        // Field-by-field copy so the selected grid item stays untouched until the save succeeds
        // and the list reloads; navigation properties are not copied, only their ids.
        EditingEquipment = new Equipment
        {
            Id = SelectedEquipment.Id,
            EquipmentCode = SelectedEquipment.EquipmentCode,
            EquipmentName = SelectedEquipment.EquipmentName,
            Description = SelectedEquipment.Description,
            CategoryId = SelectedEquipment.CategoryId,
            Manufacturer = SelectedEquipment.Manufacturer,
            Model = SelectedEquipment.Model,
            SerialNumber = SelectedEquipment.SerialNumber,
            PurchaseDate = SelectedEquipment.PurchaseDate,
            PurchasePrice = SelectedEquipment.PurchasePrice,
            WarrantyEndDate = SelectedEquipment.WarrantyEndDate,
            Location = SelectedEquipment.Location,
            DepartmentId = SelectedEquipment.DepartmentId,
            WorkCenterCode = SelectedEquipment.WorkCenterCode,
            Status = SelectedEquipment.Status,
            OperatingHours = SelectedEquipment.OperatingHours,
            MaintenanceIntervalHours = SelectedEquipment.MaintenanceIntervalHours,
            Notes = SelectedEquipment.Notes,
            IsActive = SelectedEquipment.IsActive
        };
        IsNewRecord = false;
        IsEditing = true;
    }

    [RelayCommand]
    private async Task SaveEquipmentAsync()
    {
        try
        {
            // Validation runs before IsLoading is set, so these early returns leave the loading
            // flag untouched.
            if (string.IsNullOrWhiteSpace(EditingEquipment.EquipmentCode))
            {
                SetError("Ekipman kodu boş olamaz!");
                return;
            }

            if (string.IsNullOrWhiteSpace(EditingEquipment.EquipmentName))
            {
                SetError("Ekipman adı boş olamaz!");
                return;
            }

            // CategoryId is an int?: null (or 0) means no category was chosen.
            if (EditingEquipment.CategoryId is null or 0)
            {
                SetError("Kategori seçilmeli!");
                return;
            }

            IsLoading = true;
            ClearError();
            using var context = await _contextFactory.CreateDbContextAsync();

            if (IsNewRecord)
            {
                // Uniqueness is only checked for new records; on update the code is not written
                // back, so a changed code in the form has no effect.
                if (await context.Equipment.AnyAsync(e => e.EquipmentCode == EditingEquipment.EquipmentCode))
                {
                    SetError("Bu ekipman kodu zaten kullanılıyor!");
                    // This return happens inside the try, so the finally block still resets
                    // IsLoading.
                    return;
                }

                // The working copy itself is attached and inserted; after SaveChangesAsync it
                // holds the generated key, and the form is then closed.
                context.Equipment.Add(EditingEquipment);
                SuccessMessage = "Ekipman başarıyla oluşturuldu.";
            }
            else
            {
                // Looks the row up by key in the new context and copies editable fields onto the
                // tracked entity, so only those columns are marked modified.
                var existing = await context.Equipment.FindAsync(EditingEquipment.Id);
                if (existing != null)
                {
                    existing.EquipmentName = EditingEquipment.EquipmentName;
                    existing.Description = EditingEquipment.Description;
                    existing.CategoryId = EditingEquipment.CategoryId;
                    existing.Manufacturer = EditingEquipment.Manufacturer;
                    existing.Model = EditingEquipment.Model;
                    existing.SerialNumber = EditingEquipment.SerialNumber;
                    existing.PurchaseDate = EditingEquipment.PurchaseDate;
                    existing.PurchasePrice = EditingEquipment.PurchasePrice;
                    existing.WarrantyEndDate = EditingEquipment.WarrantyEndDate;
                    existing.Location = EditingEquipment.Location;
                    existing.DepartmentId = EditingEquipment.DepartmentId;
                    existing.WorkCenterCode = EditingEquipment.WorkCenterCode;
                    existing.Status = EditingEquipment.Status;
                    existing.OperatingHours = EditingEquipment.OperatingHours;
                    existing.MaintenanceIntervalHours = EditingEquipment.MaintenanceIntervalHours;
                    existing.Notes = EditingEquipment.Notes;
                    existing.IsActive = EditingEquipment.IsActive;
                }
                SuccessMessage = "Ekipman başarıyla güncellendi.";
            }

            await context.SaveChangesAsync();
            IsEditing = false;
            // Reloads so the saved record appears with its category and department names and the
            // counters update.
            await LoadDataAsync();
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
    private void CancelEdit()
    {
        IsEditing = false;
        // Replaces the working copy with an empty entity so a later New or Edit starts clean.
        EditingEquipment = new Equipment();
        ClearError();
    }

    [RelayCommand]
    private async Task DeleteEquipmentAsync()
    {
        if (SelectedEquipment == null) return;

        // The confirmation runs before the try block and before any database work, so declining
        // returns without touching IsLoading or the context.
        var result = System.Windows.MessageBox.Show(
            $"'{SelectedEquipment.EquipmentName}' ekipmanını silmek istediğinizden emin misiniz?",
            "Silme Onayı",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        if (result != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            using var context = await _contextFactory.CreateDbContextAsync();

            // Fetches by id in a fresh context; if the row is already gone, nothing is removed and
            // the list is simply reloaded.
            var equipment = await context.Equipment.FindAsync(SelectedEquipment.Id);
            if (equipment != null)
            {
                context.Equipment.Remove(equipment);
                await context.SaveChangesAsync();
                SuccessMessage = "Ekipman başarıyla silindi.";
            }

            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadDataAsync();
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Maps each status to its Turkish display label; any value outside the four named cases falls
    /// back to the enum name.
    /// </summary>
    public static string GetStatusText(EquipmentStatus status) => status switch
    {
        EquipmentStatus.Active => "Aktif",
        EquipmentStatus.Inactive => "Pasif",
        EquipmentStatus.UnderMaintenance => "Bakımda",
        EquipmentStatus.OutOfService => "Servis Dışı",
        _ => status.ToString()
    };

    #endregion

    /// <summary>
    /// Gives the enum member names in declaration order, as raw names rather than the labels from
    /// GetStatusText.
    /// </summary>
    public string[] Statuses => Enum.GetNames(typeof(EquipmentStatus));
}
