/*
 * Lists employees on a generic list page, supplying the base query, search and department filter,
 * default order, lookups, counters, and the creation, copying and checking of the edited record
 * through the overrides below. LoadLookupsAsync fills departments, positions and managers. Each
 * time a record is opened for new or edit, the form's positions are narrowed from Positions. A
 * return from another page starts a reload and raises a one-shot flag that
 * GeriDonusTazelemesiniTuket hands out once.
 */
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.HR;

/// <summary>
/// Personel: employees with code, identity, department, position, manager and hire/termination
/// dates; filtered by department, added, changed and set passive in the modal form. The position
/// list of the form follows the chosen department.
/// </summary>
public partial class EmployeesViewModel : ModernListPageViewModel<Employee>
{
    [ObservableProperty] private ObservableCollection<Department> _departments = new();
    [ObservableProperty] private ObservableCollection<Position> _positions = new();
    /// <summary>
    /// A subset of Positions for the form, rebuilt by FilterPositionsByDepartment; LoadLookupsAsync
    /// resets it to all positions.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Position> _filteredPositions = new();
    [ObservableProperty] private ObservableCollection<Employee> _managers = new();
    /// <summary>
    /// ApplyAdvancedFilters reads this; a change after the first load also starts a search.
    /// </summary>
    [ObservableProperty] private Department? _selectedDepartmentFilter;

    /// <summary>Raised after a reload so the view scrolls the selected row into sight.</summary>
    public event Action? SatiriGorunurYapIstendi;

    /// <summary>
    /// Set by OnNavigatedBack and cleared the first time GeriDonusTazelemesiniTuket reads it, so
    /// one return gives exactly one true.
    /// </summary>
    private bool _geriDonusTazelemesi;

    public override string RequiredPermissionCode => "HR.EMPLOYEES.VIEW";

    public EmployeesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Personel", "Personel kartları ve organizasyon bilgileri", "AccountMultiple")
    {
        // Four label, icon and colour triples in the same order as the four counts
        // LoadStatisticsAsync sets: all, still working, terminated, hired this month.
        ConfigureStatistics("Toplam", "Counter", StatColorInfo, "Çalışan", "AccountCheck", StatColorSuccess,
            "Ayrılan", "AccountRemove", StatColorWarning, "Bu Ay Giren", "AccountPlus", StatColorAccent);
    }

    /// <summary>Lookups and the first page.</summary>
    public new async Task LoadDataAsync()
    {
        await InitializeAsync();
        // Set only after InitializeAsync finishes, so department filter changes made while loading
        // do not start a search.
        IsDataInitialized = true;
        // Raised only when a row is still selected after the load; with no selection there is
        // nothing to scroll to.
        if (SelectedItem != null) SatiriGorunurYapIstendi?.Invoke();
    }

    /// <summary>Reads and clears the return-refresh flag.</summary>
    public bool GeriDonusTazelemesiniTuket()
    {
        var value = _geriDonusTazelemesi;
        _geriDonusTazelemesi = false;
        return value;
    }

    public override void OnNavigatedBack()
    {
        base.OnNavigatedBack();
        // The flag is set before the reload starts, and the reload is not awaited, so this method
        // returns at once.
        _geriDonusTazelemesi = true;
        _ = LoadDataCommand.ExecuteAsync(null);
    }

    partial void OnSelectedDepartmentFilterChanged(Department? value)
    {
        // Before the first load the change only stores the value.
        if (IsDataInitialized) SearchCommand.Execute(null);
    }

    /// <summary>The form's positions: those of the edited employee's department (all when none).</summary>
    public void FilterPositionsByDepartment()
    {
        // Reads EditingItem, which is why NewRecord and Edit call this after their base call.
        var departmentId = EditingItem.DepartmentId;
        // Positions with no department are kept for every department. Example: for department 5,
        // positions of department 5 and those without a department stay, while those of department
        // 3 drop out.
        FilteredPositions = new ObservableCollection<Position>(departmentId == null
            ? Positions
            : Positions.Where(p => p.DepartmentId == null || p.DepartmentId == departmentId));
        // A chosen position that fell out of the list is cleared, e.g. position 7 of department 3
        // when the record's department is 5.
        if (EditingItem.PositionId != null && FilteredPositions.All(p => p.Id != EditingItem.PositionId))
            EditingItem.PositionId = null;
    }

    protected override void NewRecord()
    {
        base.NewRecord();
        FilterPositionsByDepartment();
    }

    protected override void Edit(Employee item)
    {
        base.Edit(item);
        FilterPositionsByDepartment();
    }

    /// <summary>Seçili personelin kartı: eğitim, aile, acil durum kişileri ve belgeleri.</summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private Task OpenDetailAsync()
        => SelectedItem == null ? Task.CompletedTask
            : _serviceProvider.GetRequiredService<MainViewModel>().NavigateToEmployeeDetail(SelectedItem.Id);

    protected override async Task LoadLookupsAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        Departments = new ObservableCollection<Department>(await context.Departments.AsNoTracking()
            .Where(d => d.IsActive).OrderBy(d => d.DepartmentName).ToListAsync());
        Positions = new ObservableCollection<Position>(await context.Positions.AsNoTracking()
            .Where(p => p.IsActive && !p.IsDeleted).OrderBy(p => p.PositionName).ToListAsync());
        // Managers are active employees without a termination date, by first then last name.
        Managers = new ObservableCollection<Employee>(await context.Employees.AsNoTracking()
            .Where(e => e.IsActive && e.TerminationDate == null).OrderBy(e => e.FirstName).ThenBy(e => e.LastName).ToListAsync());
        // All positions until a record is opened and the list is narrowed.
        FilteredPositions = new ObservableCollection<Position>(Positions);
    }

    protected override async Task LoadStatisticsAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Shared base of all four counts: not deleted and active; counts 2 and 3 split count 1 by
        // termination date.
        var all = context.Employees.Where(e => !e.IsDeleted && e.IsActive);
        // Midnight on the first of the current month; any hire date from then on, later ones
        // included, counts as hired this month.
        var monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        Statistic1Count = await all.CountAsync();
        Statistic2Count = await all.CountAsync(e => e.TerminationDate == null);
        Statistic3Count = await all.CountAsync(e => e.TerminationDate != null);
        Statistic4Count = await all.CountAsync(e => e.HireDate >= monthStart);
    }

    /// <summary>
    /// Soft-deleted rows are left out but passive ones stay listed; the includes give the grid
    /// department, position and manager.
    /// </summary>
    protected override IQueryable<Employee> GetBaseQuery(CyriviaDbContext context) =>
        context.Employees.AsNoTracking().Include(e => e.Department).Include(e => e.Position).Include(e => e.Manager)
            .Where(e => !e.IsDeleted);

    protected override IQueryable<Employee> ApplySearchFilter(IQueryable<Employee> query, string searchText)
    {
        // The text is lowered once and code and names are lowered in the query, so matching
        // ignores case; IdentityNumber is compared as entered and skipped when null.
        var s = searchText.ToLowerInvariant();
        return query.Where(e => e.EmployeeCode.ToLower().Contains(s) || e.FirstName.ToLower().Contains(s)
                                || e.LastName.ToLower().Contains(s) || (e.IdentityNumber != null && e.IdentityNumber.Contains(s)));
    }

    protected override IQueryable<Employee> ApplyAdvancedFilters(IQueryable<Employee> query)
    {
        var departmentId = SelectedDepartmentFilter?.Id;
        // With no department chosen all rows pass; otherwise only an exact department id match.
        return departmentId == null ? query : query.Where(e => e.DepartmentId == departmentId);
    }

    protected override Expression<Func<Employee, object>> GetDefaultOrderExpression() => e => e.EmployeeCode;

    /// <summary>
    /// A new employee starts active and hired today, with the other fields empty.
    /// </summary>
    protected override Employee CreateNewEntity() => new() { IsActive = true, HireDate = DateTime.Today };

    /// <summary>
    /// Copies scalar fields and ids only; the Department, Position and Manager objects are not
    /// copied, and changes to the copy leave s as it was. RowVersion travels with the copy.
    /// </summary>
    protected override Employee CloneEntity(Employee s) => new()
    {
        Id = s.Id, EmployeeCode = s.EmployeeCode, PdksEnrollId = s.PdksEnrollId, RegistrationNumber = s.RegistrationNumber,
        IdentityNumber = s.IdentityNumber, FirstName = s.FirstName, LastName = s.LastName, BirthDate = s.BirthDate,
        Gender = s.Gender, HireDate = s.HireDate, TerminationDate = s.TerminationDate, WorkEmail = s.WorkEmail,
        DepartmentId = s.DepartmentId, PositionId = s.PositionId, ManagerId = s.ManagerId,
        RowVersion = s.RowVersion, IsActive = s.IsActive
    };

    protected override bool ValidateEntity(Employee e)
    {
        // Rules run in order and the first failure sets its message and stops; a termination date
        // equal to the hire date passes.
        if (string.IsNullOrWhiteSpace(e.EmployeeCode)) { SetError("Personel kodu boş olamaz!"); return false; }
        if (string.IsNullOrWhiteSpace(e.FirstName) || string.IsNullOrWhiteSpace(e.LastName)) { SetError("Ad ve soyad boş olamaz!"); return false; }
        if (e.TerminationDate != null && e.TerminationDate < e.HireDate) { SetError("Çıkış tarihi işe giriş tarihinden önce olamaz!"); return false; }
        return true;
    }
}
