/*
 * Supplies the project task list page on top of ModernListPageViewModel: this class gives the base
 * query, the search and project filters, the default order, four statistic counts, the picker
 * lookups and the new, copy and validation steps that the base calls. Choosing a project in the
 * filter runs the search again once data is initialized, and the same project filter also narrows
 * the statistic counts. The pickers are filled only from active rows.
 */
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.Project;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using ProjectTaskStatus = CYRIVIA.Domain.Entities.Project.TaskStatus;

namespace CYRIVIA.Desktop.ViewModels.Project;

/// <summary>
/// Proje görevleri: tasks of the projects (code, name, project, assignee, dates, status, priority
/// and progress), filtered by project; added, changed and set passive in the modal form.
/// </summary>
public partial class ProjectTasksViewModel : ModernListPageViewModel<ProjectTask>
{
    [ObservableProperty] private ObservableCollection<ProjectEntity> _projects = new();
    [ObservableProperty] private ObservableCollection<Employee> _employees = new();
    [ObservableProperty] private ProjectEntity? _selectedProjectFilter;

    /// <summary>
    /// Every value of the status enum, for selection lists; Priorities does the same for task
    /// priorities.
    /// </summary>
    public ProjectTaskStatus[] Statuses { get; } = Enum.GetValues<ProjectTaskStatus>();
    public TaskPriority[] Priorities { get; } = Enum.GetValues<TaskPriority>();

    public override string RequiredPermissionCode => "PROJ.TASKS.VIEW";

    public ProjectTasksViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Görevler", "Proje görevleri ve ilerleme", "FormatListChecks")
    {
        // Four tiles in order: all tasks, in progress, not started and overdue, matching
        // Statistic1Count to Statistic4Count in LoadStatisticsAsync.
        ConfigureStatistics("Toplam", "Counter", StatColorInfo, "Devam Eden", "Progress", StatColorSuccess,
            "Başlamadı", "CalendarClock", StatColorWarning, "Geciken", "AlertCircle", StatColorDanger);
    }

    /// <summary>Lookups and the first page; the view calls it once.</summary>
    public new async Task LoadDataAsync()
    {
        await InitializeAsync();
        IsDataInitialized = true;
    }

    partial void OnSelectedProjectFilterChanged(ProjectEntity? value)
    {
        // The flag keeps filter changes made before LoadDataAsync finishes from starting a search.
        if (IsDataInitialized) SearchCommand.Execute(null);
    }

    protected override async Task LoadLookupsAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        Projects = new ObservableCollection<ProjectEntity>(await context.Projects.AsNoTracking()
            .Where(p => p.IsActive && !p.IsDeleted).OrderBy(p => p.ProjectCode).ToListAsync());
        Employees = new ObservableCollection<Employee>(await context.Employees.AsNoTracking()
            .Where(e => e.IsActive).OrderBy(e => e.FirstName).ThenBy(e => e.LastName).ToListAsync());
    }

    protected override async Task LoadStatisticsAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Unlike GetBaseQuery, the counts also require IsActive, and they pass through
        // ApplyAdvancedFilters so the tiles follow the selected project.
        var all = ApplyAdvancedFilters(context.ProjectTasks.Where(t => !t.IsDeleted && t.IsActive));
        var today = DateTime.Today;
        Statistic1Count = await all.CountAsync();
        Statistic2Count = await all.CountAsync(t => t.Status == ProjectTaskStatus.InProgress);
        Statistic3Count = await all.CountAsync(t => t.Status == ProjectTaskStatus.NotStarted);
        // Overdue means any status except Completed with a planned end before today's midnight; a
        // task ending today is not counted yet.
        Statistic4Count = await all.CountAsync(t => t.Status != ProjectTaskStatus.Completed && t.PlannedEndDate < today);
    }

    protected override IQueryable<ProjectTask> GetBaseQuery(CyriviaDbContext context) =>
        context.ProjectTasks.AsNoTracking().Include(t => t.Project).Include(t => t.AssignedTo).Where(t => !t.IsDeleted);

    protected override IQueryable<ProjectTask> ApplySearchFilter(IQueryable<ProjectTask> query, string searchText)
    {
        // Both sides are lowercased, so "ABC" finds a task coded "abc-01"; the text may match
        // anywhere in the code or the name.
        var s = searchText.ToLower();
        return query.Where(t => t.TaskCode.ToLower().Contains(s) || t.TaskName.ToLower().Contains(s));
    }

    protected override IQueryable<ProjectTask> ApplyAdvancedFilters(IQueryable<ProjectTask> query)
    {
        var projectId = SelectedProjectFilter?.Id;
        // With no project chosen the query is returned unfiltered.
        return projectId == null ? query : query.Where(t => t.ProjectId == projectId);
    }

    protected override Expression<Func<ProjectTask, object>> GetDefaultOrderExpression() => t => t.PlannedStartDate;

    /// <summary>
    /// A new task belongs to the filtered project, or to 0 when none is chosen, which
    /// ValidateEntity rejects until a project is picked; it is planned from today for seven days.
    /// </summary>
    protected override ProjectTask CreateNewEntity() => new()
    {
        IsActive = true,
        ProjectId = SelectedProjectFilter?.Id ?? 0,
        PlannedStartDate = DateTime.Today,
        PlannedEndDate = DateTime.Today.AddDays(7)
    };

    /// <summary>
    /// Copies keys and scalar fields only; the Project and AssignedTo navigation objects stay unset
    /// on the copy.
    /// </summary>
    protected override ProjectTask CloneEntity(ProjectTask s) => new()
    {
        Id = s.Id, ProjectId = s.ProjectId, TaskCode = s.TaskCode, TaskName = s.TaskName, Description = s.Description,
        ParentTaskId = s.ParentTaskId, MilestoneId = s.MilestoneId, AssignedToId = s.AssignedToId,
        Status = s.Status, Priority = s.Priority, ProgressPercent = s.ProgressPercent,
        PlannedStartDate = s.PlannedStartDate, PlannedEndDate = s.PlannedEndDate,
        ActualStartDate = s.ActualStartDate, ActualEndDate = s.ActualEndDate, EstimatedHours = s.EstimatedHours,
        ActualHours = s.ActualHours, SequenceNumber = s.SequenceNumber, Notes = s.Notes, IsActive = s.IsActive
    };

    protected override bool ValidateEntity(ProjectTask e)
    {
        // Checks run in order and stop at the first failure, which is reported through SetError.
        if (e.ProjectId <= 0) { SetError("Proje seçilmelidir!"); return false; }
        if (string.IsNullOrWhiteSpace(e.TaskCode) || string.IsNullOrWhiteSpace(e.TaskName)) { SetError("Görev kodu ve adı boş olamaz!"); return false; }
        // A start and end on the same date pass.
        if (e.PlannedEndDate < e.PlannedStartDate) { SetError("Bitiş tarihi başlangıçtan önce olamaz!"); return false; }
        return true;
    }
}
