/*
 * Backs a paged department list screen with search, a root-parent filter, summary counts and an
 * edit form whose working copy is compared against a snapshot. LoadDataAsync opens a fresh
 * database context on each call and refills every bound collection. Most commands change filter or
 * page state and then call it again. The New, Edit and Copy commands fill EditingItem and capture
 * a snapshot, which HasUnsavedChanges and GetChangeDetails compare against. SaveAsync and
 * DeleteAsync validate, write an audit entry through Denetle in the same context, save, and then
 * reload.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;

namespace CYRIVIA.Desktop.ViewModels.HR;

public partial class DepartmentsViewModel : PageViewModel
{
    /// <summary>
    /// Each operation creates and disposes its own context from this factory, so no tracked
    /// entities are carried between calls.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    [ObservableProperty] private ObservableCollection<Department> _items = new();
    [ObservableProperty] private Department? _selectedItem;
    /// <summary>
    /// Working copy bound to the edit form. It is always a separate instance from the list rows, so
    /// edits do not show in the grid until they are saved and reloaded.
    /// </summary>
    [ObservableProperty] private Department _editingItem = new();
    [ObservableProperty] private bool _isEditing;
    /// <summary>
    /// Chooses the insert path in SaveAsync. New and Copy set it to true, and Edit sets it to
    /// false.
    /// </summary>
    [ObservableProperty] private bool _isNewRecord;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _currentPage = 1;
    [ObservableProperty] private int _pageSize = 50;
    [ObservableProperty] private string? _successMessage;

    /// <summary>
    /// Holds root departments only, so parent choices and the parent names in GetChangeDetails are
    /// limited to top-level departments.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Department> _parentDepartments = new();
    [ObservableProperty] private ObservableCollection<Employee> _managers = new();
    [ObservableProperty] private ObservableCollection<Department> _parentDepartmentFilterOptions = new();
    [ObservableProperty] private Department? _selectedParentDepartmentFilter;

    [ObservableProperty] private int _totalDepartments;
    [ObservableProperty] private int _rootDepartments;
    [ObservableProperty] private int _subDepartments;
    [ObservableProperty] private int _managedDepartments;

    /// <summary>
    /// Field values captured when editing starts, keyed by property name and stored as boxed
    /// objects. HasUnsavedChanges and GetChangeDetails cast them back, so the keys and value types
    /// must stay in step with CaptureSnapshot. An empty dictionary means that no edit is in
    /// progress.
    /// </summary>
    private Dictionary<string, object?> _snapshot = new();

    public override string RequiredPermissionCode => "HR.DEPARTMENTS.VIEW";

    public DepartmentsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Departmanlar", "Organizasyon yapisi ve departman yonetimi", "Department")
    {
        _contextFactory = contextFactory;
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            ClearError();
            // A new context is used per load, so the queries below see committed data only.
            await using var context = await _contextFactory.CreateDbContextAsync();

            // These four counts cover the whole table and ignore the search text, the filter and
            // the page.
            TotalDepartments = await context.Departments.CountAsync();
            RootDepartments = await context.Departments.CountAsync(d => d.ParentDepartmentId == null);
            SubDepartments = await context.Departments.CountAsync(d => d.ParentDepartmentId != null);
            ManagedDepartments = await context.Departments.CountAsync(d => d.ManagerEmployeeId != null);

            ParentDepartmentFilterOptions.Clear();
            // The same root list fills both the filter dropdown and the parent picker, so one
            // query serves both.
            var parents = await context.Departments.AsNoTracking()
                .Where(d => d.ParentDepartmentId == null)
                .OrderBy(d => d.DepartmentName)
                .ToListAsync();
            foreach (var d in parents) ParentDepartmentFilterOptions.Add(d);

            ParentDepartments.Clear();
            foreach (var d in parents) ParentDepartments.Add(d);

            Managers.Clear();
            var managers = await context.Employees.AsNoTracking()
                .OrderBy(e => e.FirstName).ThenBy(e => e.LastName)
                .ToListAsync();
            foreach (var e in managers) Managers.Add(e);

            // Parent and manager are included so the grid and ViewDetails can show their names
            // without further queries.
            IQueryable<Department> query = context.Departments.AsNoTracking()
                .Include(d => d.ParentDepartment)
                .Include(d => d.Manager);

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Both the search term and the column are lowercased, which makes the match
                // case-insensitive whatever collation the database uses.
                var search = SearchText.ToLowerInvariant();
                query = query.Where(d =>
                    d.DepartmentCode.ToLower().Contains(search) ||
                    d.DepartmentName.ToLower().Contains(search));
            }
            if (SelectedParentDepartmentFilter != null)
            {
                // Equality on ParentDepartmentId shows only direct children of the chosen root,
                // not deeper descendants.
                query = query.Where(d => d.ParentDepartmentId == SelectedParentDepartmentFilter.Id);
            }

            // The count is taken before paging so that NextPageAsync knows the full filtered size.
            TotalCount = await query.CountAsync();
            var items = await query
                .OrderBy(d => d.DepartmentName)
                .Skip((CurrentPage - 1) * PageSize)
                .Take(PageSize)
                .ToListAsync();

            Items.Clear();
            foreach (var item in items) Items.Add(item);
        }
        catch (Exception ex)
        {
            SetError($"Veriler yuklenirken hata: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // The page is reset so a narrower result set is not read from an offset past its end.
        CurrentPage = 1;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        SearchText = string.Empty;
        SelectedParentDepartmentFilter = null;
        CurrentPage = 1;
        await LoadDataAsync();
    }

    [RelayCommand]
    private void NewRecord()
    {
        // Code and name start empty rather than null, so validation and the snapshot string
        // comparison see empty text.
        EditingItem = new Department
        {
            DepartmentCode = string.Empty,
            DepartmentName = string.Empty,
            IsActive = true
        };
        IsNewRecord = true;
        IsEditing = true;
        CaptureSnapshot();
    }

    [RelayCommand]
    private void EditRecord()
    {
        if (SelectedItem == null) return;

        // Only scalar fields are copied. Navigation properties stay null, so Update in SaveAsync
        // attaches just this row.
        EditingItem = new Department
        {
            Id = SelectedItem.Id,
            DepartmentCode = SelectedItem.DepartmentCode,
            DepartmentName = SelectedItem.DepartmentName,
            ParentDepartmentId = SelectedItem.ParentDepartmentId,
            ManagerEmployeeId = SelectedItem.ManagerEmployeeId,
            CostCenterId = SelectedItem.CostCenterId,
            IsActive = SelectedItem.IsActive
        };
        IsNewRecord = false;
        IsEditing = true;
        CaptureSnapshot();
    }

    [RelayCommand]
    private void CopyRecord()
    {
        if (SelectedItem == null) return;

        // Id stays 0 and IsNewRecord is true, so saving inserts a new row. The code gets a suffix,
        // so "IT" becomes "IT_KOPYA", which avoids the duplicate-code check on the first save.
        EditingItem = new Department
        {
            DepartmentCode = SelectedItem.DepartmentCode + "_KOPYA",
            DepartmentName = SelectedItem.DepartmentName + " (Kopya)",
            ParentDepartmentId = SelectedItem.ParentDepartmentId,
            ManagerEmployeeId = SelectedItem.ManagerEmployeeId,
            CostCenterId = SelectedItem.CostCenterId,
            IsActive = true
        };
        IsNewRecord = true;
        IsEditing = true;
        CaptureSnapshot();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            // These required-field checks run before IsLoading is set. A return inside the try
            // still reaches the finally block.
            if (string.IsNullOrWhiteSpace(EditingItem.DepartmentCode))
            {
                SetError("Departman kodu bos olamaz!");
                return;
            }
            if (string.IsNullOrWhiteSpace(EditingItem.DepartmentName))
            {
                SetError("Departman adi bos olamaz!");
                return;
            }

            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            if (IsNewRecord)
            {
                // For inserts, any existing row with the same code blocks the save. The check
                // compares codes exactly, with no trimming.
                var exists = await context.Departments.AnyAsync(d => d.DepartmentCode == EditingItem.DepartmentCode);
                if (exists)
                {
                    SetError("Bu departman kodu zaten kullanilmaktadir!");
                    return;
                }
                context.Departments.Add(EditingItem);
                SuccessMessage = "Departman basariyla olusturuldu.";
            }
            else
            {
                // For updates, the record's own row is excluded so that keeping the same code is
                // allowed.
                var exists = await context.Departments.AnyAsync(d =>
                    d.DepartmentCode == EditingItem.DepartmentCode && d.Id != EditingItem.Id);
                if (exists)
                {
                    SetError("Bu departman kodu baska bir kayit tarafindan kullanilmaktadir!");
                    return;
                }
                // This catches only a direct self-reference. The picker lists root departments,
                // which may include the department being edited.
                if (EditingItem.ParentDepartmentId == EditingItem.Id)
                {
                    SetError("Departman kendisinin ust departmani olamaz!");
                    return;
                }
                // Update marks every property of the detached copy as modified, so all columns are
                // written.
                context.Departments.Update(EditingItem);
                SuccessMessage = "Departman basariyla guncellendi.";
            }

            // This call is made before SaveChangesAsync, so the audit entry is saved with the
            // change. Id is still 0 for an insert at this point, which selects "Create" and a null
            // record id.
            context.Denetle("IK", EditingItem.Id == 0 ? "Create" : "Update", "Departments",
                EditingItem.Id == 0 ? null : EditingItem.Id,
                $"Departman {(EditingItem.Id == 0 ? "oluşturuldu" : "güncellendi")}: {EditingItem.DepartmentName} ({EditingItem.DepartmentCode})",
                EditingItem.DepartmentCode, "INFO");
            await context.SaveChangesAsync();
            // The form is closed only after a successful save. If validation or the database
            // fails, the form stays open with the user's input.
            IsEditing = false;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Kayit sirasinda hata: {ex.Message}");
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
        // Resetting the working copy and clearing the snapshot makes HasUnsavedChanges return
        // false afterwards.
        EditingItem = new Department();
        _snapshot.Clear();
        ClearError();
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedItem == null) return;

        var result = System.Windows.MessageBox.Show(
            $"'{SelectedItem.DepartmentName}' departmanini silmek istediginizden emin misiniz?",
            "Silme Onayi",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        if (result != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Deletion is refused while any employee refers to the department. This check runs
            // before the sub-department check, so that error message wins when both apply.
            var hasEmployees = await context.Employees.AnyAsync(e => e.DepartmentId == SelectedItem.Id);
            if (hasEmployees)
            {
                SetError("Bu departmanda personel var. Once personeli baska departmana tasiyin!");
                return;
            }

            var hasSubDepartments = await context.Departments.AnyAsync(d => d.ParentDepartmentId == SelectedItem.Id);
            if (hasSubDepartments)
            {
                SetError("Bu departmanin alt departmanlari var. Once alt departmanlari silin veya tasiyin!");
                return;
            }

            // The entity is reloaded in this context because Remove needs a tracked instance. If
            // another user has already deleted the row, the code skips the delete and just reloads
            // the list.
            var item = await context.Departments.FindAsync(SelectedItem.Id);
            if (item != null)
            {
                context.Departments.Remove(item);
                context.Denetle("IK", "Delete", "Departments", item.Id,
                    $"Departman silindi: {item.DepartmentName} ({item.DepartmentCode})",
                    item.DepartmentCode, "WARN");
                await context.SaveChangesAsync();
                SuccessMessage = "Departman basariyla silindi.";
            }
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme sirasinda hata: {ex.Message}");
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

    [RelayCommand]
    private async Task NextPageAsync()
    {
        // Example: with 120 rows and a page size of 50, page 1 moves on because 50 < 120, and page
        // 2 moves on because 100 < 120. Page 3 stops because 150 is not less than 120.
        if (CurrentPage * PageSize < TotalCount)
        {
            CurrentPage++;
            await LoadDataAsync();
        }
    }

    [RelayCommand]
    private async Task PreviousPageAsync()
    {
        // Page 1 is the lower bound, so the offset in LoadDataAsync never goes negative.
        if (CurrentPage > 1)
        {
            CurrentPage--;
            await LoadDataAsync();
        }
    }

    /// <summary>
    /// Null strings are stored as empty text so that a null value and an empty one later compare as
    /// unchanged.
    /// </summary>
    private void CaptureSnapshot()
    {
        _snapshot.Clear();
        _snapshot["DepartmentCode"] = EditingItem.DepartmentCode ?? "";
        _snapshot["DepartmentName"] = EditingItem.DepartmentName ?? "";
        _snapshot["ParentDepartmentId"] = EditingItem.ParentDepartmentId;
        _snapshot["ManagerEmployeeId"] = EditingItem.ManagerEmployeeId;
        _snapshot["CostCenterId"] = EditingItem.CostCenterId;
        _snapshot["IsActive"] = EditingItem.IsActive;
    }

    public bool HasUnsavedChanges()
    {
        // With no snapshot there is no edit in progress, so nothing counts as changed.
        if (_snapshot.Count == 0) return false;
        if ((EditingItem.DepartmentCode ?? "") != (string)(_snapshot["DepartmentCode"] ?? "")) return true;
        if ((EditingItem.DepartmentName ?? "") != (string)(_snapshot["DepartmentName"] ?? "")) return true;
        if (EditingItem.ParentDepartmentId != (int?)_snapshot["ParentDepartmentId"]) return true;
        if (EditingItem.ManagerEmployeeId != (int?)_snapshot["ManagerEmployeeId"]) return true;
        if (EditingItem.CostCenterId != (int?)_snapshot["CostCenterId"]) return true;
        // The null-forgiving cast relies on CaptureSnapshot always storing a bool under this key.
        if (EditingItem.IsActive != (bool)_snapshot["IsActive"]!) return true;
        return false;
    }

    /// <summary>
    /// Builds a list of changes, giving a label, an old value and a new value for each field that
    /// differs from the snapshot. Ids are shown as names where the loaded lists allow.
    /// </summary>
    public List<ChangeDetail> GetChangeDetails()
    {
        var changes = new List<ChangeDetail>();
        if (_snapshot.Count == 0) return changes;

        void Check(string field, string? oldVal, string? newVal)
        {
            var o = oldVal ?? ""; var n = newVal ?? "";
            // Only the old value gets the "(bos)" placeholder when it is empty. An empty new value
            // is passed as an empty string.
            if (o != n) changes.Add(new ChangeDetail(field, string.IsNullOrEmpty(o) ? "(bos)" : o, n));
        }

        Check("Departman Kodu", (string?)_snapshot["DepartmentCode"], EditingItem.DepartmentCode);
        Check("Departman Adi", (string?)_snapshot["DepartmentName"], EditingItem.DepartmentName);

        var oldParentId = (int?)_snapshot["ParentDepartmentId"];
        var newParentId = EditingItem.ParentDepartmentId;
        if (oldParentId != newParentId)
        {
            // Ids are resolved against the loaded root list. An id that is not in that list shows
            // as "(bos)", just as null does.
            var oldName = ParentDepartments.FirstOrDefault(d => d.Id == oldParentId)?.DepartmentName ?? "(bos)";
            var newName = ParentDepartments.FirstOrDefault(d => d.Id == newParentId)?.DepartmentName ?? "(bos)";
            changes.Add(new ChangeDetail("Ust Departman", oldName, newName));
        }

        var oldManagerId = (int?)_snapshot["ManagerEmployeeId"];
        var newManagerId = EditingItem.ManagerEmployeeId;
        if (oldManagerId != newManagerId)
        {
            // Manager names come from the Managers list that LoadDataAsync filled, so they show
            // names as they were when the list was last loaded.
            var oldName = Managers.FirstOrDefault(m => m.Id == oldManagerId)?.FullName ?? "(bos)";
            var newName = Managers.FirstOrDefault(m => m.Id == newManagerId)?.FullName ?? "(bos)";
            changes.Add(new ChangeDetail("Yonetici", oldName, newName));
        }

        var oldCostCenterId = (int?)_snapshot["CostCenterId"];
        var newCostCenterId = EditingItem.CostCenterId;
        if (oldCostCenterId != newCostCenterId)
        {
            // The cost center has no lookup list here, so its raw id is shown.
            changes.Add(new ChangeDetail("Maliyet Merkezi",
                oldCostCenterId?.ToString() ?? "(bos)",
                newCostCenterId?.ToString() ?? "(bos)"));
        }

        var oldActive = (bool)_snapshot["IsActive"]!;
        var newActive = EditingItem.IsActive;
        if (oldActive != newActive)
            changes.Add(new ChangeDetail("Durum", oldActive ? "Aktif" : "Pasif", newActive ? "Aktif" : "Pasif"));

        return changes;
    }

    [RelayCommand]
    private void ViewDetails(Department? department)
    {
        // A department passed as the command parameter, such as from a row button, takes
        // precedence over the current grid selection.
        if (department == null && SelectedItem == null) return;
        var item = department ?? SelectedItem;
        if (item == null) return;

        // Parent and manager names depend on the includes in LoadDataAsync. A null navigation
        // shows "-".
        System.Windows.MessageBox.Show(
            $"Departman: {item.DepartmentName}\n" +
            $"Kod: {item.DepartmentCode}\n" +
            $"Ust Departman: {item.ParentDepartment?.DepartmentName ?? "-"}\n" +
            $"Yonetici: {item.Manager?.FullName ?? "-"}\n" +
            $"Durum: {(item.IsActive ? "Aktif" : "Pasif")}",
            "Departman Detaylari",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);
    }

    [RelayCommand]
    private void ViewEmployees(Department? department)
    {
        if (department == null && SelectedItem == null) return;
        var item = department ?? SelectedItem;
        if (item == null) return;

        System.Windows.MessageBox.Show(
            $"'{item.DepartmentName}' departmanindaki personeller sayfasina yonlendirilecek...",
            "Personel Listesi",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);
    }

    [RelayCommand]
    private void ViewPositions(Department? department)
    {
        if (department == null && SelectedItem == null) return;
        var item = department ?? SelectedItem;
        if (item == null) return;

        System.Windows.MessageBox.Show(
            $"'{item.DepartmentName}' departmanindaki pozisyonlar sayfasina yonlendirilecek...",
            "Pozisyon Listesi",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);
    }

    [RelayCommand]
    private void ViewOrgChart(Department? department)
    {
        if (department == null && SelectedItem == null) return;
        var item = department ?? SelectedItem;
        if (item == null) return;

        System.Windows.MessageBox.Show(
            $"'{item.DepartmentName}' departmaninin organizasyon semasi goruntulenecek...",
            "Organizasyon Semasi",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// Raised with no arguments, so subscribers read the data they need from this view model
    /// themselves.
    /// </summary>
    public event Action? ExportToExcelRequested;

    [RelayCommand]
    private void ExportExcel()
    {
        // This checks Items, which holds only the current page. With no rows the user gets a
        // message and the event is not raised.
        if (Items.Count == 0)
        {
            System.Windows.MessageBox.Show("Dışa aktarılacak kayıt yok.", "Excel", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        ExportToExcelRequested?.Invoke();
    }
}
