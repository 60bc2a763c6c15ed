/*
 * Supplies the project list page through ModernListPageViewModel, giving a query with customer,
 * manager and department loaded, a search on code or name, newest-first ordering by planned start,
 * four status counts, picker lookups, and the new, copy and validation steps. There is no advanced
 * filter, so the counts always cover every active, undeleted project whatever the list shows.
 */
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Project;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Project;

/// <summary>
/// Projeler: code, name, customer, manager, department, dates, budget, status and progress;
/// listed with counts by status, added, changed and set passive in the modal form.
/// </summary>
public partial class ProjectsViewModel : ModernListPageViewModel<ProjectEntity>
{
    /// <summary>
    /// Filled only with active, undeleted partners whose type is Customer or Both.
    /// </summary>
    [ObservableProperty] private ObservableCollection<BusinessPartner> _customers = new();
    [ObservableProperty] private ObservableCollection<Employee> _employees = new();
    [ObservableProperty] private ObservableCollection<Department> _departments = new();

    public ProjectStatus[] Statuses { get; } = Enum.GetValues<ProjectStatus>();
    public ProjectPriority[] Priorities { get; } = Enum.GetValues<ProjectPriority>();

    public override string RequiredPermissionCode => "PROJ.PROJECTS.VIEW";

    public ProjectsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Projeler", "Proje listesi, bütçe ve ilerleme", "BriefcaseOutline")
    {
        // Tiles in order: all projects, in progress, planned and overdue, matching Statistic1Count
        // to Statistic4Count.
        ConfigureStatistics("Toplam", "Counter", StatColorInfo, "Devam Eden", "Progress", StatColorSuccess,
            "Planlanan", "CalendarClock", StatColorWarning, "Geciken", "AlertCircle", StatColorDanger);
    }

    /// <summary>Lookups and the first page; the view calls it once.</summary>
    public new async Task LoadDataAsync()
    {
        await InitializeAsync();
        IsDataInitialized = true;
    }

    protected override async Task LoadLookupsAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        Customers = new ObservableCollection<BusinessPartner>(await context.BusinessPartners.AsNoTracking()
            .Where(b => b.IsActive && !b.IsDeleted && (b.PartnerType == BusinessPartnerType.Customer || b.PartnerType == BusinessPartnerType.Both))
            .OrderBy(b => b.CompanyName).ToListAsync());
        // Sorted by first name, then by last name.
        Employees = new ObservableCollection<Employee>(await context.Employees.AsNoTracking()
            .Where(e => e.IsActive).OrderBy(e => e.FirstName).ThenBy(e => e.LastName).ToListAsync());
        Departments = new ObservableCollection<Department>(await context.Departments.AsNoTracking()
            .Where(d => d.IsActive).OrderBy(d => d.DepartmentName).ToListAsync());
    }

    protected override async Task LoadStatisticsAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var all = context.Projects.Where(p => !p.IsDeleted && p.IsActive);
        var today = DateTime.Today;
        Statistic1Count = await all.CountAsync();
        Statistic2Count = await all.CountAsync(p => p.Status == ProjectStatus.InProgress);
        Statistic3Count = await all.CountAsync(p => p.Status == ProjectStatus.Planned);
        // Only InProgress projects can be overdue here, so a Planned project past its end date is
        // not counted, and neither is one ending today.
        Statistic4Count = await all.CountAsync(p => p.Status == ProjectStatus.InProgress && p.PlannedEndDate < today);
    }

    /// <summary>
    /// The list includes inactive projects; only deleted ones are left out.
    /// </summary>
    protected override IQueryable<ProjectEntity> GetBaseQuery(CyriviaDbContext context) =>
        context.Projects.AsNoTracking().Include(p => p.Customer).Include(p => p.ProjectManager).Include(p => p.Department)
            .Where(p => !p.IsDeleted);

    protected override IQueryable<ProjectEntity> ApplySearchFilter(IQueryable<ProjectEntity> query, string searchText)
    {
        // Case is ignored by lowercasing both sides, so "prj" matches the code "PRJ-2" or any name
        // that contains it.
        var s = searchText.ToLower();
        return query.Where(p => p.ProjectCode.ToLower().Contains(s) || p.ProjectName.ToLower().Contains(s));
    }

    protected override Expression<Func<ProjectEntity, object>> GetDefaultOrderExpression() => p => p.PlannedStartDate;

    /// <summary>
    /// Combined with the default order, the latest planned start comes first.
    /// </summary>
    protected override bool DefaultOrderDescending => true;

    /// <summary>
    /// A new project starts active and is planned from today to the same day next month.
    /// </summary>
    protected override ProjectEntity CreateNewEntity() => new()
    {
        IsActive = true,
        PlannedStartDate = DateTime.Today,
        PlannedEndDate = DateTime.Today.AddMonths(1)
    };

    /// <summary>
    /// Copies key ids and scalar fields; the Customer, ProjectManager and Department navigation
    /// objects are not carried over.
    /// </summary>
    protected override ProjectEntity CloneEntity(ProjectEntity s) => new()
    {
        Id = s.Id, ProjectCode = s.ProjectCode, ProjectName = s.ProjectName, Description = s.Description,
        CustomerId = s.CustomerId, Status = s.Status, Priority = s.Priority,
        PlannedStartDate = s.PlannedStartDate, PlannedEndDate = s.PlannedEndDate,
        ActualStartDate = s.ActualStartDate, ActualEndDate = s.ActualEndDate,
        BudgetAmount = s.BudgetAmount, BudgetCurrencyId = s.BudgetCurrencyId, ActualCost = s.ActualCost,
        ProjectManagerId = s.ProjectManagerId, DepartmentId = s.DepartmentId, ProgressPercent = s.ProgressPercent,
        Notes = s.Notes, IsActive = s.IsActive
    };

    protected override bool ValidateEntity(ProjectEntity e)
    {
        // Checks stop at the first failure and report it through SetError.
        if (string.IsNullOrWhiteSpace(e.ProjectCode) || string.IsNullOrWhiteSpace(e.ProjectName)) { SetError("Proje kodu ve adı boş olamaz!"); return false; }
        if (e.PlannedEndDate < e.PlannedStartDate) { SetError("Bitiş tarihi başlangıçtan önce olamaz!"); return false; }
        // Both bounds are inclusive: 0 and 100 pass, while -1 and 101 are rejected.
        if (e.ProgressPercent is < 0 or > 100) { SetError("İlerleme 0-100 arasında olmalıdır!"); return false; }
        return true;
    }
}
